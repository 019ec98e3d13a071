/*
 * Shows a popup for creating or editing a to-do template, following the list editor's flow but
 * without an event link. A caller picks the mode with InitNewTodoTemplate or EditTodoTemplate, and
 * _template being null means create. Input handlers keep _name, _desc and _isImportant current.
 * OnOkClicked validates them and starts a web-service coroutine that updates the cached templates.
 * The result callback either raises onTodoTemplateChanged and closes the popup or shows a network
 * error and allows a retry. Awake also relabels the input fields and delete button with
 * template-specific wording.
 */
using App.Managers;
using ExternalTools.Common.UI;
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace App.Popups
{
    public class PopupEditTodoTemplate : Popup
    {
        [Header("PopupEditTodoTemplate")]
        [SerializeField] private Button _okButton = null;
        [SerializeField] private Button _deleteButton = null;
        [SerializeField] private TextLocalisation _titleLoca = null;
        [SerializeField] private SkinnedInputField _inputName = null;
        [SerializeField] private SkinnedInputField _inputDesc = null;
        [SerializeField] private TextMeshProUGUI _errorLabel = null;
        /// <summary>
        /// Optional in the prefab, so every use is null-checked.
        /// </summary>
        [SerializeField] private SkinnedToggleIcon _importantToggle = null;

        public enum TodoTemplateEvent
        {
            ADDED,
            UPDATED,
            DELETED
        }

        /// <summary>
        /// Raised after a successful save or delete, just before the popup closes; cleared in
        /// OnDestroy so listeners are released.
        /// </summary>
        public UnityEvent<TodoTemplateEvent, UserTodoTemplates.TodoTemplate> onTodoTemplateChanged;

        /// <summary>
        /// Template being edited, or null in create mode; replaced by the server's version after a
        /// successful update.
        /// </summary>
        private UserTodoTemplates.TodoTemplate _template;
        private string _name;
        private string _desc;
        private bool _isImportant;

        /// <summary>
        /// Blocks new requests while one is pending; only ShowSaveError clears it, since success
        /// closes the popup.
        /// </summary>
        private bool _submitting;

        /// <summary>
        /// Create mode hides delete, as no saved template exists yet, and resets the important
        /// state without firing OnImportantChanged.
        /// </summary>
        public void InitNewTodoTemplate()
        {
            _titleLoca.SetId("PopupEditTodoTemplate_Title_New");
            _deleteButton.gameObject.SetActive(false);
            _isImportant = false;
            if (_importantToggle != null)
                _importantToggle.toggle.SetIsOnWithoutNotify(false);
        }

        /// <summary>
        /// The edit-mode title is set through LocText with a fallback text rather than through
        /// _titleLoca.SetId as in create mode; the component lookup is skipped when _titleLoca is
        /// missing.
        /// </summary>
        public void EditTodoTemplate(UserTodoTemplates.TodoTemplate template)
        {
            LocText.Apply(_titleLoca != null ? _titleLoca.GetComponent<TMPro.TMP_Text>() : null, "PopupEditTodoTemplate_Title", "Édition du modèle");
            _template = template;
            _name = template.title;
            _desc = template.description;
            _inputName.text = _name;
            _inputDesc.text = _desc;
            _isImportant = template.isImportant;
            if (_importantToggle != null)
                _importantToggle.toggle.SetIsOnWithoutNotify(template.isImportant);
        }

        protected override void Awake()
        {
            base.Awake();

            _okButton.onClick.AddListener(OnOkClicked);
            _deleteButton.onClick.AddListener(OnDeleteClicked);
            _inputName.onValueChanged.AddListener(OnNameChanged);
            _inputDesc.onValueChanged.AddListener(OnDescChanged);
            if (_importantToggle != null)
            {
                _importantToggle.toggle.onValueChanged.AddListener(OnImportantChanged);
                if (_importantToggle.label != null)
                    _importantToggle.label.text = ExternalTools.LangManager.L.Get("PopupEditTodoTemplate_Important_Label");
            }

            // Relabels the inputs and delete button once per instance, whichever mode is chosen
            // later.
            ApplyTemplateWording();
        }

        protected override void OnDestroy()
        {
            _okButton.onClick.RemoveListener(OnOkClicked);
            _deleteButton.onClick.RemoveListener(OnDeleteClicked);
            _inputName.onValueChanged.RemoveListener(OnNameChanged);
            _inputDesc.onValueChanged.RemoveListener(OnDescChanged);
            if (_importantToggle != null)
                _importantToggle.toggle.onValueChanged.RemoveListener(OnImportantChanged);

            _template = null;
            onTodoTemplateChanged = null;

            base.OnDestroy();
        }

        private void Start()
        {
            _errorLabel.text = string.Empty;
        }

        /// <summary>
        /// Finds the label component on a parent of each input and the text under the delete
        /// button, and passes null to LocText.Apply where a piece is missing. The delete lookup
        /// includes inactive children, so its text is set even while the button is hidden.
        /// </summary>
        private void ApplyTemplateWording()
        {
            SkinnedInputFieldLabel nameL = _inputName != null ? _inputName.GetComponentInParent<SkinnedInputFieldLabel>() : null;
            LocText.Apply(nameL != null ? nameL.label : null, "PopupEditTodoTemplate_Name", "Nom du modèle");
            LocText.Apply(_inputName != null ? _inputName.placeholder as TMPro.TMP_Text : null, "PopupEditTodoTemplate_Name_PlaceHolder", "Entre un nom pour le modèle");
            SkinnedInputFieldLabel descL = _inputDesc != null ? _inputDesc.GetComponentInParent<SkinnedInputFieldLabel>() : null;
            LocText.Apply(descL != null ? descL.label : null, "PopupEditTodoTemplate_Description", "Description du modèle");

            LocText.Apply(_deleteButton != null ? _deleteButton.GetComponentInChildren<TMPro.TMP_Text>(true) : null, "PopupEditTodoTemplate_Button_Delete", "Supprimer le modèle");
        }

        private void OnNameChanged(string name)
        {
            _name = name;
            _errorLabel.text = string.Empty;
        }

        private void OnDescChanged(string desc)
        {
            _desc = desc;
            _errorLabel.text = string.Empty;
        }

        private void OnImportantChanged(bool value)
        {
            _isImportant = value;
        }

        private void OnDeleteClicked()
        {
            PopupConfirm popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm);
            popup.SetTitle(ExternalTools.LangManager.L.Get("PopupConfirm_DeleteTodoTemplate_Title"));
            popup.SetBody(ExternalTools.LangManager.L.Get("PopupConfirm_DeleteTodoTemplate_Body"));
            popup.onValidPopup += OnDeleteTodoTemplate;
        }

        /// <summary>
        /// A click while a request is pending is ignored, and an empty name is rejected first. The
        /// duplicate-name check runs only when creating, so an update is not checked against other
        /// templates' names here.
        /// </summary>
        private void OnOkClicked()
        {
            if (_submitting)
                return;

            if (string.IsNullOrEmpty(_name))
            {
                _errorLabel.text = ExternalTools.LangManager.L.Get("PopupEditTodoTemplate_Error_Empty");
                return;
            }

            if (_template != null)
            {
                _submitting = true;
                StartCoroutine(UpdateTodoTemplateEnum(OnUpdateResult));
            }
            else
            {
                var existing = AppManager.instance.userManager.todoTemplates.GetTodoTemplateFromName(_name);
                if (existing != null)
                {
                    _errorLabel.text = ExternalTools.LangManager.L.Get("PopupEditTodoTemplate_Error_Already");
                    return;
                }
                // Set only after every check passes, so a validation error leaves the popup ready
                // for another attempt.
                _submitting = true;
                StartCoroutine(AddTodoTemplateEnum(OnAddResult));
            }
        }

        /// <summary>
        /// Runs from the confirmation popup and shares _submitting with save, so only one request
        /// is pending at a time.
        /// </summary>
        private void OnDeleteTodoTemplate()
        {
            if (_submitting)
                return;

            _submitting = true;
            StartCoroutine(DeleteTodoTemplateEnum(OnDeleteResult));
        }

        private void OnDeleteResult(bool result)
        {
            if (!result)
            {
                ShowSaveError();
                return;
            }

            // Reports the template held before deletion, which has already been removed from the
            // cached templates.
            onTodoTemplateChanged?.Invoke(TodoTemplateEvent.DELETED, _template);
            ClosePopup();
        }

        private void OnAddResult(UserTodoTemplates.TodoTemplate result)
        {
            if (result == null)
            {
                ShowSaveError();
                return;
            }

            onTodoTemplateChanged?.Invoke(TodoTemplateEvent.ADDED, result);
            ClosePopup();
        }

        private void OnUpdateResult(UserTodoTemplates.TodoTemplate result)
        {
            if (result == null)
            {
                ShowSaveError();
                return;
            }

            onTodoTemplateChanged?.Invoke(TodoTemplateEvent.UPDATED, result);
            ClosePopup();
        }

        /// <summary>
        /// Allows a retry after a failed request and shows the network message with a built-in
        /// fallback text.
        /// </summary>
        private void ShowSaveError()
        {
            _submitting = false;
            if (_errorLabel != null)
                _errorLabel.text = LocText.GetOr("PopupEditTodoItem_Error_Network", "Ça n'a pas marché. Vérifie ta connexion et réessaie.");
        }

        /// <summary>
        /// The cached template is removed only after the server confirms the deletion.
        /// </summary>
        private IEnumerator DeleteTodoTemplateEnum(Action<bool> onResult = null)
        {
            var token = AppManager.instance.userManager.token;
            var ws = new WebServices.WebServiceApiTodoDeleteTemplate(token, _template.id);
            yield return ws.Run();

            if (!ws.hasFailed)
            {
                AppManager.instance.userManager.todoTemplates.RemoveTodoTemplate(_template);
                onResult?.Invoke(true);
            }
            else
            {
                onResult?.Invoke(false);
            }
        }

        /// <summary>
        /// On success the template built from the response replaces _template and is handed to
        /// UpdateTodoTemplate before the callback, so listeners receive the server's values.
        /// </summary>
        private IEnumerator UpdateTodoTemplateEnum(Action<UserTodoTemplates.TodoTemplate> onResult = null)
        {
            var token = AppManager.instance.userManager.token;
            var ws = new WebServices.WebServiceApiTodoUpdateTemplate(token, _template.id, _name, _desc, _isImportant);
            yield return ws.Run();

            if (!ws.hasFailed)
            {
                _template = new UserTodoTemplates.TodoTemplate(ws.GetResultAsDic());
                AppManager.instance.userManager.todoTemplates.UpdateTodoTemplate(_template);
                onResult?.Invoke(_template);
            }
            else
            {
                onResult?.Invoke(null);
            }
        }

        /// <summary>
        /// Appends the new template to the cached collection only on success; a failure passes null
        /// so OnAddResult shows the error.
        /// </summary>
        private IEnumerator AddTodoTemplateEnum(Action<UserTodoTemplates.TodoTemplate> onResult = null)
        {
            var token = AppManager.instance.userManager.token;
            var ws = new WebServices.WebServiceApiTodoCreateTemplate(token, _name, _desc, _isImportant);
            yield return ws.Run();

            if (!ws.hasFailed)
            {
                var todoTemplate = new UserTodoTemplates.TodoTemplate(ws.GetResultAsDic());
                AppManager.instance.userManager.todoTemplates.todoTemplates.Add(todoTemplate);
                onResult?.Invoke(todoTemplate);
            }
            else
            {
                onResult?.Invoke(null);
            }
        }
    }
}
