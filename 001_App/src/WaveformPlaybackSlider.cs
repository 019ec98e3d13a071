/*
 * Connects a slider and a waveform renderer to an AudioPlayer. Bind makes the slider the player's
 * seek bar, points the waveform at the player's audio source, then builds the waveform now or
 * after a delay. Drag events from the slider are forwarded so the player holds off position
 * updates until release.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class WaveformPlaybackSlider : MonoBehaviour
{
    [SerializeField] private Slider _slider = null;
    [SerializeField] private WaveformRenderer _waveform = null;

    private AudioPlayer _audioPlayer;
    private Coroutine _buildRoutine;

    public Slider slider => _slider;

    public void Bind(AudioPlayer player, float delayToShowWaveform = 0f)
    {
        _audioPlayer = player;
        if (player != null)
        {
            player.seekBar = _slider;
        }
        if (_waveform != null && player != null && player.audioSource != null)
        {
            _waveform.audioSource = player.audioSource;
        }

        // A rebind cancels any pending delayed build, so an older one cannot run after the new
        // binding.
        if (_buildRoutine != null)
        {
            StopCoroutine(_buildRoutine);
            _buildRoutine = null;
        }
        if (_waveform == null)
        {
            return;
        }
        if (delayToShowWaveform > 0f)
        {
            _buildRoutine = StartCoroutine(BuildAfterDelay(delayToShowWaveform));
        }
        else
        {
            _waveform.BuildWaveform();
        }
    }

    public void OnBeginDrag() { if (_audioPlayer != null) _audioPlayer.BeginDragSeek(); }
    public void OnEndDrag() { if (_audioPlayer != null) _audioPlayer.EndDragSeek(); }

    private IEnumerator BuildAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        _waveform.BuildWaveform();
        _buildRoutine = null;
    }
}
