/*
 * Shows a social hub screen whose tiles each open another screen through the app's menu manager.
 * Awake localizes the title, routes the top bar's back event to the inherited Back, and attaches
 * click listeners to whichever tiles are assigned. OnDestroy detaches those same handlers before
 * the base teardown, so a tile added to one list must be added to the other.
 */
using App.Managers;
using ExternalTools.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Menus
{
    public class MenuSocial : Menu
    {
        [Header("MenuSocial")]
        [SerializeField] private TextMeshProUGUI _titleLabel;
        [SerializeField] private Button _contactsTile;
        [SerializeField] private Button _groupsTile;
        [SerializeField] private Button _notificationsTile;
        [SerializeField] private Button _settingsButton;

        private MenuWidget_Top _top;

        protected override void Awake()
        {
            base.Awake();

            if (_titleLabel != null)
                _titleLabel.text = ExternalTools.LangManager.L.Get("MenuSocial_Title");

            // The search includes inactive children, so a top bar that starts disabled is still
            // found and wired.
            _top = GetComponentInChildren<MenuWidget_Top>(true);
            if (_top != null) _top.onBackClicked += OnBackClicked;

            if (_contactsTile != null) _contactsTile.onClick.AddListener(OnContactsClicked);
            // Only the contacts tile is registered with GuideAnchors, under the key "Contacts" and
            // tied to this menu instance.
            App.Guides.GuideAnchors.Register(this, "Contacts", _contactsTile);
            if (_groupsTile != null) _groupsTile.onClick.AddListener(OnGroupsClicked);
            if (_notificationsTile != null) _notificationsTile.onClick.AddListener(OnNotificationsClicked);
            if (_settingsButton != null) _settingsButton.onClick.AddListener(OnSettingsClicked);
        }

        protected override void OnDestroy()
        {
            // Detaches exactly the handlers Awake attached, with the same null checks, and runs
            // the base teardown last, the reverse of Awake's order.
            if (_top != null) _top.onBackClicked -= OnBackClicked;
            if (_contactsTile != null) _contactsTile.onClick.RemoveListener(OnContactsClicked);
            if (_groupsTile != null) _groupsTile.onClick.RemoveListener(OnGroupsClicked);
            if (_notificationsTile != null) _notificationsTile.onClick.RemoveListener(OnNotificationsClicked);
            if (_settingsButton != null) _settingsButton.onClick.RemoveListener(OnSettingsClicked);
            base.OnDestroy();
        }

        private void OnBackClicked() => Back();

        private void OnContactsClicked()
        {
            // Each tile handler looks the target menu up by its MenuId and generic type, then
            // opens it; this hub is not closed here.
            AppManager.instance.menuManager
                .GetMenu<MenuContacts>(MenuId.MenuContacts).Open();
        }

        private void OnGroupsClicked()
        {
            AppManager.instance.menuManager
                .GetMenu<MenuGroups>(MenuId.MenuGroups).Open();
        }

        private void OnNotificationsClicked()
        {
            AppManager.instance.menuManager
                .GetMenu<MenuNotifications>(MenuId.MenuNotifications).Open();
        }

        private void OnSettingsClicked()
        {
            AppManager.instance.menuManager
                .GetMenu<MenuSocialSettings>(MenuId.MenuSocialSettings).Open();
        }
    }
}
