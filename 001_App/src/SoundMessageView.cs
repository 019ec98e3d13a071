using App.Managers;
using App.Popups;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Voice-message chat bubble: play/pause comes from SoundView, plus edit and
/// the full message text.
/// </summary>
public class SoundMessageView : SoundView
{
    [SerializeField] private Button _editButton;
    [SerializeField] private Button _bkgButton;

    // Voice messages play on the voice channel.
    protected override AudioVolumes.Channel channel => AudioVolumes.Channel.Voice;

    protected override void Awake()
    {
        // base.Awake runs first so the SoundView setup is in place before these listeners are
        // added.
        base.Awake();
        _editButton.onClick.AddListener(OnEditClicked);
        _bkgButton.onClick.AddListener(OnBkgClicked);
    }

    protected override void OnDestroy()
    {
        _editButton.onClick.RemoveListener(OnEditClicked);
        _bkgButton.onClick.RemoveListener(OnBkgClicked);
        base.OnDestroy();
    }

    void OnEditClicked()
    {
        // Edit is not handled here; it is raised to whoever subscribed to onSoundViewEvents.
        onSoundViewEvents?.Invoke(this, SoundViewEvent.EDIT);
    }

    void OnBkgClicked()
    {
        // Tapping the bubble background opens the full message text in a popup.
        AppManager.instance.popupManager.OpenPopup<PopupShowMessage>(PopupManager.PopupId.ShowMessage, true).Init(_text);
    }
}
