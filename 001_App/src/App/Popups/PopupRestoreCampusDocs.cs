/*
 * Lists hidden documents as one spawned row each and reports the user's restore choices through
 * two events. Init rebuilds the rows from (id, title) pairs. A row click raises onRestoreOne with
 * that row's id, removes every row carrying that id, and closes the popup once no rows remain. The
 * restore-all button raises onRestoreAll and closes at once. _spawnedRows holds the instantiated
 * rows and is emptied on each Init and on destroy.
 */
using System;
using System.Collections.Generic;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    public class PopupRestoreCampusDocs : Popup
    {
        [Header("PopupRestoreCampusDocs")]
        [SerializeField] TextMeshProUGUI _title;
        [SerializeField] TextMeshProUGUI _body;
        [SerializeField] Transform _rowsParent;
        [SerializeField] PopupRestoreCampusDocsRow _rowPrefab;
        [SerializeField] Button _restoreAllButton;

        public event Action<string> onRestoreOne;
        public event Action onRestoreAll;

        public void Init(IList<(string id, string title)> hiddenDocs)
        {
            // Clearing first lets Init be called again without duplicating rows. A null list
            // leaves the popup open with no rows.
            ClearRows();

            if (hiddenDocs == null)
                return;

            foreach (var (id, title) in hiddenDocs)
            {
                PopupRestoreCampusDocsRow row = Instantiate(_rowPrefab, _rowsParent);
                row.Init(id, title, OnRowRestoreClicked);
                _spawnedRows.Add(row);
            }
        }

        protected override void Awake()
        {
            base.Awake();

            if (_title != null)
                _title.text = LangManager.L.Get("PopupRestoreCampusDocs_Title");

            if (_body != null)
                _body.text = LangManager.L.Get("PopupRestoreCampusDocs_Body");

            if (_restoreAllButton != null)
                _restoreAllButton.onClick.AddListener(OnRestoreAllClicked);
        }

        protected override void OnDestroy()
        {
            onRestoreOne = null;
            onRestoreAll = null;

            if (_restoreAllButton != null)
                _restoreAllButton.onClick.RemoveListener(OnRestoreAllClicked);

            ClearRows();
            base.OnDestroy();
        }

        private void OnRowRestoreClicked(string id)
        {
            // Listeners are told about the id before the matching rows are destroyed.
            onRestoreOne?.Invoke(id);

            // The loop runs backwards so that RemoveAt does not shift rows that are still to be
            // checked. Rows that Unity has already destroyed compare equal to null and are
            // skipped.
            for (int i = _spawnedRows.Count - 1; i >= 0; i--)
            {
                if (_spawnedRows[i] != null && _spawnedRows[i].DocId == id)
                {
                    Destroy(_spawnedRows[i].gameObject);
                    _spawnedRows.RemoveAt(i);
                }
            }

            // The popup closes on its own only after the last row has been restored.
            if (_spawnedRows.Count == 0)
                ClosePopup();
        }

        private void OnRestoreAllClicked()
        {
            onRestoreAll?.Invoke();
            ClosePopup();
        }

        private void ClearRows()
        {
            foreach (var row in _spawnedRows)
            {
                if (row != null)
                    Destroy(row.gameObject);
            }
            _spawnedRows.Clear();
        }

        private readonly List<PopupRestoreCampusDocsRow> _spawnedRows = new List<PopupRestoreCampusDocsRow>();
    }
}
