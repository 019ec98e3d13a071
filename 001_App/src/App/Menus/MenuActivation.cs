/*
 * Activates an invited account in two steps inside one menu. A pasted token is first checked with
 * WebServiceApiActivateGet; on success the token is stored in _pendingToken, the step-2 form is
 * revealed and the name fields are pre-filled. The activate button reads that stored token and the
 * password, then runs the auth manager's activation. After a successful activation it fetches user
 * data, registers push, runs the post-login bootstrap and opens MenuQuestions or MenuHome. Both
 * coroutines hold the app lock around their web call and report errors through localised inline
 * labels.
 */
using System.Collections;
using System.Collections.Generic;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using ExternalTools.Common.Tools;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

using App.Auth;
using App.Managers;
using App.WebServices;

namespace App.Menus
{
    /// <summary>
    ///     Invitation activation, in two steps inside a single menu.
    ///
    ///     Step 1 — paste a token and check it: the token is peeked (no account is
    ///         created). On success step 2 is revealed and firstname/lastname are
    ///         pre-filled from the response; on failure an inline error is shown.
    ///
    ///     Step 2 — password plus optional firstname/lastname/pseudo. Activating
    ///         goes through the auth manager, then user data is fetched, push is
    ///         registered, the post-login bootstrap runs and the user lands on
    ///         MenuQuestions (first login) or MenuHome.
    /// </summary>
    public class MenuActivation : Menu
    {
        /// <summary>
        /// Any of these references may be left unassigned in the scene, so every use below checks
        /// it for null first.
        /// </summary>
        [Header("MenuActivation — Step 1 token paste")]
        [SerializeField] TMP_InputField _tokenInput;
        [SerializeField] Button _peekButton;
        [SerializeField] TextMeshProUGUI _tokenError;

        [Header("MenuActivation — Step 2 password form")]
        [SerializeField] GameObject _step2Container;
        [SerializeField] TextMeshProUGUI _inviteePreviewLabel;
        [SerializeField] TMP_InputField _passwordInput;
        [SerializeField] TMP_InputField _firstnameInput;
        [SerializeField] TMP_InputField _lastnameInput;
        [SerializeField] TMP_InputField _pseudoInput;
        [SerializeField] Button _activateButton;
        [SerializeField] TextMeshProUGUI _activateError;

        [Header("MenuActivation — Header")]
        [SerializeField] Button _backButton;

        MenuWidget_Top _top;
        /// <summary>
        /// The token that passed the last successful peek. It is cleared by ResetForm and at the
        /// start of each peek, and OnActivateClicked refuses to run while it is empty.
        /// </summary>
        string _pendingToken;

        /// <summary>
        ///     Time of the last successful activation, used to drop repeated
        ///     activation attempts locally for 30 seconds.
        /// </summary>
        float _activatedAt = -100f;

        /// <summary>
        /// The header widget's back event and the back button both go to the same handler, which
        /// calls Back.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            _top = GetComponentInChildren<MenuWidget_Top>(true);

            if (_top != null)
            {
                _top.onBackClicked += OnBackClicked;
            }
            if (_backButton != null)
            {
                _backButton.onClick.AddListener(OnBackClicked);
            }
            if (_peekButton != null)
            {
                _peekButton.onClick.AddListener(OnPeekClicked);
            }
            if (_activateButton != null)
            {
                _activateButton.onClick.AddListener(OnActivateClicked);
            }

            // Placeholders + labels come from localisation.
            SetPlaceholder(_tokenInput,      "MenuActivation_TokenPlaceholder");
            SetPlaceholder(_passwordInput,   "MenuActivation_PasswordPlaceholder");
            SetPlaceholder(_firstnameInput,  "MenuActivation_FirstnamePlaceholder");
            SetPlaceholder(_lastnameInput,   "MenuActivation_LastnamePlaceholder");
            SetPlaceholder(_pseudoInput,     "MenuActivation_PseudoPlaceholder");
            SetButtonLabel(_peekButton,      "MenuActivation_PeekButton");
            SetButtonLabel(_activateButton,  "MenuActivation_ActivateButton");
        }

