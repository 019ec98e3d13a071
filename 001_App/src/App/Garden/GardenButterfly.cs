using App.Managers;
using UnityEngine;

namespace App.Garden
{
    /// <summary>
    /// Lazy random wandering for a butterfly image on the reward map. At each waypoint the butterfly
    /// mostly picks a new one and keeps flying, now and then pausing for a couple of seconds (wings
    /// slowed). Cruise speed drifts slowly, velocity is smoothed over time for soft long turns, a small
    /// vertical bob is layered on top while flying, and the sprite flips toward the flight direction
    /// only when it has held the new side for a while (hysteresis, so straight-up/straight-down legs
    /// never flicker). All motion works from the RectTransform's local position, so whenever the
    /// component is disabled the butterfly simply waits at its current spot until it comes back.
    /// </summary>
    public class GardenButterfly : MonoBehaviour
    {
        [Tooltip("Normalized parent rect (x, y from bottom-left, width, height). Default keeps clear of the header and score card.")]
        [SerializeField] private Rect _area = new Rect(0.06f, 0.3f, 0.88f, 0.44f);
        [Tooltip("Waypoints stay within this radius of the start spot, in parent widths.")]
        [SerializeField] private float _wanderRadius = 0.2f;
        [Header("Area")]
        [Tooltip("Optional bounds. Empty = Area below, in parent-normalized coords.")]
        [SerializeField] private RectTransform _bounds;
        [SerializeField] private bool _artFacesRight;

        [Header("Flight")]
        [Tooltip("Cruise speed, in parent widths per second.")]
        [SerializeField] private float _speed = 0.045f;
        [Tooltip("Slow random speed drift, +/- fraction of cruise.")]
        [Range(0f, 0.8f)] [SerializeField] private float _speedJitter = 0.3f;
        [Tooltip("Velocity smoothing time, in seconds. Higher = wider, softer turns.")]
        [SerializeField] private float _turnTime = 0.9f;
        [Tooltip("Shortest leg between waypoints, in parent widths.")]
        [SerializeField] private float _minLeg = 0.08f;
        [Header("Bob")]
        [Tooltip("Vertical bob amplitude, in parent widths.")]
        [SerializeField] private float _bobAmplitude = 0.008f;
        [Tooltip("Bob cycles per second.")]
        [SerializeField] private float _bobFrequency = 0.55f;

        [Header("Rest")]
        [Range(0f, 1f)] [SerializeField] private float _pauseChance = 0.3f;
        [SerializeField] private Vector2 _pauseDuration = new Vector2(1.5f, 4f);
        [Tooltip("Animator speed while resting (wings slow down).")]
        [Range(0f, 1f)] [SerializeField] private float _restFlapSpeed = 0.35f;

        [Header("Facing")]
        [SerializeField] private bool _flipToFace = true;
        [Tooltip("Horizontal speed, as a fraction of cruise, needed to turn around.")]
        [SerializeField] private float _flipMinSpeed = 0.35f;
        [Tooltip("Seconds the new direction must hold before flipping.")]
        [SerializeField] private float _flipHoldTime = 0.5f;

        private RectTransform _rt;
        private Animator _animator;
        private bool _hasHome;
        private Vector2 _home;
        private Vector2 _base;
        private Vector2 _velocity;
        private Vector2 _target;
        private bool _resting;
        private float _restTimer;
        private float _bobPhase;
        private float _bobWeight = 1f;
        private float _noiseSeed;
        private bool _facingRight;
        private float _flipTimer;

        /// <summary>The wander area in parent-local coords: Bounds if set, otherwise Area of the parent rect.</summary>
        public Rect AreaLocal()
        {
            RectTransform parent = _rt != null ? _rt.parent as RectTransform : transform.parent as RectTransform;
            if (parent == null) return new Rect();
            if (_bounds != null)
            {
                // Corners 0 and 2 are bottom-left and top-right; min/max keeps the rect valid even
                // if the bounds are rotated or mirrored relative to the parent.
                Vector3[] c = new Vector3[4];
                _bounds.GetWorldCorners(c);
                Vector2 a = parent.InverseTransformPoint(c[0]);
                Vector2 b = parent.InverseTransformPoint(c[2]);
                return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
            }
            Rect r = parent.rect;
            return new Rect(r.xMin + _area.x * r.width, r.yMin + _area.y * r.height,
                _area.width * r.width, _area.height * r.height);
        }

