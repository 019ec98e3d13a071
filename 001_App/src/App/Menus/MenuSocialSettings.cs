/*
 * Shows a social settings screen that routes to seven other screens. Six buttons open menus
 * through the menu manager, and the notifications button opens a popup through the popup manager.
 * Awake localizes the title and the blocked-contacts label, routes the top bar's back event to the
 * inherited Back, and attaches listeners to the assigned buttons. OnDestroy removes the same
 * listeners in the same order before the base teardown. The handlers keep no state of their own.
 */
using App.Managers;
using ExternalTools.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Menus
{
    public class MenuSocialSettings : Menu
    {
        [Header("MenuSocialSettings")]
        [SerializeField] private TextMeshProUGUI _titleLabel;
        [SerializeField] private Button _categoriesButton;
        [SerializeField] private Button _referentsButton;
        [SerializeField] private Button _alertDefaultsButton;
        [SerializeField] private Button _alertHistoryButton;
        [SerializeField] private Button _campusAlertsButton;
        [SerializeField] private Button _notificationsButton;
        [SerializeField] private Button _blockedButton;
        [SerializeField] private TextMeshProUGUI _blockedLabel;

        private MenuWidget_Top _top;

        protected override void Awake()
        {
            base.Awake();

            if (_titleLabel != null)
                _titleLabel.text = ExternalTools.LangManager.L.Get("MenuSocialSettings_Title");

            // Inactive children are included, so the back widget is wired even when it starts
            // disabled.
            _top = GetComponentInChildren<MenuWidget_Top>(true);
            if (_top != null) _top.onBackClicked += OnBackClicked;

            if (_categoriesButton != null)
                _categoriesButton.onClick.AddListener(OnCategoriesClicked);
            if (_referentsButton != null)
                _referentsButton.onClick.AddListener(OnReferentsClicked);
            if (_alertDefaultsButton != null)
                _alertDefaultsButton.onClick.AddListener(OnAlertDefaultsClicked);
            if (_alertHistoryButton != null)
                _alertHistoryButton.onClick.AddListener(OnAlertHistoryClicked);
            if (_campusAlertsButton != null)
                _campusAlertsButton.onClick.AddListener(OnCampusAlertsClicked);
            if (_notificationsButton != null)
                _notificationsButton.onClick.AddListener(OnNotificationsClicked);
            if (_blockedButton != null)
                _blockedButton.onClick.AddListener(OnBlockedClicked);
            // The blocked label goes through LocText.GetOr with a literal default next to its key,
            // unlike the title, which calls LangManager directly.
            if (_blockedLabel != null)
                _blockedLabel.text = LocText.GetOr("MenuSocialSettings_Blocked", "Personnes bloquées");
        }

        protected override void OnDestroy()
        {
            // Every listener added in Awake is removed here behind the same null check. A button
            // wired in Awake needs a matching removal here, or its handler stays attached to the
            // Button.
            if (_top != null) _top.onBackClicked -= OnBackClicked;
            if (_categoriesButton != null)
                _categoriesButton.onClick.RemoveListener(OnCategoriesClicked);
            if (_referentsButton != null)
                _referentsButton.onClick.RemoveListener(OnReferentsClicked);
            if (_alertDefaultsButton != null)
                _alertDefaultsButton.onClick.RemoveListener(OnAlertDefaultsClicked);
            if (_alertHistoryButton != null)
                _alertHistoryButton.onClick.RemoveListener(OnAlertHistoryClicked);
            if (_campusAlertsButton != null)
                _campusAlertsButton.onClick.RemoveListener(OnCampusAlertsClicked);
            if (_notificationsButton != null)
                _notificationsButton.onClick.RemoveListener(OnNotificationsClicked);
            if (_blockedButton != null)
                _blockedButton.onClick.RemoveListener(OnBlockedClicked);
            base.OnDestroy();
        }

        /// <summary>
        /// Back is inherited from Menu; the top bar's back event is the only thing routed to it.
        /// </summary>
        private void OnBackClicked() => Back();

        private void OnCategoriesClicked()
        {
            // Menu handlers resolve the target by MenuId and type and call Open on it; this
            // settings screen is left as it is.
            AppManager.instance.menuManager
                .GetMenu<MenuContactCategories>(MenuId.MenuContactCategories).Open();
        }

        private void OnReferentsClicked()
        {
            AppManager.instance.menuManager
                .GetMenu<MenuReferents>(MenuId.MenuReferents).Open();
        }

        private void OnAlertDefaultsClicked()
        {
            AppManager.instance.menuManager
                .GetMenu<MenuAlertDefaults>(MenuId.MenuAlertDefaults).Open();
        }

        private void OnAlertHistoryClicked()
        {
            AppManager.instance.menuManager
                .GetMenu<MenuAlertHistory>(MenuId.MenuAlertHistory).Open();
        }

        private void OnCampusAlertsClicked()
        {
            AppManager.instance.menuManager
                .GetMenu<MenuCampusAlerts>(MenuId.MenuCampusAlerts).Open();
        }

        private void OnBlockedClicked()
        {
            AppManager.instance.menuManager
                .GetMenu<MenuBlockedContacts>(MenuId.MenuBlockedContacts).Open();
        }

        private void OnNotificationsClicked()
        {
            // Notification settings open as a popup, not a menu, so this handler uses popupManager
            // and a PopupId instead of a MenuId.
            AppManager.instance.popupManager
                .OpenPopup<Popups.PopupNotificationSettings>(Popups.PopupManager.PopupId.NotificationSettings);
        }
    }
}
