using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Watches the device's ambient light (front-camera luminance, no preview) and
/// fires a local alert whenever the time spent at or above a brightness threshold
/// reaches the configured cumulative duration inside a sliding time period.
/// Starts/stops with the set of active consumers — when none is active, no
/// camera access is requested.
///
/// Sampling is intentionally sparse (every SAMPLE_INTERVAL seconds, lowest viable
/// resolution) to stay easy on battery for a background watcher.
/// </summary>
public class AmbientLightDetector : MonoBehaviour
{
    const float SAMPLE_INTERVAL = 0.2f;
    const int   CAPTURE_WIDTH   = 64;
    const int   CAPTURE_HEIGHT  = 64;
    const int   CAPTURE_FPS     = 5;

    /// <summary>
    /// Which backend the detector is currently using. Settled once in Start() via
    /// PickSource() so the decision can evolve (auto / WebCam / ARKit / AndroidSensor)
    /// without touching the rest of the pipeline.
    /// </summary>
    enum Source
    {
        WebCam,
        AndroidSensor,
        ARKit,
    }

    float _cooldownUntil;
    /// <summary>
    /// Always equals the sum of the dt values in _brightSamples; every enqueue, dequeue and clear
    /// must update both together.
    /// </summary>
    float _cumulativeBrightSec;
    /// <summary>
    /// A negative value means no previous evaluation; ResetBrightWindow restores it.
    /// </summary>
    float _lastEvalTime = -1f;
    readonly Queue<(float t, float dt)> _brightSamples = new Queue<(float t, float dt)>();
    readonly HashSet<string> _activeReasons = new HashSet<string>();

    WebCamTexture _webCam;
    Color32[] _frameBuffer;
    string _selectedDevice;
    bool _isAvailable;
    /// <summary>
    /// Set while startup runs, so repeated RequestActive calls do not start a second startup.
    /// </summary>
    bool _startingSource;
    bool _hasPermission;
    bool _wasEnabledAtPause;
    Source _source;

    // ---- Tunable settings ----

    // Brightness samples are normalized to 0..1 for every backend (WebCam luma / 255,
    // sensor lux via LuxTo01), so the same threshold math applies to all of them.
    float _maxBrightness    = 1f;
    /// <summary>
    /// A sample counts as bright at maxBrightness * this ratio; e.g. ceiling 0.75 and ratio 0.5
    /// give 0.375.
    /// </summary>
    float _ratioThreshold   = 0.5f;
    float _periodSec        = 120f;
    float _durationSec      = 60f;

    /// <summary>
    /// Raw value from the *native* sensor: lux for AndroidSensor / IOSSensor, 0..255 luminance
    /// for the WebCam fallback path. Exposed for UI diagnostics so maintainers can see what
    /// the device is actually reporting.
    /// </summary>
    public float currentRawLux => _currentRawLux;
    float _currentRawLux = -1f;

    /// <summary>
    /// Human-readable name of the backend the detector is currently using (e.g. "AndroidSensor",
    /// "WebCam"). Useful for the UI diagnostic indicator.
    /// </summary>
    public string sourceName => _source.ToString();

    /// <summary>
    /// Hardware identity of the currently active light sensor, for the diagnostic panel.
    /// Falls back to the backend name when the Android sensor is not in use.
    /// </summary>
    public string sensorInfo => _source == Source.AndroidSensor ? AndroidLightSensor.SensorInfo : _source.ToString();

    float _currentBrightness;  // ambient brightness of the most recent sample (0..1, normalized)

    int _diagTick;
    /// <summary>Ambient brightness of the most recent sample (normalized 0..1).</summary>
    public float currentBrightness => _currentBrightness;

    /// <summary>
    /// Max brightness ceiling used in the threshold math: thresholdBrightness = maxBrightness * ratioThreshold.
    /// Derived from the UIPanel_Slider "Sensibility" (1..100, 1 = least sensitive → 100 = most sensitive),
    /// mapped linearly from 1.0 down to 0.5.
    /// </summary>
    public float maxBrightness => _maxBrightness;

