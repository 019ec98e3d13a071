using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using App.Notifications;
using Unity.Samples.ScreenReader;

namespace App.Menus
{
	/// <summary>
	/// Prefab item of the notifications list. Holds no state: captures the notification and a per-row
	/// handler in <see cref="SetData"/>, fires the handler on the built-in row button. The container
	/// (the menu) owns the notification lifecycle.
	/// </summary>
	public class NotificationRow : MonoBehaviour
	{
		[Header("NotificationRow")]
		[SerializeField] Image _kindIcon;
		[SerializeField] TextMeshProUGUI _titleText;
		[SerializeField] TextMeshProUGUI _bodyText;
		[SerializeField] TextMeshProUGUI _dateText;
		[SerializeField] GameObject _unreadDot;
		[SerializeField] Button _rowButton;

		/// <summary>
		/// Captured by SetData and passed back unchanged on click; the row never reloads it.
		/// </summary>
		AppNotification _notification;
		Action<AppNotification> _onClick;

		/// <summary>The notification this row currently displays (null before the first
		/// <see cref="SetData"/>).</summary>
		public AppNotification notification => _notification;

		/// <summary>
		/// Expects a non-null notification; Title, Body and CreatedAt are read without a null
		/// check. Calling again rebinds the row, replacing the handler.
		/// </summary>
		public void SetData(AppNotification n, Action<AppNotification> onClick)
		{
			_notification = n;
			_onClick = onClick;
			// The kind icon slot is kept hidden.
			if (_kindIcon != null) _kindIcon.gameObject.SetActive(false);
			if (_titleText != null) _titleText.text = n.Title;
			if (_bodyText != null)
			{
				// An empty or null body hides the text object so the row collapses to title and
				// date.
				_bodyText.gameObject.SetActive(!string.IsNullOrEmpty(n.Body));
				_bodyText.text = n.Body;
			}
			if (_dateText != null)
				_dateText.text = n.CreatedAt.ToLocalTime().ToString("dd/MM HH:mm");
			if (_unreadDot != null) _unreadDot.SetActive(n.IsUnread);
		}

		/// <summary>Marks this row as read locally (notification + UI) without a rebuild.</summary>
		public void ShowAsRead()
		{
			// Only stamps ReadAt when still unread, so an existing read time is kept.
			if (_notification != null && _notification.IsUnread)
				_notification.ReadAt = DateTime.UtcNow;
			if (_unreadDot != null) _unreadDot.SetActive(false);
		}

		/// <summary>
		/// Listener is added once per instance; SetData only swaps the handler it calls.
		/// </summary>
		void Awake()
		{
			if (_rowButton != null)
				_rowButton.onClick.AddListener(OnRowClicked);
		}

		void OnDestroy()
		{
			if (_rowButton != null)
				_rowButton.onClick.RemoveListener(OnRowClicked);
		}

		void OnRowClicked() => _onClick?.Invoke(_notification);
	}
}