        private void Awake()
        {
            _rt = (RectTransform)transform;
            _animator = GetComponent<Animator>();
            _noiseSeed = Random.value * 100f;
            _bobPhase = Random.value * Mathf.PI * 2f;
        }

        private void OnEnable()
        {
            _velocity = Vector2.zero;
            _resting = false;
            _bobWeight = 1f;
            _facingRight = _artFacesRight;
            ApplyFacing();
            _flipTimer = 0f;
            // Before the first moving frame there is no home yet, so target picking waits for
            // Update.
            if (_hasHome)
            {
                // Continue the journey from where it is, with a fresh destination.
                PickTarget(AreaLocal(), Width());
            }
        }

        private void OnDisable()
        {
            // Reset the wings to full speed.
            if (_animator != null) _animator.speed = 1f;
        }

        private void Update()
        {
            float width = Width();
            // Skips frames before layout has given the parent a real width.
            if (width <= 1f) return;

            // Reduce Motion: hold still, keeping the flap.
            if (MotionSettings.reduceMotion)
            {
                // Slowed flap stays visible even though position is frozen.
                if (_animator != null) _animator.speed = _restFlapSpeed;
                return;
            }

            Rect area = AreaLocal();
            if (!_hasHome)
            {
                // Home is taken on the first moving frame rather than in Awake, so it uses the
                // position after layout.
                _home = Clamp(_rt.localPosition, area);
                _base = _home;
                _hasHome = true;
                PickTarget(area, width);
                ApplyFacing();
            }

            // Caps the step at 0.1 s so a hitch or returning from the background cannot fling the
            // butterfly across the screen in one frame.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);

            // Slow ambient drift on cruise speed (height is handled by the bob below).
            float noise = Mathf.PerlinNoise(_noiseSeed, Time.time * 0.15f) * 2f - 1f;
            // Noise is remapped from 0..1 to -1..1, so with jitter 0.3 the cruise drifts between
            // 0.7x and 1.3x. The per-instance seed keeps several butterflies out of step.
            float cruise = _speed * width * (1f + _speedJitter * noise);

            if (_resting) Rest(dt, area, width);
            else Fly(dt, cruise, area, width);

            // Small vertical bob, fading out while resting and back in while flying.
            _base = Clamp(_base, area);
            _bobWeight = Mathf.MoveTowards(_bobWeight, _resting ? 0f : 1f, dt * 1.2f);
            _bobPhase += dt * _bobFrequency * Mathf.PI * 2f;
            // A second sine at 2.3x frequency breaks up the pure sine so the bob is less
            // mechanical; the peak is about 1.3x amplitude.
            float bob = (Mathf.Sin(_bobPhase) + 0.3f * Mathf.Sin(_bobPhase * 2.3f + 1f)) * _bobAmplitude * width * _bobWeight;
            _rt.localPosition = new Vector3(_base.x, _base.y + bob, _rt.localPosition.z);

            UpdateFacing(dt, cruise);
        }

        private void Fly(float dt, float cruise, Rect area, float width)
        {
            Vector2 toTarget = _target - _base;
            float dist = toTarget.magnitude;

            // Heading, smoothed: velocity eases toward "go at cruise speed toward the target",
            // slowing gently as the target approaches so waypoints read as a gentle arc, not a pivot.
            float slowRadius = cruise * 1.5f;
            float wanted = slowRadius > 0f ? cruise * Mathf.Clamp01(dist / slowRadius) : 0f;
            // The 15% floor keeps the butterfly creeping into the arrival radius; without it the
            // speed would tend to zero near the target and the waypoint might never count as
            // reached.
            Vector2 desired = (dist > 0.001f ? toTarget / dist * Mathf.Max(wanted, cruise * 0.15f) : Vector2.zero);
            // Frame-rate independent smoothing: blend = 1 - e^(-dt/turnTime), so two 0.05 s steps
            // reach the same point as one 0.1 s step. At 60 fps with 0.9 s that is about 0.018 per
            // frame. The 0.05 s floor keeps a zero turn time from dividing by zero.
            float blend = 1f - Mathf.Exp(-dt / Mathf.Max(0.05f, _turnTime));
            _velocity = Vector2.Lerp(_velocity, desired, blend);
            _base += _velocity * dt;
            if (_animator != null) _animator.speed = Mathf.MoveTowards(_animator.speed, 1f, dt);

            // Reached it: mostly fly on to a new waypoint immediately; now and then settle for a beat.
            if (dist < width * 0.015f)
            {
                if (Random.value < _pauseChance)
                {
                    _resting = true;
                    _restTimer = Random.Range(_pauseDuration.x, _pauseDuration.y);
                }
                else
                {
                    PickTarget(area, width);
                }
            }
        }

