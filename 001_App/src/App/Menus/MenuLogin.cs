/*
 * Drives the login screen. It handles email/password and Apple/Google sign-in, password reset,
 * re-sending the verification mail, and links to the register and activation menus. Both sign-in
 * paths run as coroutines with the same shape: lock the app, await AuthManager, unlock, and on
 * failure map the error code to a message in _info. On success they fetch user data, register the
 * push device, run the post-login bootstrap, and open either MenuQuestions on a first login or
 * MenuHome otherwise. Start wires every listener and subscribes to onAccountRecovered; OnDestroy
 * undoes the same set, so the two must change together.
 */
using System.Collections;
using App.Auth;
using App.Managers;
using App.Popups;
using App.WebServices;
using ExternalTools.Common.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ExternalTools.LangManager;

namespace App.Menus
{
    public class MenuLogin : Menu
    {
        [Header("MenuLogin")]
        [SerializeField] private TMP_InputField _email;
        [SerializeField] private TMP_InputField _pass;
        [SerializeField] private Button _loginButton;
        [SerializeField] private Button _registerButton;
        [SerializeField] private Button _forgotButton;
        /// <summary>
        /// Shown again only by ApplyLoginError on email_not_verified and by ResendVerifEnum when
        /// the resend fails.
        /// </summary>
        [SerializeField] private Button _resendVerifButton;   // hidden by default, enabled on EMAIL_NOT_VERIFIED
        [SerializeField] private Button _activateButton;
        [SerializeField] private TextMeshProUGUI _info;

        // Social login (Apple / Google) — wired through to AuthManager.LoginWithAppleEnum/LoginWithGoogleEnum.
        // Optional buttons: the Apple button is hidden when Apple sign-in is unavailable.
        [Header(" - Social login (Phase 7 — buttons added in MenuLogin.prefab)")]
        [SerializeField] private Button _appleButton;
        [SerializeField] private Button _googleButton;
        [SerializeField] private GameObject _socialSection;

        /// <summary>
        /// Time of the last successful sign-in, in realtimeSinceStartup seconds. It starts at -100
        /// so SigningIn is false at launch: the difference is at least 100, which is over the 30 s
        /// window.
        /// </summary>
        float _signedInAt = -100f;

        protected override void Start()
        {
            base.Start();

            _loginButton.onClick.AddListener(OnLoginClicked);
            _registerButton.onClick.AddListener(OnRegisterClicked);
            _forgotButton.onClick.AddListener(OnForgotClicked);
            _resendVerifButton.onClick.AddListener(OnResendVerifClicked);

            // The activate button is optional in the prefab, so every use of it is null-checked,
            // here and in OnDestroy.
            if (_activateButton != null)
            {
                _activateButton.onClick.AddListener(OnActivateClicked);

                // El label del botón se setea desde el lang_manager al boot. Si el
                // label ya está escrito en el prefab, esto lo sobreescribe con la
                // versión traducida.
                var activateLabel = _activateButton.GetComponentInChildren<TMP_Text>(true);
                if (activateLabel != null)
                    activateLabel.text = L.Get("MenuLogin_ActivateInvite");
            }

            // Any edit to either field clears the previous error text through OnTextChanged.
            _email.onValueChanged.AddListener(OnTextChanged);
            _pass.onValueChanged.AddListener(OnTextChanged);
            _info.text = string.Empty;

            FillMailAndPassword();

            // Hidden on every open, whatever state the prefab was saved in.
            _resendVerifButton.gameObject.SetActive(false);

            // Wire social-login buttons (graceful when prefab buttons missing).
            if (_appleButton != null)
            {
                _appleButton.onClick.AddListener(OnAppleClicked);
                // The Apple button shows only when an AuthManager exists and reports Apple sign-in
                // as available.
                bool appleAvail = AppManager.instance.authManager != null &&
                                  AppManager.instance.authManager.isAppleSignInAvailable;
                _appleButton.gameObject.SetActive(appleAvail);
            }

            if (_googleButton != null)
            {
                _googleButton.onClick.AddListener(OnGoogleClicked);
            }

            if (_socialSection != null)
            {
                // The section stays visible if the Apple button survived the availability check or
                // a Google button is assigned at all; the Google button is never hidden here.
                bool anyVisible = (_appleButton != null && _appleButton.gameObject.activeSelf)
                               || (_googleButton != null);
                _socialSection.SetActive(anyVisible);
            }

            // Detectar recuperación de cuenta (Apple/Google por reinstall): AuthManager
            // emite onAccountRecovered. Mostramos un popup con el lang key
            // MenuLogin_AccountRecovered_Toast. NO loguea aquí.
            var authForRecovered = AppManager.instance.authManager;
            if (authForRecovered != null)
                authForRecovered.onAccountRecovered += OnAccountRecovered;
        }

