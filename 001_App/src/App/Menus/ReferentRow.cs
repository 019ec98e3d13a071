/*
 * Row showing a referent's name and role, with an optional delete button that reports the given
 * id.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Menus
{
    public class ReferentRow : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _nameLabel;
        [SerializeField] private TextMeshProUGUI _roleLabel;
        [SerializeField] private Button _deleteButton;

        private string _id;
        private Action<string> _onDelete;

        /// <summary>
        /// The two-argument overload passes no callback, so the delete button is hidden.
        /// </summary>
        public void SetData(string name, string role) => SetData(name, role, null, null);

        public void SetData(string name, string role, string deleteId, Action<string> onDelete)
        {
            _id = deleteId;
            _onDelete = onDelete;
            if (_nameLabel != null) _nameLabel.text = name;
            if (_roleLabel != null) _roleLabel.text = role;
            // The delete button is visible only when a callback is supplied, and a click passes
            // back deleteId, which may be null.
            if (_deleteButton != null) _deleteButton.gameObject.SetActive(onDelete != null);
        }

        void Awake()
        {
            if (_deleteButton != null) _deleteButton.onClick.AddListener(OnDeleteClicked);
        }

        void OnDestroy()
        {
            if (_deleteButton != null) _deleteButton.onClick.RemoveListener(OnDeleteClicked);
        }

        private void OnDeleteClicked() => _onDelete?.Invoke(_id);
    }
}
