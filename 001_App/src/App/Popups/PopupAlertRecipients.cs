/*
 * Second step of the alert flow, where the user picks which contacts to warn. On Awake it fetches
 * the user's contacts and then the per-type default recipients from two web services, and builds
 * one row per contact with some rows pre-checked. On a load failure or an empty list the popup
 * closes instead, showing an error or the add-contact flow. Pressing send starts a five-second
 * countdown during which the same button cancels, then posts the alert with the ids still ticked.
 * The _counting and _sending flags block repeat sends and accidental closes. onSent fires only
 * when the server did not report zero deliveries, and onClosed fires from OnDestroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.Menus;
using App.Social;
using App.WebServices;
using ExternalTools.Common.Tools;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    public class PopupAlertRecipients : Popup
    {
        /// <summary>
        /// Length of the countdown in seconds, also shown to the user as {1} in the info text.
        /// </summary>
        private const int OOPS_SECONDS = 5;

        [Header("PopupAlertRecipients")]
        [SerializeField] private TextMeshProUGUI _titleLabel;
        [SerializeField] private TextMeshProUGUI _infoLabel;
        [SerializeField] private Transform _recipientContainer;
        [SerializeField] private RecipientRow _recipientRowTemplate;
        [SerializeField] private Button _sendButton;

        /// <summary>
        /// Used until SetAlertType receives a non-empty type.
        /// </summary>
        private string _type = "not_well";
        /// <summary>Nom affiché pour le type (étape 1 sur 2). Null → on utilise le libellé standard du type.</summary>
        private string _typeName;
        /// <summary>
        /// Stays null when the defaults request fails, and is passed to PreChecked as is.
        /// </summary>
        private AlertRecipientDefaults _defaults;
        /// <summary>
        /// Text of the send button, looked up in Awake and rewritten for the countdown, the cancel
        /// state and the reset.
        /// </summary>
        private TextMeshProUGUI _sendLabel;
        /// <summary>
        /// Handle to the countdown coroutine, kept so CancelSend can stop it.
        /// </summary>
        private Coroutine _sendRoutine;
        private readonly List<RecipientRow> _rows = new List<RecipientRow>();
        /// <summary>
        /// True from a valid send click until the countdown ends or is cancelled, while _sending
        /// covers the create request itself.
        /// </summary>
        private bool _counting;
        private bool _sending;

        /// <summary>Appelé une fois l'alerte envoyée (et la fenêtre d'annulation écoulée) : permet d'enchaîner l'étape 3 (message).</summary>
        public event System.Action onSent;
        /// <summary>Appelé quand le panel est fermé (envoi, annulation ou retour) : l'étape 1 et cette étape sont alors terminées.</summary>
        public event System.Action onClosed;

        /// <param name="displayName">Nom choisi pour le type à l'étape 1 ; null → libellé standard du type.</param>
        public void SetAlertType(string type, string displayName = null)
        {
            // An empty type keeps the previous _type, but the display name is still recomputed
            // from it.
            if (!string.IsNullOrEmpty(type)) _type = type;
            // For example, SetAlertType("x", "") falls back to the localized label for "x",
            // because an empty name counts as missing.
            _typeName = string.IsNullOrEmpty(displayName) ? L.Get(AlertTypes.LocKey(_type)) : displayName;
            RefreshInfo();
        }

        protected override void Awake()
        {
            base.Awake();
            LocText.Apply(_titleLabel, "PopupAlert_Step2", "Étape 2/2 : Qui prévenir ?");
            RefreshInfo();

            // The template stays hidden and only its clones are shown, by BuildRows.
            if (_recipientRowTemplate != null) _recipientRowTemplate.gameObject.SetActive(false);
            if (_recipientContainer != null) _recipientContainer.gameObject.SetActive(true);

            if (_sendButton != null)
            {
                _sendButton.gameObject.SetActive(true);
                // Removed again in OnDestroy.
                _sendButton.onClick.AddListener(OnSendClicked);
                _sendLabel = _sendButton.GetComponentInChildren<TextMeshProUGUI>();
            }

            // BuildRows reads _type only after both requests return, so the pre-checked set
            // follows the type set by then.
            StartCoroutine(LoadReferents());
        }

        protected override void OnDestroy()
        {
            if (_sendButton != null) _sendButton.onClick.RemoveListener(OnSendClicked);
            // Raised however the popup ends, and the handlers are cleared afterwards so no call
            // reaches them later.
            onClosed?.Invoke();
            onSent = null;
            onClosed = null;
            base.OnDestroy();
        }

        // L'alerte est un flot d'envoi : on interdit les fermetures par accident (clic hors popup,
        // bouton fermer) pendant le compte à rebours ou l'envoi.
        protected override void OnBackgroundClicked()
        {
            if (_counting || _sending) return;
            base.OnBackgroundClicked();
        }

        protected override void OnCloseClicked()
        {
            if (_counting || _sending) return;
            base.OnCloseClicked();
        }

        private void RefreshInfo()
        {
            if (_infoLabel == null) return;
            // {0} receives the type name and {1} receives OOPS_SECONDS.
            var pattern = LocText.GetOr("PopupAlertRecipients_Info", "Message : « {0} ». Tes contacts le reçoivent dans l'appli, ou par SMS sans le détail. Après « Envoyer », tu as {1} secondes pour annuler.");
            _infoLabel.text = string.Format(pattern, _typeName ?? L.Get(AlertTypes.LocKey(_type)), OOPS_SECONDS);
        }

        private IEnumerator LoadReferents()
        {
            // The token is read once and reused for both requests.
            string token = AppManager.instance.userManager.token;

            var ws = new WebServiceApiReferentsList(token);
            yield return ws.Run();

            List<Referent> referents = null;
            // A parse exception or a response without a list also counts as a load failure.
            bool loadFailed = ws.hasFailed;
            if (!ws.hasFailed)
            {
                Dictionary<string, object> dic = null;
                try { dic = ws.GetResultAsDic(); } catch { dic = null; }
                var resp = dic != null ? new ReferentListResponse(dic) : null;
                referents = resp != null ? resp.Items : null;
                loadFailed = (referents == null);
            }

            // Défauts par type : best effort.
            var wsDef = new WebServiceApiAlertRecipientsList(token);
            // This request runs whatever the first one returned, and a failure just leaves
            // _defaults untouched.
            yield return wsDef.Run();
            if (!wsDef.hasFailed)
            {
                Dictionary<string, object> defDic = null;
                try { defDic = wsDef.GetResultAsDic(); } catch { defDic = null; }
                if (defDic != null) _defaults = new AlertRecipientDefaults(defDic);
            }

            // Ne surtout pas inviter à ajouter un contact parce que le réseau a flanché.
            if (loadFailed && (referents == null || referents.Count == 0))
            {
                // Closes and shows an error rather than the add-contact offer, so a network
                // failure is never presented as having no contacts.
                ClosePopup();
                ShowInfo(L.Get("PopupAlert_Title"), LocText.GetOr("PopupAlert_LoadError", "Tes contacts d'urgence n'ont pas pu être chargés. Vérifie ta connexion et réessaie."));
                yield break;
            }

            if (referents == null || referents.Count == 0)
            {
                // Aucun contact : on ferme et on propose d'en ajouter un directement.
                ClosePopup();
                // Reached only on a successful load with no contacts.
                ReferentInviteFlow.OfferToAdd();
                yield break;
            }

            BuildRows(referents);
        }

        private void BuildRows(List<Referent> referents)
        {
            // Cleared before the early returns, so SelectedIds finds nothing when the container or
            // template is missing.
            _rows.Clear();
            if (_recipientContainer == null || _recipientRowTemplate == null) return;

            // Nettoyer les lignes précédentes (défensif)
            for (int i = _recipientContainer.childCount - 1; i >= 0; i--)
            {
                var child = _recipientContainer.GetChild(i);
                if (child != _recipientRowTemplate.transform) Destroy(child.gameObject);
            }

            if (referents == null) return;

            // Ids of contacts to tick by default for this type, and each row checks membership by
            // id.
            var preChecked = AlertDefaultSelection.PreChecked(_type, referents, _defaults);
            foreach (var referent in referents)
            {
                var row = Instantiate(_recipientRowTemplate, _recipientContainer);
                row.gameObject.SetActive(true);
                row.SetData(referent.Id, referent.Name, preChecked.Contains(referent.Id));
                _rows.Add(row);
            }
        }

        private void OnSendClicked()
        {
            // Pendant le compte simulé, le même bouton devient "Annuler" (avant l'envoi réel).
            if (_sending) return;

            // A second click during the countdown cancels instead of sending.
            if (_counting)
            {
                CancelSend();
                return;
            }

            var selected = SelectedIds();
            // With nothing ticked, an info popup is shown and no countdown starts.
            if (selected.Count == 0)
            {
                ShowInfo(L.Get("PopupAlert_Title"), L.Get("PopupAlert_NoRecipientSelected"));
                return;
            }

            // Set before the coroutine starts, so the next click and the close handlers see the
            // countdown at once.
            _counting = true;
            SetClosable(false);
            // The type is captured here, so a later SetAlertType does not change what gets sent.
            _sendRoutine = StartCoroutine(OopsThenSend(_type));
        }

        private List<string> SelectedIds()
        {
            var ids = new List<string>();
            foreach (var row in _rows)
            {
                // Rows that were destroyed are skipped.
                if (row != null && row.IsSelected) ids.Add(row.Id);
            }
            return ids;
        }

        // Écran verrouillé / appli passée en arrière-plan : on n'envoie jamais pendant qu'on n'entend rien.
        private void OnApplicationPause(bool paused)
        {
            // Only the countdown is cancelled, and a create request already under way keeps
            // running.
            if (paused && _counting) CancelSend();
        }

        private IEnumerator OopsThenSend(string type)
        {
            // For example, the label shows 5, 4, 3, 2, 1, about one second each, before the ids
            // are read again.
            for (int i = OOPS_SECONDS; i > 0; i--)
            {
                if (_sendLabel != null)
                    _sendLabel.text = string.Format(L.Get("PopupAlert_CancelIn"), i);
                yield return new WaitForSeconds(1f);
            }

            // Resélection au moment de l'envoi : la sélection a pu changer pendant le compte.
            var ids = SelectedIds();
            // If every box was unticked during the countdown, the send is cancelled and the user
            // is told.
            if (ids.Count == 0)
            {
                CancelSend();
                ShowInfo(L.Get("PopupAlert_Title"), L.Get("PopupAlert_NoRecipientSelected"));
                yield break;
            }

            // From here, clicks on the button are ignored and a pause no longer cancels.
            _sending = true;
            _counting = false;
            yield return SendEnum(type, ids);
        }

        private void CancelSend()
        {
            // Stops the countdown if it is still running, and does nothing once it has finished.
            if (_sendRoutine != null) StopCoroutine(_sendRoutine);
            _sendRoutine = null;
            _counting = false;
            // Undoes the SetClosable(false) made when the countdown started.
            SetClosable(true);
            if (_sendLabel != null) _sendLabel.text = L.Get("PopupAlert_Send");
        }

        private IEnumerator SendEnum(string type, List<string> recipientIds)
        {
            // Lock and Unlock are paired around the request with this popup as the key.
            AppManager.instance.Lock(this);

            var ws = new WebServiceApiAlertCreate(AppManager.instance.userManager.token, type, recipientIds);
            yield return ws.Run();

            AppManager.instance.Unlock(this);
            _sending = false;

            if (ws.hasFailed)
            {
                // A 409 shows the no-contact message and a 429 the rate-limit one, while the popup
                // stays open with the button reset so the user can retry.
                if (ws.errorCode == 409)
                    ShowInfo(L.Get("PopupAlert_NoReferent_Title"), L.Get("PopupAlert_NoReferent_Body"));
                else if (ws.errorCode == 429)
                    ShowInfo(L.Get("PopupAlert_Title"), L.Get("PopupAlert_RateLimited"));
                else
                    ShowInfo(L.Get("PopupAlert_Title"), L.Get("PopupAlert_Error"));
                ResetSendButton();
                yield break;
            }

            // The count is used only when the key is present, and DicTools falls back to 0.
            int count = 0;
            bool hasCount = false;
            Dictionary<string, object> result = null;
            try { result = ws.GetResultAsDic(); } catch { result = null; }
            if (result != null && result.ContainsKey("delivered_count"))
            {
                hasCount = true;
                count = DicTools.GetValueInt32(result, "delivered_count", 0);
            }

            // Le serveur décide en dernier : remise livrée, mais 0 destinataire réellement atteint → on ne mime pas un envoi réussi.
            if (hasCount && count <= 0)
            {
                // The popup stays open so the user can try again.
                ShowInfo(L.Get("PopupAlert_Title"), L.Get("PopupAlert_Error"));
                ResetSendButton();
                yield break;
            }

            // Alerte réellement envoyée : le flux peut enchaîner l'étape 3 (message), pendant que
            // l'info de confirmation s'affiche (elle s'empile au-dessus).
            var handler = onSent;
            // Cleared before the call, so the handler runs at most once and is not kept until
            // OnDestroy.
            onSent = null;
            handler?.Invoke();
            // Closes after onSent, so step 3 is already started when the confirmation appears.
            ClosePopup();

            // For example, delivered_count 3 formats "PopupAlert_Sent" with 3, and a missing key
            // gives the count-free text.
            string msg = hasCount
                ? string.Format(L.Get("PopupAlert_Sent"), count)
                : LocText.GetOr("PopupAlert_SentNoCount", "Ton alerte est partie.");
            ShowInfo(L.Get("PopupAlert_Title"), msg);
        }

        private void ResetSendButton()
        {
            // Reopens the popup to closing and restores the idle label after a failed send.
            SetClosable(true);
            if (_sendLabel != null) _sendLabel.text = L.Get("PopupAlert_Send");
        }

        private void ShowInfo(string title, string body)
        {
            var popup = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
            // When no info popup is returned, the message is dropped.
            if (popup == null) return;
            popup.SetTitle(title);
            popup.SetBody(body);
        }
    }
}
