/*
 * Lays out child BoxSizingTransform components on a 12-column grid, giving each one its
 * horizontalFit columns, a vertical position and a height, and can write the total height into a
 * LayoutElement. Recalculate collects the children that belong to this grid and orders them by the
 * sort mode. It then walks them left to right and wraps to a new line whenever the running column
 * count passes 12. In MultiLines mode it instead packs Width-by-Height boxes into a three-row
 * occupancy array. The anchors and pivots it sets are registered with a
 * DrivenRectTransformTracker, and bRecalculating stops the Unity callbacks from re-entering
 * Recalculate while it runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ExternalTools.Common.UI.BoxSizing
{
    /// <summary>
    /// The BoxSizingGrid is meant to be used along side the BoxSizingTransform on the layout parents.
    /// This Class is only here to manage the alignment of elements, and their spacing.
    /// 
    /// The line spacing is also managed here.
    /// </summary>
    [DisallowMultipleComponent, ExecuteAlways, RequireComponent(typeof(RectTransform))]
    public class BoxSizingGrid : UIBehaviour, ILayoutGroup, ILayoutController
    {

        public enum BoxSizingGridMode
        {
            FixedHeight,
            ChildExpandToHeight,
            FirstElementInRowHeight,
            MultiLines,
        }
        public enum BoxSizingGridSortMode
        {
            None,
            LongerFirst,
            SortOrder
        }

        /// <summary>
        /// MultiLines, which the tooltip does not describe, packs boxes that span several rows,
        /// each row fixedHeight tall.
        /// </summary>
        [HeaderAttribute("BoxSizingGrid"), SerializeField,
         Tooltip(
            "FixedHeight : All element will have the defined height" +
            "\n\n" +
            "ChildExpandToHeight : All line will have the same height, and they will be calculated from the rect height of this game object." +
            "\n\n" +
            "FirstElementInRowHeight : All element in a line will have the height of the first element in the line"
        )]
        public BoxSizingGridMode ElementHeightMode;

        [SerializeField, Tooltip(
            "None : Element are not sorted" +
            "\n\n" +
            "LongerFirst : Element are sorted by how long there BoxSizingTransform is, putting the longest one first."
        )]
        public BoxSizingGridSortMode ElementSortMode;

        /// <summary>
        /// Added to the anchoredPosition of every placed child; setting Offset runs Recalculate at
        /// once.
        /// </summary>
        [SerializeField]
        private Vector2 _offset = Vector2.zero;
        public Vector2 Offset
        {
            get { return _offset; }
            set
            {
                _offset = value;
                Recalculate();
            }
        }

        /// <summary>
        /// When true and the mode is not ChildExpandToHeight, Recalculate writes the content height
        /// into layoutElement.preferredHeight.
        /// </summary>
        [SerializeField, HideInInspector]
        private bool UpdateLayoutElementPreferedHeight = true;

        /// <summary>
        /// Rebuilt on every Recalculate with the children this grid places, in placement order.
        /// </summary>
        private List<BoxSizingTransform> boxSizingTransforms = new List<BoxSizingTransform>();
        private RectTransform rt;
        public RectTransform RectTransform
        {
            get
            {
                if (rt == null)
                    rt = GetComponent<RectTransform>();
                return rt;
            }
        }

        /// <summary>
        /// Vertical gap in pixels between lines, limited to 0 to 100 in the inspector.
        /// </summary>
        [SerializeField, Range(0, 100)]
        private float LineSpacing;
        [SerializeField]
        private LayoutElement layoutElement;
        public LayoutElement LayoutElement => layoutElement;

        /// <summary>
        /// Row height in FixedHeight and MultiLines modes; a MultiLines box h rows tall gets h rows
        /// plus the h - 1 spacings between them.
        /// </summary>
        [SerializeField, HideInInspector]
        private float fixedHeight = 50;

        /// <summary>
        /// True while Recalculate runs, so the callbacks below do not start it again.
        /// </summary>
        private bool bRecalculating = false;

        /// <summary>
        /// Height of a single line, in pixels.
        /// </summary>
        public float height => fixedHeight;

        /// <summary>
        /// Records the properties this grid drives so Unity shows them as controlled; OnDisable
        /// releases them.
        /// </summary>
        private DrivenRectTransformTracker m_drtt;
        protected override void Awake()
        {
            rt = GetComponent<RectTransform>();
            base.Awake();
        }
        public virtual void Recalculate()
        {
            bRecalculating = true;
            // The grid's own pivot Y is set to 1 in the loop below, so child positions measured
            // down from the top edge with -y line up.
            m_drtt.Add(this, RectTransform, DrivenTransformProperties.PivotY);
            boxSizingTransforms.Clear();

            List<GameObject> gos = new List<GameObject>();

            foreach (var bt in GetComponentsInChildren<BoxSizingTransform>(false))
            {
                // Takes only children whose nearest BoxSizingGrid above their parent is this one,
                // so boxes inside a nested grid are left to that grid; gos skips a second
                // component on the same object.
                if (bt.transform != transform && bt.transform.parent.GetComponentInParent<BoxSizingGrid>() == this && !gos.Contains(bt.gameObject))
                {
                    gos.Add(bt.gameObject);
                    boxSizingTransforms.Add(bt);
                }
            }

            // Groups children by Width and moves each group to the end of the sibling list, from
            // width 12 down to 1, so the widest come first in the hierarchy; widths outside 1 to
            // 12 are not moved. The list placed below keeps the order collected above, so the new
            // sibling order takes effect on the next Recalculate.
            if (ElementSortMode == BoxSizingGridSortMode.LongerFirst)
            {
                Dictionary<int, List<BoxSizingTransform>> sortedTransforms = new Dictionary<int, List<BoxSizingTransform>>();

                foreach (var transform in boxSizingTransforms)
                {
                    if (sortedTransforms.ContainsKey(transform.Width))
                    {
                        sortedTransforms[transform.Width].Add(transform);
                    }
                    else
                    {
                        List<BoxSizingTransform> list = new List<BoxSizingTransform>
                        {
                            transform
                        };
                        sortedTransforms.Add(transform.Width, list);
                    }
                }

                for (int i = 12; i > 0; --i)
                {
                    if (sortedTransforms.ContainsKey(i))
                    {
                        foreach (var transform in sortedTransforms[i])
                        {
                            transform.RectTransform.SetAsLastSibling();
                        }
                    }
                }
            }
            else if (ElementSortMode == BoxSizingGridSortMode.SortOrder)
            {
                // Ascending by Order; List.Sort is not stable, so children with equal Order can
                // end up in either relative order.
                boxSizingTransforms.Sort((BoxSizingTransform a, BoxSizingTransform b) => a.Order.CompareTo(b.Order));
            }

            int x = 0; // number of dots we put on the line
            float y = 0; // the height to add for the next line
            int lines = 1;     // number of lines auto detected
            float lineHeightExpanded = 0.0f;
            // -1 means no line height has been chosen yet; ChildExpandToHeight never sets it and
            // uses lineHeightExpanded instead.
            float lineHeight = -1;
            if (_multiLinesFillArray == null)
            {
                // 3 rows of 12 cells stored row by row: cell (x, y) is element x + y * 12.
                _multiLinesFillArray = new bool[3 * 12];
            }
            // Cleared on every run, so MultiLines packing always starts from an empty top row.
            ResetMultiLinesFillArray();

            // if ChildExpandOfHeight we need to calculate how many lines we have and then the real height of each lines.
            if (ElementHeightMode == BoxSizingGridMode.ChildExpandToHeight)
            {
                // Counting pass over the fits left from the previous run, including locked
                // children; a new line starts when the sum passes 12, e.g. widths 6, 6, 4 give 2
                // lines.
                foreach (var bt in boxSizingTransforms)
                {
                    x += bt.horizontalFit.y - bt.horizontalFit.x;
                    if (x > 12)
                    {
                        lines++;
                        x = bt.horizontalFit.y - bt.horizontalFit.x;
                    }
                }

                if (lines > 0)
                {
                    // e.g. a rect 300 high with 2 lines and LineSpacing 20 gives (300 - 20) / 2 =
                    // 140 per line.
                    float spacingHeight = (lines - 1) * LineSpacing;
                    lineHeightExpanded = (RectTransform.rect.height - spacingHeight) / lines;
                }

                x = 0;
            }
            for (int i = 0; i < boxSizingTransforms.Count; ++i)
            {
                BoxSizingTransform bt = boxSizingTransforms[i];
                // Locked children keep their fit and position and do not advance x or y.
                if (bt.LockPosition)
                {
                    // Pass
                }
                else
                {
                    // We figure out if the object with go in the same line or next line first.
                    int x2 = 0;
                    if (ElementHeightMode == BoxSizingGridMode.MultiLines)
                    {
                        // w and h are counted in grid cells: Width columns by Height rows.
                        int w = bt.Width;
                        int h = bt.Height;

                        // we find the first free slot that can contain the box
                        int firstPlaceFreeForBox = GetMultiLinesFirstPlaceForBox(w, h);

                        int startX = 0;
                        // if we could not find then go down
                        if (firstPlaceFreeForBox < 0)
                        {
                            // reset array, go down two line
                            ResetMultiLinesFillArray();
                            // Neither of the first two rows has room, so occupancy is cleared, y
                            // moves past both rows, and the box goes at column 0 of the new top
                            // row.
                            y += (fixedHeight + LineSpacing) * 2;
                        }
                        else
                        {
                            // will go down one line if we have to
                            startX = firstPlaceFreeForBox % 12;
                            // A slot in the second row (index 12 to 23) shifts occupancy up one
                            // row and moves y down one line, so the box is always filled into row
                            // 0; e.g. index 15 gives startX 3 with one shift.
                            if ((firstPlaceFreeForBox / 12) > 0)
                            {
                                ShiftMultiLines();
                                y += fixedHeight + LineSpacing;
                            }
                        }
                        x2 = startX;
                        x = startX + w;

                        // Marks w by h cells starting at (startX, 0); rows past the third are not
                        // stored.
                        FillMultiLinesAtPlaceForBox(startX, 0, w, h);
                        // e.g. h = 2 with fixedHeight 50 and LineSpacing 10 gives 50 * 2 + 10 =
                        // 110.
                        lineHeight = fixedHeight * h + LineSpacing * (h - 1);
                    }
                    else
                    {
                        // Chosen once, from the first child placed; in FirstElementInRowHeight it
                        // is then replaced on each wrap by the height of the child that starts the
                        // new line.
                        if (lineHeight == -1)
                            switch (ElementHeightMode)
                            {
                                case BoxSizingGridMode.FirstElementInRowHeight:
                                    lineHeight = bt.RectTransform.rect.height;
                                    break;
                                case BoxSizingGridMode.FixedHeight:
                                    lineHeight = fixedHeight;
                                    break;
                            }

                        x2 = x;
                        x += bt.Width;
                        // A child that would pass column 12 wraps: y moves down by the line height
                        // plus spacing and the child starts at column 0, e.g. widths 8 then 6 give
                        // the second child the fit (0, 6).
                        if (x > 12)
                        {
                            switch (ElementHeightMode)
                            {
                                case BoxSizingGridMode.ChildExpandToHeight:
                                    y += lineHeightExpanded + LineSpacing;
                                    break;
                                case BoxSizingGridMode.FirstElementInRowHeight:
                                    lines++;
                                    y += lineHeight + LineSpacing;
                                    lineHeight = bt.RectTransform.rect.height;
                                    break;
                                case BoxSizingGridMode.FixedHeight:
                                    lines++;
                                    y += lineHeight + LineSpacing;
                                    lineHeight = fixedHeight;
                                    break;
                            }
                            x2 = 0;
                            x = bt.Width;
                        }
                    }

                    // horizontalFit is the column range BoxSizingTransform turns into horizontal
                    // anchors; this grid itself sets only the vertical side.
                    bt.horizontalFit = new Vector2Int(x2, x);

                    RectTransform rtt = bt.RectTransform;
                    if (ElementHeightMode == BoxSizingGridMode.ChildExpandToHeight)
                    {
                        rtt.SetHeight(lineHeightExpanded);
                    }
                    else
                    {
                        rtt.SetHeight(lineHeight);
                    }

                    // Top anchors and a top pivot make anchoredPosition.y measure from the grid's
                    // top edge, so -y puts the child y pixels down.
                    rtt.anchorMin = new Vector2(rtt.anchorMin.x, 1);
                    rtt.anchorMax = new Vector2(rtt.anchorMax.x, 1);
                    rtt.pivot = new Vector2(rtt.pivot.x, 1);
                    m_drtt.Add(bt.gameObject, bt.RectTransform, DrivenTransformProperties.AnchorMinY | DrivenTransformProperties.AnchorMaxY | DrivenTransformProperties.PivotY);

                    RectTransform.pivot = new Vector2(RectTransform.pivot.x, 1);
                    rtt.anchoredPosition = new Vector2(rtt.anchoredPosition.x, -y) + _offset;
                }
            }

            // Height is y plus one more line and its spacing, doubled when the MultiLines second
            // row is in use; other modes never fill that array, so the factor is 1. e.g.
            // FixedHeight 50, spacing 10 and y 120 give 180.
            if (UpdateLayoutElementPreferedHeight)
            {
                if (ElementHeightMode != BoxSizingGridMode.ChildExpandToHeight && layoutElement != null)
                {
                    bool isSecondLineUsed = IsSecondLineUsed();
                    int heightMultiplier = isSecondLineUsed ? 2 : 1;
                    float lastLineHeight = (ElementHeightMode == BoxSizingGridMode.FirstElementInRowHeight && lineHeight >= 0) ? lineHeight : fixedHeight;
                    layoutElement.preferredHeight = y + (lastLineHeight + LineSpacing) * heightMultiplier;
                }
            }

            bRecalculating = false;
        }

        // occupancy of three lines of 12 cells each
        private bool[] _multiLinesFillArray;
        private void ResetMultiLinesFillArray()
        {
            for (int i = 0; i < _multiLinesFillArray.Length; ++i)
            {
                _multiLinesFillArray[i] = false;
            }
        }
        /// <summary>
        /// Row-major lookup; x must be 0 to 11 and y 0 to 2.
        /// </summary>
        private bool GetMultiLinesValueAt(int x, int y)
        {
            return _multiLinesFillArray[x + y * 12];
        }
        private void SetMultiLinesValueAt(int x, int y, bool value)
        {
            _multiLinesFillArray[x + y * 12] = value;
        }
        /// <summary>
        /// Scans row 0 and then row 1, left to right, returning x + y * 12 for the first fit or -1;
        /// row 2 is never a starting row but can hold the lower part of a box that starts in row 1.
        /// </summary>
        private int GetMultiLinesFirstPlaceForBox(int w, int h)
        {
            // start by checking if we have one free for two lines
            for (int y = 0; y < 2; ++y)
            {
                for (int x = 0; x < 12; ++x)
                {
                    if (IsMultiLinesFreeAtPlaceForBox(x, y, w, h))
                    {
                        return x + y * 12;
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// Used after placement to decide whether the preferred height counts a second line.
        /// </summary>
        private bool IsSecondLineUsed()
        {
            for (int x = 0; x < 12; ++x)
            {
                if (GetMultiLinesValueAt(x, 1))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Cells past column 11 fail. Cells past row 2 fail too.
        /// </summary>
        private bool IsMultiLinesFreeAtPlaceForBox(int startX, int startY, int w, int h)
        {
            for (int y = 0; y < h; ++y)
            {
                for (int x = 0; x < w; ++x)
                {
                    int x2 = startX + x;
                    if (x2 >= 12)
                    {
                        return false;
                    }
                    int y2 = startY + y;
                    if (y2 >= 3 || GetMultiLinesValueAt(x2, y2))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Rows past index 2 are skipped; columns are not bounds-checked here.
        /// </summary>
        private void FillMultiLinesAtPlaceForBox(int startX, int startY, int w, int h)
        {
            for (int y = 0; y < h && startY + y < 3; ++y)
            {
                for (int x = 0; x < w; ++x)
                {
                    int x2 = startX + x;
                    int y2 = startY + y;
                    SetMultiLinesValueAt(x2, y2, true);
                }
            }
        }
        /// <summary>
        /// Moves rows 1 and 2 up one row and clears row 2, so row 0 always stands for the line at
        /// the current y.
        /// </summary>
        private void ShiftMultiLines()
        {
            for (int x = 0; x < 12; ++x)
            {
                // we copy the second line value into the first line
                bool first = GetMultiLinesValueAt(x, 1);
                SetMultiLinesValueAt(x, 0, first);
                // we copy the third line value into the second line
                bool second = GetMultiLinesValueAt(x, 2);
                SetMultiLinesValueAt(x, 1, second);
                // we free the third line
                SetMultiLinesValueAt(x, 2, false);
            }
        }

        /// <summary>
        /// Releases the driven properties so they can be edited again, and marks the layout for a
        /// rebuild.
        /// </summary>
        protected override void OnDisable()
        {
            m_drtt.Clear();
            LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
            base.OnDisable();
        }

        /// <summary>
        /// Each of these callbacks re-runs the layout unless it fires during a Recalculate.
        /// </summary>
        protected override void OnCanvasGroupChanged()
        {
            base.OnCanvasGroupChanged();
            if (!bRecalculating)
                Recalculate();
        }


        protected override void OnCanvasHierarchyChanged()
        {
            base.OnCanvasHierarchyChanged();
            if (!bRecalculating)
                Recalculate();
        }

        protected override void OnDidApplyAnimationProperties()
        {
            base.OnDidApplyAnimationProperties();
            if (!bRecalculating)
                Recalculate();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            if (!bRecalculating)
                Recalculate();
        }

        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
            if (!bRecalculating)
                Recalculate();
        }
        protected override void Start()
        {
            base.Start();
            if (!bRecalculating)
                Recalculate();
        }

        /// <summary>
        /// Left empty: columns come from horizontalFit and BoxSizingTransform.
        /// </summary>
        public void SetLayoutHorizontal()
        {

        }
        /// <summary>
        /// Called by Unity's layout rebuild; unlike the callbacks, it does not check
        /// bRecalculating.
        /// </summary>
        public void SetLayoutVertical()
        {
            Recalculate();
        }

        public Vector2 target => _target;
        private Vector2 _target = Vector2.zero;
    }
}
