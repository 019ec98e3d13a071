/*
 * Settings popup whose buttons open the language, visual, notification, audio and guides popups,
 * log out, reopen the questions menu, switch into or out of the demo account, and request account
 * deletion. Awake registers with the language manager so that OnLanguageChanged rebuilds the
 * version label. It also fills the email and version labels and decides which demo and delete
 * buttons are visible. OnDestroy removes each button listener and the language registration.
 * Account deletion and entering demo mode both go through a confirm popup, whose validation
 * callback performs the action and closes this popup.
 */
using App.Auth;
using App.Guides;
using App.Managers;
using DG.Tweening;
using ExternalTools.Common.Tools;
using ExternalTools.Common.UI;
using ExternalTools.Common.Version;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LangManager = ExternalTools.LangManager;

namespace App.Popups
{
    /// <summary>
    /// Parameters popup
    /// </summary>
    public class PopupParameters : Popup, ITextLocalizer
    {
        [Header("PopupParameters")]

        [SerializeField]
        private Button _langsButton;
        [SerializeField]
        private Button _visualButton;
        [SerializeField]
        private Button _notificationsButton;
        [SerializeField]
        private Button _audioButton;
        [SerializeField]
        private Button _guidesButton;
        [SerializeField]
        private Button _disconnectButton;
        [SerializeField]
        private Button _questionsButton;
        [SerializeField]
        private Button _deleteAccountButton;
        [SerializeField]
        private Button _demoAccountButton;
        [SerializeField]
        private TextLocalisation _demoAccountLoca;

        [SerializeField]
        private TextMeshProUGUI _emailLabel;
        [SerializeField]
        private TextMeshProUGUI _versionLabel;

        /// <summary>
        /// Called through ITextLocalizer once Awake has registered; only the version label is
        /// rebuilt, because its text mixes a localized suffix with version data.
        /// </summary>
        public void OnLanguageChanged()
        {
            if (_versionLabel != null)
                _versionLabel.text = BuildVersionLabel();
        }

        protected override void Awake()
        {
            base.Awake();

            // Paired with RemoveTextLocalizerListener in OnDestroy.
            LangManager.L.AddTextLocalizerListener(this);
            // The lang, visual, disconnect, questions and delete buttons are used without null
            // checks, so the prefab must assign them; the other buttons are optional.
            _langsButton.onClick.AddListener(OnLangClicked);
            _visualButton.onClick.AddListener(OnVisualClicked);
            if (_notificationsButton != null)
                _notificationsButton.onClick.AddListener(OnNotificationsClicked);
            if (_audioButton != null)
                _audioButton.onClick.AddListener(OnAudioClicked);
            if (_guidesButton != null)
            {
                _guidesButton.onClick.AddListener(OnGuidesClicked);
                // The guides button is hidden when AppGuideService reports the language
                // unsupported; this visibility is set only here, not on language change.
                _guidesButton.gameObject.SetActive(AppGuideService.languageSupported);
            }
            _disconnectButton.onClick.AddListener(OnDisconnectClicked);
            _questionsButton.onClick.AddListener(OnQuestionsClicked);
            _deleteAccountButton.onClick.AddListener(OnDeleteAccountClicked);
            if (_demoAccountButton != null)
                _demoAccountButton.onClick.AddListener(OnDemoAccountClicked);

            // The email is read once, at Awake.
            _emailLabel.text = AppManager.instance.userManager.email;
            if(_versionLabel != null)
            {
                _versionLabel.text = BuildVersionLabel();
            }

            RefreshDemoAccountButton();
        }

        // Version de l'app, suivie de la version du texts.json si connue
        private string BuildVersionLabel()
        {
            // Version number, then date in parentheses; a texts suffix is appended only when
            // texts_version holds a positive value, e.g. a stored 12 replaces %VERSION% with 12.
            string label = "v" + Version.GetVersionNumber() + " (" + Version.GetDate() + ")";
            // The default 0 stands for no stored value, so no suffix is added.
            int textsVersion = PlayerPrefs.GetInt("texts_version", 0);
            if (textsVersion > 0)
                label += " · " + LangManager.L.Get("PopupParameters_TextsVersion").Replace("%VERSION%", textsVersion.ToString());
            return label;
        }

        protected override void OnDestroy()
        {
            LangManager.L.RemoveTextLocalizerListener(this);
            _langsButton.onClick.RemoveListener(OnLangClicked);
            _visualButton.onClick.RemoveListener(OnVisualClicked);
            if (_notificationsButton != null)
                _notificationsButton.onClick.RemoveListener(OnNotificationsClicked);
            if (_audioButton != null)
                _audioButton.onClick.RemoveListener(OnAudioClicked);
            _disconnectButton.onClick.RemoveListener(OnDisconnectClicked);
            _questionsButton.onClick.RemoveListener(OnQuestionsClicked);
            _deleteAccountButton.onClick.RemoveListener(OnDeleteAccountClicked);
            if (_demoAccountButton != null)
                _demoAccountButton.onClick.RemoveListener(OnDemoAccountClicked);
            if (_guidesButton != null)
                _guidesButton.onClick.RemoveListener(OnGuidesClicked);
            base.OnDestroy();
        }

