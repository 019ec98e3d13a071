/*
 * Shows a popup for creating or editing a to-do list. A caller picks the mode with InitNewTodoList
 * or EditTodoList, and _todoList being null means create. Input handlers keep _name, _desc,
 * _isImportant and _eventId in step with the widgets. OnOkClicked validates them, then starts a
 * coroutine that calls a web service, updates the user's cached lists and reports back through a
 * result callback. Success raises onTodoListChanged and closes the popup, while failure shows a
 * network error and allows another try. Delete and convert-to-template both go through a
 * confirmation popup before any request is sent.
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
    /// <summary>
    /// Whether OK creates or updates is decided only by whether _todoList is non-null when it is
    /// pressed.
    /// </summary>
    public class PopupEditTodoList : Popup
    {
        [Header("PopupEditTodoList")]
        [SerializeField] private Button _okButton = null;
        /// <summary>
        /// Hidden in create mode because no list exists on the server to delete yet.
        /// </summary>
        [SerializeField] private Button _deleteButton = null;
        [SerializeField] private TextLocalisation _titleLoca = null;
        [SerializeField] private SkinnedInputField _inputName = null;
        [SerializeField] private SkinnedInputField _inputDesc = null;
        [SerializeField] private TextMeshProUGUI _errorLabel = null;
        /// <summary>
        /// The important toggle and the event and template controls below are optional in the
        /// prefab, so every use of them is null-checked, unlike the buttons and inputs above.
        /// </summary>
        [SerializeField] private SkinnedToggleIcon _importantToggle = null;
        [SerializeField] private GameObject _eventFieldRow = null;
        [SerializeField] private GameObject _eventFieldLabel = null;
        [SerializeField] private Button _eventButton = null;
        [SerializeField] private TextMeshProUGUI _eventLabel = null;
        [SerializeField] private Button _eventClearButton = null;
        [SerializeField] private Button _toTemplateButton = null;

        /// <summary>
        /// Kind of change reported to listeners together with the list it concerns.
        /// </summary>
        public enum TodoListEvent
		{
            ADDED,
            UPDATED,
            DELETED
        }

        /// <summary>
        /// Raised once a save or delete has succeeded, just before the popup closes; OnDestroy
        /// clears it so listeners are released with the popup.
        /// </summary>
        public UnityEvent<TodoListEvent, UserTodoLists.TodoList> onTodoListChanged;

        /// <summary>
        /// The list being edited, or null in create mode; after a successful update it is replaced
        /// by the instance built from the server response.
        /// </summary>
        private UserTodoLists.TodoList _todoList;
        private string _name;
        private string _desc;
        /// <summary>
        /// Id of the linked calendar event; null or empty means the list has no link.
        /// </summary>
        private string _eventId;
        private bool _isImportant;

        /// <summary>
        /// Set when a save or delete request starts and cleared only on failure, so repeated clicks
        /// cannot send duplicate requests; on success the popup closes instead.
        /// </summary>
        private bool _submitting;

        /// <summary>
        /// Prepares create mode. eventId pre-links the new list, and when showEventField is false
        /// the event row is hidden while that pre-set link is still sent on save.
        /// </summary>
        public void InitNewTodoList(string eventId = null, bool showEventField = true)
		{
            _eventId = eventId;
            _titleLoca.SetId ("PopupEditTodoList_Title_New");
            _deleteButton.gameObject.SetActive(false);
            if (_toTemplateButton != null)
                _toTemplateButton.gameObject.SetActive(false);
            // SetIsOnWithoutNotify keeps OnImportantChanged from firing, so _isImportant is set by
            // hand to match the toggle.
            _isImportant = false;
            if (_importantToggle != null)
                _importantToggle.toggle.SetIsOnWithoutNotify(false);
            SetEventFieldVisible(showEventField);
            RefreshEventField();
        }

        /// <summary>
        /// Copies the list's values into the cached fields before filling the inputs, so the fields
        /// match the list even if filling the inputs raises no change event.
        /// </summary>
        public void EditTodoList(UserTodoLists.TodoList todoList)
        {
            _todoList = todoList;
            _name = _todoList.title;
            _desc = _todoList.description;
            _eventId = _todoList.eventId;
            _inputName.text = _name;
            _inputDesc.text = _desc;
            _isImportant = _todoList.isImportant;
            if (_importantToggle != null)
                _importantToggle.toggle.SetIsOnWithoutNotify(_todoList.isImportant);
            // Conversion needs an existing list id, so the button is shown only in edit mode.
            if (_toTemplateButton != null)
                _toTemplateButton.gameObject.SetActive(true);
            SetEventFieldVisible(true);
            RefreshEventField();
        }

        protected override void Awake()
        {
            base.Awake();

            // Exposes the name input and OK button to the guide system under these keys.
            App.Guides.GuideAnchors.Register(this, "Name", _inputName);
            App.Guides.GuideAnchors.Register(this, "Ok", _okButton);

            _okButton.onClick.AddListener(OnOkClicked);
            _deleteButton.onClick.AddListener(OnDeleteClicked);
            _inputName.onValueChanged.AddListener(OnNameChanged);
            _inputDesc.onValueChanged.AddListener(OnDescChanged);
            if (_importantToggle != null)
            {
                _importantToggle.toggle.onValueChanged.AddListener(OnImportantChanged);
                if (_importantToggle.label != null)
                    _importantToggle.label.text = ExternalTools.LangManager.L.Get("PopupEditTodoList_Important_Label");
            }
            if (_eventButton != null)
                _eventButton.onClick.AddListener(OnEventFieldClicked);
            if (_eventClearButton != null)
                _eventClearButton.onClick.AddListener(OnEventClearClicked);
            if (_toTemplateButton != null)
                _toTemplateButton.onClick.AddListener(OnToTemplateClicked);
        }

        /// <summary>
        /// Removes the listeners added in Awake, with the same null checks for the optional
        /// controls.
        /// </summary>
        protected override void OnDestroy()
        {
            _okButton.onClick.RemoveListener(OnOkClicked);
            _deleteButton.onClick.RemoveListener(OnDeleteClicked);
            _inputName.onValueChanged.RemoveListener(OnNameChanged);
            _inputDesc.onValueChanged.RemoveListener(OnDescChanged);
            if (_importantToggle != null)
                _importantToggle.toggle.onValueChanged.RemoveListener(OnImportantChanged);
            if (_eventButton != null)
                _eventButton.onClick.RemoveListener(OnEventFieldClicked);
            if (_eventClearButton != null)
                _eventClearButton.onClick.RemoveListener(OnEventClearClicked);
            if (_toTemplateButton != null)
                _toTemplateButton.onClick.RemoveListener(OnToTemplateClicked);

            _todoList = null;
            onTodoListChanged = null;

            base.OnDestroy();
        }

        /// <summary>
        /// Starts with no error shown; the input handlers clear it again whenever the text changes.
        /// </summary>
        private void Start()
        {
            _errorLabel.text = string.Empty;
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

        private void SetEventFieldVisible(bool visible)
        {
            if (_eventFieldRow != null)
                _eventFieldRow.SetActive(visible);
            if (_eventFieldLabel != null)
                _eventFieldLabel.SetActive(visible);
        }

        /// <summary>
        /// Picks the label from three cases: an id that resolves to a calendar item shows that
        /// item's summary line, an id with no matching item in the calendar manager shows a generic
        /// linked text, and no id shows the none text. The clear button is visible whenever an id
        /// is set, found or not.
        /// </summary>
        private void RefreshEventField()
        {
            bool hasEvent = !string.IsNullOrEmpty(_eventId);
            CalendarItem linkedItem = hasEvent ? AppManager.instance.calendarManager.GetItemFromId(_eventId) : null;
            if (_eventLabel != null)
            {
                if (linkedItem != null)
                    _eventLabel.text = linkedItem.GetEventSummaryLine();
                else if (hasEvent)
                    _eventLabel.text = ExternalTools.LangManager.L.Get("PopupEditTodoList_Event_Linked");
                else
                    _eventLabel.text = ExternalTools.LangManager.L.Get("PopupEditTodoList_Event_None");
            }
            if (_eventClearButton != null)
                _eventClearButton.gameObject.SetActive(hasEvent);
        }

        /// <summary>
        /// Opens the event search popup in picker mode; the chosen event comes back through
        /// OnEventPicked.
        /// </summary>
        private void OnEventFieldClicked()
        {
            PopupAgendaEventSearch popup = AppManager.instance.popupManager.OpenPopup<PopupAgendaEventSearch>(PopupManager.PopupId.AgendaEventSearch);
            popup.InitAsPicker(OnEventPicked);
        }

        private void OnEventPicked(CalendarItem item)
        {
            // A null pick leaves the current link unchanged.
            if (item == null)
                return;
            _eventId = item.id;
            RefreshEventField();
        }

        /// <summary>
        /// Unlinks only locally; the change reaches the server when OK is pressed.
        /// </summary>
        private void OnEventClearClicked()
        {
            _eventId = null;
            RefreshEventField();
        }

        /// <summary>
        /// Only the confirmation's validation callback starts the conversion request.
        /// </summary>
        private void OnToTemplateClicked()
        {
            PopupConfirm popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm);
            popup.SetTitle(ExternalTools.LangManager.L.Get("PopupConfirm_ConvertListToTemplate_Title"));
            popup.SetBody(ExternalTools.LangManager.L.Get("PopupConfirm_ConvertListToTemplate_Body"));
            popup.onValidPopup += OnConvertToTemplateValidated;
        }

        private void OnConvertToTemplateValidated()
        {
            // Skips create mode, where there is no list id to convert.
            if (_todoList != null)
                StartCoroutine(ConvertToTemplateEnum());
        }

        /// <summary>
        /// On failure the coroutine stops without a message. On success the template from the
        /// response is appended to the cached templates only if that collection is loaded, then an
        /// info popup is shown, while this popup stays open and the list itself is left as it is.
        /// </summary>
        private IEnumerator ConvertToTemplateEnum()
        {
            var token = AppManager.instance.userManager.token;
            var ws = new WebServices.WebServiceApiTodoConvertListToTemplate(token, _todoList.id);
            yield return ws.Run();
            if (ws.hasFailed)
                yield break;
            var templates = AppManager.instance.userManager.todoTemplates;
            if (templates != null)
                templates.todoTemplates.Add(new UserTodoTemplates.TodoTemplate(ws.GetResultAsDic()));
            PopupInfo popup = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info);
            popup.SetTitle(ExternalTools.LangManager.L.Get("Popup_ListConvertedToTemplate_Title"));
            popup.SetBody(ExternalTools.LangManager.L.Get("Popup_ListConvertedToTemplate_Body"));
        }

        private void OnDeleteClicked()
        {
            PopupConfirm popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm);
            popup.SetTitle(ExternalTools.LangManager.L.Get("PopupConfirm_DeleteTodoList_Title"));
            popup.SetBody(ExternalTools.LangManager.L.Get("PopupConfirm_DeleteTodoList_Body"));
            popup.onValidPopup += OnDeleteTodoList;
        }

        /// <summary>
        /// Checks run in order: a click while a request is pending is ignored, then an empty name
        /// is rejected, then a title already used by another list in the same event scope is
        /// rejected. Passing excludeId, which is the edited list's id or null when creating, keeps
        /// a list from clashing with its own current title when it is saved unchanged.
        /// </summary>
        private void OnOkClicked()
		{
            if (_submitting)
                return;

            if (string.IsNullOrEmpty(_name))
            {
                _errorLabel.text = ExternalTools.LangManager.L.Get("PopupEditTodoList_Error_Empty");
                return;
            }

            string excludeId = _todoList != null ? _todoList.id : null;
            if (AppManager.instance.userManager.todoLists.HasListWithTitleInScope(_name, _eventId, excludeId))
            {
                _errorLabel.text = ExternalTools.LangManager.L.Get("PopupEditTodoList_Error_TitleInScope");
                return;
            }

            // Set before the coroutine starts, so a second click arriving before the response is
            // rejected.
            _submitting = true;
            if (_todoList != null)
                StartCoroutine(UpdateTodoListEnum(OnUpdateTodoListResult));
            else
                StartCoroutine(AddTodoListEnum(OnAddTodoListResult));
        }

        /// <summary>
        /// Shares _submitting with OK, so a delete and a save cannot run at the same time.
        /// </summary>
        private void OnDeleteTodoList()
        {
            if (_submitting)
                return;

            _submitting = true;
            StartCoroutine(DeleteTodoListEnum(OnDeleteTodoListResult));
        }

        private void OnDeleteTodoListResult(bool result)
        {
            if (!result)
            {
                ShowSaveError();
                return;
            }

            // Passes the instance held before deletion, which DeleteTodoListEnum has already
            // removed from the user's lists.
            onTodoListChanged?.Invoke(TodoListEvent.DELETED, _todoList);
            ClosePopup();
        }

        private void OnAddTodoListResult(UserTodoLists.TodoList result)
		{
            if (result == null)
            {
                ShowSaveError();
                return;
            }

            onTodoListChanged?.Invoke(TodoListEvent.ADDED, result);
            ClosePopup();
        }

        private void OnUpdateTodoListResult(UserTodoLists.TodoList result)
        {
            if (result == null)
            {
                ShowSaveError();
                return;
            }

            onTodoListChanged?.Invoke(TodoListEvent.UPDATED, result);
            ClosePopup();
        }

        /// <summary>
        /// Re-enables submission so the user can retry after a failed request; the popup stays
        /// open.
        /// </summary>
        private void ShowSaveError()
        {
            _submitting = false;
            if (_errorLabel != null)
                _errorLabel.text = LocText.GetOr("PopupEditTodoItem_Error_Network", "Ça n'a pas marché. Vérifie ta connexion et réessaie.");
        }

        /// <summary>
        /// The cached list is removed only after the server confirms, so a failed request leaves
        /// the local lists as they were.
        /// </summary>
        private IEnumerator DeleteTodoListEnum(Action<bool> onResult = null)
        {
            var token = AppManager.instance.userManager.token;
            var ws = new WebServices.WebServiceApiTodoDeleteList(token, _todoList.id);
            yield return ws.Run();

            if (!ws.hasFailed)
            {
                AppManager.instance.userManager.todoLists.RemoveTodoList(_todoList);
                onResult?.Invoke(true);
            }
            else
            {
                onResult?.Invoke(false);
            }
        }

        /// <summary>
        /// Sends the current field values for the existing id. On success the server's version
        /// replaces _todoList and is passed to UpdateTodoList before the callback runs, so
        /// listeners receive the saved data rather than the local edits.
        /// </summary>
        private IEnumerator UpdateTodoListEnum(Action<UserTodoLists.TodoList> onResult = null)
        {
            var token = AppManager.instance.userManager.token;
            var ws = new WebServices.WebServiceApiTodoUpdateList(token, _todoList.id, _name, _desc, _eventId, null, _isImportant);
            yield return ws.Run();

            if (!ws.hasFailed)
            {
                _todoList = new UserTodoLists.TodoList(ws.GetResultAsDic());
                AppManager.instance.userManager.todoLists.UpdateTodoList(_todoList);
                onResult?.Invoke(_todoList);
            }
            else
            {
                onResult?.Invoke(null);
            }
		}

        /// <summary>
        /// Creates the list on the server and appends the instance built from the response to the
        /// cached lists; _todoList stays null, so the popup remains in create mode until it closes.
        /// </summary>
        private IEnumerator AddTodoListEnum(Action<UserTodoLists.TodoList> onResult = null)
        {
            var token = AppManager.instance.userManager.token;
            var ws = new WebServices.WebServiceApiTodoCreateList(token, _name, _desc, _eventId, null, _isImportant);
            yield return ws.Run();

            if (!ws.hasFailed)
            {
                var todoList = new UserTodoLists.TodoList(ws.GetResultAsDic());
                AppManager.instance.userManager.todoLists.todoLists.Add(todoList);
                onResult?.Invoke(todoList);
            }
            else
            {
                onResult?.Invoke(null);
            }
        }
	}
}