        /// <summary>
        /// Leaves the input unchanged when its placeholder is not a TMP_Text.
        /// </summary>
        static void SetPlaceholder(TMP_InputField input, string locKey)
        {
            if (input == null) return;
            if (input.placeholder is TMP_Text tmp)
            {
                tmp.text = LangManager.L.Get(locKey);
            }
        }

        static void SetButtonLabel(Button button, string locKey)
        {
            if (button == null) return;
            var store = button.GetComponentInChildren<TMP_Text>(true);
            if (store != null)
            {
                store.text = LangManager.L.Get(locKey);
            }
        }

        /// <summary>
        /// Removes exactly the handlers Awake added, before the base class clears its own
        /// references.
        /// </summary>
        protected override void OnDestroy()
        {
            if (_top != null)             _top.onBackClicked -= OnBackClicked;
            if (_backButton != null)      _backButton.onClick.RemoveListener(OnBackClicked);
            if (_peekButton != null)      _peekButton.onClick.RemoveListener(OnPeekClicked);
            if (_activateButton != null)  _activateButton.onClick.RemoveListener(OnActivateClicked);
            base.OnDestroy();
        }

        /// <summary>
        /// Start runs once per component, so the form starts with step 2 hidden and no errors or
        /// token.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            ResetForm();
        }

        void OnBackClicked()
        {
            Back();
        }

        void ResetForm()
        {
            _pendingToken = null;
            if (_step2Container != null)    _step2Container.SetActive(false);
            if (_tokenError != null)        _tokenError.text = string.Empty;
            if (_activateError != null)     _activateError.text = string.Empty;
            if (_inviteePreviewLabel != null) _inviteePreviewLabel.text = string.Empty;
        }

        // ----- Step 1 : peek --------------------------------------------------

        void OnPeekClicked()
        {
            if (_tokenInput == null) return;
            // A null text becomes an empty string, so whitespace-only input counts as missing.
            var token = _tokenInput.text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(token))
            {
                if (_tokenError != null) _tokenError.text = LangManager.L.Get("MenuActivation_Error_MissingToken");
                return;
            }
            StartCoroutine(PeekEnum(token));
        }

        /// <summary>
        /// Clears the previous token and hides step 2 before the request, so a failed peek cannot
        /// leave an older token ready for activation.
        /// </summary>
        IEnumerator PeekEnum(string token)
        {
            if (_tokenError != null) _tokenError.text = string.Empty;
            _pendingToken = null;
            if (_step2Container != null) _step2Container.SetActive(false);

            AppManager.instance.Lock(this, true, 0);

            var ws = new WebServiceApiActivateGet(token);
            yield return ws.Run();

            // Unlocked before the result is inspected, so every exit path below leaves the app
            // unlocked.
            AppManager.instance.Unlock(this);

            if (ws.hasFailed)
            {
                if (_tokenError != null)
                {
                    // 404 : invalid or already used token. Everything else : generic.
                    _tokenError.text = ws.errorCode == 404
                        ? LangManager.L.Get("MenuActivation_Error_TokenInvalid")
                        : LangManager.L.Get("Global_Error");
                }
                yield break;
            }

            // Any parsing exception is treated like a null result and shows the generic error
            // without storing the token.
            Dictionary<string, object> res;
            try
            {
                res = ws.GetResultAsDic();
            }
            catch
            {
                res = null;
            }
            if (res == null)
            {
                if (_tokenError != null) _tokenError.text = LangManager.L.Get("Global_Error");
                yield break;
            }

            // The token is stored only after a readable response has arrived.
            _pendingToken = token;
            var email     = DicTools.GetValueString(res, "email",     null);
            var firstname = DicTools.GetValueString(res, "firstname", null);
            var lastname  = DicTools.GetValueString(res, "lastname",  null);

            if (_inviteePreviewLabel != null)
                _inviteePreviewLabel.text = BuildInviteePreview(email, firstname, lastname);

            // Pre-filling overwrites anything already typed in these fields, and a missing name
            // clears its field.
            if (_firstnameInput != null) _firstnameInput.text = firstname ?? string.Empty;
            if (_lastnameInput  != null) _lastnameInput.text  = lastname  ?? string.Empty;

            if (_step2Container != null) _step2Container.SetActive(true);
        }

        /// <summary>
        /// Builds {0} from whichever names exist, falling back to the email. With firstname "Ann"
        /// and lastname null, "Ann " is trimmed to "Ann", so {0} becomes "Ann" and {1} becomes the
        /// email. With both names empty, {0} is the email.
        /// </summary>
        static string BuildInviteePreview(string email, string firstname, string lastname)
        {
            string name = string.Empty;
            if (!string.IsNullOrEmpty(firstname) || !string.IsNullOrEmpty(lastname))
            {
                name = (firstname + " " + lastname).Trim();
            }
            var pattern = LangManager.L.Get("MenuActivation_InviteePreview");
            return pattern
                .Replace("{0}", string.IsNullOrEmpty(name) ? email : name)
                .Replace("{1}", email ?? string.Empty);
        }

        // ----- Step 2 : activate ----------------------------------------------

        void OnActivateClicked()
        {
            // Validation runs in order: token, then password. Only the first missing item is
            // reported.
            if (string.IsNullOrEmpty(_pendingToken))
            {
                if (_activateError != null) _activateError.text = LangManager.L.Get("MenuActivation_Error_NoToken");
                return;
            }
            var pass = _passwordInput != null ? _passwordInput.text : null;
            if (string.IsNullOrEmpty(pass))
            {
                if (_activateError != null) _activateError.text = LangManager.L.Get("MenuActivation_Error_MissingPass");
                return;
            }
            // Names and pseudo are trimmed and optional; an empty value is passed on as it is, and
            // an unassigned field gives null.
            var firstname = _firstnameInput != null ? _firstnameInput.text?.Trim() : null;
            var lastname  = _lastnameInput  != null ? _lastnameInput.text?.Trim()  : null;
            var pseudo    = _pseudoInput    != null ? _pseudoInput.text?.Trim()    : null;

            // Client-side flood guard : silently drop repeated activations.
            if (Time.realtimeSinceStartup - _activatedAt < 30f) return;

            // The guard just above compares against _activatedAt, which starts at -100, so the
            // first attempt always sees a gap of at least 100 seconds. After a success at t=50, a
            // click at t=70 gives 20, which is under 30, and is dropped with no message; a click
            // at t=81 goes through.
            StartCoroutine(ActivateEnum(_pendingToken, pass, firstname, lastname, pseudo));
        }

        /// <summary>
        /// The result arrives through the callback before the yield returns. Errors are shown on
        /// the step-2 label.
        /// </summary>
        IEnumerator ActivateEnum(string token, string pass, string firstname, string lastname, string pseudo)
        {
            if (_activateError != null) _activateError.text = string.Empty;

            AppManager.instance.Lock(this, true, 0);

            AuthResult result = default;
            yield return AppManager.instance.authManager.ActivateEnum(
                token, pass, firstname, lastname, pseudo,
                r => result = r);

            // Unlocked before branching, so both the failure and the success paths leave the lock
            // released.
            AppManager.instance.Unlock(this);

            if (!result.ok)
            {
                if (_activateError != null)
                {
                    // Only the "weak_password" code gets its own message; every other error code
                    // shows the generic one.
                    _activateError.text = result.errorCode == "weak_password"
                        ? LangManager.L.Get("MenuActivation_Error_WeakPass")
                        : LangManager.L.Get("Global_Error");
                }
                yield break;
            }

            // Only stamp the timestamp on success.
            _activatedAt = Time.realtimeSinceStartup;

            // Chain user-data fetch before landing on home.
            yield return AppManager.instance.userManager.FetchUserDataEnum();

            // Register for push as soon as we are signed in.
            yield return AppManager.instance.userManager.RegisterPushDeviceEnum();

            // Post-login bootstrap, as after a regular login.
            yield return AppManager.instance.PostLoginBootstrapEnum();

            // Set on both branches, before either destination menu is opened.
            MenuHome.s_firstOpening = true;

            // Open only starts the opening through the menu event; firstLogin decides which menu
            // receives it.
            if (result.firstLogin)
            {
                AppManager.instance.menuManager.GetMenu<MenuQuestions>(MenuId.MenuQuestions).Open();
            }
            else
            {
                AppManager.instance.menuManager.GetMenu<MenuHome>(MenuId.MenuHome).Open();
            }
        }
    }
}
