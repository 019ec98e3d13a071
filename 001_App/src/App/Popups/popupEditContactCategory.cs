/*
 * Drives a popup that creates, edits, recolors or deletes a social category within a category
 * domain. A caller first prepares it with InitNewCategory, EditCategory or EditLocalBadge, which
 * set the shared _domain, _cat, _name and _localSave state that OnOkClicked later reads to pick a
 * path. That path is one of four: hand color and badge back to the caller with no request, update
 * a system category's look only, update a named category, or create a new one. Each web coroutine
 * locks the app, runs a request built by the domain, unlocks, and then either shows an error or
 * raises onChanged and closes.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using App.Managers;
using App.WebServices;

namespace App.Popups
{
    public class PopupEditContactCategory : Popup
    {
        #region Attributes
        [Header("PopupEditContactCategory")]
        [SerializeField] private Button                 _okButton;
        [SerializeField] private Button                 _deleteButton;
        [SerializeField] private ExternalTools.Common.UI.TextLocalisation _titleLoca;
        [SerializeField] private SkinnedInputField      _inputName;
        [SerializeField] private App.UI.FieldLabeledColor _fieldColor;
        [SerializeField] private Toggle                 _badgeToggle;
        [SerializeField] private TextMeshProUGUI        _badgeLabel;
        [SerializeField] private TextMeshProUGUI        _errorLabel;

        /// <summary>
        /// Stays Contacts until an init method replaces it, and chooses which backend requests
        /// CreateEnum, UpdateEnum and DeleteEnum build.
        /// </summary>
        private App.Social.SocialCategoryDomain         _domain = App.Social.SocialCategoryDomain.Contacts;
        private App.Social.ISocialCategory              _cat;
        /// <summary>
        /// Current category name sent on save, seeded by EditCategory and then replaced on every
        /// keystroke by OnNameChanged.
        /// </summary>
        private string                                  _name;

        public event Action                             onChanged;

        static readonly Color DEFAULT_COLOR = new Color(0.36f, 0.45f, 0.85f);
        #endregion

        /// <summary>
        /// Init the popup with empty data (for a new category).
        /// </summary>
        /// <param name="domain">Category domain.</param>
        public void InitNewCategory(App.Social.SocialCategoryDomain domain)
        {
            // A null domain falls back to Contacts, so the coroutines always have a domain to
            // build requests from.
            _domain = domain ?? App.Social.SocialCategoryDomain.Contacts;

            if (_titleLoca != null)
                _titleLoca.SetId("PopupEditContactCategory_Title_New");
            if (_deleteButton != null)
                _deleteButton.gameObject.SetActive(false);

            // Passing a null hex hands FromHTML a missing value with DEFAULT_COLOR as its
            // fallback, and the badge starts switched on for a new category.
            SetAppearance(null, true);
        }

        /// <summary>
        /// Recolorer / (dé)coloriser une catégorie localement. Pas d'appel API :
        /// la couleur et le badge sont restitués au caller via onSave.
        /// </summary>
        /// <param name="cat">Catégorie à éditer/coloriser.</param>
        /// <param name="onSave">Callback (couleur hex, badge).</param>
        public void EditLocalBadge(App.Social.ISocialCategory cat, Action<string, bool> onSave)
        {
            // EditCategory runs first and sets its own title and delete visibility, which the
            // following lines then override; reversing the order would show the edit title and a
            // delete button.
            EditCategory(App.Social.SocialCategoryDomain.Contacts, cat);
            // Setting this makes OnOkClicked return the result to the caller instead of calling
            // the backend.
            _localSave = onSave;
            if (_titleLoca != null)
                _titleLoca.SetId("PopupEditContactCategory_Title_Badge");
            if (_deleteButton != null)
                _deleteButton.gameObject.SetActive(false);
        }
        /// <summary>
        /// Callback for local-only edits; while non-null, the popup never sends create, update or
        /// delete requests on OK.
        /// </summary>
        private Action<string, bool>                    _localSave;

        /// <summary>
        /// Init the popup with category data for a domain (for editing).
        /// </summary>
        /// <param name="domain">Domaine.</param>
        /// <param name="cat">Catégorie à éditer.</param>
        public void EditCategory(App.Social.SocialCategoryDomain domain, App.Social.ISocialCategory cat)
        {
            _domain = domain ?? App.Social.SocialCategoryDomain.Contacts;
            _cat = cat;

            if (_titleLoca != null)
                _titleLoca.SetId("PopupEditContactCategory_Title_Edit");
            if (_inputName != null)
            {
                // DisplayName is shown, but _name below is seeded from Name, so saving without
                // typing sends Name.
                _inputName.text = cat.DisplayName;
                // System categories keep a read-only name and, below, have no delete button.
                _inputName.interactable = !cat.IsSystem;
            }
            // This dereferences cat without a guard, so cat must be non-null even when the input
            // field is absent.
            _name = cat.Name;
            if (_deleteButton != null)
                _deleteButton.gameObject.SetActive(!cat.IsSystem);

            SetAppearance(cat.Color, cat.ShowBadge);
        }

        #region Build

        protected override void Awake()
        {
            base.Awake();

            // Each listener registered here is removed again in OnDestroy, and every field is
            // null-checked so a prefab missing a widget still opens.
            if (_okButton != null)
                _okButton.onClick.AddListener(OnOkClicked);
            if (_deleteButton != null)
                _deleteButton.onClick.AddListener(OnDeleteClicked);
            if (_inputName != null)
                _inputName.onValueChanged.AddListener(OnNameChanged);
            if (_fieldColor != null)
                _fieldColor.onColorChanged.AddListener(OnColorPicked);
            if (_badgeLabel != null)
                _badgeLabel.text = LangManager.L.Get("PopupEditContactCategory_ShowBadge");
        }

        protected override void OnDestroy()
        {
            if (_okButton != null)
                _okButton.onClick.RemoveListener(OnOkClicked);
            if (_deleteButton != null)
                _deleteButton.onClick.RemoveListener(OnDeleteClicked);
            if (_inputName != null)
                _inputName.onValueChanged.RemoveListener(OnNameChanged);
            if (_fieldColor != null)
                _fieldColor.onColorChanged.RemoveListener(OnColorPicked);
            // Dropping subscribers and the local callback keeps a destroyed popup from holding on
            // to its caller.
            onChanged = null;
            _cat = null;
            _localSave = null;
            base.OnDestroy();
        }

        #endregion

        #region MonoBehaviour API

        private void Start()
        {
            if (_errorLabel != null)
                _errorLabel.text = string.Empty;
        }

        #endregion

        #region Tools

        private void SetAppearance(string hex, bool showBadge)
        {
            if (_fieldColor != null)
                _fieldColor.SetColor(UtilsColor.FromHTML(hex, DEFAULT_COLOR));
            if (_badgeToggle != null)
                _badgeToggle.isOn = showBadge;
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// Picking any color also switches the badge on, so a recolored category shows its badge
        /// unless the user turns it off again.
        /// </summary>
        private void OnColorPicked(App.UI.FieldLabeledColor field, Color color)
        {
            if (_badgeToggle != null)
                _badgeToggle.isOn = true;
        }

        private void OnNameChanged(string name)
        {
            // Typing clears any earlier validation or server error.
            _name = name;
            if (_errorLabel != null)
                _errorLabel.text = string.Empty;
        }

        /// <summary>
        /// Ok clicked: create / update the category on the backend for the domain.
        /// </summary>
        private void OnOkClicked()
        {
            // A missing color field or badge toggle yields null, which is passed on unchanged to
            // the web requests.
            string color = _fieldColor != null ? UtilsColor.ToHTML(_fieldColor.color) : null;
            bool? showBadge = _badgeToggle != null ? _badgeToggle.isOn : default(bool?);

            // Édition locale : le caller applique le résultat, on ferme le popup.
            if (_localSave != null)
            {
                // A missing toggle is reported to the local caller as badge shown, because null
                // falls back to true.
                _localSave(color, showBadge ?? true);
                if (onChanged != null)
                    onChanged();
                ClosePopup();
                return;
            }

            // System categories skip name validation and send a null name, so only color and badge
            // reach the update request.
            if (_cat != null && _cat.IsSystem)
            {
                StartCoroutine(UpdateEnum(_cat.Id, null, color, showBadge));
                return;
            }

            // Whitespace-only input such as "   " trims to "" and stops here with the empty-name
            // error.
            string name = _name != null ? _name.Trim() : "";
            if (string.IsNullOrEmpty(name))
            {
                if (_errorLabel != null)
                    _errorLabel.text = LangManager.L.Get("PopupEditContactCategory_Error_Empty");
                return;
            }

            if (_cat != null)
            {
                StartCoroutine(UpdateEnum(_cat.Id, name, color, showBadge));
            }
            else
            {
                StartCoroutine(CreateEnum(name, color, showBadge));
            }
        }

        private void OnDeleteClicked()
        {
            if (_cat == null)
                return;

            // Deletion waits for the confirm popup's validation; if that popup cannot be opened,
            // the delete request runs at once.
            PopupConfirm confirm = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(
                PopupManager.PopupId.Confirm, true);
            if (confirm == null)
            {
                // Popup de confirmation indisponible : on supprime directement.
                StartCoroutine(DeleteEnum(_cat.Id));
                return;
            }
            confirm.SetTitle(LangManager.L.Get("MenuContactCategories_DeleteTitle"));
            confirm.SetBody(string.Format(LangManager.L.Get("MenuContactCategories_DeleteBody"), _cat.DisplayName));
            confirm.onValidPopup += () =>
            {
                // The lambda reads _cat when the user confirms, not when the confirm popup opens.
                StartCoroutine(DeleteEnum(_cat.Id));
            };
        }

        #endregion

        #region Coroutines

        private System.Collections.IEnumerator CreateEnum(string name, string color, bool? showBadge)
        {
            // The app is unlocked right after Run returns, before the failure check, so both
            // success and error leave it unlocked.
            AppManager.instance.Lock(this, false, 1.5f);
            WebServiceBase ws = _domain.CreateRequest(AppManager.instance.userManager.token, name, color, showBadge);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            if (ws.hasFailed)
            {
                ShowError(ws.errorCode);
                yield break;
            }

            // Success notifies listeners before closing; CreateEnum, UpdateEnum and DeleteEnum all
            // end the same way.
            if (onChanged != null)
                onChanged();
            ClosePopup();
        }

        private System.Collections.IEnumerator UpdateEnum(int id, string name, string color, bool? showBadge)
        {
            AppManager.instance.Lock(this, false, 1.5f);
            WebServiceBase ws = _domain.UpdateRequest(AppManager.instance.userManager.token, id, name, color, showBadge);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            if (ws.hasFailed)
            {
                ShowError(ws.errorCode);
                yield break;
            }

            if (onChanged != null)
                onChanged();
            ClosePopup();
        }

        private System.Collections.IEnumerator DeleteEnum(int id)
        {
            AppManager.instance.Lock(this, false, 1.5f);
            WebServiceBase ws = _domain.DeleteRequest(AppManager.instance.userManager.token, id);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            if (ws.hasFailed)
            {
                ShowError(ws.errorCode);
                yield break;
            }

            if (onChanged != null)
                onChanged();
            ClosePopup();
        }

        private void ShowError(int code)
        {
            if (_errorLabel == null)
                return;
            // Code 409 (HTTP Conflict) maps to the already-exists message; every other code,
            // including 0, shows the generic social error.
            _errorLabel.text = code == 409
                ? LangManager.L.Get("PopupEditContactCategory_Error_Already")
                : LangManager.L.Get("Social_Error_Generic");
        }

        #endregion
    }
}
