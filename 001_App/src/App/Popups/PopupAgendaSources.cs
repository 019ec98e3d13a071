/*
 * Lists the user's calendar sources, one view per source, and skips any source whose provider is
 * "internal". It also routes each view's archive, edit, sync and delete actions. Both adding and
 * editing open a PopupAddAgendaSource. Its onSourceAdded callback starts AddSourceEnum, which
 * either updates the source being edited or creates an .ics source and then sends its enabled flag
 * and color in a second request. Web calls run as coroutines between AppManager Lock and Unlock.
 * Completed changes are reported through onSourceChanged, and ShowSources rebuilds the list from
 * calendarManager.sources after an add or an edit.
 */
using App.Managers;
using App.WebServices;
using ExternalTools.Common.Tools;
using ExternalTools.LangManager;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using LangManager = ExternalTools.LangManager;

namespace App.Popups
{
    public class PopupAgendaSources : Popup
    {
        [Header("PopupAgendaSources")]
        [SerializeField] private Button _addButton = null;
        /// <summary>
        /// Prefab cloned once per listed source under _viewsParent. Each clone's onSourceViewAction
        /// is wired to OnSourceViewEvent.
        /// </summary>
        [SerializeField] private CalendarSourceView _viewPrefab = null;
        [SerializeField] private Transform _viewsParent = null;
        /// <summary>
        /// Optional label: every use is null-checked, so the popup works without it.
        /// </summary>
        [SerializeField] private TextMeshProUGUI _emptyLabel = null;

        /// <summary>
        /// Raised with DELETED when a view is deleted, and with ADDED for archive, a successful
        /// sync, an add or an edit. It is set to null in OnDestroy.
        /// </summary>
        public UnityEvent<CalendarSource, AgendaEvent> onSourceChanged;

        /// <summary>
        /// Null until the first ShowSources. After that it holds only the views built by the latest
        /// rebuild and not yet deleted, which is what the DELETE guard checks against.
        /// </summary>
        private List<CalendarSourceView> _views = null;

        protected override void Awake()
        {
            base.Awake();
            // Removed again in OnDestroy.
            _addButton.onClick.AddListener(OnAddClicked);
            if (_emptyLabel != null)
            {
                // Kept hidden until RefreshEmptyState decides, once the sources have been listed.
                _emptyLabel.gameObject.SetActive(false);
            }
        }

        protected override void OnDestroy()
        {
            onSourceChanged = null;
            _views = null;
            _addButton.onClick.RemoveListener(OnAddClicked);
            base.OnDestroy();
        }

        private void Start()
        {
            // Builds the list once, after Awake has wired the add button and hidden the empty
            // label.
            ShowSources();
        }

        /// <summary>
        /// Destroys every current view and then builds new ones, so a call after an add or edit
        /// picks up new sources, names and colors.
        /// </summary>
        private void ShowSources()
        {
            if (_views != null)
            {
                foreach (CalendarSourceView view in _views)
                {
                    // Destroy is deferred to the end of the frame, but the list is cleared right
                    // away, so it holds only the views built below.
                    Destroy(view.gameObject);
                }
                _views.Clear();
            }
            else
            {
                _views = new List<CalendarSourceView>();
            }

            foreach (CalendarSource source in AppManager.instance.calendarManager.sources)
            {
                // Internal sources get no view and so cannot be edited, synced or deleted here. If
                // every source is internal, the empty label is shown.
                if (source.provider == "internal") continue;
                var view = Instantiate(_viewPrefab, _viewsParent);
                view.Init(source);
                view.onSourceViewAction.AddListener(OnSourceViewEvent);
                _views.Add(view);
            }

            // Runs after the loop, so the label reflects the number of views actually built.
            RefreshEmptyState();
        }

        private void RefreshEmptyState()
        {
            if (_emptyLabel == null) return;
            // Counts as empty when the list was never built or every view has been deleted. For
            // example, deleting the last of one view drops Count to 0 and shows the label.
            bool empty = _views == null || _views.Count == 0;
            if (empty)
            {
                // The text is only set when the label is about to be shown. The key is looked up
                // with the given inline text as the fallback.
                _emptyLabel.text = LocText.GetOr("PopupAgendaSources_Empty", "Aucun agenda pour l'instant. Ajoute ton emploi du temps ou un autre agenda avec le bouton ci-dessous.");
            }
            _emptyLabel.gameObject.SetActive(empty);
        }

