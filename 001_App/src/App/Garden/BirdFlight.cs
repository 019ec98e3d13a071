using System.Collections;
using App.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace App.Garden
{
    /// <summary>
    /// A single bird that idles on a perch of its own stage, takes off, flies along an arc and lands again —
    /// sometimes out past one edge of the screen and back in from the other first.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Positions live in the local space of the parent stage's RectTransform (rect pixels around the pivot),
    /// so flight is stage-relative.
    /// </para>
    /// <para>
    /// Visibility is child-level on purpose: the children and an Image on this root are toggled instead of
    /// this GameObject, so this component's coroutine keeps ticking while the bird is off-screen.
    /// </para>
    /// </remarks>
    public class BirdFlight : MonoBehaviour
    {
        private const string STATE_IDLE = "Idle";
        private const string STATE_TAKEOFF = "Takeoff";
        private const string STATE_FLY = "Fly";
        private const string STATE_LAND = "Land";

        [Header("Perches (anchored points in the stage, first = home)")]
        [SerializeField] private RectTransform[] _perches = new RectTransform[0];

        [Header("Timing")]
        [SerializeField] private Vector2 _idleDurationRange = new Vector2(8f, 25f);
        [SerializeField] private Vector2 _offscreenDurationRange = new Vector2(6f, 15f);
        [SerializeField] private float _takeoffDuration = 0.35f;
        [SerializeField] private float _landDuration = 0.35f;
        [Range(0f, 1f)] [SerializeField] private float _offscreenTripChance = 0.35f;

        [Header("Flight")]
        [SerializeField] private float _speedFractionPerSec = 0.25f;
        [SerializeField] private float _arcLiftFraction = 0.15f;
        [SerializeField] private bool _artFacesRight = true;

        [Header("Cat avoidance")]
        [Tooltip("Optional: the stage's cat. Perches within the radius are off-limits, and the cat closing in on a perched bird makes it flee off-screen.")]
        [SerializeField] private RectTransform _avoidTarget;
        [Tooltip("Keep-out distance around the cat, in px of the stage.")]
        [SerializeField] private float _avoidRadiusPx = 380f;

        /// <summary>The perches this bird can land on.</summary>
        public RectTransform[] Perches => _perches;

        private RectTransform _rt;
        private RectTransform _parent;
        private Animator _animator;
        private Vector3 _baseScale = Vector3.one;
        private Vector2 _homePosition;
        private Coroutine _routine;
        private float _depth = 1f;
        private float _facingSign = 1f;
        private bool _debugRush;

        /// <summary>Developer toggle (Debug Menu): short idles, short off-screen waits. Restarts the loop.</summary>
        public void SetDebugRush(bool on)
        {
            if (on == _debugRush)
                return;
            _debugRush = on;
            if (!isActiveAndEnabled)
                return;
            if (_routine != null)
                StopCoroutine(_routine);
            _routine = StartCoroutine(LifeEnum());
        }

        private void Awake()
        {
            _rt = GetComponent<RectTransform>();
            _parent = _rt.parent as RectTransform;
            _animator = GetComponentInChildren<Animator>(true);
            _baseScale = _rt.localScale;
            _homePosition = _rt.anchoredPosition;
        }

        private void OnEnable()
        {
            _routine = StartCoroutine(LifeEnum());
        }

        private void OnDisable()
        {
            if (_routine != null)
                StopCoroutine(_routine);
            _routine = null;
        }

        private IEnumerator LifeEnum()
        {
            // Let layout settle, then start on the first perch (unless the cat is too close to it).
            yield return null;
            var perch = _perches.Length > 0 ? _perches[0] : null;
            // The home perch is abandoned only if the cat sits inside the radius;
            // RandomSafePerch(false) may still return null when no perch is set.
            if (perch != null && TooCloseToCat(PerchPosition(perch)))
                perch = RandomSafePerch(false);
            SnapTo(perch != null ? PerchPosition(perch) : _rt.anchoredPosition);
            SetVisible(true);
            _depth = PerchDepth(perch);
            ApplyVisualScale();

            while (true)
            {
                Play(STATE_IDLE);
                // Debug rush uses a fixed 0.6–1.2 s idle regardless of the configured range.
                var until = Time.time + (_debugRush ? Random.Range(0.6f, 1.2f) : Random.Range(_idleDurationRange.x, _idleDurationRange.y));
                var fleeing = false;
                while (Time.time < until)
                {
                    if (!MotionSettings.reduceMotion && TooCloseToCat(_rt.anchoredPosition))
                    {
                        fleeing = true;
                        break;
                    }
                    yield return null;
                }
                // Checked after the wait so the loop restarts the idle instead of flying; the flee
                // check above is also skipped under reduce-motion.
                if (MotionSettings.reduceMotion)
                    continue;         // no flying under reduce-motion; keep idling
                // A flee always goes off-screen, and with fewer than two perches there is nowhere
                // else to fly, so those cases skip the perch-to-perch trip.
                if (fleeing || Random.value < _offscreenTripChance || _perches.Length < 2)
                    yield return OffscreenTripEnum();
                else
                    yield return TripEnum(RandomSafePerch(true));
            }
        }

        /// <summary>Takeoff → fly off past a random side of the stage → vanish and wait a few seconds.
        /// Then re-enter from the opposite side, fly to a random safe perch and land.</summary>
        private IEnumerator OffscreenTripEnum()
        {
            var side = Random.value < 0.5f ? -1f : 1f;
            // Flies out at depth 1, so the bird leaves at full size whatever perch it came from.
            yield return TakeoffFlyEnum(OffscreenPoint(side), toDepth: 1f);

            SetVisible(false);
            yield return new WaitForSeconds(_debugRush ? 1f : Random.Range(_offscreenDurationRange.x, _offscreenDurationRange.y));

            // Re-entry uses the opposite side, so the bird crosses the stage while hidden.
            var reentry = OffscreenPoint(-side);
            _rt.anchoredPosition = reentry;
            SetVisible(true);
            var perch = RandomSafePerch(false);
            var dest = perch != null ? PerchPosition(perch) : _homePosition;

            // Facing is set before Play(Fly) because the re-entry skips TakeoffFlyEnum, which
            // would otherwise do it.
            Face(dest.x - reentry.x);
            Play(STATE_FLY);
            yield return MoveEnum(reentry, dest, PerchDepth(perch));
            yield return LandEnum();
        }

        private IEnumerator TripEnum(RectTransform perch)
        {
            var dst = perch != null ? PerchPosition(perch) : _homePosition;
            yield return TakeoffFlyEnum(dst, PerchDepth(perch));
            yield return LandEnum();
        }

        private IEnumerator TakeoffFlyEnum(Vector2 target, float toDepth)
        {
            Face(target.x - _rt.anchoredPosition.x);
            Play(STATE_TAKEOFF);
            yield return new WaitForSeconds(_takeoffDuration);
            Play(STATE_FLY);
            yield return MoveEnum(_rt.anchoredPosition, target, toDepth);
        }

        private IEnumerator LandEnum()
        {
            Play(STATE_LAND);
            yield return new WaitForSeconds(_landDuration);
        }

        private IEnumerator MoveEnum(Vector2 from, Vector2 to, float toDepth)
        {
            var parentWidth = _parent != null ? _parent.rect.width : 0f;
            // With no measurable stage width the speed would be zero, so the bird jumps straight
            // to the target.
            if (parentWidth <= 0f)
            {
                _rt.anchoredPosition = to;
                _depth = toDepth;
                ApplyVisualScale();
                yield break;
            }
            var dist = Vector2.Distance(from, to);
            // Control point lifted by a fraction of the distance: 400 px apart with lift 0.15
            // peaks the curve 60 px above the midpoint.
            var mid = (from + to) * 0.5f + Vector2.up * (dist * _arcLiftFraction);
            // Speed scales with stage width: 1000 px wide at 0.25 gives 250 px/s, so a 400 px
            // flight takes 1.6 s (never under 0.1 s).
            var speedPx = Mathf.Max(1f, parentWidth) * Mathf.Max(0.01f, _speedFractionPerSec);
            var duration = Mathf.Max(0.1f, dist / speedPx);
            var fromDepth = _depth;

            var elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                var t = Mathf.Clamp01(elapsed / duration);
                // Nested lerps form a quadratic Bezier through from, mid and to.
                var a = Vector2.Lerp(from, mid, t);
                var b = Vector2.Lerp(mid, to, t);
                _rt.anchoredPosition = Vector2.Lerp(a, b, t);
                _depth = Mathf.Lerp(fromDepth, toDepth, t);
                ApplyVisualScale();
                yield return null;
            }
            _rt.anchoredPosition = to;
            _depth = toDepth;
            ApplyVisualScale();
        }

        private void Play(string state)
        {
            // Animator.Play on an inactive animator would be lost, so hidden birds simply skip
            // state changes.
            if (_animator != null && _animator.isActiveAndEnabled)
                _animator.Play(state, 0, 0f);
        }

        private void Face(float dx)
        {
            if (Mathf.Approximately(dx, 0f))
                return;
            // Sign is positive when travel direction matches the art's facing, negative to mirror
            // it.
            _facingSign = (dx > 0f) == _artFacesRight ? 1f : -1f;
            ApplyVisualScale();
        }

        /// <summary>Scale for both facing and perspective depth: facing is the X sign, depth modulates
        /// width + height so farther perches read smaller than the nearest one.</summary>
        private void ApplyVisualScale()
        {
            // Absolute base X keeps a prefab's pre-mirrored scale from double-flipping with the
            // facing sign.
            _rt.localScale = new Vector3(Mathf.Abs(_baseScale.x) * _facingSign * _depth, _baseScale.y * _depth, _baseScale.z);
        }

        private static float PerchDepth(RectTransform perch) =>
            perch != null ? Mathf.Max(0.05f, perch.localScale.x) : 1f;

        /// <summary>Shows/hides the bird's visual content — all children and an Image on the root itself
        /// if it has one. Deliberately does NOT disable this GameObject or this component, so the
        /// motion coroutine keeps running.</summary>
        private void SetVisible(bool visible)
        {
            for (int i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.SetActive(visible);
            var ownImage = GetComponent<Image>();
            if (ownImage != null)
                ownImage.enabled = visible;
        }

        private Vector2 CurrentOrHomePerch()
        {
            if (_perches.Length == 0 || _perches[0] == null)
                return _rt.anchoredPosition;
            return PerchPosition(_perches[0]);
        }

        /// <summary>Uniform pick among perches outside the cat's keep-out radius; if none is outside it,
        /// the perch farthest from the cat.</summary>
        private RectTransform RandomSafePerch(bool excludeCurrent)
        {
            RectTransform chosen = null;
            RectTransform farthest = null;
            var farthestDist = -1f;
            var safeCount = 0;
            var current = _rt.anchoredPosition;
            var radiusSq = _avoidRadiusPx * _avoidRadiusPx;
            for (int i = 0; i < _perches.Length; i++)
            {
                var candidate = _perches[i];
                if (candidate == null)
                    continue;
                var pos = PerchPosition(candidate);
                // Within 1 px counts as the perch the bird is sitting on.
                if (excludeCurrent && (pos - current).sqrMagnitude <= 1f)
                    continue;
                var distSq = CatDistanceSq(pos);
                // Farthest is tracked over all candidates, safe or not, as the fallback when every
                // perch is inside the radius.
                if (distSq > farthestDist)
                {
                    farthestDist = distSq;
                    farthest = candidate;
                }
                if (distSq < radiusSq)
                    continue;
                safeCount++;
                // Reservoir sampling: the k-th safe perch replaces the pick with chance 1/k,
                // giving a uniform choice in one pass.
                if (Random.Range(0, safeCount) == 0)
                    chosen = candidate;
            }
            return chosen != null ? chosen : farthest;
        }

        private bool TooCloseToCat(Vector2 anchoredPoint) => CatDistanceSq(anchoredPoint) < _avoidRadiusPx * _avoidRadiusPx;

        private float CatDistanceSq(Vector2 anchoredPoint)
        {
            // No cat, or an inactive one, is infinitely far, so every perch counts as safe.
            if (_avoidTarget == null || !_avoidTarget.gameObject.activeInHierarchy)
                return float.PositiveInfinity;
            var catAnchored = AnchoredFromLocal(_parent.InverseTransformPoint(_avoidTarget.position));
            return (anchoredPoint - catAnchored).sqrMagnitude;
        }

        /// <summary>Perch point in this bird's anchored coordinates: sibling perches are converted from
        /// their anchors directly, anything else is re-expressed through its world position.</summary>
        private Vector2 PerchPosition(RectTransform perch)
        {
            // Siblings share the stage's rect, so their anchors convert directly without a
            // world-space round trip.
            if (perch.parent == _rt.parent)
                return AnchoredFromOther(perch);
            var localInParent = _parent.InverseTransformPoint(perch.position);
            return AnchoredFromLocal(localInParent);
        }

        private Vector2 AnchoredFromOther(RectTransform other)
        {
            var otherAnchorCenter = (other.anchorMin + other.anchorMax) * 0.5f;
            var myAnchorCenter = (_rt.anchorMin + _rt.anchorMax) * 0.5f;
            // Anchor difference as a fraction of the stage, turned into pixels below.
            var frac = otherAnchorCenter - myAnchorCenter;
            return other.anchoredPosition + new Vector2(frac.x * _parent.rect.width, frac.y * _parent.rect.height);
        }

        private Vector2 AnchoredFromLocal(Vector3 local)
        {
            var myAnchorCenter = (_rt.anchorMin + _rt.anchorMax) * 0.5f;
            // Offset from the stage pivot to this bird's anchor center, so pivot-relative local
            // points become anchored positions.
            var anchorOffset = new Vector2((myAnchorCenter.x - _parent.pivot.x) * _parent.rect.width, (myAnchorCenter.y - _parent.pivot.y) * _parent.rect.height);
            return (Vector2)local - anchorOffset;
        }

        /// <summary>Stage-local spot fully off the horizontal extent, at this bird's height (+ small upward jitter).</summary>
        private Vector2 OffscreenPoint(float side)
        {
            var halfWidth = _parent.rect.width * 0.5f;
            // At least 200 px beyond the edge so even a narrow bird is fully out of view.
            var margin = Mathf.Max(_rt.rect.width, 200f);
            // Around the parent's center the horizontal range is [-halfWidth, halfWidth].
            var x = side * (halfWidth + margin);
            var y = _rt.anchoredPosition.y + Random.Range(0f, _parent.rect.height * 0.1f);
            // Express the off-screen X relative to this bird's own anchored origin.
            var myAnchorCenter = (_rt.anchorMin + _rt.anchorMax) * 0.5f;
            // Assumes a centred stage pivot for X here, unlike AnchoredFromLocal, which uses the
            // real pivot.
            var anchorOffset = new Vector2((myAnchorCenter.x - 0.5f) * _parent.rect.width, 0f);
            return new Vector2(x - anchorOffset.x, y);
        }

        private void SnapTo(Vector2 target)
        {
            _rt.anchoredPosition = target;
        }
    }
}
