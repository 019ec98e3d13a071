/*
 * Shows one version of a synthesis in a history list: a localized version label, the local date
 * and time, and a body excerpt capped at a fixed length. SetSynthesis fills these labels and
 * stores the synthesis. Tapping the row passes it back to the callback.
 */
using System;
using App.Reflective;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Menus.Widgets.Reflective
{
    /// <summary>
    /// A single row in the synthesis detail history list, representing one version of the synthesis.
    /// </summary>
    public class ReflectiveSynthesisHistoryRow : MonoBehaviour
    {
        /// <summary>
        /// Maximum number of body characters shown before the ellipsis is added.
        /// </summary>
        private const int EXCERPT_MAX_CHARS = 200;

        [SerializeField] private TextMeshProUGUI _versionLabel;
        [SerializeField] private TextMeshProUGUI _dateLabel;
        [SerializeField] private TextMeshProUGUI _excerptLabel;
        [SerializeField] private Button _rowButton;

        private ReflectiveSynthesis _synthesis;
        private Action<ReflectiveSynthesis> _onTap;

        private void Awake()
        {
            if (_rowButton != null)
                _rowButton.onClick.AddListener(OnRowClicked);
        }

        private void OnDestroy()
        {
            if (_rowButton != null)
                _rowButton.onClick.RemoveListener(OnRowClicked);
        }

        public void SetSynthesis(ReflectiveSynthesis synthesis, Action<ReflectiveSynthesis> onTap)
        {
            _synthesis = synthesis;
            _onTap = onTap;

            if (synthesis == null)
                return;

            if (_versionLabel != null)
                _versionLabel.text = L.Get("MenuReflectiveSynthesis_Version").Replace("%VERSION%", synthesis.version.ToString());

            if (_dateLabel != null)
                _dateLabel.text = synthesis.createdAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");

            if (_excerptLabel != null)
            {
                var body = synthesis.body ?? string.Empty;
                // A 250-character body shows its first 200 characters plus "…", 201 in all; a body
                // of 200 characters or fewer is shown whole.
                _excerptLabel.text = body.Length <= EXCERPT_MAX_CHARS
                    ? body
                    : body.Substring(0, EXCERPT_MAX_CHARS) + "…";
            }
        }

        private void OnRowClicked()
        {
            _onTap?.Invoke(_synthesis);
        }
    }
}
