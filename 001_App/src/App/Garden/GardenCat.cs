using System.Collections;
using App.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace App.Garden
{
    /// <summary>
    /// The lookout cat overlaid on the garden stages. One Animator with the states built in Unity.
    /// Lower stages: picks a random idle (sit or sleep) and holds it for a random time.
    /// Stage 4: runs the full bench -> ground -> walk off -> return cycle, with the occasional
    /// butterfly visit and paw-raise.
    /// </summary>
    public class GardenCat : MonoBehaviour
    {
        const string STATE_ARRIVE = "Arrive";
        const string STATE_BENCH = "Bench";
        const string STATE_JUMP_DOWN = "JumpDown";
        const string STATE_LANDED = "Landed";
        const string STATE_WALK_CYCLE = "WalkCycle";
        const string STATE_SIT = "Sit";
        const string STATE_SLEEP = "Sleep";
        const string STATE_PAW_RAISE = "PawRaise";
        const string PARAM_WALK_SPEED = "WalkSpeed";
        const float CROSSFADE = 0.15f;

        /// <summary>Debug overlay entries, in phase order. Picked in the panel to rehearse a phase in place.</summary>
        public static readonly string[] DebugPhases = { "normal", "banc", "saut bas", "posé", "marche", "assis", "dodo", "patte", "arrivée" };

        /// <summary>Stage 4: the full cycle — bench -> ground -> walk -> bench arrival. Off for the rest stages.</summary>
        [Header("Cycle")]
        [Tooltip("Stage 4 only: the art carries a full bench -> ground -> fountain path.")]
        [SerializeField] bool _fullCycle;

        [SerializeField] Vector2 _benchRestRange = new Vector2(14f, 28f);
        [SerializeField] Vector2 _landedRestRange = new Vector2(4f, 9f);
        [SerializeField] Vector2 _awayRange = new Vector2(6f, 14f);

        /// <summary>Stage 4 only: where the cat walks to when it leaves — past the right edge. Paw point in px from the stage center; x beyond half the stage width clears the screen.</summary>
        [Tooltip("Stage 4 only: where the cat walks to when it leaves — past the right edge. Paw point in px from the stage center; x beyond half the stage width clears the screen.")]
        [SerializeField] Vector2 _walkOffTo = new Vector2(1222.66f, -1392.95f);

        /// <summary>Where the return walk enters, as a paw x in px past the left edge; y follows the extrapolated ground line.</summary>
        [Tooltip("Where the return walk enters, as a paw x in px past the left edge; y follows the extrapolated ground line.")]
        [SerializeField] float _arriveWalkFromX = -1110.92f;

        /// <summary>Where the return walk stops and the Arrive leap onto the bench takes over.</summary>
        [Tooltip("Where the return walk stops and the Arrive leap onto the bench takes over.")]
        [SerializeField] float _arriveLeapFromX = -721.99f;

        /// <summary>Landing feet point on the bench, in px from the stage center. Matches the Arrive clip's last key (its box center minus half its height), so handing back to the baked pose is seamless.</summary>
        [Tooltip("Landing feet point on the bench, in px from the stage center. Matches the Arrive clip's last key (its box center minus half its height), so handing back to the baked pose is seamless.")]
        [SerializeField] Vector2 _arriveBenchFeet = new Vector2(-577.76f, -827.94f);

        /// <summary>Upward bulge of the leap arc, in px above the takeoff -> bench line.</summary>
        [Tooltip("Upward bulge of the leap arc, in px above the takeoff -> bench line.")]
        [SerializeField] float _arriveLeapLift = 140f;

        /// <summary>Fraction of the Arrive clip spent airborne. The clip ends on the landing drawing and the bench state cuts in right after, so the arc can run the full length.</summary>
        [Tooltip("Fraction of the Arrive clip spent airborne. The clip ends on the landing drawing and the bench state cuts in right after, so the arc can run the full length.")]
        [Range(0.1f, 1f)]
        [SerializeField] float _arriveArcFraction = 1f;

        /// <summary>Stage 4: how many times the cat settles down (sit or sleep) before wandering off. Each rest is a new spot further along the ground.</summary>
        [Tooltip("Stage 4: how many times the cat settles down (sit or sleep) before wandering off. Each rest is a new spot further along the ground.")]
        [SerializeField] Vector2Int _restCountRange = new Vector2Int(1, 3);

        /// <summary>How far along the ground path (walkFrom -> walkTo) a rest can land. Staying on the walk line keeps size and layer credible.</summary>
        [Tooltip("How far along the ground path (walkFrom -> walkTo) a rest can land. Staying on the walk line keeps size and layer credible.")]
        [SerializeField] Vector2 _restSpotTRange = new Vector2(0.15f, 1f);

        /// <summary>Minimum fraction of the ground path each wander leg must cover — kills the two-step shuffles between rests.</summary>
        [Tooltip("Minimum fraction of the ground path each wander leg must cover — kills the two-step shuffles between rests.")]
        [SerializeField] float _minRestStepT = 0.25f;

        [Header("Walk (stage 4)")]
        /// <summary>Paw point of the walk, in px from the stage center — bottom-center of the box. From the end of Landed to the start of Sit.</summary>
        [Tooltip("Paw point of the walk, in px from the stage center — bottom-center of the box. From the end of Landed to the start of Sit.")]
        [SerializeField] Vector2 _walkFrom = new Vector2(-282.66f, -1066.27f);
        [SerializeField] Vector2 _walkTo = new Vector2(447.62f, -1392.95f);
        [SerializeField] Vector2 _walkBoxSize = new Vector2(416.12f, 198.9f);

        /// <summary>Vanishing-point height, in px from the stage center. The ground cat scales by its distance below it, so walking down the path reads as coming closer. Put it at or below walkFrom.y to disable the effect. -37 makes the cat match the lower stages' size at their height.</summary>
        [Tooltip("Vanishing-point height, in px from the stage center. The ground cat scales by its distance below it, so walking down the path reads as coming closer. Put it at or below walkFrom.y to disable the effect. -37 makes the cat match the lower stages' size at their height.")]
        [SerializeField] float _perspectiveHorizonY = -36.88f;

        /// <summary>Uniform gain on the ground cat. The stage-4 path art is drawn ~18% smaller than the lower stages' cat, so without it the cat shrinks the moment the garden grows.</summary>
        [Tooltip("Uniform gain on the ground cat. The stage-4 path art is drawn ~18% smaller than the lower stages' cat, so without it the cat shrinks the moment the garden grows.")]
        [SerializeField] float _groundScale = 1.18f;
        [SerializeField] float _walkDuration = 3f;

        /// <summary>Leg cadence against the art's native 4 fps. The drawings imply ~455 px/s, so paws stay planted at 1.76 / walk duration; above that they scrabble, below it they slideshow.</summary>
        [Tooltip("Leg cadence against the art's native 4 fps. The drawings imply ~455 px/s, so paws stay planted at 1.76 / walk duration; above that they scrabble, below it they slideshow.")]
        [SerializeField] float _walkLegSpeed = 1f;
        [Range(0f, 1f)]
        [SerializeField] float _visitChance = 0.5f;

        /// <summary>Hover point above the cat, in px, relative to the top-center of the cat box.</summary>
        [Tooltip("Hover point above the cat, in px, relative to the top-center of the cat box.")]
        [SerializeField] Vector2 _visitHoverOffset = new Vector2(25.37f, 73.76f);
        [SerializeField] float _visitFlyDuration = 3.5f;

        [Header("Rest only (lower stages)")]
        /// <summary>Feet line, in px from the stage center. PreserveAspect centers each pose in the fixed box, so without the pin wide poses (sleep) float and tall ones (sit) sink at every swap.</summary>
        [Tooltip("Feet line, in px from the stage center. PreserveAspect centers each pose in the fixed box, so without the pin wide poses (sleep) float and tall ones (sit) sink at every swap.")]
        [SerializeField] float _restFootY = -1381f;
        [SerializeField] Vector2 _sitDurationRange = new Vector2(8f, 18f);
        [SerializeField] Vector2 _sleepDurationRange = new Vector2(14f, 30f);
        [Range(0f, 1f)]
        [SerializeField] float _sleepChance = 0.25f;

        /// <summary>Fluttering butterfly that sometimes visits the sitting cat and triggers the paw swat. Inactive between visits.</summary>
        [Tooltip("Fluttering butterfly that sometimes visits the sitting cat and triggers the paw swat. Inactive between visits.")]
        [Header("Butterfly visit (stage 4)")]
        [SerializeField] RectTransform _visitButterfly;

        Animator _animator;
        Image _image;
        bool _walking;
        float _walkProgress;
        Vector2 _walkCurrentFrom;
        Vector2 _walkCurrentTo;
        bool _leaping;
        float _leapProgress;
        Vector2 _leapFrom;
        bool _restingAtSpot;
        Vector2 _restSpot;

        // Debug-overlay override, read once when the life loop builds.
        // 0 normal · 1 pose on the bench · 2 hop down · 3 landed · 4 walk · 5 sit in the garden · 6 sleep · 7 paw-raise sit · 8 arrive leap
        int _debugPhase;

        void Awake()
        {
            _animator = GetComponentInChildren<Animator>(true);
            _image = GetComponent<Image>();
        }

        /// <summary>Debug overlay: rehearse one phase in place, on loop. Restarts the coroutine so the pick takes effect immediately.</summary>
        public void SetDebugLoop(int phase)
        {
            // Out-of-range picks are clamped to the valid phases, so any value past the end plays
            // the arrive leap.
            int clamped = Mathf.Clamp(phase, 0, DebugPhases.Length - 1);
            if (clamped == _debugPhase)
            {
                return;
            }

            _debugPhase = clamped;

            // While the cat is inactive only the pick is stored. OnEnable then starts the chosen
            // loop.
            if (!isActiveAndEnabled)
            {
                return;
            }

            // Flags and the butterfly are reset with the coroutines, because a stopped coroutine
            // never clears the pose holds it set.
            StopAllCoroutines();
            _walking = false;
            _leaping = false;
            _restingAtSpot = false;
            if (_visitButterfly != null)
            {
                _visitButterfly.gameObject.SetActive(false);
            }

            StartCoroutine(LifeEnum());
        }

        void OnEnable()
        {
            StartCoroutine(LifeEnum());
        }

        void OnDisable()
        {
            StopAllCoroutines();
            _walking = false;
            _leaping = false;
            _restingAtSpot = false;
            // Alpha is restored to 1 when the cat is disabled, so a fade cannot leave it invisible
            // the next time it is shown.
            SetAlpha(1f);
            if (_visitButterfly != null)
            {
                _visitButterfly.gameObject.SetActive(false);
            }
        }

        /// <summary>Stages are scaled and recentred AFTER this component enables, so rest poses must be pinned after layout, just before the canvas reads it.</summary>
        void LateUpdate()
        {
            if (_walking)
            {
                SetWalkPose((RectTransform)transform, _walkProgress);
                return;
            }

            if (_leaping)
            {
                HoldLeap((RectTransform)transform);
                return;
            }

            if (_restingAtSpot)
            {
                HoldRestAtSpot((RectTransform)transform);
                return;
            }

            // Stage-4 ground poses are authored at native clip scale on the walk line and must not be re-pinned.
            if (!_fullCycle)
            {
                PinRestPose((RectTransform)transform);
            }
        }

        IEnumerator LifeEnum()
        {
            if (_debugPhase > 0)
            {
                // The debug pick takes priority over the normal loop, and it is read only here,
                // when the loop starts.
                return DebugLoopEnum(_debugPhase);
            }

            return _fullCycle ? CycleEnum() : RestLoopEnum();
        }

        /// <summary>Debug overlay: loop one phase in place, on a timer.</summary>
        IEnumerator DebugLoopEnum(int phase)
        {
            // One frame is waited so the Animator has evaluated once before the first Play.
            yield return null; // first Animator evaluation after a fresh OnEnable/SetDebugLoop

            // The middle of the path is the single spot used by the rest-pose phases.
            Vector2 mid = Vector2.Lerp(_walkFrom, _walkTo, 0.5f);

            while (true)
            {
                switch (phase)
                {
                    case 1: // pose on the bench
                        Play(STATE_BENCH, false);
                        yield return new WaitForSeconds(4f);
                        break;
                    case 2: // on the bench, then one hop down onto this cat's own ground (preview only)
                        Play(STATE_BENCH, false);
                        yield return new WaitForSeconds(0.8f);
                        yield return PlayOnceEnum(STATE_JUMP_DOWN);
                        Play(STATE_LANDED, false);
                        yield return new WaitForSeconds(1f);
                        break;
                    case 3: // on the ground, pose only (preview only)
                        Play(STATE_LANDED, false);
                        yield return new WaitForSeconds(4f);
                        break;
                    case 4: // the bench -> path walk at a cadence that keeps the paws planted
                        yield return WalkEnum(_walkFrom, _walkTo, WalkDurationFor(_walkFrom, _walkTo));
                        break;
                    case 5: // sat on the middle of the path, pose only
                    case 6: // asleep on the middle of the path, pose only
                        _restSpot = mid;
                        _restingAtSpot = true;
                        Play(phase == 6 ? STATE_SLEEP : STATE_SIT, false);
                        yield return new WaitForSeconds(4f);
                        _restingAtSpot = false;
                        break;
                    case 7: // sit, raise the paw, hold, then sit on (the butterfly swat)
                        _restSpot = mid;
                        _restingAtSpot = true;
                        Play(STATE_SIT, false);
                        yield return new WaitForSeconds(1f);
                        yield return PlayOnceEnum(STATE_PAW_RAISE, false);
                        Play(STATE_SIT, false);
                        yield return new WaitForSeconds(1f);
                        _restingAtSpot = false;
                        break;
                    default: // 8 = arrive leap up onto the bench
                        Vector2 leapFrom = GroundPoint(_arriveLeapFromX);
                        // The approach starts 300 px left of the takeoff point on the same ground
                        // line.
                        Vector2 walkFrom = GroundPoint(_arriveLeapFromX - 300f);
                        yield return WalkEnum(walkFrom, leapFrom, WalkDurationFor(walkFrom, leapFrom));
                        yield return ArriveLeapEnum(leapFrom);
                        Play(STATE_BENCH, false);
                        yield return new WaitForSeconds(1.5f);
                        break;
                }
            }
        }

        /// <summary>Stage 4: the real life — the cat lives ON this stage's path. Bench rest, hop off, ground rest, walk a short way and sit a spell or sleep; repeat until the walk carries it off stage. While away it stays off screen, a random stretch passes, and it walks on from the garden's entry end, leaps up onto the bench, and does it all again. With reduced motion it only keeps resting on the bench.</summary>
        IEnumerator CycleEnum()
        {
            yield return null; // first Animator evaluation after a fresh OnEnable

            while (true)
            {
                Play(STATE_BENCH, false);
                yield return new WaitForSeconds(Rand(_benchRestRange));

                // With reduced motion the cat only repeats the bench rest and never jumps down.
                if (MotionSettings.reduceMotion)
                {
                    continue;
                }

                yield return PlayOnceEnum(STATE_JUMP_DOWN, false);
                Play(STATE_LANDED, false);
                yield return new WaitForSeconds(Rand(_landedRestRange));

                Vector2 from = _walkFrom;
                float lastT = 0f;
                int rests = Random.Range(_restCountRange.x, _restCountRange.y + 1);

                for (int rest = 0; rest < rests; rest++)
                {
                    // Each rest must advance by at least the minimum step, and never before the
                    // range start.
                    float minT = Mathf.Max(lastT + _minRestStepT, _restSpotTRange.x);

                    // With the defaults, after a rest at t 0.8 the next minimum is 1.05, past the
                    // end, so fewer rests than rolled can happen.
                    if (minT > _restSpotTRange.y)
                    {
                        break; // reached the door end — stop early rather than ping-pong
                    }

                    // The range is inclusive for floats, so a rest can fall exactly at the path
                    // end.
                    lastT = Random.Range(minT, _restSpotTRange.y);

                    Vector2 spot = Vector2.LerpUnclamped(_walkFrom, _walkTo, lastT);

                    // Each wander leg is covered at the ground walk's own speed, so short legs stay short and the cat never looks fast.
                    yield return WalkEnum(from, spot, WalkDurationFor(from, spot));
                    from = spot;

                    yield return RestAtSpotEnum(spot, Random.value < _sleepChance);
                }

                // Continue on the same walk line off stage.
                yield return WalkEnum(from, _walkOffTo, WalkDurationFor(from, _walkOffTo));

                // Holding the walk flag at progress 1 keeps LateUpdate pinning the cat at the
                // off-stage point during the away wait.
                _walking = true;
                _walkProgress = 1f;
                yield return new WaitForSeconds(Rand(_awayRange));
                _walking = false;

                // Return along the ground line so the cat arrives where it hops back up.
                Vector2 walkFrom = GroundPoint(_arriveWalkFromX);
                Vector2 leapFrom = GroundPoint(_arriveLeapFromX);
                yield return WalkEnum(walkFrom, leapFrom, WalkDurationFor(walkFrom, leapFrom));

                yield return ArriveLeapEnum(leapFrom);
                // Settles on the bench through the Arrive -> Bench exit now; the loop opens with the Bench rest.
            }
        }

        IEnumerator WalkEnum(Vector2 from, Vector2 to, float duration)
        {
            _walkCurrentFrom = from;
            _walkCurrentTo = to;
            if (_animator != null)
            {
                _animator.SetFloat(PARAM_WALK_SPEED, _walkLegSpeed);
            }

            Play(STATE_WALK_CYCLE, false);
            _walkProgress = 0f;
            _walking = true;

            float elapsed = 0f;
            while (elapsed < duration)
            {
                // Progress is taken before elapsed advances, so the first frame draws the exact
                // start point.
                _walkProgress = elapsed / duration;
                elapsed += Time.deltaTime;
                yield return null;
            }

            _walkProgress = 1f;
            // Keeping the walking flag for one more frame lets LateUpdate draw the end point
            // before the next state takes over.
            yield return null; // one more frame at the final pose
            _walking = false;
        }

        /// <summary>The leap onto the bench: plays the Arrive clip and moves the feet along an arc from the takeoff point to the bench over the airborne part of the clip, then waits out the rest of the clip. The timing is read off the clip itself.</summary>
        IEnumerator ArriveLeapEnum(Vector2 fromFeet)
        {
            _leapFrom = fromFeet;
            _leapProgress = 0f;
            _leaping = true;

            Play(STATE_ARRIVE, false);
            yield return null; // first Animator evaluation after the transition cut
            float duration = PlayingLength();
            float arcDuration = duration * Mathf.Clamp01(_arriveArcFraction);

            float elapsed = 0f;
            while (elapsed < arcDuration)
            {
                // The guard stops a division by zero when the clip length reads as zero, for
                // instance with no Animator.
                _leapProgress = arcDuration > 0f ? elapsed / arcDuration : 1f;
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Progress is forced to 1 and held for a frame, so the last drawn pose is exactly on
            // the bench feet point even when the timer overshoots.
            _leapProgress = 1f;
            yield return null;
            _leaping = false;

            // Remainder of the clip after the arc, so the cut into the baked bench pose is continuous.
            yield return new WaitForSeconds(Mathf.Max(0f, duration - arcDuration));
        }

        /// <summary>Quadratic arc from the takeoff point over a lifted apex to the bench feet point, with the box's bottom edge held on the feet.</summary>
        void HoldLeap(RectTransform rect)
        {
            float t = Mathf.Clamp01(_leapProgress);
            // The apex is the control point of a quadratic Bezier; at t = 0.5 the feet reach only
            // half of the lift above the chord midpoint, 70 px with the default 140.
            Vector2 apex = (_leapFrom + _arriveBenchFeet) * 0.5f + Vector2.up * _arriveLeapLift;

            Vector2 a = Vector2.Lerp(_leapFrom, apex, t);
            Vector2 b = Vector2.Lerp(apex, _arriveBenchFeet, t);
            Vector2 feet = Vector2.Lerp(a, b, t);

            // Half the box height is added so the bottom edge, not the center, follows the arc.
            rect.anchoredPosition = new Vector2(feet.x, feet.y + rect.sizeDelta.y * 0.5f);
        }

        /// <summary>Pins the walk pose directly, the way HoldRestAtSpot does, so nothing pulls the cat's xy between frames. PreserveAspect centres the authored composite box over the anchors, which leaves the cat floating and sliding ~85 px the instant a composite swaps in; anchoring the paw point to the box's bottom edge makes every swap and fade keep the planted-back position.</summary>
        void SetWalkPose(RectTransform rect, float t)
        {
            Vector2 pos = Vector2.Lerp(_walkCurrentFrom, _walkCurrentTo, Mathf.Clamp01(t));
            Vector2 size = _walkBoxSize * PerspectiveScale(pos.y);
            rect.sizeDelta = size;
            rect.anchoredPosition = new Vector2(pos.x, pos.y + size.y * 0.5f);
        }

        /// <summary>Ground-cat scale at a paw point's height: the ground scale at the walk's start, growing with the distance below the horizon line, clamped to 0.5–2x.</summary>
        float PerspectiveScale(float y)
        {
            // The horizon sits depth px above the walk start, so scale is 1 there and grows as the
            // paw drops. With the defaults, -36.88 - (-1066.27) is about 1029 px; at walkTo.y
            // -1392.95 the ratio is about 1.32, times 1.18 gives about 1.55x.
            float depth = _perspectiveHorizonY - _walkFrom.y;
            // A horizon at or below the walk start would divide by zero or flip the effect, so
            // only the flat ground scale applies.
            if (depth <= 0f)
            {
                return _groundScale;
            }

            return _groundScale * Mathf.Clamp((_perspectiveHorizonY - y) / depth, 0.5f, 2f);
        }

        IEnumerator RestAtSpotEnum(Vector2 spot, bool sleep)
        {
            _restSpot = spot;
            _restingAtSpot = true;

            Play(sleep ? STATE_SLEEP : STATE_SIT, false);
            yield return null; // first Animator evaluation after the cut

            float duration = Rand(sleep ? _sleepDurationRange : _sitDurationRange);

            if (!sleep && _visitButterfly != null && Random.value < _visitChance)
            {
                // The butterfly arrives after 30% of the rest, capped at 2 s. The fly-in, paw
                // raise and fly-out then add to the rest, so the total usually runs past the
                // rolled duration.
                yield return new WaitForSeconds(Mathf.Min(2f, duration * 0.3f));
                yield return ButterflyVisitEnum();
                yield return new WaitForSeconds(duration * 0.5f);
            }
            else
            {
                yield return new WaitForSeconds(duration);
            }

            _restingAtSpot = false;
        }

        void HoldRestAtSpot(RectTransform rect)
        {
            // The box's bottom edge sits on the rest spot and the pose grows upward from it, scaled by the spot's depth.
            Vector2 size = rect.sizeDelta * PerspectiveScale(_restSpot.y);
            rect.sizeDelta = size;
            rect.anchoredPosition = new Vector2(_restSpot.x, _restSpot.y + size.y * 0.5f);
        }

        /// <summary>Lower stages: holds each idle's transform authored box over one common feet line. PreserveAspect centers the composited pose in the box, so without this wide poses (sleep) and tall ones (sit) end up floating above each other at every swap. No-ops until the first pose finishes applying.</summary>
        void PinRestPose(RectTransform rect)
        {
            if (_image == null || _image.sprite == null)
            {
                return;
            }

            Vector2 box = rect.sizeDelta;
            Vector2 native = _image.sprite.rect.size;
            if (box.x <= 0f || box.y <= 0f || native.x <= 0f || native.y <= 0f)
            {
                return;
            }

            // Same PreserveAspect fit the Image draws with, so this height is the composite's actual drawn height.
            float height = native.y * Mathf.Min(box.x / native.x, box.y / native.y);
            Vector2 anchored = rect.anchoredPosition;
            anchored.y = _restFootY + height * 0.5f;
            rect.anchoredPosition = anchored;
        }

        IEnumerator ButterflyVisitEnum()
        {
            var rect = (RectTransform)transform;
            float halfStage = ((RectTransform)rect.parent).rect.width * 0.5f;
            // The hover height uses the current box height over the rest spot, so it follows
            // whatever size the sitting pose has at that moment.
            Vector2 hover = new Vector2(_restSpot.x + _visitHoverOffset.x, _restSpot.y + rect.sizeDelta.y + _visitHoverOffset.y);
            // The start and exit points sit outside the stage half-width, so the butterfly enters
            // from the right and leaves past the left edge.
            Vector2 start = new Vector2(halfStage + 170f, hover.y + 553f);
            Vector2 exit = new Vector2(-halfStage - 255f, hover.y + 738f);

            _visitButterfly.gameObject.SetActive(true);

            yield return MoveButterflyEnum(start, hover, _visitFlyDuration);
            yield return PlayOnceEnum(STATE_PAW_RAISE, false);
            Play(STATE_SIT, false);
            yield return MoveButterflyEnum(hover, exit, _visitFlyDuration);

            _visitButterfly.gameObject.SetActive(false);
        }

        IEnumerator MoveButterflyEnum(Vector2 from, Vector2 to, float duration)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);
                Vector2 p = Vector2.Lerp(from, to, t);
                // The first term lifts the path in an arc that is zero at both ends. The second
                // term is a small flutter on elapsed time, so it is not zero at the ends.
                p.y += Mathf.Sin(t * Mathf.PI) * 111f + Mathf.Sin(elapsed * 7f) * 22f;
                _visitButterfly.anchoredPosition = p;
                elapsed += Time.deltaTime;
                yield return null;
            }
        }

        /// <summary>The point on the ground line at a paw x, extrapolated from the walk's two end points, so the entry walk and the main walk share one line.</summary>
        Vector2 GroundPoint(float x)
        {
            float dx = _walkTo.x - _walkFrom.x;
            if (Mathf.Abs(dx) < 0.0001f)
            {
                return _walkFrom;
            }

            float u = (x - _walkFrom.x) / dx;
            return Vector2.LerpUnclamped(_walkFrom, _walkTo, u);
        }

        /// <summary>Seconds to cover a leg at the ground walk's own speed, so the cadence frequency keeps tracking the art.</summary>
        float WalkDurationFor(Vector2 from, Vector2 to)
        {
            float width = Mathf.Abs(_walkTo.x - _walkFrom.x);
            // A vertical path or a non-positive duration has no usable speed, so every leg falls
            // back to the full walk duration.
            if (width < 0.0001f || _walkDuration <= 0f)
            {
                return _walkDuration;
            }

            float speed = width / _walkDuration;
            // Legs are timed by horizontal distance only, at the speed of the full path. With the
            // defaults the width is about 730 px over 3 s, about 243 px/s, so a 300 px leg takes
            // about 1.23 s. The 0.2 s floor keeps very short legs from being a single frame.
            return Mathf.Max(0.2f, Mathf.Abs(to.x - from.x) / speed);
        }

        /// <summary>Non-stage-4 stages: random sit/sleep rests in place. The cat never leaves.</summary>
        IEnumerator RestLoopEnum()
        {
            yield return null; // first Animator evaluation after a fresh OnEnable

            string current = null;

            while (true)
            {
                bool sleep = Random.value < _sleepChance;
                string state = sleep ? STATE_SLEEP : STATE_SIT;

                // The same pose twice in a row is not restarted, so the clip does not jump back to
                // its first frame.
                if (state != current)
                {
                    Play(state);
                    current = state;
                }

                yield return new WaitForSeconds(Rand(sleep ? _sleepDurationRange : _sitDurationRange));
            }
        }

        /// <summary>
        /// Holds for the state's full real length, read off the Animator rather than hardcoded — Arrive's stretch is
        /// tuned inside the clip (per-key easing), so a restated number would drift from it and snap or hang at the
        /// boundary. Evaluated once the transition into the state has settled, so the length is the state's own and not
        /// the previous pose's. Frame drops re-time the playback but the wait still ends *after* the clip, so the flip
        /// never lands early.
        /// </summary>
        IEnumerator PlayOnceEnum(string state, bool blend = true)
        {
            Play(state, blend);
            yield return null;
            yield return new WaitForSeconds(PlayingLength());
        }

        float PlayingLength()
        {
            if (_animator == null)
            {
                return 0f;
            }

            // During a transition the current state is still the old pose, so the length is read
            // from the next state.
            AnimatorStateInfo info = _animator.IsInTransition(0)
                ? _animator.GetNextAnimatorStateInfo(0)
                : _animator.GetCurrentAnimatorStateInfo(0);

            // normalizedTime runs at speed * speedMultiplier against the authored clip, so the state speed stretches the real duration past the raw length.
            float rate = info.speed * info.speedMultiplier;
            // Rates at or below 0.01 fall back to the raw length, so a paused or reversed state
            // cannot give an endless or negative wait.
            return rate > 0.01f ? info.length / rate : info.length;
        }

        /// <summary>Crossfaded except where the previous pose must be dropped on the spot: the ground rest after a walk (the walking fade linger would otherwise blend it over the landing posture) and the bench rest after the arrive leap (the lingering bend would blend it over the bench it just landed on).</summary>
        void Play(string state, bool blend = true)
        {
            if (_animator == null || !_animator.isActiveAndEnabled)
            {
                return;
            }

            if (blend)
            {
                // Fixed-time crossfade: the 0.15 s blend stays the same whatever the state's clip
                // length.
                _animator.CrossFadeInFixedTime(state, CROSSFADE, 0, 0f);
            }
            else
            {
                _animator.Play(state, 0, 0f);
            }
        }

        void SetAlpha(float alpha)
        {
            if (_image == null)
            {
                return;
            }

            Color color = _image.color;
            color.a = alpha;
            _image.color = color;
        }

        float Rand(Vector2 range) => Random.Range(range.x, range.y);
    }
}
