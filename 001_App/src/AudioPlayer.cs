/*
 * Drives one AudioSource from a play/pause button and a 0–1 seek slider, and each frame moves the
 * slider and button icon to follow playback. The play and pause paths take or release a playback
 * hold on the app's noise detector. The _held flag records that a hold is taken, so a clip that
 * ends by itself still releases it in Update. BeginDragSeek and EndDragSeek bracket a drag: Update
 * stops moving the slider and the seek is applied once on release.
 */
using System;
using System.Runtime.InteropServices;
using App.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class AudioPlayer : MonoBehaviour
{
    [Header("Refs")]
    public AudioSource audioSource;

    public Button playPauseButton;
    public Slider seekBar;
    public Sprite playIcon;
    public Sprite pauseIcon;
    public Image playImage;
    /// <summary>
    /// Raised with the resulting playing state after Play, Stop and TogglePlayPause; cleared in
    /// OnDestroy so the player drops its subscribers.
    /// </summary>
    public Action<bool> onPlayStateChanged;

    private bool _dragging;
    /// <summary>
    /// True while this player holds a noise-detector hold that was taken by Play or TogglePlayPause
    /// and not yet released.
    /// </summary>
    private bool _held;

    void Start()
    {
        if (seekBar != null)
        {
            // The slider value is a fraction of the clip length, so 0.25 on a 120 s clip means 30
            // s.
            seekBar.minValue = 0f; seekBar.maxValue = 1f;
            seekBar.onValueChanged.AddListener(OnSeekBarChanged);
        }
        if (playPauseButton != null)
            playPauseButton.onClick.AddListener(TogglePlayPause);

    }

    private void OnDestroy()
    {
        if (seekBar != null)
            seekBar.onValueChanged.RemoveListener(OnSeekBarChanged);
        if (playPauseButton != null)
            playPauseButton.onClick.RemoveListener(TogglePlayPause);
        onPlayStateChanged = null;
    }

    void Update()
    {
        if (audioSource == null || audioSource.clip == null) return;

        if (!_dragging)
        {
            // Clip position as a fraction, e.g. 30 s into 120 s gives 0.25; this is skipped while
            // dragging so the user's thumb is not overwritten.
            float normalized = Mathf.Clamp01(audioSource.time / audioSource.clip.length);
            if (seekBar != null) seekBar.SetValueWithoutNotify(normalized);

            if (normalized == 1)
            {
                if (playImage != null) playImage.sprite = playIcon;
            }
        }
        // A clip that finished on its own no longer needs the noise-detector hold.
        if (_held && !audioSource.isPlaying)
        {
            _held = false;
            if (playImage != null) playImage.sprite = playIcon;
            AppManager.instance?.noiseDetector?.ReleasePlaybackHold();
        }
    }

    public void Stop() 
    {
        if (audioSource == null) return;
        bool wasPlaying = audioSource.isPlaying;
        audioSource.Stop();
        if (audioSource.clip != null) audioSource.time = 0f;
        if (seekBar != null) seekBar.value = 0f;
        if (playImage != null) playImage.sprite = playIcon;
        // A paused or finished clip has already released its hold, so only stopping live playback
        // releases it here.
        if (wasPlaying)
        {
            _held = false;
            AppManager.instance?.noiseDetector?.ReleasePlaybackHold();
        }
        onPlayStateChanged?.Invoke(false);
    }   
    public void Play() 
    {
        if (audioSource == null) return;
        AppManager.instance?.noiseDetector?.HoldForPlayback();
        audioSource.Play();
        if (playImage != null) playImage.sprite = pauseIcon;
        _held = true;
        onPlayStateChanged?.Invoke(true);
    }
    public void TogglePlayPause()
    {
        if (audioSource == null) return;
        if (audioSource.isPlaying)
        {
            audioSource.Pause();
            _held = false;
            if (playImage != null) playImage.sprite = playIcon;
            AppManager.instance?.noiseDetector?.ReleasePlaybackHold();
        }
        else
        {
            AppManager.instance?.noiseDetector?.HoldForPlayback();
            audioSource.Play();
            if (playImage != null) playImage.sprite = pauseIcon;
            _held = true;
        }
        onPlayStateChanged?.Invoke(audioSource.isPlaying);
    }

    public void BeginDragSeek() => _dragging = true;

    public void EndDragSeek()
    {
        _dragging = false;
        ApplySeek();
    }

    private void OnSeekBarChanged(float _)
    {
        // Update writes the value without notifying, so only user changes reach this handler.
        if (_dragging) return;
        ApplySeek();
    }

    private void ApplySeek()
    {
        if (audioSource == null || audioSource.clip == null || seekBar == null) return;
        float t = (seekBar.value % 1) * audioSource.clip.length;
        audioSource.time = t;
    }
}
