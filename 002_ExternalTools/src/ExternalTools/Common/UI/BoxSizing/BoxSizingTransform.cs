using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ExternalTools.Common.UI.BoxSizing
{
    /// <summary>
    /// The BoxSizingTransform is created so we can have elements in the same line of different size. It's
    /// a lot like the Vertical/Horizontal/Grid layoutgroup. By setting an hfit with a start and end like
    /// x = 0, x = 6 we have a size of 6 on this object. This object will have its rect set so it can fit
    /// it's area, and have a margin on the side. 
    /// 
    /// (There are some settings to make sure the margin is good on the edges, because when we have [0-3] for
    ///  example we dont want the same margin as a [0-12] so there is an interpolation to make the transition).
    ///  
    /// DrivenRectTransform is used for dynamic anchoring. IT means this script CAN break the object's default
    /// anchoring by specific request.
    /// 
    /// </summary>
    [ExecuteInEditMode, RequireComponent(typeof(RectTransform))]
    public class BoxSizingTransform : UIBehaviour
    {
        /// <summary>
        /// width in pixels
        /// </summary>
        public int maxWidth = -488;

        [UnityEngine.Serialization.FormerlySerializedAs("_horizontalFit"), UnityEngine.Serialization.FormerlySerializedAs("horizontalFit")]
        public Vector2Int horizontalFit = new Vector2Int(0, 12);

        public int Height = 1;

        /// <summary>
        /// Sort key used only when the grid's sort mode is SortOrder.
        /// </summary>
        public int Order = -1;

        public int Width => horizontalFit.y - horizontalFit.x;
        public int Offset => horizontalFit.x;

        public bool LockPosition = false;
        public RectTransform moveTarget;

        [Tooltip("Parameters settings for BoxSizingTransform, if null will use default value")]
        public BoxSizingParameters boxSizingParametersSetting;

        public enum AutoVerticalAlign
        {
            None,
            Top,
            Bottom
        }

        private DrivenRectTransformTracker m_drtt;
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

        protected override void Awake()
        {
            rt = GetComponent<RectTransform>();
            base.Awake();
        }

        private bool bRecalculating = false;

        /// <summary>
        /// Sets the horizontal anchors to horizontalFit / 12 and the side offsets from the padding
        /// and spacing settings. Height and Y are left to BoxSizingGrid.
        /// </summary>
        void Recalculate()
        {
            m_drtt.Add(this, RectTransform, DrivenTransformProperties.AnchoredPositionX | DrivenTransformProperties.AnchorMinX | DrivenTransformProperties.AnchorMaxX | DrivenTransformProperties.SizeDeltaX);

            // cache
            // Not sure we can get rid of this.
            if (rt == null)
            {
                rt = GetComponent<RectTransform>();
            }

            bRecalculating = true;
            // this must be before our code, cause it will reset ourself...
            base.OnCanvasGroupChanged();

            int horizontalPaddingSetting = BoxSizingParameters.horizontalPadding;
            float halfSpacingSetting = BoxSizingParameters.halfSpacing;
            if (boxSizingParametersSetting != null)
            {
                horizontalPaddingSetting = boxSizingParametersSetting.HorizontalPaddingSetting;
                halfSpacingSetting = boxSizingParametersSetting.HalfSpacingSetting;
            }

            // padding
            // We calculate the padding
            rt.offsetMin = new Vector2(horizontalPaddingSetting * Mathf.LerpUnclamped(1.0f, 0, (horizontalFit.x) / 6.0f) + halfSpacingSetting, rt.offsetMin.y);
            rt.offsetMax = new Vector2(-horizontalPaddingSetting * Mathf.LerpUnclamped(1.0f, 0, (12 - horizontalFit.y) / 6.0f) - halfSpacingSetting, rt.offsetMax.y);

            // start & end
            rt.anchorMin = new Vector2(horizontalFit.x / 12.0f, rt.anchorMin.y);
            rt.anchorMax = new Vector2(horizontalFit.y / 12.0f, rt.anchorMax.y);


            // Setting the max width
            if (maxWidth > 0)
            {
                if (rt.rect.width > maxWidth)
                {
                    // Moving the anchors to the center of the min and max to be sure its within the rect, if we only move min all the rect will fit above
                    float anchorCenter = (rt.anchorMin.x + rt.anchorMax.x) / 2;
                    rt.anchorMin = new Vector2(anchorCenter, rt.anchorMin.y);
                    rt.anchorMax = new Vector2(anchorCenter, rt.anchorMax.y);

                    // we can use the with so we don't need to do calculation for pivot and since we have min = max it will work
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, maxWidth);
                }
            }

            bRecalculating = false;
        }

        protected override void OnDisable()
        {
            m_drtt.Clear();
            LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
            base.OnDisable();
        }

        protected override void OnBeforeTransformParentChanged()
        {
            base.OnBeforeTransformParentChanged();
            if (!bRecalculating)
                Recalculate();
        }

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
    }
}
