using System.Collections;
using System.Collections.Generic;
using App.Guides;
using App.Managers;
using App.Popups;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class TTSView : MonoBehaviour
{
    public enum ViewEvent
    {
        DELETE_VIEW,
        EDIT_VIEW,
    }

    [SerializeField] private Button _playButton;
    [SerializeField] private Button _editButton;
    [SerializeField] private Button _deleteButton;
    [SerializeField] private Button _bkgButton;

    [SerializeField] private TextMeshProUGUI _title;
    [SerializeField] private AudioSource _audio;

    public UnityEvent<TTSView, ViewEvent, object> onViewEvent;

    private string _id;
    private string _text;
    private LayoutElement _layout;
    private Coroutine _fitRoutine;
    private bool _synthesizing;
    private float _baseHeight = -1f;

    public string id => _id;
    public string text => _text;

    /// <summary>
    /// Restarts the height fit on every text change. While the row is inactive no coroutine runs,
    /// so the height stays as it was.
    /// </summary>
    public void Init( string id, string text )
    {
	    _id = id;
	    _text = text;
        _title.text = text;
        if ( _fitRoutine != null ) StopCoroutine( _fitRoutine );
        if ( isActiveAndEnabled ) _fitRoutine = StartCoroutine( FitHeightEnum() );
    }

    // Let TMP build its layout and wrap the text in the already-sized slot, then
    // derive the exact height the wrapped label needs (wrap width = slot width).
    private IEnumerator FitHeightEnum()
    {
        // Reset to the base height every run so the row can shrink back down.
        yield return null;
        // Clearing the handle first lets a later Init start a new fit without stopping a finished
        // routine.
        _fitRoutine = null;
        if ( _layout == null ) _layout = GetComponent<LayoutElement>();
        if ( _layout == null || _title == null ) yield break;
        // The first run records the prefab height as the base, so later fits can shrink back to it
        // instead of growing on top of a previous fit.
        if ( _baseHeight < 0f ) _baseHeight = _layout.preferredHeight;
        _layout.preferredHeight = _baseHeight;
        Canvas.ForceUpdateCanvases();
        Rect rect = _title.rectTransform.rect;
        // An unsized slot means the layout pass isn't done yet.
        if ( rect.width <= 0 ) yield break;
        float needed = _title.GetPreferredValues( _text ?? string.Empty, rect.width, 0f ).y;
        // The row grows only by the overflow. For example, with a base of 120, a label slot 80
        // high and a needed height of 95.3, the row becomes 136.
        if ( needed > rect.height ) _layout.preferredHeight = _baseHeight + Mathf.Ceil( needed - rect.height );
    }

    private void OnPlayClicked()
    {
        BrarezaTTSService service = BrarezaTTSService.instance;
        if ( service == null ) return;
        // Pre-recorded messages share the persisted voice.
        string voiceId = PlayerPrefs.GetString( "tts_voice" );
        // Falls back to the first voice when no voice is stored; if the list is empty, voiceId
        // stays empty.
        if ( string.IsNullOrEmpty( voiceId ) && service.voices.Count > 0 ) voiceId = service.voices[0].id;
        // A second tap while still synthesizing is dropped until the first
        // utterance finishes; Stop() cuts any in-flight playback first.
        if ( _synthesizing ) return;
        service.Stop();
        _synthesizing = true;
        // The lock is released in onDone, or in OnDisable if the row goes away before the
        // utterance completes.
        AppManager.instance.Lock( this, false, 0.5f );
        StartCoroutine( service.SpeakEnum( _title.text, voiceId, _audio, onDone: () => {
            _synthesizing = false;
            AppManager.instance.Unlock( this );
        } ) );
    }

    private void OnEditClicked()
    {
        onViewEvent?.Invoke( this, ViewEvent.EDIT_VIEW, null );
    }

    private void OnDeleteClicked()
    {
        onViewEvent?.Invoke( this, ViewEvent.DELETE_VIEW, null );
    }

    private void OnBkgClicked()
    {
        AppManager.instance.popupManager.OpenPopup<PopupShowMessage>( PopupManager.PopupId.ShowMessage ).Init( _title.text );
    }

    private void Awake()
    {
        _playButton.onClick.AddListener( OnPlayClicked );
        GuideAnchors.RegisterAs( this, "MenuWidgetPreRecordedMessages", "Play", _playButton );
        GuideAnchors.RegisterAs( this, "MenuWidgetPreRecordedMessages", "Text", _bkgButton );
        _editButton.onClick.AddListener( OnEditClicked );
        _deleteButton.onClick.AddListener( OnDeleteClicked );
        _bkgButton.onClick.AddListener( OnBkgClicked );
    }

    // Dead-owner tap guard: never leave the global tap-lock pinned if a synth row is
    // destroyed/disabled mid-utterance.
    private void OnDisable()
    {
        if ( !_synthesizing ) return;
        _synthesizing = false;
        AppManager.instance?.Unlock( this );
    }

    private void OnDestroy()
    {
        _playButton.onClick.RemoveListener( OnPlayClicked );
        _editButton.onClick.RemoveListener( OnEditClicked );
        _deleteButton.onClick.RemoveListener( OnDeleteClicked );
        _bkgButton.onClick.RemoveListener( OnBkgClicked );
        // Drops every listener so a destroyed row can't raise events.
        onViewEvent = null;
    }
}