    /// <summary>
    /// Computed trigger point: maxBrightness * ratioThreshold (both 0..1).
    /// </summary>
    public float threshold => _maxBrightness * _ratioThreshold;  // ratio of the ceiling (already 0..1)
    public bool isAvailable => _isAvailable;

    public bool hasPermission => _hasPermission;

    /// <summary>Total "too bright" time currently accumulated inside the sliding window, seconds.</summary>
    public float cumulativeBrightSec => _cumulativeBrightSec;
    public float durationSec => _durationSec;
    public float periodSec => _periodSec;

	// Sensibility ceiling endpoints, kept as constants (not editor-tunable). SENS_MAX = most
	// sensitive — the lower ceiling, so dimmer light already counts as bright.
	const float SENS_MIN = 1f;
	/// <summary>
	/// Lerped from SENS_MIN at t = 0 to SENS_MAX at t = 1, so a higher sensibility lowers the
	/// ceiling.
	/// </summary>
	const float SENS_MAX = 0.5f;

    /// <summary>Sensibility 1..100 mapped to the ceiling SENS_MIN (least sensitive) → SENS_MAX (most sensitive). Applied on set so it always takes effect while running.</summary>
    public void SetSensibility(int sensibility)
    {
        _maxBrightness = SensitivityToMaxBrightness(sensibility);
    }

    /// <summary>
    /// Ratio of maxBrightness at or above which a sample counts as bright (0..1).
    /// </summary>
    public void SetRatioThreshold(float ratio)
    {
        _ratioThreshold = ratio;  // already 0..1
    }

    /// <summary>Period (sliding window length) in minutes — applied on set, so it takes effect immediately even while running.</summary>
    public void SetPeriod(int periodMinutes)
    {
        // Minutes below 1 are raised to 1, so the window is never shorter than 60 s.
        _periodSec = Mathf.Max(1, periodMinutes) * 60f;
    }

    /// <summary>Cumulative-time duration threshold in ten-second units — applied on set.</summary>
    public void SetDuration(int durationTenSecUnits)
    {
        // Units below 1 are raised to 1; e.g. the default 6 gives 60 s.
        _durationSec = Mathf.Max(1, durationTenSecUnits) * 10f;
    }

    /// <summary>
    /// Maps the 1..100 Sensibility into the max-brightness ceiling: 1 → SENS_MIN, 100 → SENS_MAX.
    /// </summary>
    float SensitivityToMaxBrightness(float sensitivity)
    {
        // E.g. sensibility 50 gives t ≈ 0.495 and a ceiling of about 0.75; values outside 1..100
        // are clamped to the ends.
        float t = Mathf.Clamp01((sensitivity - 1f) / 99f);  // full 1..100 span, so the end positions hit the constants exactly
        return Mathf.Lerp(SENS_MIN, SENS_MAX, t);
    }

    void Start()
    {
        // Settings are loaded before the source is chosen and before any sampling starts.
        LoadSettingsFromPrefs();
        PickSource();
    }

    /// <summary>
    /// Picks the sensor backend once per app session. Currently always the WebCam path.
    /// </summary>
    void PickSource()
    {
        _source = Source.WebCam;
    }

    /// <summary>
    /// Maps a raw light meter value (lux) to the app's 0..1 ambient-brightness model.
    /// <para>
    /// The meter's lux itself is still preserved raw (<see cref="_currentRawLux"/>) for the
    /// diagnostic label, independently of this function.
    /// </para>
    /// <para>
    /// Log10 curve: 10 lx → 0.26, 100 lx → 0.5, 1000 lx → 0.75, 10000 lx → 1.0.
    /// </para>
    /// </summary>
    static float LuxTo01(float lux)
    {
        if (lux <= 0f) return 0f;
        // Log10(lux + 1) keeps 0 lx at 0; everything at or above 10000 lx clamps to 1.
        return Mathf.Clamp01(Mathf.Log10(lux + 1f) / Mathf.Log10(10000f + 1f));
    }

