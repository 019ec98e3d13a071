using System;
using UnityEngine;

namespace App.Garden
{
    /// <summary>
    /// Moves the sun along a parabola over the garden with the local time: it rises at the left end
    /// at sunrise, peaks in the middle halfway through the day and sets at the right end at sunset.
    /// At night it stays below the horizon, hidden by the parent mask. The debug overlay can
    /// preview another hour.
    /// </summary>
    public class SunArc : MonoBehaviour
    {
        [SerializeField] private float _sunriseHour = 7f;
        [SerializeField] private float _sunsetHour = 20f;
        [Tooltip("Horizontal travel from sunrise to sunset, in parent units.")]
        [SerializeField] private float _arcWidth = 800f;
        [Tooltip("Height of the apex above the horizon, in parent units.")]
        [SerializeField] private float _arcHeight = 300f;

        private RectTransform _rt;
        private Vector2 _origin;
        private float _previewHour = -1f;

        /// <summary>Debug overlay: places the sun as at this hour (0 to 24) instead of the clock.</summary>
        public void SetPreviewHour(float hour)
        {
            _previewHour = hour;
        }

        private void Awake()
        {
            _rt = (RectTransform)transform;
            // The anchored position set in the scene is the horizon point under the apex.
            _origin = _rt.anchoredPosition;
        }

        private void Update()
        {
            var hour = _previewHour >= 0f ? _previewHour : (float)DateTime.Now.TimeOfDay.TotalHours;
            // t runs 0 at sunrise to 1 at sunset; outside the day it is clamped a quarter past
            // each end, which keeps the sun just below the horizon.
            var t = Mathf.Clamp((hour - _sunriseHour) / (_sunsetHour - _sunriseHour), -0.25f, 1.25f);
            _rt.anchoredPosition = _origin + new Vector2(_arcWidth * (t - 0.5f), _arcHeight * 4f * t * (1f - t));
        }
    }
}
