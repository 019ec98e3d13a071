/*
 * Monitors microphone loudness and fires a noise notification when loud time accumulates within a
 * rolling period. Start loads settings from PlayerPrefs, then starts the first listed device if
 * there is one. Every SAMPLE_INTERVAL, Update smooths the mean amplitude and queues a timestamp
 * when it exceeds maxVolume times the ratio. When the queued timestamps add up to the duration,
 * TriggerAlert notifies and a cooldown begins. A reference-counted hold stops the mic during
 * playback or recording.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using App.Tools;

public class MicrophoneVolumeDetector : MonoBehaviour
{
    string       _selectedDevice;
    AudioClip    _microphoneClip;
    int          _sampleWindow = 128;

    float        _averageVolume;
    float        _elapsedTime;

    private float _maxVolume        = 0.01f;
    private float _threshold        = 0.01f;
    private float _ratioThreshold   = 0.5f;

    private float _periodSec        = 120f;
    private float _durationSec      = 60f;

    const  float   SAMPLE_INTERVAL = 0.1f;

    /// <summary>
    /// Holds one entry per loud sample, in ascending Time.time order, so expiry can pop from the
    /// front. Each entry counts as SAMPLE_INTERVAL seconds of noise.
    /// </summary>
    readonly Queue<float> _loudTimestamps = new Queue<float>();
    float  _cooldownUntil;
    bool   _widgetActive;

    const  float   DB_FLOOR = -80f;

    // ── Playback hold (TTS / voice message audible) ──
    // Pour un mic on ne peut pas faire du Pause simple : Unity garde le
    // device attaché à son audio session tant que `Microphone.Start` n'a
    // pas été `Microphone.End`. Symétrie pause/resume : on stoppe le mic
    // au premier hold, on le relance au dernier release.
    int    _playbackHoldCount;

    public void SetWidgetActive(bool active) { _widgetActive = active; }

    /// Stoppe le mic + route iOS vers HP/speaker pour la durée d'une
    /// lecture audible (TTS, voice message). Compteur ref-counté.
    public void HoldForPlayback()
    {
        _playbackHoldCount++;
        // Only the first hold ends the mic, and nested holds just raise the count. With no device
        // selected, the count still changes but nothing is stopped.
        if (_playbackHoldCount == 1 && !string.IsNullOrEmpty(_selectedDevice))
        {
            Microphone.End(_selectedDevice);
            IOSAudioSession.StartPlayback();
        }
    }

    /// Stoppe le mic pour l'enregistrement ; pas de route output à changer.
    public void HoldForRecording()
    {
        _playbackHoldCount++;
        if (_playbackHoldCount == 1 && !string.IsNullOrEmpty(_selectedDevice))
            Microphone.End(_selectedDevice);
    }

    public void ReleasePlaybackHold()
    {
        // Extra releases are ignored, so the count never goes negative. The mic restarts into a
        // new looping 10-second clip only when the count returns to zero.
        if (_playbackHoldCount <= 0) return;
        _playbackHoldCount--;
        if (_playbackHoldCount == 0 && !string.IsNullOrEmpty(_selectedDevice))
        {
            _microphoneClip = Microphone.Start(_selectedDevice, true, 10, AudioSettings.outputSampleRate);
            IOSAudioSession.RouteToSpeaker();
        }
    }

    public float maxVolume           => _maxVolume;
    public float currentVolume       => _averageVolume;
    public float threshold           => _threshold;
    public float cumulativeLoudSec   => _loudTimestamps.Count * SAMPLE_INTERVAL;
    public float durationSec         => _durationSec;
    public float periodSec           => _periodSec;

    public float currentLevelDb      => AmplitudeToDb(_averageVolume);
    public float maxLevelDb          => AmplitudeToDb(_maxVolume);
    public float thresholdLevelDb    => AmplitudeToDb(_maxVolume * _ratioThreshold);

    const float DB_SPL_OFFSET      = 90f;
    public  float currentLevelDbApprox   => ToApproxSpl(currentLevelDb);
    public  float thresholdLevelDbApprox => ToApproxSpl(thresholdLevelDb);

    public bool isMicReady => _microphoneClip != null
                              && !string.IsNullOrEmpty(_selectedDevice);
    public bool hasMicPermission { get; private set; }

    public void SetSensibility(int sensibility)   => _maxVolume = SensitivityToThreshold(sensibility);
    public void SetRatioThreshold(float ratio)    => _ratioThreshold = ratio;
    /// <summary>
    /// Period is converted from minutes to seconds with a one-minute floor, so 2 gives 120s.
    /// Duration is in 10-second units with a floor of one unit, so 6 gives 60s.
    /// </summary>
    public void SetPeriod(int periodMinutes)      => _periodSec       = Mathf.Max(1, periodMinutes) * 60f;
    public void SetDuration(int durationTenSecUnits) => _durationSec  = Mathf.Max(1, durationTenSecUnits) * 10f;

    /// <summary>
    /// Maps sensitivity 1..100 logarithmically onto amplitude 1.0..0.0001 as 10^(exponent*(s-1)),
    /// where the exponent is about -0.0404. So 1 gives 1.0, 100 gives 0.0001, and the default 50
    /// gives about 0.0105.
    /// </summary>
    float SensitivityToThreshold(float sensitivity)
    {
        float min = 1f, max = 100f;
        float lowerLimit = 0.0001f;
        float exponent   = Mathf.Log10(lowerLimit / 1f) / (max - min);
        return 1f / Mathf.Pow(10f, exponent * min) * Mathf.Pow(10f, exponent * sensitivity);
    }

    void Start()
    {
        LoadSettingsFromPrefs();
        StartCoroutine(BootEnum());
    }

    IEnumerator BootEnum()
    {
        RefreshPermissionStatus();
        Debug.Log($"[NoisePerm] BootEnum silent check → hasMicPermission={hasMicPermission}");
        if (hasMicPermission)
            yield return InitMicNowEnum();
    }

    public void RefreshPermissionStatus()
    {
        hasMicPermission = Microphone.devices != null && Microphone.devices.Length != 0;
    }

    public IEnumerator RequestPermissionEnum()
    {
        Debug.Log("[NoisePerm] RequestPermissionEnum entered");
        hasMicPermission = Microphone.devices != null && Microphone.devices.Length != 0;
        yield break;
    }

    public IEnumerator InitMicNowEnum()
    {
        if (isMicReady) yield break;

        // Polls the device list every 0.1s for up to 3 real-time seconds, because devices may
        // appear only after authorization.
        float deadline = Time.realtimeSinceStartup + 3f;
        while ((Microphone.devices == null || Microphone.devices.Length == 0) && Time.realtimeSinceStartup < deadline)
        {
            yield return new WaitForSeconds(SAMPLE_INTERVAL);
        }

        if (Microphone.devices == null || Microphone.devices.Length == 0)
        {
            Debug.LogWarning("Aucun microphone détecté après autorisation");
            yield break;
        }

        _selectedDevice = Microphone.devices[0];
        _microphoneClip = Microphone.Start(_selectedDevice, true, 10, AudioSettings.outputSampleRate);
        // Mic vient de démarrer : on bascule proactivement la route audio
        // vers le haut-parleur / HP iOS.
        IOSAudioSession.RouteToSpeaker();
    }

    void LoadSettingsFromPrefs()
    {
        SetSensibility(PlayerPrefs.GetInt("noise_sensibility", 50));
        SetPeriod(PlayerPrefs.GetInt("noise_period", 2));
        SetDuration(PlayerPrefs.GetInt("noise_duration", 6));
    }

    void OnDestroy()
    {
        if (!string.IsNullOrEmpty(_selectedDevice))
            Microphone.End(_selectedDevice);
    }

    void Update()
    {
        if (!isMicReady) return;

        _elapsedTime += Time.deltaTime;
        if (_elapsedTime < SAMPLE_INTERVAL) return;
        _elapsedTime = 0f;

        float amplitude = GetAverageVolume();
        // Exponential smoothing with weight 0.1 on the new reading: an average of 0.02 and a
        // reading of 0.05 give 0.023.
        _averageVolume = (_averageVolume * 9f + amplitude) / 10f;

        float denseThreshold = _maxVolume * _ratioThreshold;
        bool aboveThreshold = _averageVolume > denseThreshold;

        float now = Time.time;
        if (aboveThreshold)
            _loudTimestamps.Enqueue(now);

        // Drop samples that fell out of the rolling period window.
        float windowStart = now - _periodSec;
        // Expires timestamps older than the period. Because entries are in time order, stopping at
        // the first in-window entry is enough.
        while (_loudTimestamps.Count > 0 && _loudTimestamps.Peek() < windowStart)
            _loudTimestamps.Dequeue();

        float cumulativeSec = _loudTimestamps.Count * SAMPLE_INTERVAL;

        // After an alert, the window is emptied and further alerts are blocked for durationSec. A
        // new alert needs both fresh loud samples and the cooldown to pass.
        if (cumulativeSec >= _durationSec && now >= _cooldownUntil)
        {
            TriggerAlert(cumulativeSec);
            _loudTimestamps.Clear();
            _cooldownUntil = now + _durationSec;
        }
    }

    void TriggerAlert(float cumulative)
    {
        // The placeholders take the rounded loud seconds and the period in whole minutes, which
        // are 60 and 2 with the defaults.
        string title = ExternalTools.LangManager.L.Get("Notification_NoiseAlert_Title");
        string body  = ExternalTools.LangManager.L.Get("Notification_NoiseAlert_Body")
                          .Replace("%TIME1%", Mathf.RoundToInt(cumulative).ToString())
                          .Replace("%TIME2%", Mathf.RoundToInt(_periodSec / 60f).ToString());
        NoiseAlertNotifier.Fire(title, body, forcePopup: _widgetActive);
    }
    [ContextMenu("Debug: Simulate Loud Sound (fill window)")]
    public void DebugFillLoudWindow()
    {
        _loudTimestamps.Clear();
        float now = Time.time;
        // Queues five samples more than the duration needs, with near-identical timestamps so none
        // expire before the next tick, and clears the cooldown.
        int samplesNeeded = Mathf.CeilToInt(_durationSec / SAMPLE_INTERVAL) + 5;
        for (int i = 0; i < samplesNeeded; i++)
            _loudTimestamps.Enqueue(now - i * SAMPLE_INTERVAL * 0.01f);
        _cooldownUntil = 0f;
        Debug.Log($"[NoiseAlert] Debug: synthesized {samplesNeeded} loud samples — alert should fire next tick.");
    }

    [ContextMenu("Debug: Fire Alert Now")]
    public void DebugFireAlert() => TriggerAlert(_durationSec);
    static float AmplitudeToDb(float amplitude)
    {
        // Converts amplitude to dBFS, clamped at -80, so 0.01 gives -40 dB and ToApproxSpl then
        // adds 90 to give 50.
        if (amplitude <= 0f) return DB_FLOOR;
        return Mathf.Max(DB_FLOOR, 20f * Mathf.Log10(amplitude));
    }

    static float ToApproxSpl(float dbFs) => Mathf.Max(0f, dbFs + DB_SPL_OFFSET);

    float GetAverageVolume()
    {
        if (_selectedDevice != null)
        {
            float[] data = new float[_sampleWindow];
            // Start index of the last _sampleWindow samples before the write position. When the
            // position is too near the clip start, the method returns 0 instead of reading across
            // the loop boundary.
            int micPosition = Microphone.GetPosition(_selectedDevice) - _sampleWindow + 1;
            if (micPosition < 0) return 0f;
            _microphoneClip.GetData(data, micPosition);

            float sum = 0f;
            foreach (float s in data)
                sum += Mathf.Abs(s);
            return sum / _sampleWindow;
        }
        return 0f;
    }
}