        protected override void OnDestroy()
        {
            _loginButton.onClick.RemoveListener(OnLoginClicked);
            _registerButton.onClick.RemoveListener(OnRegisterClicked);
            _forgotButton.onClick.RemoveListener(OnForgotClicked);
            _resendVerifButton.onClick.RemoveListener(OnResendVerifClicked);
            if (_activateButton != null)
                _activateButton.onClick.RemoveListener(OnActivateClicked);
            _email.onValueChanged.RemoveListener(OnTextChanged);
            _pass.onValueChanged.RemoveListener(OnTextChanged);

            if (_appleButton != null)
                _appleButton.onClick.RemoveListener(OnAppleClicked);
            if (_googleButton != null)
                _googleButton.onClick.RemoveListener(OnGoogleClicked);

            // Checks AppManager.instance for null before reaching authManager, then removes the
            // handler Start added. Otherwise the auth manager's event would keep a delegate
            // pointing at this destroyed menu.
            var authForRecovered = AppManager.instance != null ? AppManager.instance.authManager : null;
            if (authForRecovered != null)
                authForRecovered.onAccountRecovered -= OnAccountRecovered;

            _email = null;
            _pass = null;

            base.OnDestroy();
        }

        void FillMailAndPassword()
        {
            // Must run before the read below, so a password migrated from the old key is prefilled
            // in the same call.
            MigrateLegacyLastLoginPass();

            string lastMail = PlayerPrefs.GetString("lastMail", string.Empty);
            // Password: se prefillea desde SecureStorage("ami_last_login_pass"),
            // queda vacío si no hay ninguno guardado.
            string lastPass = SecureStorage.Get("ami_last_login_pass") ?? string.Empty;

            _email.text = lastMail;
            _pass.text = lastPass;
        }

        /// <summary>
        /// Moves a password stored under the old PlayerPrefs key "lastPass" into SecureStorage,
        /// then deletes the key and saves. Once the key is gone, later calls return at the empty
        /// check.
        /// </summary>
        private static void MigrateLegacyLastLoginPass()
        {
            string legacy = PlayerPrefs.GetString("lastPass", string.Empty);
            if (string.IsNullOrEmpty(legacy)) return;
            SecureStorage.Set("ami_last_login_pass", legacy);
            PlayerPrefs.DeleteKey("lastPass");
            PlayerPrefs.Save();
        }

        void OnTextChanged(string text)
        {
            _info.text = string.Empty;
        }

        static string NormalizeIdentifier(string raw)
        {
            string t = raw?.Trim() ?? string.Empty;
            if (t.Contains("@")) return t.ToLowerInvariant();
            return t;
        }

        void OnLoginClicked()
        {
            string identifier = NormalizeIdentifier(_email.text);
            string pass = _pass.text;

            if (string.IsNullOrEmpty(identifier)) { _info.text = L.Get("MenuLogin_Error_MissingMail"); return; }
            if (string.IsNullOrEmpty(pass)) { _info.text = L.Get("MenuLogin_Error_MissingPass"); return; }
            // SigningIn is true only in the 30 s after a successful sign-in, so a second tap right
            // after success does not start another login.
            if (SigningIn()) { return; } // guard against double-tap

            StartCoroutine(CheckLoginEnum(identifier, pass));
        }