    void LoadSettingsFromPrefs()
    {
        SetSensibility(PlayerPrefs.GetInt("bright_light_sensibility", 50));
        SetPeriod(PlayerPrefs.GetInt("bright_light_period", 2));
        SetDuration(PlayerPrefs.GetInt("bright_light_duration", 6));
    }

    /// <summary>
    /// Joins the named "reason set". The first active consumer starts the light source;
    /// once the permission round-trip resolves, the normal sample cycle runs until every
    /// consumer has been removed via <see cref="RequestInactive"/>.
    /// </summary>
    public void RequestActive(string reason)
    {
        if (string.IsNullOrEmpty(reason)) return;
        // Duplicate reasons collapse into one, so each reason needs only one RequestInactive.
        _activeReasons.Add(reason);
        // A running or starting source only gains a consumer; startup runs at most once at a time.
        if (_isAvailable || _startingSource) return;

        StartCoroutine(RequestPermAndStartCamEnum());
    }

    /// <summary>
    /// Leaves the named "reason set". Once the LAST consumer leaves, the camera is stopped
    /// (released back to native) and the current bright-time window is reset so a subsequent
    /// re-enable starts fresh.
    /// </summary>
    public void RequestInactive(string reason)
    {
        if (string.IsNullOrEmpty(reason)) return;
        if (!_activeReasons.Remove(reason)) return;
        // The source keeps running until the last reason has left.
        if (_activeReasons.Count > 0) return;
        
        // Stops both a pending startup and PollEnum, so neither resumes on a stopped camera.
        StopAllCoroutines();
        // The finally block in the stopped coroutine may not run, so the flag is cleared here
        // directly.
        _startingSource = false;
        StopSource();
    }

    /// <summary>
    /// Resolves camera access for the current backend (granted outright for the Android sensor,
    /// otherwise granted when a camera device exists) and invokes onResult with the outcome.
    /// </summary>
    public IEnumerator EnsureCameraPermissionEnum(System.Action<bool> onResult)
    {
        if (_source == Source.AndroidSensor)
        {
            _hasPermission = true;
            onResult?.Invoke(true);
            yield break;
        }

        if (!_hasPermission)
        {
            // Once true it stays true; for the webcam path, permission here means only that a
            // camera device is listed.
            _hasPermission = WebCamTexture.devices != null && WebCamTexture.devices.Length > 0;
        }

        // Wait a frame for the camera to settle..
        yield return null;

        onResult?.Invoke(_hasPermission);

    }

    /// <summary>
    /// Single-shot startup driver: marks the source as starting, then hands off to <see cref="StartSourceEnum"/>.
    /// </summary>
    IEnumerator RequestPermAndStartCamEnum()
    {
        _startingSource = true;
        try
        {
            yield return StartSourceEnum();
        }
        finally
        {
            // Clears the flag however startup ends, including early exits when no camera is found.
            _startingSource = false;
        }
    }

    IEnumerator StartSourceEnum()
    {
        // Passes null because the result is read back from _hasPermission.
        yield return EnsureCameraPermissionEnum(null);
        if (!_hasPermission)
        {
            Debug.LogWarning("[AmbientLightDetector] Camera permission denied.");
        }
        else
        {
            switch (_source)
            {
                case Source.AndroidSensor:
                    AndroidLightSensor.Start();
                    _isAvailable = true;
                    break;
                case Source.ARKit:
                    IOSLightSensor.Start();
                    yield return new WaitForSeconds(0.5f); // let ARKit warm up.
                    _isAvailable = true;
                    break;
                case Source.WebCam:
                default:
                    yield return StartCamEnum();
                    break;
            }

            // Polling starts only if the backend came up; a failed camera start leaves the
            // detector unavailable.
            if (_isAvailable)
                StartCoroutine(PollEnum());
        }
    }

