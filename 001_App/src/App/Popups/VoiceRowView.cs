/*
 * A single voice row that shows its state and forwards taps to callbacks supplied by its owner.
 * Bind stores the id and callbacks, puts the toggle in the owner's group and applies the initial
 * state. SetState then decides which toggle, buttons and progress bar are usable for each RowState
 * value. SetProgress fills the bar, and SetSelected changes the toggle without invoking its
 * listeners.
 */
using UnityEngine;
using UnityEngine.UI;
using ExternalTools.Common.UI;
using App.Managers;

namespace App.Popups
{
    /// <summary>
    /// One row of the voice list: selection toggle, download / update / delete / cancel buttons and progress bar.
    /// </summary>
    public class VoiceRowView : MonoBehaviour
    {
        /// <summary>
        /// Downloaded and Updatable both count as downloaded, both for isDownloaded and for toggle
        /// interactivity.
        /// </summary>
        public enum RowState { Available, Downloading, Downloaded, Updatable }

        [SerializeField] private SkinnedToggleRadio _toggle;
        [SerializeField] private Button _downloadButton;
        [SerializeField] private Button _deleteButton;
        [SerializeField] private Button _cancelButton;
        [SerializeField] private Button _updateButton;
        [SerializeField] private Slider _progressBar;
        [SerializeField] private GameObject _cloudBadge;

        private string _id;
        private RowState _state;
        /// <summary>
        /// Button listeners read these fields when clicked, so whichever callbacks are stored at
        /// click time are the ones invoked.
        /// </summary>
        private System.Action<VoiceRowView> _onDownload;
        private System.Action<VoiceRowView> _onDelete;
        private System.Action<VoiceRowView> _onCancel;
        private System.Action<VoiceRowView> _onUpdate;

        public string id => _id;
        public bool isDownloaded => _state == RowState.Downloaded || _state == RowState.Updatable;
        public SkinnedToggleRadio toggleRadio => _toggle;

        public void Bind(string voiceId, string label, RowState initialState, ToggleGroup group,
                        System.Action<VoiceRowView, bool> onToggleChanged,
                        System.Action<VoiceRowView> onDownload,
                        System.Action<VoiceRowView> onDelete,
                        System.Action<VoiceRowView> onCancel,
                        System.Action<VoiceRowView> onUpdate)
        {
            _id = voiceId;

            if (_toggle != null)
            {
                _toggle.id = voiceId;
                if (_toggle.label != null) _toggle.label.text = label;
                if (_toggle.toggle != null)
                {
                    _toggle.toggle.group = group;
                    // The toggle listener captures onToggleChanged directly and passes this row
                    // along with the new value.
                    _toggle.toggle.onValueChanged.AddListener(b => onToggleChanged?.Invoke(this, b));
                }
            }
            _onDownload = onDownload;
            _onDelete = onDelete;
            _onCancel = onCancel;
            _onUpdate = onUpdate;

            if (_downloadButton != null)
                _downloadButton.onClick.AddListener(() => _onDownload?.Invoke(this));

            if (_deleteButton != null)
                _deleteButton.onClick.AddListener(() => _onDelete?.Invoke(this));

            if (_cancelButton != null)
                _cancelButton.onClick.AddListener(() => _onCancel?.Invoke(this));

            if (_updateButton != null)
                _updateButton.onClick.AddListener(() => _onUpdate?.Invoke(this));

            SetState(initialState);
        }

        /// <summary>
        /// Available shows the download button, Downloading shows the cancel button and progress
        /// bar, Downloaded shows delete and Updatable shows update. Only Downloaded and Updatable
        /// leave the toggle interactable.
        /// </summary>
        public void SetState(RowState s)
        {
            _state = s;
            bool dl = (s == RowState.Downloaded || s == RowState.Updatable);

            // Toggles
            if (_toggle?.toggle != null)
                _toggle.toggle.interactable = dl;

            // Buttons
            if (_downloadButton != null) _downloadButton.gameObject.SetActive(s == RowState.Available);
            if (_deleteButton != null)   _deleteButton.gameObject.SetActive(s == RowState.Downloaded);
            if (_updateButton != null)   _updateButton.gameObject.SetActive(s == RowState.Updatable);
            if (_cancelButton != null)   _cancelButton.gameObject.SetActive(s == RowState.Downloading);

            // Progress
            if (_progressBar != null)    _progressBar.gameObject.SetActive(s == RowState.Downloading);
            // Leaving Downloading resets the bar to 0, so the next download starts from empty.
            if (s != RowState.Downloading && _progressBar != null)
                _progressBar.value = 0f;
        }

        public void SetProgress(float fraction)
        {
            // Out-of-range fractions are clamped: 1.3 shows as full and -0.2 as empty.
            if (_progressBar != null) _progressBar.value = Mathf.Clamp01(fraction);
        }

        /// <summary>
        /// SetIsOnNoCallback changes the toggle without invoking onToggleChanged, so selecting a
        /// row from code reaches no owner callback.
        /// </summary>
        public void SetSelected(bool selected)
        {
            if (_toggle?.toggle != null)
                _toggle.toggle.SetIsOnNoCallback(selected);
        }

        /// <summary>Show/hide the cloud-mode badge for this row.</summary>
        public void SetCloudBadgeVisible(bool visible)
        {
            if (_cloudBadge != null) _cloudBadge.SetActive(visible);
        }
    }
}
