using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ExternalTools.Common.Tools
{
    /// <summary>
    /// Rebuilds the layout groups nested under it deepest first, so each parent sizes from its
    /// children's final sizes. It runs at the end of a frame where its hierarchy or size changed,
    /// or at once through Rebuild; disable it while a script animates the sizes.
    /// </summary>
    public class ComplexLayout : MonoBehaviour
    {
        private readonly List<LayoutGroup> m_groups = new List<LayoutGroup>();
        private bool m_bDirty = true;

        public void Rebuild()
        {
            GetComponentsInChildren(false, m_groups);
            // Children come after their parent in the list, so walking it backwards does the
            // deepest groups first.
            for (int i = m_groups.Count - 1; i >= 0; i--)
                LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)m_groups[i].transform);
            m_bDirty = false;
        }

        private void OnTransformChildrenChanged()
        {
            m_bDirty = true;
        }

        private void OnRectTransformDimensionsChange()
        {
            m_bDirty = true;
        }

        private void LateUpdate()
        {
            if (m_bDirty)
                Rebuild();
        }
    }
}