    /// <summary>
    /// Opens the front camera at the lowest viable resolution, waits a bounded time for
    /// the first frame, then marks the detector available so <see cref="PollEnum"/> can run.
    /// </summary>
    IEnumerator StartCamEnum()
    {
        _selectedDevice = PickFrontCamera();
        if (string.IsNullOrEmpty(_selectedDevice))
        {
            Debug.LogWarning("[AmbientLightDetector] No camera device available.");
            yield break;
        }

        _webCam = new WebCamTexture(_selectedDevice, CAPTURE_WIDTH, CAPTURE_HEIGHT, CAPTURE_FPS);
        _webCam.Play();
        _frameBuffer = new Color32[CAPTURE_WIDTH * CAPTURE_HEIGHT];

        // The texture's final dimensions may differ from what we requested (platform can pick
        // another mode), so we don't rely on _frameBuffer matching them; PollEnum resizes as needed.
        float deadline = Time.realtimeSinceStartup + 3f;
        // Waits up to 3 s of real time for the first frame; after that the detector is marked
        // available anyway and PollEnum skips frames that have not arrived.
        while (Time.realtimeSinceStartup < deadline && (_webCam == null || !_webCam.didUpdateThisFrame))
            yield return null;

        _isAvailable = true;
    }

    void StopCam()
    {
        if (_webCam != null)
        {
            _webCam.Stop();
            _webCam = null;
        }
        _isAvailable = false;
        // Bright time from before the stop must not count toward the next session.
        ResetBrightWindow();
    }

    void StopSource()
    {
        switch (_source)
        {
            case Source.AndroidSensor:
                AndroidLightSensor.Stop();
                _isAvailable = false;
                ResetBrightWindow();
                break;
            case Source.ARKit:
                IOSLightSensor.Stop();
                _isAvailable = false;
                ResetBrightWindow();
                break;
            case Source.WebCam:
            default:
                StopCam();
                break;
        }
    }

    /// <summary>
    /// Picks a front-facing camera if one is available, falling back to index 0.
    /// </summary>
    static string PickFrontCamera()
    {
        var devices = WebCamTexture.devices;
        if (devices == null || devices.Length == 0) return null;

        foreach (var d in devices)
        {
            // The first front-facing camera wins; otherwise the first listed device is used.
            if (d.isFrontFacing) return d.name;
        }
        return devices[0].name;   // fallback: first camera.
    }

