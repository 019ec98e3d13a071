using System.Collections;
using TMPro;
using UnityEngine;
using App.Auth;
using App.Managers;
using App.WebServices;
using App.Popups;

namespace App.Menus
{
    /// <summary>
    /// Startup screen: shows the build version, refreshes server config, then gates entry on
    /// maintenance and version checks before trying auto-login.
    /// </summary>
    public class MenuIntro : Menu
    {
        [Header("MenuIntro")]
        [SerializeField] private TextMeshProUGUI _textAppVersion;

        protected override void OnDestroy()
        {
            _textAppVersion = null;
            base.OnDestroy();
        }

        protected override void Start()
        {
            base.Start();
            // Started before the version text is set; the coroutine's first yield is the delay, so
            // ordering here does not affect the label.
            StartCoroutine(LeaveIntroEnumAfterDelay(3f));

            _textAppVersion.text = "v " + Application.version;

        }

        IEnumerator LeaveIntroEnumAfterDelay(float duration)
        {
            // A zero or negative duration skips the wait and goes straight to the config fetch.
            if (duration > 0)
                yield return new WaitForSeconds(duration);

            // Always refresh config/popups even if auto-login fails. We just
            // route to the Login menu afterward instead of trapping the user.
            yield return GetServerConfig();

            // Both checks must pass to continue. If either opens a popup the flow stops here; only
            // the recommended-update popup resumes it, via its close event.
            if (CheckMaintenance() && CheckVersion())
                yield return EnterAppEnum();
        }

        /// <summary>
        /// Auto-login path. Every exit either unlocks and routes to Login or finishes bootstrap and
        /// opens Home, so the lock taken below is always released.
        /// </summary>
        IEnumerator EnterAppEnum()
        {
            AuthManager authManager = AppManager.instance.authManager;
            // With no auth manager there is nothing to auto-login with, so the user lands on the
            // Login menu without locking.
            if (authManager == null)
            {
                GoToLoginScreen();
                yield break;
            }

            AppManager.instance.Lock(this, true);

            bool ok = false;
            yield return authManager.TryAutoLoginEnum(r => ok = r);

            // Unlock before opening Login, or the login screen would stay blocked.
            if (!ok)
            {
                AppManager.instance.Unlock(this);
                GoToLoginScreen();
                yield break;
            }

            // Best-effort: re-register push again after auto-login in case the
            // first attempt ran before the access token was refreshed.
            AppManager.instance.userManager.RegisterPushDevice();

            // Post-login bootstrap, same as the manual login path.
            yield return AppManager.instance.PostLoginBootstrapEnum();

            AppManager.instance.Unlock(this);
            // Set before opening Home so Home sees the first-opening flag on its first open.
            MenuHome.s_firstOpening = true;
            GoToMenuHome();
        }

        public void GoToLoginScreen()
        {
            AppManager.instance.menuManager.GetMenu<MenuLogin>(MenuId.MenuLogin).Open();
        }

        void GoToMenuHome()
        {
            AppManager.instance.menuManager.GetMenu<MenuHome>(MenuId.MenuHome).Open();
        }

        IEnumerator GetServerConfig()
        {
            WebServiceGetStartupInfo wsGetStartupInfo = new WebServiceGetStartupInfo();
            yield return wsGetStartupInfo.Run();

            // On failure the config manager keeps whatever data it already had, and the checks
            // below run against it.
            if (wsGetStartupInfo.hasFailed)
                yield break;

            AppManager.instance.configManager.UpdateData(wsGetStartupInfo.GetResultAsDic());
        }

        bool CheckMaintenance()
        {
            if (AppManager.instance.configManager.mobile.IsInMaintenanceMode)
            {
                string maintenanceMsg = AppManager.instance.configManager.messages.MaintenanceMessage;
                // Maintenance only blocks when there is a message to show; maintenance mode with a
                // blank message lets the user through.
                if (!string.IsNullOrWhiteSpace(maintenanceMsg))
                {
                    PopupInfo popup = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info);
                    popup.SetBody(maintenanceMsg);
                    popup.SetTitle(null);
                    // Not closable and the flow returns false, so the user stays on this screen
                    // for the whole session.
                    popup.SetClosable(false);

                    return false;
                }
            }

            return true;
        }

        bool CheckVersion()
        {
            // Any version that fails to parse becomes null, and every comparison involving null is
            // skipped, so an unparsable version never triggers the min or recommended popup; only
            // IsUpdateForced still can.
            System.Version currentVersion = ParseVersion(Application.version);
            System.Version minVersion = ParseVersion(AppManager.instance.configManager.mobile.MinSupportedVersion);
            System.Version recommendedVersion = ParseVersion(AppManager.instance.configManager.mobile.RecommendedVersion);

            // Hard block: the server has flagged this build as forced-update, or the client is
            // below the minimum supported version. The user cannot skip (no ok button) and the
            // flow stops here, so no login / background work proceeds on an unsupported build.
            bool mandatory = AppManager.instance.configManager.mobile.IsUpdateForced
                || (currentVersion != null && minVersion != null && currentVersion.CompareTo(minVersion) < 0);

            // Soft nudge: recommended version is newer but the current one is still supported.
            bool show = mandatory || (currentVersion != null && recommendedVersion != null && currentVersion.CompareTo(recommendedVersion) < 0);

            if (!show)
                return true;

            PopupVersion popup = AppManager.instance.popupManager.OpenPopup<PopupVersion>(PopupManager.PopupId.Version);

            if (mandatory)
            {
                popup.SetTitle(ExternalTools.LangManager.L.Get("PopupVersion_Min_Title"));
                popup.SetBody(ExternalTools.LangManager.L.Get("PopupVersion_Min_Body"));
                // No ok button and no close handler, so a mandatory update never proceeds to
                // login.
                popup.SetOkButton(false);
            }
            else
            {
                popup.SetTitle(ExternalTools.LangManager.L.Get("PopupVersion_Reco_Title"));
                popup.SetBody(ExternalTools.LangManager.L.Get("PopupVersion_Reco_Body"));
                popup.SetOkButton(true);

                // Closing the soft popup resumes the normal auto-login path.
                popup.onCloseEvent += () => StartCoroutine(EnterAppEnum());
            }

            return false;
        }

        /// <summary>
        /// Lenient parser: accepts plain "1.6.6" and degrades gracefully when suffixes leak
        /// in (e.g. "1.6.6-dev", "1.6.6 (Android)"). Falls back to null when nothing parses.
        /// </summary>
        static System.Version ParseVersion(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            string trimmed = text.Trim();

            // Cut anything from the first '-', '+' or ' ' on — "1.6.6-dev" -> "1.6.6".
            int dashIndex = trimmed.IndexOfAny(new[] { '-', '+', ' ' });
            // Index greater than zero only: a string starting with a separator is kept whole and
            // then fails to parse, giving null. Example: "1.6.6 (Android)" becomes "1.6.6".
            if (dashIndex > 0)
                trimmed = trimmed.Substring(0, dashIndex);

            return System.Version.TryParse(trimmed, out System.Version parsed) ? parsed : null;
        }
    }
}
