/*
 * Corner modifier whose four radii come straight from one serialized vector, clamped to
 * non-negative values in the editor and change-tracked against the last value read.
 */
using UnityEngine;

namespace UnityEngine.UI.ProceduralImage {
    /// <summary>
    /// Rounded corner modifier with four independent radiuses.
    /// </summary>
    [ModifierID("Free")]
    public class FreeModifier : ProceduralImageModifier {
        [SerializeField] private Vector4 radius;

        /// <summary>
        /// Corners radius.
        /// </summary>
        public Vector4 Radius { get { return radius; } set { radius = value; } }



        /// <summary>
        /// Reading this stores the current radius, so it reports true only once per change and
        /// false on the next read; oldRadius starts at zero, so an all-zero radius never reports a
        /// change.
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

        private Vector4 oldRadius = Vector4.zero;

        /// <summary>
        /// Calculate the independent radiuses.
        /// </summary>
        /// <param name="imageRect"></param>
        public override Vector4 CalculateRadius(Rect imageRect) {
            return radius;
        }

        /// <summary>
        /// Runs on inspector edits only; values set through Radius from code bypass this clamp.
        /// </summary>
        protected void OnValidate() {
            radius.x = Mathf.Max(0, radius.x);
            radius.y = Mathf.Max(0, radius.y);
            radius.z = Mathf.Max(0, radius.z);
            radius.w = Mathf.Max(0, radius.w);
        }

    }
}
