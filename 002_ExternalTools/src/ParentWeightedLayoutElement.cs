/*
 * Layout element whose weight and additional pixels are the sums of its registered child elements,
 * so a nested group can take part in an outer weighted layout as a single element. Children are
 * registered by AddChild, called either from a child's own OnEnable or from this component's
 * OnEnable scan of its direct children. Each registration also subscribes this component as a
 * listener, so any change in a child calls RecomputeValues. RecomputeValues rebuilds both totals
 * and both use flags, stores them without marking dirty, then calls SetDirty once, which passes
 * the change on to this element's own parent.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

[AddComponentMenu("Layout/lw/Parent Layout Weighted Element", 141)]
public class ParentWeightedLayoutElement : BaseWeightedLayoutElement, BaseWeightedLayoutElement.IWeightedLayoutElementListener
{
    /// <summary>
    /// Shown read-only in the Inspector because RecomputeValues overwrites it from the children.
    /// </summary>
    [SerializeField]
    [ReadOnly]
    private uint m_nWeight = 1;
    [SerializeField]
    [ReadOnly]
    private float m_AdditionalPixels;

    protected override uint weightValue { get => m_nWeight; set => m_nWeight = value; }
    protected override float additionalPixelsValue { get => m_AdditionalPixels; set => m_AdditionalPixels = value; }


    /// <summary>
    /// The registered children; only RecomputeValues reads it, to form the sums.
    /// </summary>
    private List<BaseWeightedLayoutElement> _childs = new List<BaseWeightedLayoutElement>();



    // ================================== EVENT

    public void OnValuesChanged(BaseWeightedLayoutElement element)
    {
        RecomputeValues();
    }

    public void AddChild(BaseWeightedLayoutElement elem, bool recomputeValues = true)
    {
        // A child can be added twice, once from its own OnEnable and once from this component's
        // scan, so the Contains check keeps a single entry.
        if (!_childs.Contains(elem))
        {
            _childs.Add(elem);
        }
        elem.AddListener(this);

        if (recomputeValues)
        {
            RecomputeValues();
        }
    }

    public void RemoveChild(BaseWeightedLayoutElement elem, bool recomputeValues = true)
    {
        if (_childs.Contains(elem))
        {
            _childs.Remove(elem);
        }
        elem.RemoveListener(this);

        if (recomputeValues)
        {
            RecomputeValues();
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        List<BaseWeightedLayoutElement> elems = new List<BaseWeightedLayoutElement>();

        for (int i = 0; i < transform.childCount; i++)
        {
            BaseWeightedLayoutElement elem = transform.GetChild(i).GetComponent<BaseWeightedLayoutElement>();
            if (elem != null)
            {
                elems.Add(elem);
                // Passing false avoids a recompute per child; a single recompute follows the loop.
                AddChild(elem, false);
            }
        }

        RecomputeValues();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        // The loop runs backward because RemoveChild removes entries from _childs while it runs.
        // Afterwards, with the list empty, the recompute resets both totals to zero and both flags
        // to false.
        for (int i = _childs.Count - 1; i > -1; i--)
        {
            RemoveChild(_childs[i], false);
        }

        RecomputeValues();
    }

    private void RecomputeValues()
    {
        // Example: children with weights 2 and 3, where only the first has useWeight set, and one
        // child with 10 pixels and useAdditionalPixels set. The result is weight 2 with useWeight
        // true, and addPixels 10 with useAdditionalPixels true.
        uint weight = 0;
        float addPixels = 0;
        useWeight = false;
        useAdditionalPixels = false;
        for (int i = 0; i < _childs.Count; i++)
        {
            BaseWeightedLayoutElement elem = (BaseWeightedLayoutElement)_childs[i];
            // Any retrieved element asks to get the parent weight system taken into account, if none, this element is not to be taken into account either
            if (elem.useWeight) useWeight = true;
            weight += elem.GetWeightIfRevelent();

            // Any retrieved element asks to get the additional pixels taken into account, if none, this element is not to be taken into account either
            if (elem.useAdditionalPixels) useAdditionalPixels = true;
            addPixels += elem.GetAdditionalPixelsIfRevelent();
        }

        // Passing false to both setters suppresses a dirty call each; the SetDirty below runs
        // once, even when neither value changed.
        SetnWeight(weight, false);
        SetnWeightAdditionalPixels(addPixels, false);
        SetDirty();
    }

    protected override void SetDirty()
    {
        if (!IsActive()) return;
        base.SetDirty();
    }
}
