/*
 * Makes an element hop straight up from its starting anchored position at random intervals,
 * spinning once during each hop. It then snaps back and schedules the next hop. Update drives
 * everything from Time.time, and a _jumpStartTime of -1 marks "not jumping".
 */
using UnityEngine;

namespace App.Garden
{
    public class FishJump : MonoBehaviour
    {
        [SerializeField] private float _jumpHeightPx = 300f;
        [SerializeField] private float _jumpDurationSec = 1.2f;
        [SerializeField] private Vector2 _intervalRangeSec = new Vector2(5f, 12f);

        private RectTransform _rt;
        private Vector2 _origin;
        private float _jumpStartTime = -1f;
        private float _nextJumpTime;

        private void Awake()
        {
            _rt = GetComponent<RectTransform>();
            // Captured once, so every jump starts from and returns to this spot.
            _origin = _rt.anchoredPosition;
            _nextJumpTime = Time.time + Random.Range(_intervalRangeSec.x, _intervalRangeSec.y);
        }

        private void Update()
        {
            if (_jumpStartTime < 0f && Time.time >= _nextJumpTime)
                _jumpStartTime = Time.time;
            if (_jumpStartTime < 0f)
                return;

            var elapsed = Time.time - _jumpStartTime;
            // t runs from 0 to 1 over the jump, e.g. 0.6 s into a 1.2 s jump gives 0.5.
            var t = elapsed / _jumpDurationSec;
            if (t >= 1f)
            {
                _rt.anchoredPosition = _origin;
                transform.localRotation = Quaternion.identity;
                _jumpStartTime = -1f;
                _nextJumpTime = Time.time + Random.Range(_intervalRangeSec.x, _intervalRangeSec.y);
                return;
            }

            // Parabolic rise and fall back to the origin over _jumpDurationSec, with a single full spin.
            var y = 4f * t * (1f - t);
            _rt.anchoredPosition = _origin + new Vector2(0f, y * _jumpHeightPx);
            transform.localRotation = Quaternion.Euler(0f, 0f, 360f * t);
        }
    }
}