        IEnumerator CheckLoginEnum(string email, string pass)
        {
            _info.text = string.Empty;
            // Unlock comes straight after the auth call and before the result check, so the lock
            // is released on both success and failure.
            AppManager.instance.Lock(this, true);

            AuthResult result = default;
            yield return AppManager.instance.authManager.LoginWithEmailEnum(email, pass, r => result = r);

            AppManager.instance.Unlock(this);

            if (!result.ok)
            {
                ApplyLoginError(result);
                yield break;
            }

            // Set only on success, which starts the SigningIn window used by the email and social
            // buttons.
            _signedInAt = Time.realtimeSinceStartup;

            // The identifier and password are saved only after a successful login, so
            // FillMailAndPassword prefills only credentials that worked. The saved identifier is
            // the normalized one.
            PlayerPrefs.SetString("lastMail", email);
            // El login ya fue OK arriba (result.ok), el password es valido.
            SecureStorage.Set("ami_last_login_pass", pass);
            PlayerPrefsExt.SetDirty();

            // Cargar datos del usuario.
            yield return AppManager.instance.userManager.FetchUserDataEnum();

            // Login exitoso → registrar device en el backend para push (Firebase).
            yield return AppManager.instance.userManager.RegisterPushDeviceEnum();

            // Post-login hook.
            yield return AppManager.instance.PostLoginBootstrapEnum();

            // Set before either route, so MenuHome treats its next open as the first one after
            // this login.
            MenuHome.s_firstOpening = true;

            if (result.firstLogin)
            {
                GoToMenuQuestions();
            }
            else
                GoToMenuHome();
        }

        /// <summary>
        /// Turns an AuthResult error code into text in _info. Cancellation codes are checked first
        /// and clear the text, so "apple_cancelled" never reaches the generic "apple_" prefix
        /// branch below. Known codes map to their own keys. Other codes starting with "apple_" or
        /// "google_" get a provider message, and anything else is logged with its message and shown
        /// as Global_Error.
        /// </summary>
        void ApplyLoginError(AuthResult result)
        {
            // Cancelaciones del sheet de Apple/Google: no son un error real —
            // queremos silencio total en el caso de cancel.
            if (result.errorCode == "apple_cancelled" ||
                result.errorCode == "google_cancelled" ||
                result.errorCode == "apple_Canceled")
            {
                _info.text = string.Empty;
                return;
            }

            switch (result.errorCode)
            {
                case "email_not_verified":
                    _info.text = L.Get("MenuLogin_Error_NotVerified");
                    // Only this code reveals the resend button; it stays visible until the user
                    // taps it.
                    _resendVerifButton.gameObject.SetActive(true);
                    break;
                case "invalid_credentials":
                    _info.text = L.Get("MenuLogin_Error_Unknow");
                    break;
                case "social_disabled":
                    _info.text = L.Get("MenuLogin_Error_SocialDisabled");
                    break;
                default:
                    if (result.errorCode != null && result.errorCode.StartsWith("apple_"))
                    {
                        _info.text = L.Get("MenuLogin_Error_AppleAuth");
                        break;
                    }
                    if (result.errorCode != null && result.errorCode.StartsWith("google_"))
                    {
                        _info.text = L.Get("MenuLogin_Error_GoogleAuth");
                        break;
                    }
                    // Codigos reales no mapeados: log con detalle para QA + texto generico.
                    Debug.LogWarning($"[MenuLogin] unmapped login error: code={result.errorCode} message={result.errorMessage}");
                    _info.text = L.Get("Global_Error");
                    break;
            }
        }

        enum SocialProvider { Apple, Google }

        void OnAppleClicked()
        {
            if (SigningIn()) return;
            StartCoroutine(SocialLoginEnum(SocialProvider.Apple));
        }

        void OnGoogleClicked()
        {
            if (SigningIn()) return;
            StartCoroutine(SocialLoginEnum(SocialProvider.Google));
        }

        /// <summary>
        /// Returns true while less than 30 s have passed since _signedInAt. Example: success at
        /// 12.0 s, tap at 20.5 s gives 8.5 &lt; 30, so the tap is ignored; tap at 45 s gives 33 ≥
        /// 30, so it is accepted.
        /// </summary>
        bool SigningIn()
        {
            return (Time.realtimeSinceStartup - _signedInAt) < 30f;
        }

