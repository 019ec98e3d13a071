/*
 * Corner modifier that copies one serialized radius to all four corners and flags a change when
 * that radius differs from the last one read.
 */
using UnityEngine;

namespace UnityEngine.UI.ProceduralImage {
    /// <summary>
    /// Rounded cornder modifier with equal corners.
    /// </summary>
    [ModifierID("Uniform")]
    public class UniformModifier : ProceduralImageModifier {
        [SerializeField] private float radius;
        /// <summary>
        /// Corners radius.
        /// </summary>
        public float Radius { get { return radius; } set { radius = value; } }
        private float oldRadius;

        /// <summary>
        /// Reading stores radius in oldRadius, consuming the change; since oldRadius starts at
        /// zero, a zero radius never reports one.
        /// </summary>
        public override bool IsChanged
        {
            get
            {
                if(radius != oldRadius)
                {
                    oldRadius = radius;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Calculate the independent radiuses.
        /// </summary>
        /// <param name="imageRect"></param>
        public override Vector4 CalculateRadius(Rect imageRect) {
            // A radius of 5 yields (5, 5, 5, 5) whatever the rect size.
            float r = radius;
            return new Vector4(r, r, r, r);
        }

    }
}