        private void Rest(float dt, Rect area, float width)
        {
            // Rest brakes over a fixed 0.3 s time constant, quicker than turning, so the butterfly
            // settles instead of drifting.
            _velocity = Vector2.Lerp(_velocity, Vector2.zero, 1f - Mathf.Exp(-dt / 0.3f));
            _base += _velocity * dt;
            if (_animator != null) _animator.speed = Mathf.MoveTowards(_animator.speed, _restFlapSpeed, dt * 1.5f);
            _restTimer -= dt;
            if (_restTimer > 0f) return;

            _resting = false;
            PickTarget(area, width);
        }

        private void PickTarget(Rect area, float width)
        {
            float radius = _wanderRadius * width;
            Vector2 target = _base;
            float best = -1f;
            // Up to eight tries for a leg at least minLeg long; if none qualifies the farthest
            // candidate wins, so a cramped area still yields a target rather than the current
            // spot.
            for (int i = 0; i < 8; i++)
            {
                // Candidates circle the fixed home, not the current spot, so wandering never
                // drifts away from where the butterfly started.
                Vector2 candidate = Clamp(_home + Random.insideUnitCircle * radius, area);
                float d = Vector2.Distance(candidate, _base);
                if (d >= _minLeg * width) { target = candidate; break; }
                if (d > best) { best = d; target = candidate; }
            }
            _target = target;
        }

        private void UpdateFacing(float dt, float cruise)
        {
            if (!_flipToFace) return;
            // Threshold is relative to cruise so that near-vertical legs, whose small sideways
            // speed changes sign, do not trigger a flip.
            bool wantsFlip = Mathf.Abs(_velocity.x) > _flipMinSpeed * cruise;
            bool movingRight = _velocity.x > 0f;
            if (wantsFlip && movingRight != _facingRight)
            {
                _flipTimer += dt;
                if (_flipTimer >= _flipHoldTime)
                {
                    _facingRight = movingRight;
                    _flipTimer = 0f;
                    ApplyFacing();
                }
            }
            else
            {
                // Any frame that does not favour the new side restarts the hold, which gives the
                // hysteresis.
                _flipTimer = 0f;
            }
        }

        private void ApplyFacing()
        {
            if (!_flipToFace) return;
            Vector3 s = _rt.localScale;
            // Keeps the scale's magnitude and sets only its sign, so a scaled sprite keeps its
            // size when flipped.
            s.x = Mathf.Abs(s.x) * (_facingRight == _artFacesRight ? 1f : -1f);
            _rt.localScale = s;
        }

        private float Width()
        {
            RectTransform parent = _rt.parent as RectTransform;
            return parent != null ? parent.rect.width : 0f;
        }

        private Vector2 Clamp(Vector2 p, Rect area)
        {
            Vector2 half = _rt.rect.size * 0.5f;
            float minX = area.xMin + half.x, maxX = area.xMax - half.x;
            float minY = area.yMin + half.y, maxY = area.yMax - half.y;
            // When the area is smaller than the butterfly on an axis, the min/max would invert;
            // centring on that axis avoids Mathf.Clamp on an inverted range.
            p.x = minX <= maxX ? Mathf.Clamp(p.x, minX, maxX) : area.center.x;
            p.y = minY <= maxY ? Mathf.Clamp(p.y, minY, maxY) : area.center.y;
            return p;
        }
    }
}
