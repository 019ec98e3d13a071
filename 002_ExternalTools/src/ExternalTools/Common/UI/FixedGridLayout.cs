/*
 * Lays out the active, non-ignored children of a RectTransform as a Unity layout group, in a grid
 * with nCount cells along the fill direction. Every event that can change the result calls
 * SetDirty: enabling, changes to the child list, animated properties, resizing a root group, and
 * each property setter. SetDirty marks the RectTransform for rebuild, and the layout system then
 * calls SetLayoutHorizontal and SetLayoutVertical. Each pass rebuilds the child list and walks it
 * with two counters: n1 for the position inside the current row or column, n2 for that row or
 * column. Along the fill direction a cell spans an equal anchor fraction of the parent; across it,
 * a cell has a fixed size plus spacing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

/// <summary>
/// Layout a grid with a fixed number of elements
/// Use it by attatching it to a parent component with RectTransform
/// Code inspired from Unity's GridLayout
/// </summary>
namespace ExternalTools.Common.UI
{
    /// <summary>
    /// Layout element of a RectTransform in a fixed number of cells
    /// </summary>
    [AddComponentMenu("Layout/lw/Fixed Grid Layout", 140)]
    [ExecuteInEditMode]
    public class FixedGridLayout : UIBehaviour, ILayoutGroup
    {
        public enum Direction
        {
            /// <summary>
            /// Fill cells row by row, from left to right
            /// </summary>
            Horizontal = 0,  

            /// <summary>
            /// Fill cells column by column, from top to bottom
            /// </summary>
            Vertical = 1    
        }

        /// <summary>
        /// The fill direction also decides which pivot axis the tracker drives on each child.
        /// </summary>
        [SerializeField] protected Direction m_Order = Direction.Horizontal;
        [SerializeField] [Tooltip("Distance in pixels separating elements")]
        protected float m_Spacing = 0;
        [SerializeField] [Tooltip("Distance in pixels separating elements")]
        protected float m_Offset = 0;

        /// <summary>
        /// Cells per row (Horizontal) or per column (Vertical); the nCount setter and SetDirty
        /// raise it to at least 1, which keeps 1f / nCount finite.
        /// </summary>
        [SerializeField] protected int m_Count = 1;
        /// <summary>
        /// Fixed cell extent across the fill direction: the height of a row for Horizontal, the
        /// width of a column for Vertical.
        /// </summary>
        [SerializeField] protected float m_Size = 1f;
        /// <summary>
        /// Inset at each cell edge along the fill direction; the layout passes halve it on inner
        /// edges.
        /// </summary>
        [SerializeField] protected float m_itemSpacing = 0f;

        /// <summary>
        /// Marks the child properties this layout writes as driven, so the editor treats them as
        /// controlled; it is cleared before each pass and on disable and destroy.
        /// </summary>
        private DrivenRectTransformTracker m_drtt;

        /// <summary>
        /// Order in which cells are filled
        /// </summary>
        public Direction order { get { return m_Order; } set { m_Order = value; SetDirty(); } }
        /// <summary>
        /// Spacing in pixels between cells
        /// </summary>
        public float spacing { get { return m_Spacing; } set { m_Spacing = value; SetDirty(); } }
        public float offset { get { return m_Offset; } set { m_Offset = value; SetDirty(); } }

        /// <summary>
        /// Number of cell in the corresponding direction depending on "order" property
        /// </summary>
        public int nCount { get { return m_Count; } set { m_Count = Math.Max(value, 1); SetDirty(); } }
        /// <summary>
        /// The size of each cell computed by the layout.
        /// </summary>
        public float size { get { return m_Size; } set { m_Size = value; SetDirty(); } }

        public float itemSpacing { get { return m_itemSpacing; } set { m_itemSpacing = value; SetDirty(); } }

        /// <summary>
        /// True when no parent has an ILayoutGroup; only then does OnRectTransformDimensionsChange
        /// mark this layout dirty.
        /// </summary>
        private bool isRootLayoutGroup
        {
            get
            {
                if (transform.parent == null)
                    return true;
                return transform.parent.GetComponent(typeof(ILayoutGroup)) == null;
            }
        }

        /// <summary>
        /// Min size equals preferred size and flexible size is 0, so a parent layout gives this
        /// group exactly its preferred size and no share of extra space.
        /// </summary>
        public float minWidth { get { return preferredWidth; } }
        /// <summary>
        /// Rows or columns needed are ceil(children / nCount), each size long, with spacing before,
        /// between and after them. Example: 7 children, nCount 3, size 50, spacing 10 gives n = 3
        /// and 3*50 + 4*10 = 190. Width and height use the same formula.
        /// </summary>
        public float preferredWidth
        {
            get
            {
                var n = Mathf.Ceil(GetAffectedChildren().Length / (float) nCount);
                return size * n + (n + 1) * spacing;
            }
        }
        public float flexibleWidth { get { return 0; } }
        public float minHeight { get { return preferredHeight; } }
        public float preferredHeight
        {
            get
            {
                var n = Mathf.Ceil(GetAffectedChildren().Length / (float) nCount);
                return size * n + (n + 1) * spacing;
            }
        }
        public float flexibleHeight { get { return 0; } }

        public int layoutPriority { get { return 0; } }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }

        /// <summary>
        /// Releases the driven properties, then queues one more rebuild so the hierarchy is laid
        /// out again without this group.
        /// </summary>
        protected override void OnDisable()
        {
            m_drtt.Clear();
            LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
            base.OnDisable();
        }

        protected override void OnDidApplyAnimationProperties()
        {
            SetDirty();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            if (isRootLayoutGroup)
                SetDirty();
        }

        protected void OnTransformChildrenChanged()
        {
            SetDirty();
        }

        protected override void Awake()
        {
            base.Awake();
            SetDirty();
        }

        /// <summary>
        /// Called by the layout system to calculate the horizontal layout size.
        /// Also see ILayoutElement
        /// </summary>
        public virtual void SetLayoutHorizontal()
        {
            // The child list is rebuilt on every pass, so activation or ignoreLayout changes since
            // the last pass take effect here.
            var children = GetAffectedChildren();

            m_drtt.Clear();
            int n1 = 0; // Count in order axis
            int n2 = 0; // Count in child axis
            int i = 0;
            // Fraction of the parent covered by one cell along the fill direction; with nCount 4
            // it is 0.25.
            float onePercent = 1f / nCount;

            for (; i < children.Length; i++)
            {
                // Drives anchors, anchored position and size on every child, plus the pivot axis
                // this layout pins: Y for Horizontal, X for Vertical.
                m_drtt.Add(this, children[i],
                    DrivenTransformProperties.Anchors | DrivenTransformProperties.AnchoredPosition | (m_Order == Direction.Horizontal ? DrivenTransformProperties.PivotY : DrivenTransformProperties.PivotX)
                    | DrivenTransformProperties.SizeDelta);

                // Horizontal order sets x from anchors: cell n1 spans n1/nCount to (n1+1)/nCount
                // of the parent width, so nCount 4 and n1 = 2 give 0.5 to 0.75.
                if (m_Order == Direction.Horizontal)
                {
                    children[i].pivot = new Vector2(children[i].pivot.x, 1f);
                    children[i].anchorMin = new Vector2(n1 * onePercent, children[i].anchorMin.y);
                    children[i].anchorMax = new Vector2((n1 + 1) * onePercent, children[i].anchorMin.y);

                    children[i].offsetMin = new Vector2(m_itemSpacing, 0);
                    children[i].offsetMax = new Vector2(-m_itemSpacing, 0);

                    // Inner edges replace the full gap with half the itemSpacing, so two
                    // neighbours are itemSpacing apart; the first and last cells in a row keep
                    // the full gap on their outer side, as SetLayoutVertical sets them.
                    if (n1 != 0)
                        children[i].offsetMin = new Vector2(m_itemSpacing * .5f, 0);
                    if (n1 != nCount - 1)
                        children[i].offsetMax = new Vector2(-m_itemSpacing * .5f, 0);

                    // Height is fixed to size; the width left by the offsets is reduced further by
                    // offset.
                    children[i].sizeDelta = new Vector2(children[i].sizeDelta.x - offset, size);

                    // Once n1 reaches nCount, the next child starts the next row or column,
                    // counted by n2.
                    n1++;
                    if (n1 == nCount)
                    {
                        n1 = 0;
                        n2++;
                    }
                }
                else
                {
                    // Vertical order sets x from position: with pivot and anchors at x = 0, column
                    // n2 sits at n2*size + (n2+1)*spacing, so size 50 and spacing 10 put column 1
                    // at 110.
                    children[i].pivot = new Vector2(0, children[i].pivot.y);
                    children[i].anchorMin = new Vector2(0, children[i].anchorMin.y);
                    children[i].anchorMax = new Vector2(0, children[i].anchorMax.y);
                    children[i].anchoredPosition = new Vector2(n2 * size + (n2 + 1) * spacing, children[i].anchoredPosition.y);
                    // Rebuilding localPosition from x and y alone sets its z to 0.
                    children[i].localPosition = new Vector3(children[i].localPosition.x, children[i].localPosition.y);
                    children[i].sizeDelta = new Vector2(size, children[i].sizeDelta.y - offset);

                    n1++;
                    if (n1 == nCount)
                    {
                        n1 = 0;
                        n2++;
                    }
                }
            }
        }

        /// <summary>
        /// Called by the layout system to calculate the vertical layout size.
        /// Also see ILayoutElement
        /// </summary>
        public virtual void SetLayoutVertical()
        {
            // Uses the same walk and counters as SetLayoutHorizontal but writes the y axis; each
            // child's rect comes from the two passes together.
            var children = GetAffectedChildren();

            m_drtt.Clear();
            int n1 = 0; // Count in order axis
            int n2 = 0; // Count in child axis
            int i = 0;
            float onePercent = 1f / nCount;
            for (; i < children.Length; i++)
            {
                m_drtt.Add(this, children[i], DrivenTransformProperties.Anchors | DrivenTransformProperties.AnchoredPosition | (m_Order == Direction.Horizontal ? DrivenTransformProperties.PivotY : DrivenTransformProperties.PivotX)
                    | DrivenTransformProperties.SizeDelta);

                // Horizontal order hangs rows from the top edge, with anchors and pivot at y = 1.
                // Row n2 goes to -(n2*size + (n2+1)*spacing), so size 50 and spacing 10 put row 1
                // at -110.
                if (m_Order == Direction.Horizontal)
                {
                    children[i].pivot = new Vector2(children[i].pivot.x, 1f);
                    children[i].anchorMin = new Vector2(children[i].anchorMin.x, 1f);
                    children[i].anchorMax = new Vector2(children[i].anchorMax.x, 1f);

                    // This pass uses the full gap on the outer edges and half on the inner ones,
                    // the same as SetLayoutHorizontal.
                    children[i].offsetMin = new Vector2(m_itemSpacing, 0);
                    children[i].offsetMax = new Vector2(-m_itemSpacing, 0);

                    if (n1 != 0)
                        children[i].offsetMin = new Vector2(m_itemSpacing * .5f, 0);
                    if (n1 != nCount - 1)
                        children[i].offsetMax = new Vector2(-m_itemSpacing * .5f, 0);

                    children[i].anchoredPosition = new Vector2(children[i].anchoredPosition.x, -n2 * size + (-n2 - 1) * spacing);
                    children[i].localPosition = new Vector3(children[i].localPosition.x, children[i].localPosition.y);
                    children[i].sizeDelta = new Vector2(children[i].sizeDelta.x - offset, size);

                    n1++;
                    if (n1 == nCount)
                    {
                        n1 = 0;
                        n2++;
                    }
                }
                else
                {
                    // Vertical order gives cell n1 the n1-th slice from the top, with anchors from
                    // 1-(n1+1)/nCount to 1-n1/nCount; nCount 4 and n1 = 0 give 0.75 to 1.
                    children[i].pivot = new Vector2(0, children[i].pivot.y);
                    children[i].anchorMin = new Vector2(children[i].anchorMin.x, 1 - (n1 + 1) * onePercent);
                    children[i].anchorMax = new Vector2(children[i].anchorMin.x, 1 - n1 * onePercent);

                    // Applies the same full outer and half inner itemSpacing insets as the
                    // horizontal order, on the y axis.
                    children[i].offsetMin = new Vector2(0, m_itemSpacing);
                    children[i].offsetMax = new Vector2(0, -m_itemSpacing);

                    if (n1 != 0)
                        children[i].offsetMin = new Vector2(0, m_itemSpacing * .5f);
                    if (n1 != nCount - 1)
                        children[i].offsetMax = new Vector2(0, -m_itemSpacing * .5f);


                    // The x position is written again here because changing the offsets above also
                    // shifts anchoredPosition.
                    children[i].anchoredPosition = new Vector2(n2 * size + (n2 + 1) * spacing, children[i].anchoredPosition.y);
                    children[i].localPosition = new Vector3(children[i].localPosition.x, children[i].localPosition.y);
                    children[i].sizeDelta = new Vector2(size, children[i].sizeDelta.y - offset);

                    n1++;
                    if (n1 == nCount)
                    {
                        n1 = 0;
                        n2++;
                    }
                }
            }
        }

        /// <summary>
        /// Returns direct children that are active in the hierarchy and are not marked by an
        /// ILayoutIgnorer with ignoreLayout set, in sibling order; that order decides each child's
        /// cell.
        /// </summary>
        RectTransform[] GetAffectedChildren()
        {
            List<RectTransform> children = new List<RectTransform>();

            for (int i = 0; i < transform.childCount; i++)
            {
                if (transform.GetChild(i).gameObject.activeInHierarchy == true)
                {
                    ILayoutIgnorer cmp = transform.GetChild(i).gameObject.GetComponent<ILayoutIgnorer>();

                    if (cmp == null || cmp.ignoreLayout == false)
                        children.Add(transform.GetChild(i) as RectTransform);
                }
            }

            return children.ToArray();
        }

        protected override void OnDestroy()
        {
            m_drtt.Clear();
            base.OnDestroy();
            SetLayoutHorizontal();
            SetLayoutVertical();
        }

        #region	Editor

        /// <summary>
        /// Does nothing while inactive, so setter changes made on a disabled layout apply at the
        /// next OnEnable. Otherwise it raises m_Count to at least 1 and queues a rebuild.
        /// </summary>
        protected void SetDirty()
        {
            if (!IsActive())
                return;

            m_Count = Math.Max(m_Count, 1);

            LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
        }

        /// <summary>
        /// Left empty because the min and preferred properties compute sizes on demand from the
        /// current children.
        /// </summary>
        public void CalculateLayoutInputHorizontal()
        {
        }

        public void CalculateLayoutInputVertical()
        {
        }

        #endregion
    }
}