        IEnumerator SocialLoginEnum(SocialProvider provider)
        {
            _info.text = string.Empty;
            AppManager.instance.Lock(this, true);

            AuthResult result = default;
            var auth = AppManager.instance.authManager;
            // Only the provider call differs between Apple and Google; the rest of the flow is
            // shared.
            if (provider == SocialProvider.Apple)
                yield return auth.LoginWithAppleEnum(r => result = r);
            else
                yield return auth.LoginWithGoogleEnum(r => result = r);

            // Same ordering as the email path: unlock first, then check the result.
            AppManager.instance.Unlock(this);

            if (!result.ok)
            {
                ApplyLoginError(result);
                yield break;
            }

            // Unlike the email path, nothing is written to lastMail or SecureStorage here.
            _signedInAt = Time.realtimeSinceStartup;

            // Social login doesn't store an email/password pair locally — no
            // SecureStorage write needed.

            // Cargar datos del usuario.
            yield return AppManager.instance.userManager.FetchUserDataEnum();

            yield return AppManager.instance.userManager.RegisterPushDeviceEnum();

            // Post-login hook — same as Email login.
            yield return AppManager.instance.PostLoginBootstrapEnum();

            MenuHome.s_firstOpening = true;

            if (result.firstLogin)
                GoToMenuQuestions();
            else
                GoToMenuHome();
        }

        /// <summary>
        /// Popup informativo cuando el login via Apple/Google recupera una cuenta
        /// existente (típica reinstall). Marca el aviso como mostrado en PlayerPrefs.
        /// </summary>
        void OnAccountRecovered()
        {
            // Informs the user only and performs no login. It records the
            // "account_recovered_toast_shown" flag and marks PlayerPrefs dirty for a later save.
            var popup = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info);
            popup.SetTitle(null);
            popup.SetBody(L.Get("MenuLogin_AccountRecovered_Toast"));
            PlayerPrefs.SetInt("account_recovered_toast_shown", 1);
            PlayerPrefsExt.SetDirty();
        }

        void GoToMenuHome()
        {
            AppManager.instance.menuManager.GetMenu<MenuHome>(MenuId.MenuHome).Open();
        }

        void GoToMenuQuestions()
        {
            AppManager.instance.menuManager.GetMenu<MenuQuestions>(MenuId.MenuQuestions).Open();
        }

        void GoToMenuRegister()
        {
            AppManager.instance.menuManager.GetMenu<MenuRegister>(MenuId.MenuRegister).Open();
        }

        void OnRegisterClicked()
        {
            GoToMenuRegister();
        }

        void OnActivateClicked()
        {
            AppManager.instance.menuManager.GetMenu<MenuActivation>(MenuId.MenuActivation).Open();
        }

        void OnForgotClicked()
        {
            // The reset request uses the same normalization as login, so the identifier matches
            // what a login would send.
            string identifier = NormalizeIdentifier(_email.text);
            if (string.IsNullOrEmpty(identifier))
            {
                _info.text = L.Get("MenuLogin_Error_MissingMail");
                return;
            }
            StartCoroutine(ForgotPasswordEnum(identifier));
        }

        IEnumerator ForgotPasswordEnum(string identifier)
        {
            var ws = new WebServiceAuthForgot(identifier);
            yield return ws.Run();

            // On failure the coroutine ends without a popup or a message in _info.
            if (ws.hasFailed)
                yield break;

            var popup = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info);
            popup.SetTitle(L.Get("PopupForgotPass_Title"));
            popup.SetBody(L.Get("PopupForgotPass_Body"));
        }

        void OnResendVerifClicked()
        {
            string identifier = NormalizeIdentifier(_email.text);
            if (string.IsNullOrEmpty(identifier))
            {
                _info.text = L.Get("MenuLogin_Error_MissingMail");
                return;
            }
            // The button is hidden before the request so it cannot be tapped again while the
            // request runs; ResendVerifEnum shows it again if the request fails.
            _resendVerifButton.gameObject.SetActive(false);
            StartCoroutine(ResendVerifEnum(identifier));
        }

        IEnumerator ResendVerifEnum(string identifier)
        {
            var ws = new WebServiceAuthResendVerification(identifier);
            yield return ws.Run();
            if (!ws.hasFailed)
            {
                var popup = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info);
                popup.SetTitle(L.Get("PopupVerifMail_Title"));
                popup.SetBody(L.Get("PopupVerifMail_Body"));
            }
            else
            {
                // Restores the button hidden in OnResendVerifClicked so the user can retry, and
                // shows the generic error.
                _resendVerifButton.gameObject.SetActive(true);
                _info.text = L.Get("Global_Error");
            }
        }
    }
}
