/*
 * One row of the restore popup. Init stores the document id, shows the title and the localized
 * restore label, and keeps the callback. A click on the row's button calls that callback with the
 * stored id. Awake hooks the button; OnDestroy unhooks it and drops the callback.
 */
using System;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    public class PopupRestoreCampusDocsRow : MonoBehaviour
    {
        [SerializeField] TextMeshProUGUI _titleLabel;
        [SerializeField] TextMeshProUGUI _restoreLabel;
        [SerializeField] Button _restoreButton;

        private Action<string> _onRestore;

        public string DocId { get; private set; }

        public void Init(string id, string title, Action<string> onRestore)
        {
            DocId = id;

            if (_titleLabel != null)
                _titleLabel.text = title;

            if (_restoreLabel != null)
                _restoreLabel.text = LangManager.L.Get("PopupRestoreCampusDocs_RestoreOne");

            _onRestore = onRestore;
        }

        private void Awake()
        {
            if (_restoreButton != null)
                _restoreButton.onClick.AddListener(OnRestoreClicked);
        }

        private void OnDestroy()
        {
            if (_restoreButton != null)
                _restoreButton.onClick.RemoveListener(OnRestoreClicked);

            _onRestore = null;
        }

        /// <summary>
        /// Before Init runs, the callback is null and DocId is unset, so a click does nothing.
        /// </summary>
        private void OnRestoreClicked()
        {
            _onRestore?.Invoke(DocId);
        }
    }
}
