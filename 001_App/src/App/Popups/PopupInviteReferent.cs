using System;
using System.Collections;
using App.Managers;
using App.Social;
using App.UI;
using App.WebServices;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    // Popup that lets the user enter a referent's name + email and sends an invite; an info popup
    // is shown if the server confirms.
    public class PopupInviteReferent : Popup
    {
        [Header("PopupInviteReferent")]
        [SerializeField] private Button _sendButton;
        [SerializeField] private SkinnedInputField _inputName;
        [SerializeField] private SkinnedInputField _inputEmail;
        [SerializeField] private TextMeshProUGUI _errorLabel;

        private string _name;
        private string _email;
        private bool _sending;

        // Fires when the server confirms the invite was sent.
        public event Action onSent;

        // --------------------------------------------
        // PUBLIC
        // --------------------------------------------

        protected override void Awake()
        {
            base.Awake();
            if (_sendButton != null) _sendButton.onClick.AddListener(OnSendClicked);
            if (_inputName != null) _inputName.onValueChanged.AddListener(OnNameChanged);
            if (_inputEmail != null) _inputEmail.onValueChanged.AddListener(OnEmailChanged);
            SetupHelp();
        }

        protected override void OnDestroy()
        {
            if (_sendButton != null) _sendButton.onClick.RemoveListener(OnSendClicked);
            if (_inputName != null) _inputName.onValueChanged.RemoveListener(OnNameChanged);
            if (_inputEmail != null) _inputEmail.onValueChanged.RemoveListener(OnEmailChanged);
            onSent = null;
            base.OnDestroy();
        }

        private void Start()
        {
            if (_errorLabel != null) _errorLabel.text = string.Empty;
        }

        // --------------------------------------------
        // PRIVATE
        // --------------------------------------------

        // Wire the embedded HelpBubble to an explanation of what happens after the invite is sent,
        // with French default texts alongside the loc keys.
        private void SetupHelp()
        {
            HelpBubble help = GetComponentInChildren<HelpBubble>(true);
            if (help == null)
                return;
            help.SetLocKeys(
                "HelpBubble_InviteReferent_Title",
                "HelpBubble_InviteReferent_Body",
                "Ce que re\u00e7oit la personne",
                "La personne re\u00e7oit un email avec un lien, valable 7 jours. Elle y indique son num\u00e9ro de t\u00e9l\u00e9phone et le confirme avec un code re\u00e7u par SMS. Ensuite, elle re\u00e7oit tes alertes par SMS.");
        }

        private void OnNameChanged(string name)
        {
            _name = name;
            ClearError();
        }

        private void OnEmailChanged(string email)
        {
            _email = email;
            ClearError();
        }

        private void ClearError()
        {
            if (_errorLabel != null) _errorLabel.text = string.Empty;
        }

        private void OnSendClicked()
        {
            string trimmedName = _name != null ? _name.Trim() : string.Empty;
            string trimmedEmail = _email != null ? _email.Trim() : string.Empty;

            if (string.IsNullOrEmpty(trimmedName))
            {
                ShowError(L.Get("PopupInviteReferent_Error_NoName"));
                return;
            }
            if (!IsValidEmail(trimmedEmail))
            {
                ShowError(L.Get("PopupInviteReferent_Error_BadEmail"));
                return;
            }
            // Validation runs before this check, so errors still show while a send is in progress,
            // but no second request starts.
            if (_sending)
                return;
            _sending = true;
            StartCoroutine(SendEnum(trimmedName, trimmedEmail));
        }

        private IEnumerator SendEnum(string name, string email)
        {
            // Block the whole UI behind a spinner: the user shouldn't be able to change fields while
            // we wait on the network.
            AppManager.instance.Lock(this, false, 1.5f);

            WebServiceApiReferentInviteCreate ws = new WebServiceApiReferentInviteCreate(
                AppManager.instance.userManager.token, name, email);
            yield return ws.Run();

            AppManager.instance.Unlock(this);

            if (ws.hasFailed)
            {
                // Only failure clears the flag; on success the popup closes, so no resend is
                // possible.
                _sending = false;
                ShowError(ErrorTextFor(ws));
                yield break;
            }

            onSent?.Invoke();

            // Single success popup that adapts to the outcome: email invite, in-app request,
            // or referent already accepted.
            ReferentInviteResult result = null;
            // A result that cannot be parsed is treated as a plain email invite, not as an error.
            try { result = new ReferentInviteResult(ws.GetResultAsDic()); } catch { result = null; }

            PopupInfo info = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
            if (info != null)
            {
                bool isInternal = result != null && result.IsInternalRequest;
                info.SetTitle(L.Get(isInternal ? "PopupInviteReferent_SentInApp_Title" : "PopupInviteReferent_Sent_Title"));
                // The localized body is a format string whose {0} is the trimmed name.
                info.SetBody(string.Format(L.Get(SentBodyKey(result)), name));
            }
            ClosePopup();
        }

        private void ShowError(string text)
        {
            if (_errorLabel != null) _errorLabel.text = text;
        }

        // Map well-known server errors to localized messages. Falls back to the generic
        // error string otherwise.
        private static string ErrorTextFor(WebServiceApiReferentInviteCreate ws)
        {
            if (ws.errorCode == 429)
                return L.Get("PopupInviteReferent_Error_RateLimited");
            if (ws.apiError == "self_invite")
                return L.Get("PopupInviteReferent_Error_SelfInvite");
            return L.Get("Social_Error_Generic");
        }

        // Pick the right body key based on which branch the server took.
        private static string SentBodyKey(ReferentInviteResult result)
        {
            // Without a parsed result the generic email text is used.
            if (result == null || !result.IsInternalRequest) return "PopupInviteReferent_Sent_Body";
            if (result.IsAlreadyAccepted) return "PopupInviteReferent_AlreadyReferent_Body";
            return "PopupInviteReferent_SentInApp_Body";
        }

        // Basic shape check - real validation is server-side and authoritative.
        private static bool IsValidEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
                return false;
            int atIdx = email.IndexOf('@');
            return atIdx > 0 && email.IndexOf('.', atIdx) > atIdx + 1;
        }
    }
}
