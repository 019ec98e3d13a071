/*
 * Lists alert types from the web service as rows. From a row the user can open a defaults popup
 * for that type, or confirm and delete a custom type; the text field creates a new type. Start
 * launches LoadEnum. CreateEnum and DeleteEnum each call the service under an AppManager lock and,
 * on success, run LoadEnum again, so every successful change is followed by a fresh fetch and
 * rebuild. BuildRows owns _rows and destroys the previous rows before cloning the hidden prefab.
 * When the fetch fails or returns no items, a local list built from AlertTypes.ALL stands in,
 * unless rows are already on screen.
 */
using System.Collections;
using System.Collections.Generic;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using App.Managers;
using App.Popups;
using App.Social;
using App.WebServices;

namespace App.Menus
{
    public class MenuAlertDefaults : Menu
    {
        [Header("MenuAlertDefaults")]
        [SerializeField] private TextMeshProUGUI _titleLabel;
        [SerializeField] private TextMeshProUGUI _subtitleLabel;
        [SerializeField] private Transform _typesParent;
        [SerializeField] private AlertTypeRow _typeRowPrefab;
        [SerializeField] private TMP_InputField _newAlertInput;
        [SerializeField] private Button _addButton;
        [SerializeField] private TextMeshProUGUI _statusLabel;

        private MenuWidget_Top _top;
        /// <summary>
        /// Rows created by BuildRows; ClearRows destroys each one and empties this list before
        /// every rebuild.
        /// </summary>
        private readonly List<AlertTypeRow> _rows = new List<AlertTypeRow>();

        // ================================================================================
        protected override void Awake()
        {
            base.Awake();

            if (_titleLabel != null) { _titleLabel.text = LangManager.L.Get("MenuAlertDefaults_Title"); }
            if (_subtitleLabel != null) { _subtitleLabel.text = LangManager.L.Get("MenuAlertDefaults_Subtitle"); }

            // The true argument lets GetComponentInChildren find the top widget even when it is
            // inactive.
            _top = GetComponentInChildren<MenuWidget_Top>(true);
            if (_top != null) { _top.onBackClicked += OnBackClicked; }

            if (_addButton != null) { _addButton.onClick.AddListener(OnAddClicked); }

            if (_newAlertInput != null)
            {
                var ph = _newAlertInput.placeholder as TMP_Text;
                if (ph != null) { ph.text = LangManager.L.Get("MenuAlertDefaults_NewAlertPlaceholder"); }
            }

            // The prefab is hidden so it never shows as a row of its own. Clones copy its inactive
            // state, which is why BuildRows activates each one.
            if (_typeRowPrefab != null) { _typeRowPrefab.gameObject.SetActive(false); }
            // The status label stays hidden until ShowStatus reports a failed create.
            if (_statusLabel != null) { _statusLabel.gameObject.SetActive(false); }
        }

        // ================================================================================
        protected override void OnDestroy()
        {
            // Unsubscribing here keeps the top widget and the button from calling into a destroyed
            // menu.
            if (_top != null) { _top.onBackClicked -= OnBackClicked; }
            if (_addButton != null) { _addButton.onClick.RemoveListener(OnAddClicked); }
            base.OnDestroy();
        }

        // ================================================================================
        protected override void Start()
        {
            base.Start();
            // The fetch runs as a coroutine so the menu can yield while the request is pending.
            StartCoroutine(LoadEnum());
        }

        // ================================================================================
        private void OnBackClicked() { Back(); }

        // ================================================================================
        private IEnumerator LoadEnum()
        {
            // The lock covers only the request: it is released before the result is read, so
            // parsing and row building never run under it.
            AppManager.instance.Lock(this, false, 1.5f);
            WebServiceApiAlertTypesList ws = new WebServiceApiAlertTypesList(AppManager.instance.userManager.token);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            List<AlertType> types = null;
            if (!ws.hasFailed)
            {
                Dictionary<string, object> dic = null;
                // Any exception while reading the result is swallowed and treated like a failed
                // request, leaving types null.
                try { dic = ws.GetResultAsDic(); }
                catch { dic = null; }
                AlertTypeListResponse resp = dic != null ? new AlertTypeListResponse(dic) : null;
                if (resp != null) { types = resp.Items; }
            }

            // Null here covers a failed request, an unreadable payload and a response without
            // items. On the first load _rows is empty, so such a failure falls through to the
            // built-in list instead of leaving the screen blank.
            if (types == null)
            {
                // Rafraichissement echoue mais on a déjà des rangées → on garde.
                if (_rows.Count > 0) { ShowError(); yield break; }
                types = BuiltinTypes();
            }

            // A successful reply with an empty list is also replaced by the local built-in list.
            if ((types == null || types.Count == 0)) { types = BuiltinTypes(); }
            BuildRows(types);
        }

