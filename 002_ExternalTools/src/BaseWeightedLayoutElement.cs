/*
 * Abstract layout component that exposes a weight and an additional-pixel amount, which subclasses
 * store through the two abstract properties. Each value counts only while its flag is set. The
 * setters store a new value and can call SetDirty. While the component is active, SetDirty
 * notifies every registered listener and marks the RectTransform for a layout rebuild. On enable
 * and disable the element registers or unregisters itself with a ParentWeightedLayoutElement on
 * its direct parent, so that parent can keep its sums current.
 */
using ExternalTools.Common.Tools;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


[RequireComponent(typeof(RectTransform))]
[ExecuteAlways]
public abstract class BaseWeightedLayoutElement : UIBehaviour
{
    /// <summary>
    /// Implemented by ParentWeightedLayoutElement, which recomputes its totals whenever a
    /// registered child reports a change.
    /// </summary>
    public interface IWeightedLayoutElementListener
	{
		void OnValuesChanged(BaseWeightedLayoutElement element);
	}



	public InterfaceDelegate<IWeightedLayoutElementListener> iWeightedLayoutElementListener = new InterfaceDelegate<IWeightedLayoutElementListener>();
	public bool useWeight = true;
	public bool useAdditionalPixels;


	protected abstract uint weightValue { get; set; }
	protected abstract float additionalPixelsValue { get; set; }


	public uint nWeight => weightValue;
	/// <summary>
	/// The value is assigned only when it differs, so setting the same weight triggers no rebuild.
	/// Passing false for tagDirtyIfNeeded lets a caller batch several changes and call SetDirty
	/// once.
	/// </summary>
	protected virtual void SetnWeight(uint weight, bool tagDirtyIfNeeded = true)
    {
		if (weightValue != weight)
		{
			weightValue = weight;
			if (tagDirtyIfNeeded)
			{
				SetDirty();
			}
		}
	}

	/// <returns>
	/// <see cref = "useWeight"/> ? <see cref = "nWeight"/> : 0
	/// </returns>
	public uint GetWeightIfRevelent()
    {
		if (!useWeight) return 0;
		return nWeight;
    }

	public float nAdditionalPixels => additionalPixelsValue;

	/// <returns>
	/// <see cref = "useAdditionalPixels"/> ? <see cref = "nAdditionalPixels"/> : 0
	/// </returns>
	public float GetAdditionalPixelsIfRevelent()
	{
		if (!useAdditionalPixels) return 0;
		return nAdditionalPixels;
	}

	/// <summary>
	/// Same rule as SetnWeight: an unchanged value is a no-op, and false defers the dirty call to
	/// the caller.
	/// </summary>
	protected virtual void SetnWeightAdditionalPixels(float additionalPixels, bool tagDirtyIfNeeded = true)
	{
		if (additionalPixelsValue != additionalPixels)
		{
			additionalPixelsValue = additionalPixels;
			if (tagDirtyIfNeeded)
			{
				SetDirty();
			}
		}
	}


	public void AddListener(IWeightedLayoutElementListener listener)
	{
		iWeightedLayoutElementListener.AddListener(listener);
	}

	public void RemoveListener(IWeightedLayoutElementListener listener)
	{
		iWeightedLayoutElementListener.RemoveListener(listener);
	}



	protected virtual void SetDirty()
    {
		// While the component is inactive, neither listeners nor the rebuilder are told. The new
		// value is still stored and is picked up on the next rebuild.
		if (!IsActive()) return;

		for (int i = 0; i < iWeightedLayoutElementListener.Count; i++)
		{
			iWeightedLayoutElementListener[i].OnValuesChanged(this);
		}

		LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
	}

	protected override void OnEnable()
    {
		base.OnEnable();
		// Only the immediate parent is searched, not further ancestors, so a child nested one
		// level deeper is not summed.
		ParentWeightedLayoutElement parent = transform.parent.GetComponent<ParentWeightedLayoutElement>();
		if (parent != null)
		{
			parent.AddChild(this);
		}
	}

	protected override void OnDisable()
	{
		// The element unregisters before base.OnDisable, so the parent recomputes its totals
		// without this element.
		ParentWeightedLayoutElement parent = transform.parent.GetComponent<ParentWeightedLayoutElement>();
		if (parent != null)
		{
			parent.RemoveChild(this);
		}
		base.OnDisable();
	}
}
