/*
 * Binds a clip and a title to an AudioPlayer and reports delete taps and the player's play-state
 * changes through one UnityEvent that carries the view itself. Awake wires the delete button and
 * the player's play-state callback and registers the audio source with AudioVolumes under the
 * channel property. OnDestroy removes both hooks. SetAudioClip is called for each entry to set the
 * id, text and clip, and to bind the waveform slider when one is assigned.
 */
using App.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// View for a sound entry with play/stop controls and a delete button.
//   • onSoundViewEvents: invoked with DELETE / PLAY / STOP
public class SoundView : MonoBehaviour
{
    public enum SoundViewEvent
    {
        DELETE,
        EDIT,
        PLAY,
        STOP
    }

    [SerializeField] protected AudioPlayer _player;
    [SerializeField] protected TextMeshProUGUI _title;
    [SerializeField] protected WaveformPlaybackSlider _waveformSlider;
    [SerializeField] protected Button _deleteButton;

    public UnityEvent<SoundView, SoundViewEvent> onSoundViewEvents;

    protected string _id;
    protected string _text;

    public string id => _id;
    public string text => _text;

    /// <summary>
    /// Read once in Awake, so an override must not depend on state that SetAudioClip sets later.
    /// </summary>
    protected virtual AudioVolumes.Channel channel => AudioVolumes.Channel.Ambiance;

    public void SetAudioClip( string id, string text, AudioClip audioClip, float delayToShowWaveform )
    {
	    _id = id;
	    _text = text;
        _title.text = text;
        _player.audioSource.clip = audioClip;
        // The slider is optional; a view without one still plays.
        if ( _waveformSlider != null ) _waveformSlider.Bind( _player, delayToShowWaveform );
    }

    public void StopAudio()
    {
        _player.Stop();
    }

    private void OnDeleteClicked()
    {
        onSoundViewEvents?.Invoke( this, SoundViewEvent.DELETE );
    }

    private void OnPlayStateChanged( bool isPlaying )
    {
        // One callback covers both directions: true raises PLAY and false raises STOP.
        onSoundViewEvents?.Invoke( this, isPlaying ? SoundViewEvent.PLAY : SoundViewEvent.STOP );
    }

    protected virtual void Awake()
    {
        _deleteButton.onClick.AddListener( OnDeleteClicked );
        // Matched by the removal in OnDestroy, so the player holds no handler of a destroyed view.
        _player.onPlayStateChanged += OnPlayStateChanged;

        AudioVolumes.Bind( _player.audioSource, channel );
    }

    protected virtual void OnDestroy()
    {
        _deleteButton.onClick.RemoveListener( OnDeleteClicked );
        _player.onPlayStateChanged -= OnPlayStateChanged;
    }
}