        // ================================================================================
        private void ShowError()
        {
            // The error popup has no title and a generic localized body. If the popup manager
            // returns null, nothing is shown.
            PopupInfo p = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
            if (p == null) { return; }
            p.SetTitle(null);
            p.SetBody(LangManager.L.Get("Social_Error_Generic"));
        }

        // ================================================================================
        private void BuildRows(List<AlertType> types)
        {
            // Old rows are cleared before the null checks, so a missing parent or prefab leaves no
            // rows at all rather than stale ones.
            ClearRows();
            if (_typesParent == null || _typeRowPrefab == null) { return; }

            foreach (AlertType t in types)
            {
                AlertTypeRow row = Object.Instantiate(_typeRowPrefab, _typesParent);
                row.gameObject.SetActive(true);
                // Each row receives its type plus the select and delete handlers, both of which
                // take an AlertType.
                row.SetData(t, OnTypeSelected, OnTypeDelete);
                _rows.Add(row);
            }
        }

        // ================================================================================
        private void ClearRows()
        {
            foreach (AlertTypeRow row in _rows)
            {
                // Rows already destroyed elsewhere compare equal to null under Unity's object
                // rules and are skipped.
                if (row != null) { Destroy(row.gameObject); }
            }
            _rows.Clear();
        }

        #region Events

        // ================================================================================
        private void OnTypeSelected(AlertType t)
        {
            if (t == null) { return; }
            // Selecting a type only opens the defaults popup for that type's Key; the list itself
            // is left unchanged.
            PopupAlertDefaults p = AppManager.instance.popupManager.OpenPopup<PopupAlertDefaults>(PopupManager.PopupId.AlertDefaults, true);
            if (p != null) { p.SetAlertType(t.Key); }
        }

        // ================================================================================
        private void OnTypeDelete(AlertType t)
        {
            // Built-in types and types without a positive Id cannot be deleted, so the handler
            // returns without any prompt.
            if (t == null || t.Builtin || t.Id <= 0) { return; }
            PopupConfirm p = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
            // If the confirm popup cannot be opened, deletion proceeds at once without asking.
            if (p == null) { StartCoroutine(DeleteEnum(t.Id)); return; }
            p.SetTitle(LangManager.L.Get("MenuAlertDefaults_DeleteType_Title"));
            p.SetBody(t.DisplayName());
            // The delete request starts only when the user validates the popup.
            p.onValidPopup += () => { StartCoroutine(DeleteEnum(t.Id)); };
        }

        // ================================================================================
        private IEnumerator DeleteEnum(int id)
        {
            AppManager.instance.Lock(this, false, 1.5f);
            WebServiceApiAlertTypeDelete ws = new WebServiceApiAlertTypeDelete(AppManager.instance.userManager.token, id);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            if (ws.hasFailed) { ShowError(); yield break; }
            // Reloading runs as a nested coroutine, so after a successful delete the list reflects
            // the server. On failure the rows stay as they were and only the error popup appears.
            yield return LoadEnum();
        }

        // ================================================================================
        private void OnAddClicked()
        {
            // A missing field or null text becomes an empty string, and surrounding spaces are
            // trimmed, so an input of only spaces sends nothing.
            string label = _newAlertInput != null && _newAlertInput.text != null ? _newAlertInput.text.Trim() : "";
            if (string.IsNullOrEmpty(label)) { return; }
            StartCoroutine(CreateEnum(label));
        }

        // ================================================================================
        private IEnumerator CreateEnum(string label)
        {
            // Any earlier status message is hidden before the new attempt.
            if (_statusLabel != null) { _statusLabel.gameObject.SetActive(false); }
            AppManager.instance.Lock(this, false, 1.5f);
            WebServiceApiAlertTypeCreate ws = new WebServiceApiAlertTypeCreate(AppManager.instance.userManager.token, label);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            if (ws.hasFailed)
            {
                // Error code 409 shows the cap message and any other failure shows the generic
                // error. Both appear in the status label rather than a popup, and the typed text
                // is kept so the user can edit it.
                ShowStatus(LangManager.L.Get(ws.errorCode == 409 ? "MenuAlertDefaults_Error_Cap" : "Social_Error_Generic"));
                yield break;
            }

            // The field is emptied only after a successful create; the list is then refetched so
            // it includes the new type.
            if (_newAlertInput != null) { _newAlertInput.text = ""; }
            yield return LoadEnum();
        }
        #endregion

        // ================================================================================
        private void ShowStatus(string text)
        {
            if (_statusLabel == null) { return; }
            _statusLabel.text = text;
            _statusLabel.gameObject.SetActive(true);
        }

        // ================================================================================
        private static List<AlertType> BuiltinTypes()
        {
            // Each built-in entry is an AlertType built from a dictionary holding only its key and
            // a builtin flag set to true.
            List<AlertType> list = new List<AlertType>();
            foreach (string key in AlertTypes.ALL)
            {
                list.Add(new AlertType(new Dictionary<string, object>
                {
                    { "key", key },
                    { "builtin", true }
                }));
            }
            return list;
        }
    }
}
