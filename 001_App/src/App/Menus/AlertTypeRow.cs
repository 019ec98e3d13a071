using System;
using ExternalTools.LangManager;
using TMPro;
using App.Social;
using UnityEngine;
using UnityEngine.UI;
using Unity.Samples.ScreenReader;

namespace App.Menus
{
	/// <summary>
	/// Prefab item of the alert-types list. Holds no state: captures an <see cref="AlertType"/> and two
	/// handlers in <see cref="SetData"/> (select / delete). The container (the
	/// <see cref="MenuManageAlertTypes"/> menu) owns the handlers and triggers the matching action on a
	/// button click.
	/// </summary>
	public class AlertTypeRow : MonoBehaviour
	{
		[Header("AlertTypeRow")]
		[SerializeField] Button _mainButton;
		[SerializeField] TextMeshProUGUI _label;
		[SerializeField] Button _deleteButton;

		AlertType _type;
		Action<AlertType> _onSelect;
		Action<AlertType> _onDelete;

		/// <summary>
		/// Fills the row.
		/// </summary>
		public void SetData(AlertType type, Action<AlertType> onSelect, Action<AlertType> onDelete)
		{
			_type = type;
			_onSelect = onSelect;
			_onDelete = onDelete;

			// A null type gives an empty label and hides delete; both buttons still fire with
			// null.
			if (_label != null)
				_label.text = type != null ? type.DisplayName() : "";
			// Built-in types are undeletable.
			if (_deleteButton != null)
				_deleteButton.gameObject.SetActive(type != null && !type.Builtin);
		}

		void Awake()
		{
			// Each button is wired once; clicks go to whatever handlers the latest SetData stored.
			if (_mainButton != null)
				_mainButton.onClick.AddListener(OnMainClicked);
			if (_deleteButton != null)
				_deleteButton.onClick.AddListener(OnDeleteClicked);
		}

		void OnDestroy()
		{
			if (_mainButton != null)
				_mainButton.onClick.RemoveListener(OnMainClicked);
			if (_deleteButton != null)
				_deleteButton.onClick.RemoveListener(OnDeleteClicked);
		}

		/// <summary>
		/// Delegates are read at click time, so rebinding a pooled row redirects clicks.
		/// </summary>
		void OnMainClicked() => _onSelect?.Invoke(_type);
		void OnDeleteClicked() => _onDelete?.Invoke(_type);
	}
}