    /// <summary>
    /// Main sample loop. Waits SAMPLE_INTERVAL, reads the camera, averages a luminance
    /// (Rec. 709 luma of a 0..255 pixel), then feeds the result into
    /// <see cref="EvaluateThreshold"/> — which fires the alert once the cumulative time spent at or
    /// above the configured brightness threshold reaches the configured duration.
    /// 
    /// Manually averaged, rather than handing the texture to a Camera.RenderWithShader: a GPU
    /// reduction round-trip per sample costs far more than one CPU pass over 4096 already-downscaled
    /// pixels every SAMPLE_INTERVAL seconds.
    /// </summary>
    IEnumerator PollEnum()
    {
        while (_isAvailable)
        {
            yield return new WaitForSeconds(SAMPLE_INTERVAL);
            // Rechecked after the wait, because the source may have been stopped during it.
            if (!_isAvailable) break;

            switch (_source)
            {
                case Source.AndroidSensor:
                    _currentRawLux = AndroidLightSensor.CurrentLux;
                    _currentBrightness = LuxTo01(_currentRawLux);
                    // Heartbeat of the last reading, logged every 5th sample (debug builds only).
                    if (_diagTick++ % 5 == 0)
                    {
                        DebugLog($"[BrightLightAlert] light-heartbeat sensor=AndroidLightSensor lux={_currentRawLux:F1}");
                    }
                    break;
                case Source.ARKit:
                    _currentRawLux = IOSLightSensor.CurrentLux;
                    _currentBrightness = LuxTo01(_currentRawLux);
                    break;
                case Source.WebCam:
                default:
                    if (_webCam == null || !_webCam.isPlaying)
                    {
                        // A camera that stopped playing ends the loop; it is not restarted from
                        // here.
                        _isAvailable = false;
                        break;
                    }

                    // Wait for the next camera frame, so evaluation never runs on a stale frame.
                    while (_isAvailable && _webCam != null && _webCam.isPlaying && !_webCam.didUpdateThisFrame)
                        yield return null;
                    if (_webCam == null || !_webCam.didUpdateThisFrame) continue;

                    int cw = _webCam.width, ch = _webCam.height;
                    if (cw <= 0 || ch <= 0) continue;

                    // Re-allocate only if the actual frame size changed — normally allocated once
                    // at camera init and reused here with no extra allocation per sample.
                    if (_frameBuffer == null || _frameBuffer.Length != cw * ch)
                        _frameBuffer = new Color32[cw * ch];
                    _webCam.GetPixels32(_frameBuffer);

                    long sum = 0;
                    for (int i = 0; i < _frameBuffer.Length; i++)
                    {
                        Color32 c = _frameBuffer[i];
                        // Rec. 709 luma as a fast integer approximation: (213R + 715G + 72B) / 1000.
                        sum += (213 * c.r + 715 * c.g + 72 * c.b) / 1000;
                    }
                    // A long sum cannot overflow: at most 255 per pixel.
                    float avgLuma = (float)sum / _frameBuffer.Length;   // 0..255
                    _currentRawLux = avgLuma;
                    _currentBrightness = avgLuma / 255f;                // normalized 0..1
                    break;
            }

            EvaluateThreshold();
        }
    }

    void ResetBrightWindow()
    {
        _brightSamples.Clear();
        _cumulativeBrightSec = 0f;
        _lastEvalTime = -1f;  // so the first sample's Δt is a normal SAMPLE_INTERVAL, not a huge pause
    }

    /// <summary>
    /// Cumulative sliding-window evaluation: accumulate the *sampling Δt* for every sample
    /// whose brightness is at or above the effective max-brightness criterion, drop samples
    /// that have aged out of the period, then fire an alert (and restart cooldown) once the
    /// summed time still in the window reaches durationSeconds. Δt comes from the clock
    /// between polls (clamped), so a paused/backgrounded app doesn't pile up bogus elapsed time.
    /// </summary>
    void EvaluateThreshold()
    {
        // During cooldown nothing is counted, and _lastEvalTime is not updated, so the first dt
        // afterwards is clamped.
        if (Time.time < _cooldownUntil) return; // cooldown window still active

        if (_currentBrightness < 0f) return;    // no valid sample this tick

        float now = Time.time;
        // dt is capped at twice SAMPLE_INTERVAL (0.4 s), so a pause or a gap of skipped frames
        // adds at most 0.4 s.
        float dt = _lastEvalTime < 0f
            ? SAMPLE_INTERVAL
            : Mathf.Clamp(now - _lastEvalTime, 0f, SAMPLE_INTERVAL * 2f);
        _lastEvalTime = now;

        var ceiling = _maxBrightness * _ratioThreshold;

        // Record this evaluation's elapsed time when the ambient brightness meets the ceiling,
        // continuing to apply lingering "too bright" time from previous samples that remain in the window.
        if (_currentBrightness >= ceiling)
        {
            // Stores each sample's time with its dt, so it can later be subtracted from the total
            // when it ages out.
            _brightSamples.Enqueue((now, dt));
            _cumulativeBrightSec += dt;
        }

        // Expire time that fell out of the period
        float windowStart = now - _periodSec;
        // Samples are enqueued in time order, so expiry only needs to look at the front of the
        // queue.
        while (_brightSamples.Count > 0 && _brightSamples.Peek().t < windowStart)
            _cumulativeBrightSec -= _brightSamples.Dequeue().dt;
        if (_cumulativeBrightSec < 0f) _cumulativeBrightSec = 0f;  // guard float drift

        // Threshold reached (inside a time period with a ratio brightness ceiling)
        if (_cumulativeBrightSec >= _durationSec && now >= _cooldownUntil)
        {
            TriggerAlert(_cumulativeBrightSec);
            // Clearing after the alert makes the next alert need a full duration of new bright
            // time.
            _brightSamples.Clear();
            _cumulativeBrightSec = 0f;
            // E.g. with a 60 s duration, no alert and no counting happens for the next 60 s.
            _cooldownUntil = now + _durationSec;   // no repeat alert until the duration has passed
        }
    }

