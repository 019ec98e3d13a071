/*
 * Builds one button per alert type fetched from the server. It falls back to the built-in
 * AlertTypes.ALL keys when the request fails, its result cannot be parsed, or the list is empty. A
 * click opens PopupAlertRecipients for that type and makes this popup unclosable. If step 2 sends,
 * this popup closes as well; if step 2 is simply closed, this popup becomes closable again so
 * another type can be chosen.
 */
using App.Managers;
using App.Social;
using App.WebServices;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    /// <summary>
    /// Étape 1 de l'envoi d'alerte : liste des motifs puis ouverture de l'étape 2
    /// (PopupAlertRecipients).
    /// </summary>
    public class PopupAlert : Popup
    {
        [Header("PopupAlert")]
        [SerializeField] private Transform _buttonsParent = null;
        [SerializeField] private Button _buttonTemplate = null;

        /// <summary>
        /// Keeps the cloned buttons so their click listeners can be removed in OnDestroy.
        /// </summary>
        private readonly List<Button> _spawned = new List<Button>();
        /// <summary>
        /// Set once step 2 has sent, so its later onClosed does not make a closing popup closable
        /// again.
        /// </summary>
        private bool _closing = false;

        protected override void Awake()
        {
            base.Awake();
            // The template only serves as a source for clones and is never shown itself.
            if (_buttonTemplate != null) _buttonTemplate.gameObject.SetActive(false);
            StartCoroutine(LoadEnum());
        }

        protected override void OnDestroy()
        {
            foreach (Button b in _spawned)
            {
                if (b != null) b.onClick.RemoveAllListeners();
            }
            _spawned.Clear();
            base.OnDestroy();
        }

        private IEnumerator LoadEnum()
        {
            var ws = new WebServiceApiAlertTypesList(AppManager.instance.userManager.token);
            yield return ws.Run();

            List<AlertType> types = null;
            if (!ws.hasFailed)
            {
                Dictionary<string, object> dic = null;
                // An exception while reading the result is treated like a failed request.
                try { dic = ws.GetResultAsDic(); } catch { dic = null; }
                var response = dic != null ? new AlertTypeListResponse(dic) : null;
                if (response != null) types = response.Items;
            }

            // Null and empty lists both lead to the built-in types, so at least the built-in
            // buttons appear.
            if (types == null || types.Count == 0)
            {
                types = BuiltinTypes();
            }

            BuildButtons(types);
        }

        private void BuildButtons(List<AlertType> types)
        {
            // Without a parent or template, nothing is built and no error is shown.
            if (_buttonsParent == null || _buttonTemplate == null) return;

            foreach (AlertType type in types)
            {
                var b = Instantiate(_buttonTemplate, _buttonsParent);
                b.gameObject.SetActive(true);

                TMP_Text label = b.GetComponentInChildren<TMP_Text>(true);
                if (label != null) label.text = type.DisplayName();

                // Copied into locals so each lambda captures its own type's key and name.
                string key = type.Key;
                string name = type.DisplayName();
                b.onClick.AddListener(() => OnAlertClicked(key, name));
                _spawned.Add(b);
            }
        }

        private void OnAlertClicked(string key, string displayName)
        {
            // A type with an empty key ignores clicks.
            if (string.IsNullOrEmpty(key)) return;

            var popup = AppManager.instance.popupManager
                .OpenPopup<PopupAlertRecipients>(PopupManager.PopupId.AlertRecipients, true);
            if (popup == null) return;

            popup.SetAlertType(key, displayName);

            // Prevents closing this step while step 2 is open.
            SetClosable(false);
            popup.onSent += OnStep2Sent;
            popup.onClosed += OnStep2Closed;
        }

        private void OnStep2Sent()
        {
            _closing = true;
            ClosePopup();
        }

        private void OnStep2Closed()
        {
            // Revenir sur l'étape 1 permet de changer de motif
            if (this != null && !_closing) SetClosable(true);
        }

        // Filet de sécurité si l'endpoint est indisponible : les motifs livrés en dur
        private static List<AlertType> BuiltinTypes()
        {
            var types = new List<AlertType>();
            foreach (string key in AlertTypes.ALL)
            {
                // Each built-in entry carries only its key and a builtin flag.
                types.Add(new AlertType(new Dictionary<string, object>
                {
                    { "key", key },
                    { "builtin", true },
                }));
            }
            return types;
        }
    }
}