        // Le bouton "mode démo" est visible en session démo ou pour les comptes
        // de test : ouvrir le compte de démo ou revenir (si déjà en démo).
        private void RefreshDemoAccountButton()
        {
            if (_demoAccountButton == null)
                return;
            var auth = AppManager.instance.authManager;
            var user = AppManager.instance.userManager;
            // Each flag is false when its manager is missing.
            bool isDemo = auth != null && auth.isDemoSession;
            bool canUseTestTools = user != null && user.CanUseTestTools;
            // Shown in a demo session or for a user allowed test tools; the label switches between
            // leave and switch text, and deletion is hidden while in demo.
            _demoAccountButton.gameObject.SetActive(isDemo || canUseTestTools);
            if (_demoAccountLoca != null)
                _demoAccountLoca.SetId(isDemo ? "PopupParameters_DemoLeave" : "PopupParameters_DemoSwitch");
            _deleteAccountButton.gameObject.SetActive(!isDemo);
        }

        private void OnDemoAccountClicked()
        {
            // Leaving demo needs no confirmation; entering it goes through PopupConfirm and then
            // OnDemoAccountConfirmed.
            if (AppManager.instance.authManager.isDemoSession)
            {
                var app = AppManager.instance;
                app.SwitchBackFromDemoAccount();
                ClosePopup();
            }
            else
            {
                var popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm);
                popup.SetTitle(LangManager.L.Get("PopupConfirm_DemoSwitch_Title"));
                popup.SetBody(LangManager.L.Get("PopupConfirm_DemoSwitch_Body"));
                // The handler is attached to the confirm popup, so this popup closes only when
                // that popup validates.
                popup.onValidPopup += OnDemoAccountConfirmed;
            }
        }

        private void OnDemoAccountConfirmed()
        {
            var app = AppManager.instance;
            app.SwitchToDemoAccount();
            ClosePopup();
        }

        private void OnNotificationsClicked()
        {
            AppManager.instance.popupManager.OpenPopup<PopupNotificationSettings>(PopupManager.PopupId.NotificationSettings);
        }

        private void OnAudioClicked()
        {
            AppManager.instance.popupManager.OpenPopup<PopupAudioSettings>(PopupManager.PopupId.AudioSettings);
        }

        private void OnGuidesClicked()
        {
            AppManager.instance.popupManager.OpenPopup<PopupGuides>(PopupManager.PopupId.Guides);
        }

        private void OnLangClicked()
        {
            AppManager.instance.popupManager.OpenPopup(PopupManager.PopupId.Langs);
        }

        private void OnVisualClicked()
        {
            // With the visual settings feature off, the button does nothing.
            if (!AppManager.instance.configManager.features.HasVisualSettings)
                return;
            AppManager.instance.popupManager.OpenPopup<PopupSkins>(PopupManager.PopupId.Skins);
        }

        private void OnDisconnectClicked()
        {
            // Logout runs before the login menu opens and this popup closes.
            AppManager.instance.userManager.Logout();
            AppManager.instance.menuManager.GetMenu<Menus.MenuLogin>(Menus.MenuId.MenuLogin).Open();
            ClosePopup();
        }

        private void OnQuestionsClicked()
        {
            AppManager.instance.menuManager.GetMenu<Menus.MenuQuestions>(Menus.MenuId.MenuQuestions).OpenRevisit();
            ClosePopup();
        }

        private void OnDeleteAccountClicked()
        {
            var popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm);
            popup.SetTitle(LangManager.L.Get("PopupConfirm_DeleteAccount_Title"));
            // The email is appended on its own line at 70% size, so the body names the account
            // being deleted.
            popup.SetBody(LangManager.L.Get("PopupConfirm_DeleteAccount_Body") + "\n<size=70%>(" + AppManager.instance.userManager.email + ")</size>");
            popup.SetButtonLabels(LocText.GetOr("PopupConfirm_DeleteAccount_Confirm", "Supprimer"), null);
            popup.SetDestructive();
            popup.onValidPopup += OnConfirmPopup;
        }

        private void OnConfirmPopup()
        {
            // Checked again at confirm time: in a demo session deletion is skipped and this popup
            // stays open, although the delete button is already hidden then.
            if (AppManager.instance.authManager != null && AppManager.instance.authManager.isDemoSession)
                return;

            AppManager.instance.userManager.DeleteAccount();
            ClosePopup();
        }

    }
}