    void TriggerAlert(float cumulative)
    {
        string title = ExternalTools.LangManager.L.Get("Notification_BrightLightAlert_Title");
        string body  = ExternalTools.LangManager.L.Get("Notification_BrightLightAlert_Body")
                           .Replace("%TIME1%", Mathf.RoundToInt(cumulative).ToString())
                           .Replace("%TIME2%", Mathf.RoundToInt(_periodSec / 60f).ToString());
        // Show an in-app banner only when the widget is on screen (the user is already looking at the
        // app); otherwise the native local notification is the alert.
        bool widgetVisible = _activeReasons.Contains("widget");
        BrightLightAlertNotifier.Fire(title, body, widgetVisible);
    }

    void OnApplicationPause(bool paused)
    {
        if (paused)
        {
            // Remembers whether the source was running, so resume restarts only a source that was
            // active.
            _wasEnabledAtPause = _isAvailable;  // reflects actual state
            switch (_source)
            {
                case Source.WebCam:
                    if (_webCam != null) _webCam.Pause();
                    break;
                case Source.AndroidSensor:
                    AndroidLightSensor.Stop();
                    break;
                case Source.ARKit:
                    IOSLightSensor.Stop();
                    break;
            }
        }
        else if (_wasEnabledAtPause && _hasPermission)
        {
            switch (_source)
            {
                case Source.WebCam:
                    // Resume only restarts the existing camera; if it was released while paused,
                    // nothing happens.
                    if (_webCam != null) _webCam.Play();
                    break;
                case Source.AndroidSensor:
                    AndroidLightSensor.Start();
                    break;
                case Source.ARKit:
                    IOSLightSensor.Start();
                    break;
            }
        }
    }

    void OnDestroy()
    {
        StopSource();
    }

    // ---- Debug helpers (dev-only) ----

    [ContextMenu("Debug: Simulate Bright Light (fill window)")]
    public void DebugFillBrightWindow()
    {
        ResetBrightWindow();
        float now = Time.time;
        int count = Mathf.CeilToInt(_durationSec / SAMPLE_INTERVAL) + 5; // comfortably over duration
        for (int i = 0; i < count; i++)
        {
            // Timestamps are spaced 0.002 s apart, all close to now, so none expire before the
            // next evaluation.
            _brightSamples.Enqueue((now - i * SAMPLE_INTERVAL * 0.01f, SAMPLE_INTERVAL));
            _cumulativeBrightSec += SAMPLE_INTERVAL;
        }

        // Lifts any cooldown so the next EvaluateThreshold can fire.
        _cooldownUntil = 0f;
        Debug.Log($"[BrightLightAlert] Debug: synthesized {count} bright samples — alert should fire next tick.");
    }

    [ContextMenu("Debug: Fire Alert Now")]
    public void DebugFireAlert() => TriggerAlert(_durationSec);

	/// <summary>
	/// With LIGHT_DEBUG_LOGS undefined, calls to this method and their arguments are removed at
	/// compile time.
	/// </summary>
	[System.Diagnostics.Conditional("LIGHT_DEBUG_LOGS")]
	static void DebugLog(string msg)
	{
		Debug.Log(msg);
	}

	[System.Diagnostics.Conditional("LIGHT_DEBUG_LOGS")]
	static void DebugLogWarning(string msg)
	{
		Debug.LogWarning(msg);
	}
}
