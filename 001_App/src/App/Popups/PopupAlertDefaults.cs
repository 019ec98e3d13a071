/*
 * Lets the user choose which emergency contacts are pre-checked for one alert type, then saves
 * that choice. On Awake it loads the referents and the saved defaults one after the other. If
 * either request fails, it closes and shows an info message. If there are no referents, it closes
 * and offers to add one. Otherwise it builds one row per referent, with the checked state taken
 * from AlertDefaultSelection.PreChecked. Saving sends the selected ids for _type, records the
 * referents as known, raises onSaved and closes. _type stays "not_well" unless SetAlertType sets
 * it before the loads finish.
 */
using App.Managers;
using App.Menus;
using App.Social;
using App.WebServices;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    /// <summary>
    /// Configure, depuis le hub Alertes, les contacts d'urgence pré-cochés pour un
    /// motif donné.
    /// </summary>
    public class PopupAlertDefaults : Popup
    {
        [Header("PopupAlertDefaults")]
        [SerializeField] private TextMeshProUGUI _titleLabel = null;
        [SerializeField] private Transform _recipientContainer = null;
        [SerializeField] private RecipientRow _recipientRowTemplate = null;
        [SerializeField] private Button _saveButton = null;

        public event Action onSaved;

        /// <summary>
        /// Rows built for the current referents. OnSaveClicked reads their selection from here.
        /// </summary>
        private readonly List<RecipientRow> _rows = new List<RecipientRow>();
        /// <summary>
        /// Kept from the load so RememberKnown receives the same list the rows were built from.
        /// </summary>
        private List<Referent> _referents;
        private string _type = "not_well";

        /// <summary>
        /// A null or empty type keeps the current one, but the title is still refreshed. The
        /// localized type name fills the format's first placeholder.
        /// </summary>
        public void SetAlertType(string type)
        {
            if (!string.IsNullOrEmpty(type)) _type = type;
            if (_titleLabel != null)
            {
                _titleLabel.text = string.Format(
                    ExternalTools.LangManager.L.Get("PopupAlertDefaults_TitleFormat"),
                    ExternalTools.LangManager.L.Get(AlertTypes.LocKey(_type)));
            }
        }

        protected override void Awake()
        {
            base.Awake();
            if (_recipientRowTemplate != null) _recipientRowTemplate.gameObject.SetActive(false);
            // The container is forced active so the built rows are visible.
            if (_recipientContainer != null) _recipientContainer.gameObject.SetActive(true);
            if (_saveButton != null) _saveButton.onClick.AddListener(OnSaveClicked);
            StartCoroutine(LoadEnum());
        }

        protected override void OnDestroy()
        {
            if (_saveButton != null) _saveButton.onClick.RemoveListener(OnSaveClicked);
            onSaved = null;
            base.OnDestroy();
        }

        /// <summary>
        /// Both requests are always made in order, even when the first fails. The outcome is only
        /// checked afterwards.
        /// </summary>
        private IEnumerator LoadEnum()
        {
            string token = AppManager.instance.userManager.token;

            var wsRef = new WebServiceApiReferentsList(token);
            yield return wsRef.Run();
            List<Referent> referents = ParseReferents(wsRef);

            var wsDef = new WebServiceApiAlertRecipientsList(token);
            yield return wsDef.Run();
            AlertRecipientDefaults defaults = ParseDefaults(wsDef);

            // Endpoint indisponible : retour gracieux sur le hub
            if (referents == null || defaults == null)
            {
                // Closes before opening the info popup, so the user returns to the hub with the
                // message on top.
                ClosePopup();
                var info = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
                if (info != null)
                {
                    info.SetTitle(ExternalTools.LangManager.L.Get(AlertTypes.LocKey(_type)));
                    info.SetBody(LocText.GetOr("PopupAlert_LoadError",
                        "Tes contacts d'urgence n'ont pas pu être chargés. Vérifie ta connexion et réessaie."));
                }
                yield break;
            }

            if (referents == null || referents.Count == 0)
            {
                ClosePopup();
                ReferentInviteFlow.OfferToAdd();
                yield break;
            }

            BuildRows(referents, defaults);
        }

        /// <summary>
        /// Returns null on failure or on a parse exception, so an unavailable endpoint is kept
        /// apart from an empty list.
        /// </summary>
        private static List<Referent> ParseReferents(WebServiceApiReferentsList ws)
        {
            if (ws.hasFailed) return null;
            Dictionary<string, object> dic = null;
            try { dic = ws.GetResultAsDic(); } catch { dic = null; }
            return dic == null ? null : new ReferentListResponse(dic).Items;
        }

        /// <summary>
        /// Same pattern as ParseReferents: failure and unreadable results both give null.
        /// </summary>
        private static AlertRecipientDefaults ParseDefaults(WebServiceApiAlertRecipientsList ws)
        {
            if (ws.hasFailed) return null;
            Dictionary<string, object> dic = null;
            try { dic = ws.GetResultAsDic(); } catch { dic = null; }
            return dic == null ? null : new AlertRecipientDefaults(dic);
        }

        private void BuildRows(List<Referent> referents, AlertRecipientDefaults defaults)
        {
            // Cleared before the early return, so no stale rows can be saved when the container or
            // template is missing.
            _rows.Clear();
            if (_recipientContainer == null || _recipientRowTemplate == null) return;

            // Le template reste en inactif ; on reconstruit tout le bloc (pas de réutilisation)
            for (int i = _recipientContainer.childCount - 1; i >= 0; i--)
            {
                Transform child = _recipientContainer.GetChild(i);
                // Every child except the template is destroyed; rows are rebuilt rather than
                // reused.
                if (child != _recipientRowTemplate.transform) Destroy(child.gameObject);
            }

            _referents = referents;
            if (referents == null) return;

            // Pré-cochés selon la logique partagée AlertDefaultSelection.PreChecked
            HashSet<string> preChecked = AlertDefaultSelection.PreChecked(_type, referents, defaults);
            foreach (Referent referent in referents)
            {
                var row = Instantiate(_recipientRowTemplate, _recipientContainer);
                row.gameObject.SetActive(true);
                row.SetData(referent.Id, referent.Name, preChecked.Contains(referent.Id));
                _rows.Add(row);
            }
        }

        private void OnSaveClicked()
        {
            var ids = new List<string>();
            foreach (RecipientRow row in _rows)
            {
                // Destroyed (null) rows are skipped, and only checked rows contribute ids.
                if (row != null && row.IsSelected) ids.Add(row.Id);
            }
            // An empty selection is not sent. An info popup explains this, and this popup stays
            // open.
            if (ids.Count == 0)
            {
                var info = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
                if (info != null)
                {
                    info.SetTitle(ExternalTools.LangManager.L.Get(AlertTypes.LocKey(_type)));
                    info.SetBody(ExternalTools.LangManager.L.Get("PopupAlert_NoRecipientSelected"));
                }
                return;
            }

            StartCoroutine(SaveEnum(ids));
        }

        private IEnumerator SaveEnum(List<string> ids)
        {
            // The lock is released right after the request, on both outcomes.
            AppManager.instance.Lock(this, false, 1.5f);
            var ws = new WebServiceApiAlertRecipientsSet(AppManager.instance.userManager.token, _type, ids);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            // On failure the popup stays open, so the user can retry with the same selection.
            if (ws.hasFailed)
            {
                var info = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
                if (info != null)
                {
                    info.SetTitle(ExternalTools.LangManager.L.Get(AlertTypes.LocKey(_type)));
                    info.SetBody(ExternalTools.LangManager.L.Get("Social_Error_Generic"));
                }
                yield break;
            }

            // Runs only after the server accepted the new recipients.
            AlertDefaultSelection.RememberKnown(_type, _referents);
            onSaved?.Invoke();
            ClosePopup();
        }
    }
}
