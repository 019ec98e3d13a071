/*
 * Lists fallback voice choices as rows in a ToggleGroup and saves the chosen key to PlayerPrefs
 * when OK is pressed. Start builds the rows and preselects the stored key. Toggling a row on
 * updates _selectedKey, which OK writes back before raising onValidPopup and closing.
 */
using System;
using System.Collections.Generic;
using ExternalTools;
using ExternalTools.Common.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LangManager = ExternalTools.LangManager;

namespace App.Popups
{
    /// <summary>
    /// Picker for the fallback TTS voice. Builds one row for the OS option
    /// plus one per non-remote voice of BrarezaTTSService.instance.voices, and
    /// persists the user's pick to tts_voice_fallback as either:
    /// "os" or "local:&lt;id&gt;".
    /// </summary>
    public class PopupFallbackVoice : Popup
    {
        public const string ValueOs = "os";
        public const string LocalPrefix = "local:";

        [Header("PopupFallbackVoice")]
        [SerializeField] private Button _okButton;
        [SerializeField] private VoiceRowView _rowPrefab;
        [SerializeField] private ToggleGroup _toggleGroup;

        public event Action onValidPopup;

        private readonly List<VoiceRowView> _rows = new List<VoiceRowView>();
        /// <summary>
        /// Key that OK saves; Select sets it, and so does any row toggled on.
        /// </summary>
        private string _selectedKey = string.Empty;

        #region Unity Methods
        protected override void Awake()
        {
            base.Awake();
            _okButton.onClick.AddListener(OnOkClicked);
        }

        protected override void OnDestroy()
        {
            _okButton.onClick.RemoveListener(OnOkClicked);
            base.OnDestroy();
        }

        /// <summary>
        /// The list is built in Start, after Awake has wired the OK button. ClearRows discards any
        /// existing rows before new ones are added.
        /// </summary>
        private void Start()
        {
            BuildList();
        }
        #endregion

        #region Build
        private void BuildList()
        {
            ClearRows();
            var svc = BrarezaTTSService.instance;
            // Without the TTS service no rows exist and _selectedKey stays empty, so OK stores an
            // empty string.
            if (svc == null)
            {
                return;
            }

            AddRow(ValueOs, LangManager.L.Get("PopupFallbackVoice_OSEntry"));

            foreach (var v in svc.voices)
            {
                if (v == null || string.IsNullOrEmpty(v.id))
                {
                    continue;
                }
                if (v.isRemote)
                {
                    continue;
                }
                AddRow(LocalPrefix + v.id, svc.GetDisplayLabel(v));
            }

            // An unset preference counts as the OS option.
            string current = PlayerPrefs.GetString("tts_voice_fallback", string.Empty);
            if (string.IsNullOrEmpty(current))
            {
                current = ValueOs;
            }
            Select(current);
        }

        private void AddRow(string key, string label)
        {
            var row = Instantiate(_rowPrefab, _toggleGroup.transform);
            // Fallback list rows are always shown as downloaded, with no other actions.
            row.Bind(key, label, VoiceRowView.RowState.Downloaded,
                     _toggleGroup,
                     (r, isOn) => { if (isOn) _selectedKey = r.id; },
                     _ => { },
                     _ => { },
                     _ => { },
                     _ => { });
            _rows.Add(row);
        }
        #endregion

        #region Selection
        /// <summary>
        /// Marks the row whose id matches the key. A stored key with no row, such as local:x for a
        /// voice not in the list, selects nothing but remains in _selectedKey, so OK writes it back
        /// unchanged.
        /// </summary>
        private void Select(string key)
        {
            _selectedKey = key;
            for (int i = 0; i < _rows.Count; i++)
            {
                if (_rows[i].id == key)
                {
                    _rows[i].SetSelected(true);
                }
            }
        }

        private void ClearRows()
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                if (_rows[i] != null)
                {
                    Destroy(_rows[i].gameObject);
                }
            }
            _rows.Clear();
        }
        #endregion

        #region Callbacks
        private void OnOkClicked()
        {
            PlayerPrefs.SetString("tts_voice_fallback", _selectedKey ?? string.Empty);
            PlayerPrefsExt.SetDirty();
            onValidPopup?.Invoke();
            ClosePopup();
        }
        #endregion
    }
}
