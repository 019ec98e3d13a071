using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class VisualTimer : MonoBehaviour, IPointerDownHandler, IDragHandler
{
    [Header("Timer settings")]
    public bool autoStart = true;
    public bool usePulse;
    [Header("Winding direction")]
    [SerializeField] bool _fillClockwise = true;
    /// <summary>
    /// True when the dial uses Unity's default clockwise fill.
    /// False when the dial was authored for counter-clockwise fill.
    /// </summary>
    public bool fillClockwise => _fillClockwise;

    [Header("UI refs")]
    public Image circleImage;
    public TextMeshProUGUI timerLabel;

    [Header("Colors")]
    public Gradient colorGradient;

    [Header("End-of-timer pulse")]
    public Transform rootToPulse; // assign the canvas root
    /// <summary>
    /// A ratio of remaining time to duration, not a number of seconds.
    /// </summary>
    public float pulseStartRatio = 0.2f;   // start pulsing when 20 % left
    public float pulseAmplitude = 0.08f;   // +/-8 % scale
    public float pulseSpeed = 6f;          // rad/s

    /// <summary>
    /// The full dial span in seconds; the fill, the touch mapping and the Nudge upper bound are all
    /// fractions of it.
    /// </summary>
    float duration = 3600f;
    float remainingTime;
    public bool isRunning { get; private set; }
    Vector3 baseScale;
    float _pulseElapsedTime;
    /// <summary>
    /// Absolute end time (UTC) for the timer in real time, used to drive the displayed countdown.
    /// Recomputed whenever the timer is started, irrespective of UI refresh rate.
    /// </summary>
    System.DateTime _endTimeUtc;

    public void OnPointerDown(PointerEventData e) => OnClickTimer(e);
    public void OnDrag(PointerEventData e)        => OnClickTimer(e);

    public void InitTime(float time)
    {
        // Zero or negative input falls back to the full duration, so a tap at exactly 12 o'clock
        // on a clockwise dial sets the maximum, not zero.
        if (time <= 0) time = duration;
        remainingTime = time;
        ResetTimer();
    }

    void Awake()
    {
        if (circleImage == null)
            Debug.LogError("VisualTimer : circleImage n'est pas assigné !");
        else
            circleImage.fillClockwise = _fillClockwise;
        // Cached before any ResetTimer call, because ResetTimer and StopTimer restore this scale.
        baseScale = transform.localScale;
        remainingTime = duration;
        ResetTimer();
        // This first call also takes the snapshot of the indication angles, so it must come before
        // anything else rotates them.
        ApplyIndicationsDirection(_fillClockwise);

        if (autoStart)
        {
            StartTimer();
        }

        SetupAccessibility();
    }

    /// <summary>
    /// Forces the circular fill direction at runtime and resets the display.
    /// </summary>
    public void SetFillClockwise(bool clockwise)
    {
        _fillClockwise = clockwise;
        if (circleImage != null)
        {
            circleImage.fillClockwise = clockwise;
            ResetTimer();
        }
        ApplyIndicationsDirection(clockwise);
    }

    /// <summary>
    /// Cache the default Z angle of every transform under an Indication_x sub-tree once (so we can rotate around it on every call),
    /// then invert their Z rotations when the fill is clockwise.
    /// Safe to call at any time — reads from the snapshot stored on first call.
    /// </summary>
    List<(Transform transform, float defaultZ)> _indications;

    void ApplyIndicationsDirection(bool clockwise)
    {
        // The snapshot is taken only once, so later flips always start from the authored angles
        // instead of piling up inversions.
        if (_indications == null)
        {
            _indications = new List<(Transform, float)>();
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                if (IsUnderIndication(t))
                    _indications.Add((t, t.localEulerAngles.z));
            }
        }

        foreach (var (t, defaultZ) in _indications)
        {
            // Negating the authored angle mirrors each indication; e.g. an authored 30° becomes
            // -30° when the fill is clockwise.
            float z = clockwise ? -defaultZ : defaultZ;
            var euler = t.localEulerAngles;
            t.localEulerAngles = new Vector3(euler.x, euler.y, z);
        }
    }

    static bool IsUnderIndication(Transform t)
    {
        for (var p = t; p != null; p = p.parent)
        {
            // Walks from the transform itself up to the root, so the Indication_ node and
            // everything under it all match.
            if (p.name.StartsWith("Indication_")) return true;
        }
        return false;
    }

    public void ApplyColor(Color color)
    {
        Color.RGBToHSV(color, out var h, out var s, out var v);
        // The gradient end is a pale, bright version of the colour: saturation capped at 0.25 and
        // value raised to at least 0.95, with the original alpha kept.
        var end = Color.HSVToRGB(h, Mathf.Min(s, 0.25f), Mathf.Max(v, 0.95f));
        end.a = color.a;

        colorGradient = new Gradient
        {
            colorKeys = new[]
            {
                new GradientColorKey(color, 0f),
                new GradientColorKey(end,   1f)
            },
            alphaKeys = new[]
            {
                new GradientAlphaKey(color.a, 0f),
                new GradientAlphaKey(end.a,   1f)
            }
        };

        ResetTimer();
    }

    void OnClickTimer(PointerEventData e)
    {
        // Touch input is ignored while the timer runs; it can only be set while stopped.
        if (isRunning) return;

        if (!TryMapPointerToUV(e,
                out Vector2 uv,
                out var localPos,
                out var rect))
            return;

        // A pointer exactly at the centre has no direction, so it is ignored.
        if (localPos.sqrMagnitude > 0f)
        {
            var dir = localPos.normalized;
            // The arguments are (x, y), so 0° is straight up and angles grow clockwise: right is
            // 90°, down is 180°.
            var angle = Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg;
            // Turns Atan2's -180..180 range into 0..360.
            angle = (angle + 360f) % 360f;

            // True clock-style math: when the fill is counter-clockwise, flip the angle direction
            // so the seconds ring matches the arc the user is actually tapping.
            float seconds = Mathf.RoundToInt(
                (_fillClockwise ? angle / 360f : 1f - (angle / 360f)) * duration / 10f) * 10f;

            InitTime(seconds);
            onTimeChanged?.Invoke(seconds);
        }
    }

    void Update()
    {
        if (!isRunning)
        {
            return;
        }

        // Real-time accurate countdown based on wall-clock time, independent of frame rate.
        var remaining = (float)(_endTimeUtc - System.DateTime.UtcNow).TotalSeconds;
        // Recomputed each frame from the stored end time, so a slow frame or time in the
        // background does not stretch the countdown; it is clamped at zero.
        remainingTime = (float)System.Math.Max(0, remaining);

        // Update visuals
        var ratio = remainingTime / duration;

        if (circleImage != null)
        {
            circleImage.fillAmount = ratio;
            // Evaluated at 1 - ratio, so the gradient runs from its start key when full to its end
            // key when empty.
            circleImage.color = colorGradient.Evaluate(1f - ratio);
        }

        UpdateLabel();

        // Pulse logic
        if (usePulse && ratio <= pulseStartRatio && remainingTime > 0f)
        {
            // Pulse phase uses frame time and restarts from zero each time the pulse begins.
            _pulseElapsedTime += Time.deltaTime;
            float pulseScale = 1f + Mathf.Sin(_pulseElapsedTime * pulseSpeed) * pulseAmplitude;

            if (rootToPulse != null)
                rootToPulse.localScale = baseScale * pulseScale;
        }
        else
        {
            _pulseElapsedTime = 0f;
            if (rootToPulse != null)
                rootToPulse.localScale = baseScale;
        }

        // End
        if (remainingTime <= 0f && isRunning)
        {
            isRunning = false;
            OnTimerEnd();
        }
    }

    public void StartTimer()
    {
        // The end time is set from the current remainingTime, so a stop followed by a start
        // resumes where it stopped.
        _endTimeUtc = System.DateTime.UtcNow.AddSeconds(remainingTime);
        isRunning = true;
    }

    public void StopTimer()
    {
        if (isRunning)
        {
            // Fixes the remaining time at the moment of stopping; without this, remainingTime
            // would keep the last value written in Update.
            var remaining = (float)(_endTimeUtc - System.DateTime.UtcNow).TotalSeconds;
            remainingTime = (float)System.Math.Max(0, remaining);
        }
        isRunning = false;
        transform.localScale  = baseScale; // reset scale
    }

    public void MarkFinished()
    {
        isRunning = false;
        remainingTime = 0f;
        ResetTimer();
    }

    public void ResetTimer()
    {
        if (circleImage != null)
        {
            var ratio = remainingTime / duration;
            circleImage.fillAmount = ratio;
            // Unlike Update, this evaluates at ratio, not 1 - ratio, so a reset dial may show a
            // different colour than the running one at the same fill.
            circleImage.color = colorGradient.Evaluate(ratio);
        }
        UpdateLabel();
        // Resets this object's scale; rootToPulse is restored only by Update.
        transform.localScale  = baseScale;
    }

    void SetupAccessibility()
    {
        var accessibleElement = Unity.Samples.ScreenReader.AccessibleElement.Ensure<Unity.Samples.ScreenReader.AccessibleElement>(this);
        accessibleElement.role = UnityEngine.Accessibility.AccessibilityRole.Slider;
        accessibleElement.runtimeLabel = Unity.Samples.ScreenReader.AccessibilityLabels.Localize("Accessibility_TimerDial");
        accessibleElement.valueGetter = () => Unity.Samples.ScreenReader.AccessibilityLabels.SpokenDuration(remainingTime);
        accessibleElement.incremented += () => Nudge(60f);
        accessibleElement.decremented += () => Nudge(-60f);
        accessibleElement.selected += () => true;
    }

    // Coarse, minute-grained adjust for VoiceOver swipe-up/down on the dial.
    void Nudge(float seconds)
    {
        if (isRunning) return;
        // Rounds to whole minutes and keeps the result between 1 minute and the duration; e.g. 125
        // s + 60 s = 185 s, which becomes 180 s.
        float newTime = Mathf.Clamp(Mathf.Round((remainingTime + seconds) / 60f) * 60f, 60f, duration);
        InitTime(newTime);
        onTimeChanged?.Invoke(newTime);
    }

    void OnTimerEnd()
    {
        onTimerEnd?.Invoke();  // ← Fire the event here
    }

    void UpdateLabel()
    {
        if (timerLabel != null)
        {
            int totalSeconds = Mathf.CeilToInt(remainingTime);
            int h = totalSeconds / 3600;
            int m = (totalSeconds / 60) % 60;
            int s = totalSeconds % 60;
            timerLabel.text = $"<mspace=0.7em>{h:00}:{m:00}:{s:00}</mspace>";
        }
        // Fires on every label refresh, including each running frame and each reset, so
        // subscribers also hear of values set by touch.
        onTimeChanged?.Invoke(remainingTime);
    }

    /// <summary>
    /// If the event originates from outside the Graphic’s own rect (e.g. VideoScreen container),
    /// this will convert the screen position into
    ///  • uv: normalized [0…1] coordinates on the Graphic’s rect
    ///  • localPos: the pointer’s local‐space position inside that rect
    ///  • rect: the Graphic’s local Rect (so you can compute min/max if desired)
    /// </summary>
    bool TryMapPointerToUV(
        PointerEventData e,
        out Vector2 uv,
        out Vector2 localPos,
        out Rect rect)
    {
        uv = default;
        localPos = default;
        rect = default;

        var rt = circleImage.rectTransform;
        // Unity's overloaded truthiness also treats a destroyed component as missing.
        if (!rt) return false;

        // convert into the Graphic’s local point
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                rt,
                e.position,
                e.pressEventCamera,
                out localPos))
            return false;

        // grab the Graphic’s rect
        rect = rt.rect;

        // normalize 0–1 inside the rect
        var u = Mathf.InverseLerp(rect.xMin, rect.xMax, localPos.x);
        // Points outside the rect are clamped to 0..1 below, while localPos stays unclamped.
        var v = Mathf.InverseLerp(rect.yMin, rect.yMax, localPos.y);

        uv = new Vector2(
            Mathf.Clamp01(u),
            Mathf.Clamp01(v)
        );

        return true;
    }

    // Full-timer-refresh hook — fires every frame while running so subscribers can
    // repaint their label.
    public System.Action<float> onTimeChanged;
    public System.Action        onTimerEnd;



}
