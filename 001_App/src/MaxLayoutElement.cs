/*
 * Layout element whose preferred width and height come from the other layout elements on the same
 * GameObject, capped at a maximum when the matching flag is set. Both getters refill a shared list
 * each time they are read. Only MaxHeight can be changed from code, and a change marks the layout
 * dirty.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MaxLayoutElement : LayoutElement
{
    [SerializeField] private bool m_UseMaxWidth = false;
    [SerializeField] private float m_MaxWidth = 100f;

    [SerializeField] private bool m_UseMaxHeight = false;
    [SerializeField] private float m_MaxHeight = 100f;
    
    private readonly List<ILayoutElement> _elements = new List<ILayoutElement>();

    public float MaxHeight
    {
        get => m_MaxHeight;
        set
        {
            if (Mathf.Approximately(m_MaxHeight, value)) return;
            m_MaxHeight = value;
            SetDirty();
        }
    }
    
    private float GetPreferredWidthWithoutSelf()
    {
        _elements.Clear();
        GetComponents(_elements);
        // Starting below zero and then clamping to zero returns 0 when there is no other layout
        // element.
        float max = -1f;
     
        foreach (var e in _elements)
        {
            // Skipping itself keeps this getter from reading its own preferred size and recursing
            // without end.
            if (e == (ILayoutElement)this) continue;
            max = Mathf.Max(max, e.preferredWidth);
        }

        return Mathf.Max(0f, max);
    }
    
    private float GetPreferredHeightWithoutSelf()
    {
        _elements.Clear();
        GetComponents(_elements);
        float max = -1f;

        foreach (var e in _elements)
        {
            if (e == (ILayoutElement)this) continue;
            max = Mathf.Max(max, e.preferredHeight);
        }

        return Mathf.Max(0f, max);
    }
    
    public override float preferredWidth
    {
        get
        {
            float basePref = GetPreferredWidthWithoutSelf(); // <-- on utilise "les autres"
            if (!m_UseMaxWidth) return basePref;
            // For example, another element preferring 250 with a cap of 100 yields 100.
            return Mathf.Min(basePref, m_MaxWidth);
        }
    }

    public override float preferredHeight
    {
        get
        {
            float basePref = GetPreferredHeightWithoutSelf(); // <-- on utilise "les autres"
            if (!m_UseMaxHeight) return basePref;
            return Mathf.Min(basePref, m_MaxHeight);
        }
    }
}
