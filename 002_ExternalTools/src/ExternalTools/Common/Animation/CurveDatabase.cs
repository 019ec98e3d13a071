using UnityEngine;

namespace ExternalTools.Common.Animation
{
    /// <summary>
    /// Shared easing curves over 0..1; callers evaluate them and must not change their keys.
    /// </summary>
    public static class CurveDatabase
    {
        public enum AnimationCurveEnum
        {
            easeInOutSine,
        }

        private static AnimationCurve s_easeInOutSine;

        public static AnimationCurve GetStaticAnimation(AnimationCurveEnum eCurve)
        {
            // (1 - cos(PI t)) / 2: flat at both ends, slope PI/2 in the middle.
            return s_easeInOutSine ??= new AnimationCurve(new Keyframe(0f, 0f, 0f, 0f), new Keyframe(0.5f, 0.5f, Mathf.PI / 2f, Mathf.PI / 2f), new Keyframe(1f, 1f, 0f, 0f));
        }
    }
}
