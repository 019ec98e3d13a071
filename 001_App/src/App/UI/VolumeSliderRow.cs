using App.Managers;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Channel = App.Managers.AudioVolumes.Channel;

namespace App.UI
{
  /// <summary>
  /// One channel's volume slider, wired onto a slider row in the sound settings.
  /// Dragging applies it live and plays a one-shot preview of that channel.<br/>
  /// Several rows can track the same channel, they all follow the same stored value.
  /// </summary>
  public class VolumeSliderRow : MonoBehaviour
  {
    /// <summary>Loc id of the row title. Its text takes the percentage as {0}.</summary>
    [Tooltip("Loc id of the row title. Its text takes the percentage as {0}.")]
    [SerializeField] private string _labelLocKey = string.Empty;
    [Header("VolumeSliderRow")]
    [SerializeField] private Channel _channel;
    [SerializeField] private Slider _slider;
    [SerializeField] private TextMeshProUGUI _label;
    /// <summary>Loop played while the slider moves (Ambiance). Empty = no loop preview.</summary>
    [Tooltip("Loop played while the slider moves (Ambiance). Empty = no loop preview.")]
    [SerializeField] private AudioClip _previewLoop;

    /// <summary>
    /// The clock drag fires many value changes, so click previews are throttled to one per 0.12 s
    /// and alert chimes to one per 1.2 s, using unscaled time so a paused timescale does not stop
    /// them.
    /// </summary>
    private const float CLICK_PREVIEW_COOLDOWN = .12f;
    private const float ALERT_PREVIEW_COOLDOWN = 1.2f;

    /// <summary>How long the ambiance loop keeps playing after the slider stops moving.</summary>
    private const float LOOP_PREVIEW_HOLD = 1.5f;
    /// <summary>The ambiance loop fades over this time when stopping.</summary>
    private const float LOOP_PREVIEW_FADE = .4f;
    /// <summary>Loc id of the sentence spoken as a voice preview.</summary>
    private const string VOICE_PREVIEW_LOC_KEY = "MenuAudioSettings_VoicePreview";
    /// <summary>Pause before the voice preview speaks, so the sentence starts after the sliding sound and isn't cut off by it.</summary>
    private const float VOICE_PREVIEW_DELAY = .4f;

    public Channel channel => _channel;

    private float _nextPreviewTime;
    private bool _applying;
    private AudioSource _loopSource;
    private float _loopStopTime;
    private bool _loopHoldsMic;
    private AudioSource _voiceSource;
    private bool _voiceSpeaking;
    // Voice preview waits for the sliding sound to go quiet before it speaks.
    private float _voiceSpeakTime = -1f;
    private float _loopFade = 1f;

    public void Refresh()
    {
      if (_slider == null)
        return;
      // Stored volume is 0..1 and the slider 0..100 whole steps: 0.374 shows as 37.
      // SetValueWithoutNotify keeps this from looping back into OnSliderChanged.
      int percent = Mathf.RoundToInt(AudioVolumes.Get(_channel) * 100f);
      _slider.SetValueWithoutNotify(percent);
      UpdateLabel(percent);
    }

    private void Awake()
    {
      if (_slider == null)
        _slider = GetComponentInChildren<Slider>(true);
      if (_slider == null)
        return;
      // Forced here so the slider always works in whole percents whatever the prefab says; Refresh
      // and OnSliderChanged both assume that range.
      _slider.minValue = 0f;
      _slider.maxValue = 100f;
      _slider.wholeNumbers = true;
      _slider.onValueChanged.AddListener(OnSliderChanged);
      Refresh();
    }

    private void OnEnable()
    {
      AudioVolumes.onChanged += OnChannelChanged;
      Refresh();
    }

    private void OnDisable()
    {
      AudioVolumes.onChanged -= OnChannelChanged;
      StopLoopPreview();
      StopVoicePreview();
    }

    private void Update()
    {
      UpdateLoopPreview();
      if (_voiceSpeakTime >= 0f && Time.unscaledTime >= _voiceSpeakTime)
      {
        _voiceSpeakTime = -1f;
        SpeakVoicePreview();
      }
    }

    private void OnDestroy()
    {
      if (_slider != null)
        _slider.onValueChanged.RemoveListener(OnSliderChanged);
    }

    private void OnSliderChanged(float value)
    {
      int percent = Mathf.RoundToInt(value);
      // Raised around Set so that the onChanged echo of this very change is ignored by this row,
      // while other rows on the same channel still refresh.
      _applying = true;
      AudioVolumes.Set(_channel, percent / 100f);
      _applying = false;
      UpdateLabel(percent);
      PlayPreview();
    }

