/*
 * Fills a toggle list of text-to-speech voices once the TTS service singleton is ready. It first
 * adds one row per entry of a refreshed voice catalog, then one row for each voice the service
 * already holds that the catalog does not list. Rows forward selection and download, update,
 * delete and cancel taps back here. Downloads run as async tasks tracked by voice id in
 * _activeDownloads, and each outcome sets the row's state. Selecting a row stops playback and
 * speaks a preview. OK stores the chosen id in PlayerPrefs under "tts_voice", then raises
 * onValidPopup and closes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ExternalTools.Common.Tools;
using App.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace App.Popups
{
    /// <summary>
    /// Voice picker popup - lists the catalog voices plus local-only voices, with Download / Update / Delete /
    /// Cancel and selection. Display labels are derived at bind time from the voice's gender and display index.
    /// </summary>
    public class PopupVoices : Popup
    {
        [Header("PopupVoices")]
        [SerializeField] private Button _okButton;
        [SerializeField] private Button _fallbackButton;
        [SerializeField] private VoiceRowView _rowPrefab;
        [SerializeField] private ToggleGroup _toggleGroup;
        [SerializeField] private AudioSource _audio;

        [SerializeField] private GameObject _loadingSpinner;
        [SerializeField] private GameObject _emptyState;

        public event Action onValidPopup;

        /// <summary>
        /// Rows in display order, catalog rows first and local-only rows after; cleared and
        /// refilled by BuildList.
        /// </summary>
        private readonly List<VoiceRowView> _rows = new List<VoiceRowView>();
        /// <summary>
        /// Id of the voice picked by a tap or by BuildList's preselection. It is null when nothing
        /// is chosen or the chosen voice was deleted, and in that case OK saves nothing.
        /// </summary>
        private string _currentVoice;

        /// <summary>voice id → in-flight download CancellationTokenSource. Lets a download be
        /// cancelled, and guards against the same voice spawning two parallel downloads on rapid taps.</summary>
        private readonly Dictionary<string, CancellationTokenSource> _activeDownloads
            = new Dictionary<string, CancellationTokenSource>();

        /// <summary>
        /// Null until BuildList reaches the catalog refresh, so DoDownload ignores taps made before
        /// then.
        /// </summary>
        private VoiceCatalog _catalog;

        protected override void Awake()
        {
            base.Awake();
            _okButton.onClick.AddListener(OnOkClicked);
            if (_fallbackButton != null)
                _fallbackButton.onClick.AddListener(OnFallbackClicked);
        }

        protected override void OnDestroy()
        {
            _okButton.onClick.RemoveListener(OnOkClicked);
            if (_fallbackButton != null)
                _fallbackButton.onClick.RemoveListener(OnFallbackClicked);
            // Cancelling every in-flight download makes each pending DoDownload return at its
            // cancellation check instead of updating the row.
            foreach (var cts in _activeDownloads.Values) cts.Cancel();
            _activeDownloads.Clear();
            base.OnDestroy();
        }

        private void OnFallbackClicked()
        {
            AppManager.instance.popupManager.OpenPopup<PopupFallbackVoice>(PopupManager.PopupId.FallbackVoice);
        }

        /// <summary>
        /// Start returns before the list is ready; BuildList continues over later frames while the
        /// spinner shows.
        /// </summary>
        private async void Start()
        {
            await BuildList();
        }

        // ===== BuildList =====
        private async Task BuildList()
        {
            if (_loadingSpinner != null) _loadingSpinner.SetActive(true);
            if (_emptyState != null) _emptyState.SetActive(false);
            ClearRows();

            // Polls once per frame until the TTS service exists and reports ready. The this ==
            // null test uses Unity's destroyed-object comparison, so the loop stops if the popup
            // is destroyed in the meantime.
            while (BrarezaTTSService.instance == null || !BrarezaTTSService.instance.isReady)
            {
                if (this == null) return;
                await Task.Yield();
            }

            _catalog = new VoiceCatalog("https://api.voices.example/api/public/tts/voices/manifest.json");
            await _catalog.RefreshAsync();
            if (this == null) return;

            if (_loadingSpinner != null) _loadingSpinner.SetActive(false);

            var service = BrarezaTTSService.instance;
            var entries = _catalog.BuildEntries();
            // Ids of catalog voices, used to keep a voice that the service also holds from getting
            // a second, local-only row.
            var manifestIds = new HashSet<string>();
            foreach (var entry in entries) manifestIds.Add(entry.voice.id);

            foreach (var entry in entries)
            {
                AddCatalogRow(entry);
            }

            // Local-only voices not covered by the manifest are appended.
            foreach (var v in service.voices)
            {
                if (v == null || string.IsNullOrEmpty(v.id)) continue;
                if (manifestIds.Contains(v.id)) continue;
                AddLocalOnlyRow(v);
            }

            if (_rows.Count == 0 && _emptyState != null)
            {
                var emptyLabel = _emptyState.GetComponentInChildren<TMPro.TMP_Text>(true);
                if (emptyLabel != null) emptyLabel.text = LocText.GetOr("PopupVoices_Empty", "Aucune voix disponible pour l'instant.");

                _emptyState.SetActive(true);
            }
            // Preselects the saved voice only if its row is Downloaded or Updatable. Otherwise it
            // picks the first such row, and if there is none, _currentVoice stays null.
            // SetCurrentVoice fires no toggle callback, so no preview is spoken.
            string saved = PlayerPrefs.GetString("tts_voice");
            if (!string.IsNullOrEmpty(saved) && _rows.Exists(r => r.id == saved && r.isDownloaded))
            {
                SetCurrentVoice(saved);
            }
            else
            {
                var firstDownloaded = _rows.Find(r => r.isDownloaded);
                if (firstDownloaded != null) SetCurrentVoice(firstDownloaded.id);
            }
        }

        private void AddCatalogRow(VoiceCatalog.CatalogEntry entry)
        {
            var row = Instantiate(_rowPrefab, _toggleGroup.transform);

            string label = BuildLabelFromManifest(entry.voice);
            var initialState = MapStatusToRowState(entry.status);
            // A row gets the cloud badge when its engine resolves to a remote one. That voice is
            // also registered with the TTS service right away, before any download.
            bool cloud = VoiceCatalog.IsRemoteEngine(VoiceCatalog.ResolveEngine(entry.voice));

            row.Bind(
                entry.voice.id, label, initialState, _toggleGroup,
                onToggleChanged: OnToggleChanged,
                onDownload:      OnDownloadClicked,
                onDelete:        OnDeleteClicked,
                onCancel:        OnCancelClicked,
                onUpdate:        OnUpdateClicked
            );
            row.SetCloudBadgeVisible(cloud);
            // Remote voice: register it with the TTS service.
            if (cloud) BrarezaTTSService.instance?.RegisterEdgeVoice(entry.voice);
            _rows.Add(row);
        }

        private void AddLocalOnlyRow(BrarezaTTSService.TTSVoiceEntry voice)
        {
            var row = Instantiate(_rowPrefab, _toggleGroup.transform);
            string label = BrarezaTTSService.instance.GetDisplayLabel(voice);
            row.Bind(
                voice.id, label, VoiceRowView.RowState.Downloaded, _toggleGroup,
                onToggleChanged: OnToggleChanged,
                onDownload:      OnDownloadClicked,
                onDelete:        OnDeleteClicked,
                onCancel:        OnCancelClicked,
                onUpdate:        OnUpdateClicked
            );
            _rows.Add(row);
        }

        /// <summary>
        /// Any other status maps to Available, which shows the download button.
        /// </summary>
        private static VoiceRowView.RowState MapStatusToRowState(VoiceCatalog.Status s)
        {
            switch (s)
            {
                case VoiceCatalog.Status.Downloaded: return VoiceRowView.RowState.Downloaded;
                case VoiceCatalog.Status.Updatable:  return VoiceRowView.RowState.Updatable;
                default:                              return VoiceRowView.RowState.Available;
            }
        }

        /// <summary>
        /// "Female" and "Neutral" each pick their own key, and any other gender, null included,
        /// uses the male key. An index above zero is appended, so Female with index 2 gives the
        /// localized Femme text plus " 2".
        /// </summary>
        private static string BuildLabelFromManifest(VoiceCatalog.ManifestVoice v)
        {
            string prefix = v.gender == "Female" ? "TTS_Voice_Femme"
                          : v.gender == "Neutral" ? "TTS_Voice_Neutre"
                          : "TTS_Voice_Homme";
            if (v.displayIndex <= 0)
                return ExternalTools.LangManager.L.Get(prefix);
            return string.Format("{0} {1}", ExternalTools.LangManager.L.Get(prefix), v.displayIndex);
        }

        private void ClearRows()
        {
            for (int i = 0; i < _rows.Count; i++)
                if (_rows[i] != null) Destroy(_rows[i].gameObject);
            _rows.Clear();
        }

        /// <summary>
        /// Turns the matching row's toggle on without firing its callback, so no preview is spoken;
        /// other rows are not changed.
        /// </summary>
        private void SetCurrentVoice(string voice)
        {
            _currentVoice = voice;
            for (int i = 0; i < _rows.Count; i++)
                if (voice == _rows[i].id) _rows[i].SetSelected(true);
        }

        // ===== Toggle change → speak =====
        private void OnToggleChanged(VoiceRowView row, bool isOn)
        {
            // Only the toggle turning on acts; the one turning off in the group is ignored.
            if (!isOn) return;
            _currentVoice = row.id;

            var service = BrarezaTTSService.instance;
            if (service == null) return;

            service.Stop();
            // The lock, released once synthesis is done, keeps further taps out while the preview starts.
            AppManager.instance.Lock(this, false, 0.5f);

            StartCoroutine(service.SpeakEnum(
                ExternalTools.LangManager.L.Get("PopupVoices_ChoiceText"), _currentVoice,
                _audio, null,
                onSynthesisDone: () => AppManager.instance.Unlock(this)));
        }

        // ===== Download / Update =====
        private async void OnDownloadClicked(VoiceRowView row) => await DoDownload(row, isUpdate: false);
        private async void OnUpdateClicked(VoiceRowView row)   => await DoDownload(row, isUpdate: true);

        private async Task DoDownload(VoiceRowView row, bool isUpdate)
        {
            if (_catalog == null) return;
            // Rebuilds the entries to find this row's voice. Local-only rows have no catalog
            // entry, so they only log a warning.
            var entry = _catalog.BuildEntries().Find(e => e.voice.id == row.id);
            if (entry == null)
            {
                Debug.LogWarning($"[PopupVoices] no catalog entry for {row.id}");
                return;
            }
            // Already downloading: ignore (idempotent against rapid double-taps).
            if (_activeDownloads.ContainsKey(row.id)) return;

            // State the row returns to if the download fails: Updatable for an update, Available
            // for a fresh download.
            var revertState = isUpdate ? VoiceRowView.RowState.Updatable : VoiceRowView.RowState.Available;
            string voiceId = row.id;

            var cts = new CancellationTokenSource();
            // Registered before the first await, so a second tap during the download hits the
            // guard above.
            _activeDownloads[row.id] = cts;

            row.SetState(VoiceRowView.RowState.Downloading);
            // Sends the downloader's overall fraction to the row. The row != null test skips
            // reports that arrive after the row was destroyed.
            var progress = new Progress<VoiceDownloader.Progress>(p =>
            {
                if (row != null) row.SetProgress(p.totalFraction);
            });

            var downloader = new VoiceDownloader();
            bool success = false;
            try
            {
                success = await downloader.DownloadAsync(entry.voice, progress, cts.Token);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[PopupVoices] download exception for {row.id}: {e.Message}");
            }
            finally
            {
                // Only remove our own entry — a faster tap could already have replaced it.
                if (_activeDownloads.TryGetValue(row.id, out var current) && current == cts)
                    _activeDownloads.Remove(row.id);
                // After OnCancelClicked the row is already Available, and after OnDestroy the
                // popup is gone, so the cancellation check below returns before touching the row.
                cts.Dispose();
            }

            // Cancelled: skip the refresh + UI update.
            if (cts.IsCancellationRequested) return;

            if (success)
            {
                try
                {
                    // An update reloads the files already on disk, while a fresh download adds the
                    // voice. If either fails, the row counts as not downloaded. An Edge voice
                    // writes no files: it is registered again from its manifest entry.
                    BrarezaTTSService.instance.RegisterEdgeVoice(entry.voice);
                    if (isUpdate) await BrarezaTTSService.instance.ReloadVoiceFromDisk(voiceId);
                    else          await BrarezaTTSService.instance.AddVoiceFromDisk(voiceId);
                }
                catch (Exception e)
                {
                    Debug.LogError($"[PopupVoices] post-DL refresh({voiceId}) failed: {e}");
                    success = false;
                }
            }

            // The popup or the row may have been destroyed during the awaits; Unity's null
            // comparison catches both cases.
            if (this == null || row == null) return;
            row.SetState(success ? VoiceRowView.RowState.Downloaded : revertState);
        }

        // ===== Delete =====
        private void OnDeleteClicked(VoiceRowView row)
        {
            // Removes the voice from the service when the service exists and returns the row to
            // Available, which makes its toggle non-interactable. A deleted voice that was
            // selected is cleared so OK does not save it.
            BrarezaTTSService.instance?.RemoveVoice(row.id);
            row.SetState(VoiceRowView.RowState.Available);
            if (_currentVoice == row.id) _currentVoice = null;
        }

        // ===== Cancel download =====
        private void OnCancelClicked(VoiceRowView row)
        {
            // Does nothing unless a download for this id is in flight. Removing the entry here
            // lets a new download start at once, and the old DoDownload's finally then leaves the
            // new entry alone.
            if (!_activeDownloads.TryGetValue(row.id, out var cts)) return;
            cts.Cancel();
            _activeDownloads.Remove(row.id);
            row.SetState(VoiceRowView.RowState.Available);
        }

        // ===== OK =====
        private void OnOkClicked()
        {
            // With no voice chosen, the saved preference stays unchanged, but the popup still
            // notifies and closes.
            if (!string.IsNullOrEmpty(_currentVoice))
            {
                PlayerPrefs.SetString("tts_voice", _currentVoice);
                PlayerPrefsExt.SetDirty();
            }

            onValidPopup?.Invoke();

            ClosePopup();
        }
    }
}
