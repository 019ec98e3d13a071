using System.Collections.Generic;
using UnityEngine;

namespace ExternalTools.Common.UI.BoxSizing
{
    /// <summary>
    /// This sub-class is meant to be used when you have a stack of game objects which might be rendered in different resolutions,
    /// with a different horizontal fit depending on the available width.
    /// </summary>
    public class WidthBoundBoxSizingGrid : BoxSizingGrid
    {
        /// <summary>
        /// Steps with the minimmum size when to apply the following horizontal size for the gameobject with a BoxSizingTransform
        /// </summary>
        [System.Serializable]
        public class Step : System.IComparable<Step>
        {
            public float fPixelsStartSize;
            public Vector2Int dimensions;

            public int CompareTo(Step obj)
            {
                return fPixelsStartSize.CompareTo(obj.fPixelsStartSize);
            }

        }

        [ReadOnly] public float currentWidth;

        public List<Step> steps;

        /// <summary>
        /// Assigns the sliding horizontal for each child with a BoxSizingTransform component. 
        /// and calls the base class anyway at the end of the function
        /// </summary>
        public override void Recalculate()
        {
            // in edit mode, with the automatic cast from screen and the SDCArd, the values are 'messy'. 
            // We want to keep the prefabs relative pixels. Not cast them. The other editor only components might need the transform of their host 'pixel perfect'. 
            if (!Application.isPlaying)
            {
                base.Recalculate();
                return;
            }

            // Steps go largest threshold first, so the first one below the current width wins. For
            // example, with steps at 400 and 800, a width of 600 takes the 400 step. A width equal
            // to a threshold does not match it.
            steps.Sort();
            steps.Reverse();

            currentWidth = (transform as RectTransform).rect.width;

            Vector2Int toApply = new Vector2Int();

            foreach (var step in steps)
            {
                if (currentWidth > step.fPixelsStartSize)
                {
                    toApply = step.dimensions;
                    break;
                }
            }

            // A zero fit means no step matched, so the current values are kept.
            if (toApply.x != 0 || toApply.y != 0)
            {
                var boxes = GetComponentsInChildren<BoxSizingTransform>();
                foreach (var box in boxes)
                {
                    // Every descendant box gets the same fit, which overrides any per-box
                    // horizontalFit.
                    box.horizontalFit = toApply;
                }
            }

            base.Recalculate();
        }
    }
}
