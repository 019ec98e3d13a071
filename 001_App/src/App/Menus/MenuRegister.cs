/*
 * Collects a pseudo, an email, a password and its confirmation, checks them locally, then runs a
 * registration web service while the app is locked. Start hooks the buttons and the four fields,
 * and OnDestroy unhooks the same listeners. On success the email is saved for the login screen, a
 * confirmation popup opens and the login menu is shown. On failure a message key is chosen from
 * the HTTP code and the server's reason and shown in _info. Any edit to a field clears that
 * message.
 */
using System.Collections;
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using ExternalTools.LangManager;
using UnityEngine;
using UnityEngine.UI;
using App.Auth;
using App.Managers;
using App.Popups;
using App.WebServices;
using TMPro;

namespace App.Menus
{
    public class MenuRegister: Menu
    {
		[Header("MenuRegister")]
		[SerializeField] TMP_InputField _pseudo;
        [SerializeField] TMP_InputField _email;
        [SerializeField] TMP_InputField _pass;
        [SerializeField] TMP_InputField _confirm;
        [SerializeField] Button _createButton;
        [SerializeField] Button _cancelButton;

        [SerializeField] TextMeshProUGUI _info;

		/// <summary>
		/// Each listener added here is removed in OnDestroy with the same method reference, so the
		/// two lists must stay in step.
		/// </summary>
		protected override void Start()
		{ 
			base.Start();

            _createButton.onClick.AddListener(OnCreateClicked);
            _cancelButton.onClick.AddListener(OnCancelClicked);

            _pseudo.onValueChanged.AddListener(OnTextChanged);
            _email.onValueChanged.AddListener(OnTextChanged);
            _pass.onValueChanged.AddListener(OnTextChanged);
            _confirm.onValueChanged.AddListener(OnTextChanged);

            // Un courriel ne doit jamais etre passe en majuscule au clavier
            _email.gameObject.AddComponent<InputFieldNoAutoCaps>();
            // Clears any text left in the label from the scene before the user types.
            _info.text = string.Empty;
        }

		protected override void OnDestroy()
		{
            _createButton.onClick.RemoveListener(OnCreateClicked);
            _cancelButton.onClick.RemoveListener(OnCancelClicked);

            _pseudo.onValueChanged.RemoveListener(OnTextChanged);
            _email.onValueChanged.RemoveListener(OnTextChanged);
            _pass.onValueChanged.RemoveListener(OnTextChanged);
            _confirm.onValueChanged.RemoveListener(OnTextChanged);

            _pseudo = null;
            _email = null;
            _pass = null;
            _confirm = null;

            base.OnDestroy();
        }

        /// <summary>
        /// Checks run in field order and stop at the first failure, so only one message shows at a
        /// time: with pseudo and email both empty, only the pseudo error appears. Only the email is
        /// trimmed and lowercased; the passwords are compared exactly as typed, so "abc " and "abc"
        /// count as different.
        /// </summary>
        void OnCreateClicked()
        {
            string pseudo = _pseudo.text;
            // Le login identifie un compte par son courriel
            string email = _email.text?.Trim().ToLowerInvariant() ?? string.Empty;
            string pass = _pass.text;
            string confirm = _confirm.text;

            if (string.IsNullOrEmpty(pseudo))
            {
                _info.text = L.Get("MenuRegister_Error_NoPseudo");
                return;
            }

            if (string.IsNullOrEmpty(email))
            {
                _info.text = L.Get("MenuRegister_Error_NoEmail");
                return;
            }

            if (string.IsNullOrEmpty(pass))
            {
                _info.text = L.Get("MenuRegister_Error_NoPass");
                return;
            }

            if (string.IsNullOrEmpty(confirm))
            {
                _info.text = L.Get("MenuRegister_Error_NoConfirm");
                return;
            }

            if (pass != confirm)
            {
                _info.text = L.Get("MenuRegister_Error_PassNotSame");
                return;
            }

            // Only input that passes every check above reaches the web service.
            StartCoroutine(RegisterEnum(pseudo, email, pass));
        }

        IEnumerator RegisterEnum(string pseudo, string email, string pass)
        {
            _info.text = string.Empty;

            // The lock is released as soon as Run finishes, before the result is read, so every
            // branch below runs unlocked.
            AppManager.instance.Lock(this, true, 0);
            WebServiceRegister ws = new WebServiceRegister(pseudo, email, pass);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            if (!ws.hasFailed)
            {
                // Le courriel devient l'identifiant de connexion pre-rempli
                PlayerPrefs.SetString("lastMail", email);

                // Mot de passe memorise pour la connexion automatique
                SecureStorage.Set("ami_last_login_pass", pass);
                PlayerPrefsExt.SetDirty();

                PopupInfo popup = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info);
                popup.SetTitle(L.Get("PopupRegisterDone_Title"));
                popup.SetBody(L.Get("PopupRegisterDone_Body"));
                GoToMenuLogin();
            }
            else if (ws.errorCode == 409)
            {
                // Compte deja existant : le serveur distingue le courriel du pseudo
                string reason = ws.apiError ?? string.Empty;
                string explicitMsg = ws.errorExplicit ?? string.Empty;
                // An explicit reason code is matched exactly. Only when that code is empty does
                // the code search the explicit message text. Email is tested first, so a message
                // containing both "email" and "pseudo" reports the email error. For example,
                // reason "" with message "email exists" sets taken to true.
                bool taken = reason == "email_taken" || (string.IsNullOrEmpty(reason) && explicitMsg.Contains("email"));
                bool pseudoTaken = reason == "pseudo_taken" || (string.IsNullOrEmpty(reason) && explicitMsg.Contains("pseudo"));
                if (taken)
                    _info.text = L.Get("MenuRegister_Error_EmailTaken");
                else if (pseudoTaken)
                    _info.text = L.Get("MenuRegister_Error_PseudoTaken");
                else
                    _info.text = L.Get("Global_Error");
            }
            else
            {
                // Only the length of the error body is logged, not its content.
                Debug.LogWarning($"[MenuRegister] unmapped register error: code={ws.errorCode} apiError={ws.apiError} body={(ws.errorExplicit?.Length ?? 0)}B");
                _info.text = L.Get("Global_Error");
            }
        }

        /// <summary>
        /// The typed text is ignored; a change in any of the four fields clears the message.
        /// </summary>
        void OnTextChanged(string text)
        {
            _info.text = string.Empty;
        }

        /// <summary>
        /// Both a successful registration and Cancel end here, and the login menu is opened with a
        /// null argument.
        /// </summary>
        void GoToMenuLogin()
        {
            MenuLogin menuLogin = AppManager.instance.menuManager.GetMenu<MenuLogin>(MenuId.MenuLogin);
            menuLogin.Open(null);
        }

        void OnCancelClicked()
        {
            GoToMenuLogin();
        }
    }
}
