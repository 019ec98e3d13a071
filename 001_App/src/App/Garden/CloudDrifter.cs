using UnityEngine;

namespace App.Garden
{
    /// <summary>
    /// Moves the cloud horizontally by shifting its anchored position right by a configurable fraction
    /// of the parent's width per second, wrapping back to the left once it has slid fully past the right
    /// edge. On each wrap the vertical anchor is jittered and the depth cue re-applied.
    /// </summary>
    /// <remarks>
    /// Pure transform animation, no CanvasGroup or other per-frame redraw trigger.
    /// </remarks>
    public class CloudDrifter : MonoBehaviour
    {
        [SerializeField] private float _speedFractionPerSec = 0.04f;
        [SerializeField] private float _yAnchorJitter = 0.04f;
        [SerializeField] private bool _randomizeInitialOffset = true;

        [Header("Depth cue by vertical position")]
        [SerializeField] private Vector2 _depthYRange = new Vector2(0.4f, 0.95f);
        [SerializeField] private Vector2 _depthScaleRange = new Vector2(0.78f, 1f);
        [SerializeField] private Vector2 _depthSpeedRange = new Vector2(0.55f, 1f);
        [SerializeField] private Vector2 _depthHeightRange = new Vector2(1f, 1f);

        private RectTransform _rt;
        private RectTransform _parent;
        private Vector3 _baseScale = Vector3.one;
        private float _depthSpeedMul = 1f;

        private void Awake()
        {
            _rt = GetComponent<RectTransform>();
            _parent = _rt.parent as RectTransform;
            _baseScale = _rt.localScale;
            // Depth applied in Awake so Start's LeftEdge already sees the final scale.
            ApplyDepth();
        }

        private void Start()
        {
            if (!_randomizeInitialOffset || _parent == null)
                return;
            var parentW = _parent.rect.width;
            if (parentW <= 0f)
                return;
            // Spread the clouds across the parent's width on boot, stamping only x so the
            // per-cloud y stays put.
            var target = Random.Range(-_rt.rect.width, parentW);
            var pos = _rt.anchoredPosition;
            pos.x += target - LeftEdge(parentW);
            _rt.anchoredPosition = pos;
        }

        private void Update()
        {
            if (_parent == null)
                return;
            var parentW = _parent.rect.width;
            if (parentW <= 0f)
                return;

            var pos = _rt.anchoredPosition;
            // Parent-width fraction per second times depth multiplier: 0.04 of 1000 px at
            // multiplier 0.55 is 22 px/s.
            pos.x += parentW * _speedFractionPerSec * _depthSpeedMul * Time.deltaTime;

            // Left edge projected for the new x by adding the pending shift to the current edge.
            var leftEdge = LeftEdge(parentW) + (pos.x - _rt.anchoredPosition.x);
            if (leftEdge > parentW)
            {
                // Shift the whole cloud back to the left off-screen, then jitter the vertical anchor a bit
                // so the returning cloud doesn't come back onto the exact same scanline.
                var extraGap = Random.Range(0f, 0.6f) * parentW;
                // Moves the left edge to minus the scaled width minus a gap, so the cloud restarts
                // fully off the left side.
                pos.x -= leftEdge + _rt.rect.width * Mathf.Abs(_rt.localScale.x) + extraGap;
                ApplyYJitter();
                // Y jitter changes the anchor height, so the depth scale and speed must be
                // recomputed after it.
                ApplyDepth();
            }

            _rt.anchoredPosition = pos;
        }

        private void ApplyDepth()
        {
            var anchorCenterY = (_rt.anchorMin.y + _rt.anchorMax.y) * 0.5f;
            // Lower anchors map toward the near end of each range; outside the Y range the
            // fraction clamps to 0 or 1.
            var frac = Mathf.InverseLerp(_depthYRange.x, _depthYRange.y, anchorCenterY);
            var widthScale = Mathf.Lerp(_depthScaleRange.x, _depthScaleRange.y, frac);
            var heightScale = Mathf.Lerp(_depthHeightRange.x, _depthHeightRange.y, frac);
            _depthSpeedMul = Mathf.Lerp(_depthSpeedRange.x, _depthSpeedRange.y, frac);
            _rt.localScale = new Vector3(_baseScale.x * widthScale, _baseScale.y * widthScale * heightScale, _baseScale.z);
        }

        /// <summary>Parent-local X coordinate of this cloud's left edge, accounting for the pivot
        /// offset and the current horizontal scale.</summary>
        private float LeftEdge(float parentW)
        {
            var scaleX = Mathf.Abs(_rt.localScale.x);
            // Last term corrects for scaling about the pivot, since sizeDelta and rect are
            // unscaled.
            return _rt.anchorMin.x * parentW + _rt.anchoredPosition.x - _rt.sizeDelta.x * _rt.pivot.x - _rt.pivot.x * _rt.rect.width * (scaleX - 1f);
        }

        private void ApplyYJitter()
        {
            var delta = Random.Range(-_yAnchorJitter, _yAnchorJitter);
            var min = _rt.anchorMin;
            var max = _rt.anchorMax;
            // Keep the whole anchor span inside [0,1] so the cloud never drifts off the parent's vertical band.
            delta = Mathf.Clamp(delta, -min.y, 1f - max.y);
            min.y += delta;
            max.y += delta;
            _rt.anchorMin = min;
            _rt.anchorMax = max;
        }
    }
}
