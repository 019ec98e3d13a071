using UnityEngine;

namespace App.Garden
{
    /// <summary>
    /// Traces a visible arc above the pool for the fish clip's jump: X slides over the stage, Y follows a
    /// parabola from -startDepth at the takeoff up to the jump height at the apex and back to -startDepth
    /// at the splash, driven by the Animator's normalized time. The fish is tilted along its direction of
    /// travel. Visual only (runs in LateUpdate, after the Animator wrote its clip values).
    /// </summary>
    public class FishArcMotion : MonoBehaviour
    {
        [Tooltip("Horizontal travel in parent units. Sign sets the direction (+ = rightward).")]
        [SerializeField] private float _jumpWidth = 140f;   // parent units; sign sets direction
        [Tooltip("Apex height of the fish center above the water line.")]
        [SerializeField] private float _jumpHeight = 150f;
        [Tooltip("Fish center depth below the water line at start/end (hidden by the parent mask).")]
        [SerializeField] private float _startDepth = 60f;
        [Tooltip("True when the sheet frames face left. Purely describes the art — travel direction comes from the sign of the jump width.")]
        [SerializeField] private bool _facesLeft;

        private Animator _animator;
        private RectTransform _rect;
        private Vector3 _baseScale = Vector3.one;

        private void Awake()
        {
            _animator = GetComponent<Animator>();
            _rect = (RectTransform)transform;
            _baseScale = _rect.localScale;
        }

        private void LateUpdate()
        {
            // Y(t): parabola through (0, -startDepth), (0.5, jumpHeight), (1, -startDepth).
            var t = NormalizedTime();
            // Total rise from the start depth to the apex: 150 + 60 = 210 units.
            var apexY = _jumpHeight + _startDepth;
            var x = _jumpWidth * (t - 0.5f);
            // 4t(1−t) is 0 at t=0 and 1, and 1 at t=0.5, so y runs -60 → 150 → -60 with the
            // defaults.
            var y = -_startDepth + apexY * 4f * t * (1f - t);
            _rect.anchoredPosition = new Vector2(x, y);

            // Mirror the art to face the travel direction.
            var dir = _jumpWidth < 0f ? -1f : 1f;
            var artFlip = _facesLeft ? -1f : 1f;
            _rect.localScale = new Vector3(Mathf.Abs(_baseScale.x) * dir * artFlip, _baseScale.y, _baseScale.z);

            // Tilt along the velocity: dY/dt = apexY * 4 * (1 - 2t).
            var vy = apexY * 4f * (1f - 2f * t);
            // Angle uses horizontal speed |jumpWidth| per normalized time; dir flips the sign so
            // the nose follows a leftward arc after mirroring.
            var angle = Mathf.Atan2(dir * vy, Mathf.Abs(_jumpWidth)) * Mathf.Rad2Deg;
            _rect.localRotation = Quaternion.Euler(0f, 0f, angle);
        }

        private float NormalizedTime()
        {
            if (_animator == null || _animator.runtimeAnimatorController == null)
                return 0f;
            // Clamped so a looping state's growing normalized time holds the fish at the splash
            // point instead of wrapping.
            return Mathf.Clamp01(_animator.GetCurrentAnimatorStateInfo(0).normalizedTime);
        }
    }
}
