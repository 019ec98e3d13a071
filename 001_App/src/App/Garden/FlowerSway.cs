/*
 * Rocks the object around Z on a sine of Time.time. Each instance uses its own random amplitude,
 * frequency and phase, so flowers don't sway in step.
 */
using UnityEngine;

namespace App.Garden
{
    public class FlowerSway : MonoBehaviour
    {
        [SerializeField] private Vector2 _maxAngleDegRange = new Vector2(4f, 9f);
        [SerializeField] private Vector2 _frequencyHzRange = new Vector2(0.25f, 0.6f);

        // Each flower picks its own amplitude, frequency and phase offset at boot.
        private float _maxAngleDeg;
        private float _frequencyHz;
        private float _phase;

        private void Awake()
        {
            _maxAngleDeg = Random.Range(_maxAngleDegRange.x, _maxAngleDegRange.y);
            _frequencyHz = Random.Range(_frequencyHzRange.x, _frequencyHzRange.y);
            _phase = Random.Range(0f, Mathf.PI * 2f);
        }

        private void Update()
        {
            // The angle stays within ±_maxAngleDeg. At 0.5 Hz one full back-and-forth swing takes
            // 2 seconds.
            var angle = _maxAngleDeg * Mathf.Sin(Mathf.PI * 2f * _frequencyHz * Time.time + _phase);
            transform.localRotation = Quaternion.Euler(0f, 0f, angle);
        }
    }
}