        private void OnSourceViewEvent(CalendarSourceView sourceView, CalendarSourceView.SourceViewEvent sourceViewEvent, object data = null)
        {
            switch (sourceViewEvent)
            {
                // Archive leaves the list untouched and only notifies listeners with ADDED.
                case CalendarSourceView.SourceViewEvent.ARCHIVE:
                    {
                        onSourceChanged?.Invoke(sourceView.source, AgendaEvent.ADDED);
                        return;
                    }
                case CalendarSourceView.SourceViewEvent.EDIT:
                    {
                        OnEditSource(sourceView.source);
                        return;
                    }
                case CalendarSourceView.SourceViewEvent.SYNC:
                    {
                        OnSyncSource(sourceView.source);
                        return;
                    }
                case CalendarSourceView.SourceViewEvent.DELETE:
                    {
                        // The membership check ignores a repeated DELETE from the same view. The
                        // source is not removed from calendarManager here: onSourceChanged
                        // listeners receive DELETED. The listener is removed before the view is
                        // destroyed.
                        if (_views.Contains(sourceView))
                        {
                            sourceView.onSourceViewAction.RemoveListener(OnSourceViewEvent);
                            onSourceChanged?.Invoke(sourceView.source, AgendaEvent.DELETED);
                            Destroy(sourceView.gameObject);
                            _views.Remove(sourceView);
                            // Re-evaluated so that deleting the last view shows the empty label.
                            RefreshEmptyState();
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Only two values exist, so every change that is not a deletion is reported as ADDED.
        /// </summary>
        public enum AgendaEvent
        {
            DELETED,
            ADDED,
        }

        private void OnAddClicked()
        {
            // Each open subscribes OnSourceAdded on that new popup instance.
            var popup = AppManager.instance.popupManager.OpenPopup<PopupAddAgendaSource>(PopupManager.PopupId.AddAgendaSource, true);
            popup.onSourceAdded.AddListener(OnSourceAdded);
        }

        private void OnEditSource(CalendarSource source)
        {
            // The same popup as for adding, plus InitSource. AddSourceEnum later takes the edit
            // branch when the popup reports a non-null sourceInEdition.
            var popup = AppManager.instance.popupManager.OpenPopup<PopupAddAgendaSource>(PopupManager.PopupId.AddAgendaSource, true);
            popup.onSourceAdded.AddListener(OnSourceAdded);
            popup.InitSource(source);
        }

        private void OnSyncSource(CalendarSource source)
        {
            StartCoroutine(OnSyncSourceEnum(source));
        }

        /// <summary>
        /// Locks the UI for the request. On failure it unlocks with no message. On success it shows
        /// an info popup and raises ADDED without rebuilding the list.
        /// </summary>
        private IEnumerator OnSyncSourceEnum(CalendarSource source)
        {
            AppManager.instance.Lock(this);
            string token = AppManager.instance.userManager.token;
            var ws = new WebServiceApiCalendarSyncSource(token, source.id);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            if (!ws.hasFailed)
            {
                var confirm = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
                confirm.SetTitle(LangManager.L.Get("PopupSyncCalendarSource_Title"));
                confirm.SetBody(LangManager.L.Get("PopupSyncCalendarSource_Body"));
                onSourceChanged?.Invoke(source, AgendaEvent.ADDED);
            }
        }

        /// <summary>
        /// Expects the caller to have called Lock, and unlocks as soon as the request ends. Local
        /// fields change only after the server accepts the update, and a failure ends silently with
        /// the source unchanged.
        /// </summary>
        private IEnumerator EditSourceEnum(string token, CalendarSource source, string name, string url, bool pendingEnabled, string pendingColorHex)
        {
            // The URL is sent only when it is non-empty and differs from the current one. For
            // example, a url of "" or one equal to source.url gives null, so neither the request
            // nor SetUrl touches it.
            string urlChanged = !string.IsNullOrEmpty(url) && url != source.url ? url : null;
            var wsUpdate = new WebServiceApiCalendarUpdateSource(token, source.id, pendingEnabled, pendingColorHex, name, urlChanged);
            yield return wsUpdate.Run();
            AppManager.instance.Unlock(this);
            if (wsUpdate.hasFailed) yield break;

            source.SetDisplayName(name);
            source.SetEnabled(pendingEnabled);
            source.SetColor(pendingColorHex);
            if (urlChanged != null)
            {
                source.SetUrl(urlChanged);
            }
            // A failure state is cleared when the source is enabled or points to a new URL.
            if (pendingEnabled || urlChanged != null)
            {
                source.ClearFailureState();
            }

            var confirm = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
            confirm.SetTitle(LangManager.L.Get("PopupUpdateCalendarSource_Title"));
            confirm.SetBody(LangManager.L.Get("PopupUpdateCalendarSource_Body"));
            // Rebuilds the views so the new name and color show before listeners are notified.
            ShowSources();
            onSourceChanged?.Invoke(source, AgendaEvent.ADDED);
        }

        private void OnSourceAdded(PopupAddAgendaSource popup, string name, CalendarSource.Provider provider, string url)
        {
            // The pending state is read from the popup at callback time and passed by value into
            // the coroutine.
            bool pendingEnabled = popup.pendingEnabled;
            string pendingColorHex = popup.pendingColorHex;
            StartCoroutine(AddSourceEnum(name, url, popup.sourceInEdition, pendingEnabled, pendingColorHex));
        }

        /// <summary>
        /// Locks once here. Each path unlocks exactly once: the edit path inside EditSourceEnum,
        /// and the create path on both success and failure.
        /// </summary>
        private IEnumerator AddSourceEnum(string name, string url, CalendarSource sourceInEdition, bool pendingEnabled, string pendingColorHex)
        {
            AppManager.instance.Lock(this);
            string token = AppManager.instance.userManager.token;

            if (sourceInEdition != null)
            {
                // Edit mode: update the existing source.
                yield return EditSourceEnum(token, sourceInEdition, name, url, pendingEnabled, pendingColorHex);
                // Stops the create steps from running after an edit.
                yield break;
            }

            // Create mode: add the .ics feed.
            var wsAddSource = new WebServiceApiCalendarAddSourceIcs(token, name, url);
            yield return wsAddSource.Run();
            if (!wsAddSource.hasFailed)
            {
                // The "source" dictionary from the response is registered in calendarManager,
                // which returns the CalendarSource used below.
                var sourceDic = DicTools.GetValueDictionary(wsAddSource.GetResultAsDic(), "source");
                var source = AppManager.instance.calendarManager.AddSource(sourceDic);

                // Apply the color/activation chosen in the popup right away.
                var wsUpdate = new WebServiceApiCalendarUpdateSource(token, source.id, pendingEnabled, pendingColorHex);
                yield return wsUpdate.Run();
                if (!wsUpdate.hasFailed)
                {
                    // Local values are applied only when the server accepted them.
                    source.SetEnabled(pendingEnabled);
                    source.SetColor(pendingColorHex);
                }
                // Unlocks only after both requests have finished.
                AppManager.instance.Unlock(this);

                var confirm = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
                confirm.SetTitle(LangManager.L.Get("PopupAddCalendarSource_Title"));
                string body = LangManager.L.Get("PopupAddCalendarSource_Body");
                if (wsUpdate.hasFailed)
                {
                    // Appends a note to the success message instead of reporting the whole add as
                    // failed.
                    body += $"\n\n{LocText.GetOr("PopupAddCalendarSource_SettingsNotSaved", "La couleur ou l'activation n'ont pas pu être enregistrées. Modifie l'agenda pour réessayer.")}";
                }
                confirm.SetBody(body);
                ShowSources();
                onSourceChanged?.Invoke(source, AgendaEvent.ADDED);
            }
            else
            {
                AppManager.instance.Unlock(this);
                // A failed creation shows a generic error, and nothing is added locally.
                var errorPopup = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
                if (errorPopup != null)
                {
                    errorPopup.SetTitle(LangManager.L.Get("PopupAddCalendarSource_Title"));
                    errorPopup.SetBody(LangManager.L.Get("Social_Error_Generic"));
                }
            }
        }
    }
}
