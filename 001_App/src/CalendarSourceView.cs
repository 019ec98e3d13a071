/*
 * Renders one calendar source as a row: name with provider, the last effective URL or else the
 * configured one, a health badge, a color swatch, and an archive button shown only for failing or
 * paused sources. Edit and sync clicks go straight to onSourceViewAction. Delete and archive first
 * open a confirm popup and, once it is validated, run a web service call in a coroutine with the
 * user's token. On success a delete removes the source from the calendar manager, while an archive
 * disables the source locally and calls Init again to re-render. Both raise their action event
 * after the call.
 */
using App.Popups;
using App.WebServices;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class CalendarSourceView : MonoBehaviour
{
    /// <summary>
    /// Actions reported through onSourceViewAction; every event raised by this class passes null as
    /// the object argument.
    /// </summary>
    public enum SourceViewEvent
    {
        EDIT,
        DELETE,
        SYNC,
        ARCHIVE
    }

    [SerializeField] TextMeshProUGUI _nameLabel;
    [SerializeField] TextMeshProUGUI _urlLabel;

    [SerializeField] Button _deleteButton;
    [SerializeField] Button _editButton;
    [SerializeField] Button _syncButton;
    [SerializeField] Button _archiveButton;   // Visible only on FAILING / PAUSED.
    [SerializeField] TextMeshProUGUI _enabledLabel;
    [SerializeField] Image _colorSwatch;

    public UnityEvent<CalendarSourceView, SourceViewEvent, object> onSourceViewAction;

    CalendarSource _source;
    public CalendarSource source => _source;

    /// <summary>
    /// Can be called again on the same row to re-render it; every label is rewritten, but the
    /// swatch keeps its previous color when colorHex is empty.
    /// </summary>
    public void Init(CalendarSource source)
    {
        _source = source;

        _nameLabel.text = (source.displayName + " (" + source.provider + ")");
        _urlLabel.text = !string.IsNullOrEmpty(source.lastEffectiveUrl) ? source.lastEffectiveUrl : source.url;
        // Health governs the badge; FAILING also shows how many days the source has been broken.
        switch (source.health)
        {
            case CalendarSource.Health.FAILING:
                // brokenDays is the only format argument passed to the localized FAILING text.
                _enabledLabel.text = string.Format(ExternalTools.LangManager.L.Get("CalendarSourceView_Failing"), source.brokenDays);
                break;
            case CalendarSource.Health.PAUSED:
                _enabledLabel.text = ExternalTools.LangManager.L.Get("CalendarSourceView_Paused");
                break;
            case CalendarSource.Health.ARCHIVED:
                _enabledLabel.text = ExternalTools.LangManager.L.Get("CalendarSourceView_Archived");
                break;
            case CalendarSource.Health.DISABLED:
                _enabledLabel.text = ExternalTools.LangManager.L.Get("CalendarSourceView_Disabled");
                break;
            // Any health value without its own case, including a healthy source, shows the Enabled
            // text.
            default:
                _enabledLabel.text = ExternalTools.LangManager.L.Get("CalendarSourceView_Enabled");
                break;
        }

        // Archive button is offered only on broken / paused sources.
        if (_archiveButton != null)
        {
            bool canArchive = source.health == CalendarSource.Health.FAILING
                || source.health == CalendarSource.Health.PAUSED;
            _archiveButton.gameObject.SetActive(canArchive);
        }

        if (!string.IsNullOrEmpty(source.colorHex))
        {
            _colorSwatch.color = UtilsColor.FromHTML(source.colorHex, Color.white);
        }
    }

    void OnDeleteClicked()
    {
        if (_source != null)
        {
            // The popup title is the same for every source, but the body switches to a different
            // text when the source is FAILING or PAUSED.
            PopupConfirm popup = App.Managers.AppManager.instance.popupManager.OpenPopup<PopupConfirm>(App.Popups.PopupManager.PopupId.Confirm, true);

            popup.SetTitle(LangManager.L.Get("PopupConfirm_DeleteSource_Title"));
            bool isBroken = _source.health == CalendarSource.Health.FAILING
                || _source.health == CalendarSource.Health.PAUSED;
            popup.SetBody(isBroken
                ? LangManager.L.Get("PopupConfirm_DeleteSource_Body_Broken")
                : LangManager.L.Get("PopupConfirm_DeleteSource_Body"));
            // DeleteCurrentSource reads _source when the popup is validated, not when it opened,
            // so it acts on whatever source the row holds at that moment.
            popup.onValidPopup += DeleteCurrentSource;
        }
    }

    /// <summary>
    /// Archives a broken / paused source. Goes through a confirm popup first so a
    /// stray click on the button does not trigger it.
    /// </summary>
    void OnArchiveClicked()
    {
        if (_source == null) return;

        PopupConfirm popup = App.Managers.AppManager.instance.popupManager.OpenPopup<PopupConfirm>(App.Popups.PopupManager.PopupId.Confirm, true);
        popup.SetTitle(LangManager.L.Get("PopupConfirm_ArchiveSource_Title"));
        popup.SetBody(LangManager.L.Get("PopupConfirm_ArchiveSource_Body"));
        popup.onValidPopup += ArchiveCurrentSource;
    }

    void ArchiveCurrentSource()
    {
        StartCoroutine(ArchiveSourceEnum(_source));
    }

    /// <summary>
    /// The source is passed in, so the coroutine keeps working on the same object even if _source
    /// changes while the request runs.
    /// </summary>
    IEnumerator ArchiveSourceEnum(CalendarSource source)
    {
        string token = App.Managers.AppManager.instance.userManager.token;
        WebServiceApiCalendarArchiveSource wsArchive = new WebServiceApiCalendarArchiveSource(token, source.id);
        yield return wsArchive.Run();

        if (!wsArchive.hasFailed)
        {
            // Reflect the archived state locally and re-render so the badge and
            // archive-button visibility update.
            source.SetEnabled(false);
            Init(source);
        }

        // Raised whatever the call's outcome; only a successful call changes the source first.
        onSourceViewAction?.Invoke(this, SourceViewEvent.ARCHIVE, null);
    }

    void DeleteCurrentSource()
    {
        StartCoroutine(DeleteSourceEnum(_source));
    }

    IEnumerator DeleteSourceEnum(CalendarSource source)
    {
        string token = App.Managers.AppManager.instance.userManager.token;
        WebServiceApiCalendarDeleteSource wsDeleteSource = new WebServiceApiCalendarDeleteSource(token, source.id);
        yield return wsDeleteSource.Run();

        // Only the calendar manager's copy is removed; this class does not destroy the row itself.
        if (!wsDeleteSource.hasFailed)
        {
            // Update the local cache so the deleted source is not rendered again.
            App.Managers.AppManager.instance.calendarManager.RemoveSource(source);
        }

        onSourceViewAction?.Invoke(this, SourceViewEvent.DELETE, null);
    }

    /// <summary>
    /// Edit and sync only raise the event; any work for them is done by the listener.
    /// </summary>
    void OnEditClicked()
    {
        onSourceViewAction?.Invoke(this, SourceViewEvent.EDIT, null);
    }

    void OnSyncClicked()
    {
        onSourceViewAction?.Invoke(this, SourceViewEvent.SYNC, null);
    }

    /// <summary>
    /// The delete, edit and sync buttons are used without null checks and must be assigned; only
    /// the archive button is optional.
    /// </summary>
    private void Awake()
    {
        _deleteButton.onClick.AddListener(OnDeleteClicked);
        _editButton.onClick.AddListener(OnEditClicked);
        _syncButton.onClick.AddListener(OnSyncClicked);
        if (_archiveButton != null)
        {
            _archiveButton.onClick.AddListener(OnArchiveClicked);
        }
    }

    private void OnDestroy()
    {
        _deleteButton.onClick.RemoveListener(OnDeleteClicked);
        _editButton.onClick.RemoveListener(OnEditClicked);
        _syncButton.onClick.RemoveListener(OnSyncClicked);
        if (_archiveButton != null)
        {
            _archiveButton.onClick.RemoveListener(OnArchiveClicked);
        }
        // The model reference is dropped after the listeners are removed, so the destroyed row no
        // longer holds the source.
        _source = null;
    }
}