    private void OnChannelChanged(Channel channel, float volume01)
    {
      // this row moved the slider itself
      if (_applying || channel != _channel)
        return;
      Refresh();
      // A running loop preview follows volume changes made elsewhere, keeping its current fade
      // factor.
      if (_loopSource != null && _loopSource.isPlaying)
        AudioVolumes.Apply(_loopSource, _channel, _loopFade);
    }

    private void PlayPreview()
    {
      if (_channel == Channel.Ambiance && _previewLoop != null)
      {
        StartLoopPreview();
        return;
      }
      if (_channel == Channel.Voice)
      {
        // Moving again before the delay just restarts it, so there is only ever one.
        if (!_voiceSpeaking)
          _voiceSpeakTime = Time.unscaledTime + VOICE_PREVIEW_DELAY;
        return;
      }
      if (AppSfxService.instance == null)
        return;
      bool clickPreview = _channel == Channel.Sfx;
      // Channels that are neither Sfx nor a chime channel get no sound preview at all.
      if (!clickPreview && !PlaysChime(_channel))
        return;
      if (Time.unscaledTime < _nextPreviewTime)
        return;
      _nextPreviewTime = Time.unscaledTime + (clickPreview ? CLICK_PREVIEW_COOLDOWN : ALERT_PREVIEW_COOLDOWN);
      if (clickPreview)
        AppSfxService.instance.PlayClick();
      else
        AppSfxService.instance.PlayAlert(_channel);
    }

    /// <summary>Channels previewed with their alert sound.</summary>
    private static bool PlaysChime(Channel channel) => channel is Channel.Alerts or Channel.Notifications or Channel.Timer or Channel.DetectionNoise or Channel.DetectionLight;

    private void StartLoopPreview()
    {
      // Sliding again while it fades out brings it back in
      _loopStopTime = Time.unscaledTime + LOOP_PREVIEW_HOLD;
      if (_loopSource == null)
      {
        _loopSource = CreateSource(true);
        _loopSource.clip = _previewLoop;
      }
      if (!_loopSource.isPlaying)
      {
        // Held only when the loop actually starts, and _loopHoldsMic records it so StopLoopPreview
        // releases exactly one hold.
        AppManager.instance?.noiseDetector?.HoldForPlayback();
        _loopHoldsMic = true;
        _loopSource.Play();
      }
      _loopFade = 1f;
      AudioVolumes.Apply(_loopSource, _channel, 1f);
    }

    private void UpdateLoopPreview()
    {
      if (_loopSource == null || !_loopSource.isPlaying)
        return;
      float remaining = _loopStopTime - Time.unscaledTime;
      if (remaining > 0f)
        return;
      // Fade runs from 1 to 0 over the fade time once the hold is over: 0.2 s past the stop time
      // gives 1 - 0.2 / 0.4 = 0.5.
      _loopFade = Mathf.Clamp01(1f + remaining / LOOP_PREVIEW_FADE);
      if (_loopFade <= 0f)
      {
        StopLoopPreview();
        return;
      }
      AudioVolumes.Apply(_loopSource, _channel, _loopFade);
    }

    private void StopLoopPreview()
    {
      if (_loopSource != null && _loopSource.isPlaying)
        _loopSource.Stop();
      if (_loopHoldsMic)
        AppManager.instance?.noiseDetector?.ReleasePlaybackHold();
      _loopHoldsMic = false;
    }

    private void SpeakVoicePreview()
    {
      BrarezaTTSService tts = BrarezaTTSService.instance;
      if (tts == null || tts.voices.Count == 0)
        return;
      // Falls back to the first available voice when no voice was chosen.
      string voiceId = PlayerPrefs.GetString("tts_voice");
      if (string.IsNullOrEmpty(voiceId))
        voiceId = tts.voices[0].id;
      if (_voiceSource == null)
        _voiceSource = CreateSource(false);
      // Stops any speech already going so the preview does not overlap it.
      tts.Stop();
      _voiceSpeaking = true;
      StartCoroutine(tts.SpeakEnum(L.Get(VOICE_PREVIEW_LOC_KEY), voiceId, _voiceSource, () => _voiceSpeaking = false));
    }

    private void StopVoicePreview()
    {
      _voiceSpeakTime = -1f;
      if (_voiceSpeaking && BrarezaTTSService.instance != null)
        BrarezaTTSService.instance.Stop();
      _voiceSpeaking = false;
    }

    private AudioSource CreateSource(bool loop)
    {
      // Sources are added once and reused; loop and voice previews each keep their own.
      AudioSource source = gameObject.AddComponent<AudioSource>();
      source.playOnAwake = false;
      source.loop = loop;
      if (AppManager.instance != null)
        source.outputAudioMixerGroup = AppManager.instance.masterMixerGroup;
      return source;
    }

    private void UpdateLabel(int percent)
    {
      if (_label == null || string.IsNullOrEmpty(_labelLocKey))
        return;
      _label.text = string.Format(L.Get(_labelLocKey), percent);
    }
  }
}
