/*
 * Lists the user's notifications as rows fetched from a web service, with a label for empty or
 * error results and a button to mark all as read. Start calls Refresh, which restarts a single
 * coroutine; that coroutine locks the app during the request, clears the old rows, and then builds
 * new rows or shows the label. Clicking a row marks it read on screen at once and sends the read
 * request. It may then open a conversation or the contacts menu, and refreshes the list after the
 * request only when it did not navigate. Mark-all sends one request and then refreshes.
 */
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.Notifications;
using App.UI;
using App.WebServices;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Menus
{
    public class MenuNotifications : Menu
    {
        [Header("MenuNotifications")]
        [SerializeField] private Transform _rowsParent;
        [SerializeField] private NotificationRow _rowPrefab;
        [SerializeField] private TextMeshProUGUI _emptyLabel;
        [SerializeField] private Button _markAllReadButton;

        private MenuWidget_Top _top;
        private readonly List<NotificationRow> _rows = new List<NotificationRow>();
        /// <summary>
        /// Only one refresh runs at a time: starting a new one stops the previous one.
        /// </summary>
        private Coroutine _refreshRoutine;

        protected override void Awake()
        {
            base.Awake();
            _top = GetComponentInChildren<MenuWidget_Top>(true);
            if (_top != null)
                _top.onBackClicked += OnBackClicked;
            if (_markAllReadButton != null)
                _markAllReadButton.onClick.AddListener(OnMarkAllReadClicked);
            if (_emptyLabel != null)
                _emptyLabel.gameObject.SetActive(false);
        }

        protected override void OnDestroy()
        {
            if (_top != null)
                _top.onBackClicked -= OnBackClicked;
            if (_markAllReadButton != null)
                _markAllReadButton.onClick.RemoveListener(OnMarkAllReadClicked);
            base.OnDestroy();
        }

        protected override void Start()
        {
            base.Start();
            Refresh();
        }

        private void OnBackClicked()
        {
            Back();
        }

        private void Refresh()
        {
            if (_refreshRoutine != null) StopCoroutine(_refreshRoutine);
            _refreshRoutine = StartCoroutine(RefreshEnum());
        }

        private IEnumerator RefreshEnum()
        {
            AppManager.instance.Lock(this, false, 1.5f);
            WebServiceApiNotificationsList ws = new WebServiceApiNotificationsList(AppManager.instance.userManager.token);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            // Rows are cleared before the failure check, so an error never leaves stale rows on
            // screen.
            ClearRows();
            if (ws.hasFailed)
            {
                ShowEmpty(L.Get("Social_Error_Generic"));
                yield break;
            }

            Dictionary<string, object> dic = null;
            // A result that fails to parse is treated the same as an empty list.
            try { dic = ws.GetResultAsDic(); } catch { dic = null; }
            AppNotificationListResponse response = dic != null ? new AppNotificationListResponse(dic) : null;

            if (response == null || response.Items.Count == 0)
            {
                ShowEmpty(L.Get("MenuNotifications_Empty"));
                yield break;
            }

            HideEmpty();
            foreach (AppNotification n in response.Items)
            {
                NotificationRow row = Instantiate(_rowPrefab, _rowsParent);
                row.SetData(n, OnNotificationClicked);
                _rows.Add(row);
            }
        }

        private void OnNotificationClicked(AppNotification n)
        {
            // Optimistic UI update: mark the row as read immediately so the user sees
            // feedback even if the network call fails or is slower than the menu transition.
            foreach (NotificationRow row in _rows)
            {
                if (row != null && row.notification == n) row.ShowAsRead();
            }

            // && binds tighter than ||, so this is (broadcast with a conversation) or a
            // relationship request, the same two cases that navigate away below.
            bool deferRefresh = n.IsAnyBroadcast && n.ConversationId > 0
                                || n.Kind == "relationship_request";
            // Started on AppManager so the request keeps running even if this menu is destroyed
            // after navigating.
            AppManager.instance.StartCoroutine(MarkReadEnum(n.Id,
                deferRefresh ? null : (System.Action)OnMarkedRead));

            if (n.IsAnyBroadcast && n.ConversationId > 0)
            {
                MenuConversationDetail menu = AppManager.instance.menuManager
                    .GetMenu<MenuConversationDetail>(MenuId.MenuConversationDetail);
                menu.SetConversationId(n.ConversationId);
                menu.Open(null);
            }
            else if (n.Kind == "relationship_request")
            {
                AppManager.instance.menuManager.GetMenu<MenuContacts>(MenuId.MenuContacts).OpenOnPendingTab();
            }
        }

        private void OnMarkedRead()
        {
            // Unity's overloaded equality makes this false once the menu is destroyed, so a late
            // callback does nothing.
            if (this != null && isActiveAndEnabled)
                Refresh();
        }

        private static IEnumerator MarkReadEnum(int notificationId, System.Action onDone)
        {
            WebServiceApiNotificationRead ws = new WebServiceApiNotificationRead(AppManager.instance.userManager.token, notificationId);
            yield return ws.Run();
            // The badges refresh whether or not the request failed.
            NavBarUnreadBadge.RefreshAll();
            onDone?.Invoke();
        }

        private void OnMarkAllReadClicked()
        {
            StartCoroutine(MarkAllReadEnum());
        }

        private IEnumerator MarkAllReadEnum()
        {
            AppManager.instance.Lock(this, false, 1.5f);
            WebServiceApiNotificationsReadAll ws = new WebServiceApiNotificationsReadAll(AppManager.instance.userManager.token);
            yield return ws.Run();
            AppManager.instance.Unlock(this);
            NavBarUnreadBadge.RefreshAll();
            Refresh();
        }

        private void ClearRows()
        {
            foreach (NotificationRow row in _rows)
            {
                if (row != null) Destroy(row.gameObject);
            }
            _rows.Clear();
        }

        private void ShowEmpty(string text)
        {
            // The mark-all button is hidden whenever the label is shown, and HideEmpty shows it
            // again.
            if (_markAllReadButton != null) _markAllReadButton.gameObject.SetActive(false);
            if (_emptyLabel == null) return;
            _emptyLabel.text = text;
            _emptyLabel.gameObject.SetActive(true);
        }

        private void HideEmpty()
        {
            if (_markAllReadButton != null) _markAllReadButton.gameObject.SetActive(true);
            if (_emptyLabel != null) _emptyLabel.gameObject.SetActive(false);
        }
    }
}
