using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using ExternalTools.Common.UI;
using UnityEngine.Events;
using System;
using App.Managers;
using App.Guides;

namespace App.Popups
{
    public class PopupEditTodoItem : Popup
    {
        /// <summary>
        /// Kinds of change reported through onTodoItemChanged; a relink of a standalone task is
        /// reported as ADDED with the new item.
        /// </summary>
        public enum TodoItemEvent
        {
            ADDED,
            UPDATED,
            DELETED
        }

        [Header("PopupEditTodoItem")]
        [SerializeField] private Button _okButton = null;
	    [SerializeField] private Button _deleteButton = null;
	    [SerializeField] private TextLocalisation _titleLoca = null;
	    [SerializeField] private TMP_InputField _label = null;
	    [SerializeField] private TMP_InputField _desc = null;
	    [SerializeField] private TextMeshProUGUI _errorLabel = null;
	    [SerializeField] private SkinnedToggleIcon _importantToggle = null;

	    // --- Optional event field (standalone mode only) ---
	    [SerializeField] private GameObject _eventFieldRow = null;
	    [SerializeField] private GameObject _eventFieldLabel = null;
	    [SerializeField] private Button _eventButton = null;
	    [SerializeField] private TextMeshProUGUI _eventLabel = null;
	    [SerializeField] private Button _eventClearButton = null;

        /// <summary>
        /// Raised only after the server call succeeds and the local lists are updated. It is set to
        /// null in OnDestroy, so every call uses ?.Invoke.
        /// </summary>
        public UnityEvent<TodoItemEvent, UserTodoLists.TodoItem> onTodoItemChanged = new UnityEvent<TodoItemEvent, UserTodoLists.TodoItem>();

        /// <summary>
        /// Null means the popup is creating a new item; a non-null value means it is editing this
        /// item, and OnOkClicked and delete rely on that.
        /// </summary>
        private UserTodoLists.TodoItem _todoItem = null;
        /// <summary>
        /// Filled only by OnLabelChanged and OnDescChanged, so a name or note is sent only if the
        /// input field raised onValueChanged.
        /// </summary>
        private string _name = null;
        private string _notes = null;
        private string _todoListId = null;
        private bool _isImportant = false;

        // --- Standalone mode state ---
        // When true, the item is a standalone task tied to an event via a
        // hidden todo list (see TodoHiddenList).
        private bool _standaloneMode = false;
        private string _eventId = null;
        /// <summary>
        /// The event link as it was when the popup opened. OnOkClicked compares _eventId to it to
        /// choose between an in-place update and a relink.
        /// </summary>
        private string _originalEventId = null;

        /// <summary>
        /// Set before any save coroutine starts so double taps are ignored. It is cleared only in
        /// ShowSaveError, because on success the popup closes.
        /// </summary>
        private bool _submitting = false;

        /// <summary>
        /// Opens the popup to add an item to an existing visible list. The delete button is hidden
        /// because there is no item yet, and the event row is hidden because only standalone tasks
        /// carry an event link.
        /// </summary>
        public void InitNewTodoItem(string todoListId)
        {
            _todoListId = todoListId;
            _standaloneMode = false;
            _titleLoca.SetId("PopupEditTodoItem_Title_New");
            _deleteButton.gameObject.SetActive(false);
            _isImportant = false;
            if (_importantToggle != null)
                _importantToggle.toggle.SetIsOnWithoutNotify(false);
	        SetEventFieldVisible(false);
        }

        /// <summary>
        /// Open the "add task" popup in standalone mode. Optionally pre-fill
        /// the event link and show the event field.
        /// </summary>
        public void InitNewStandaloneTask(string eventId = null, bool showEventField = false)
        {
            _todoListId = null;
            _standaloneMode = true;
            _eventId = eventId;
            // Both fields start equal. A new task always goes through CreateStandaloneTaskEnum, so
            // this comparison does not matter until the task exists.
            _originalEventId = eventId;
            _titleLoca.SetId("PopupEditTodoItem_Title_New");
            _deleteButton.gameObject.SetActive(false);
            _isImportant = false;
            if (_importantToggle != null)
                _importantToggle.toggle.SetIsOnWithoutNotify(false);
            SetEventFieldVisible(showEventField);
            if (showEventField)
                RefreshEventField();
        }

        /// <summary>
        /// Opens an existing item for editing. Setting the input texts here raises their
        /// onValueChanged listeners from Awake, which copies the values into _name and _notes.
        /// </summary>
        public void EditTodoItem(UserTodoLists.TodoItem item, string todoListId)
        {
            _todoItem = item;
            _todoListId = todoListId;

            _label.text = item.title;
            _desc.text = item.notes;
            _isImportant = item.isImportant;
            if (_importantToggle != null)
                _importantToggle.toggle.SetIsOnWithoutNotify(item.isImportant);

            // Standalone mode is decided by whether the owning list is a hidden list, and the
            // hidden list's eventId becomes both the current and the original link.
            var list = AppManager.instance.userManager.todoLists?.GetTodoListFromId(todoListId);
            _standaloneMode = UserTodoLists.IsHiddenList(list);
	        _eventId = (_standaloneMode && list != null) ? list.eventId : null;
	        _originalEventId = _eventId;
	        SetEventFieldVisible(_standaloneMode);
	        RefreshEventField();
        }

        protected override void Awake()
        {
            base.Awake();

            // Registers the name field and OK button under these keys so guides can point at them.
            GuideAnchors.Register(this, "Name", _label);
            GuideAnchors.Register(this, "Ok", _okButton);

            _okButton.onClick.AddListener(OnOkClicked);
            _deleteButton.onClick.AddListener(OnDeleteClicked);
            _label.onValueChanged.AddListener(OnLabelChanged);
            _desc.onValueChanged.AddListener(OnDescChanged);
            if (_importantToggle != null)
            {
                _importantToggle.toggle.onValueChanged.AddListener(OnImportantChanged);
                if (_importantToggle.label != null)
                    _importantToggle.label.text = LangManager.L.Get("PopupEditTodoItem_Important_Label");
            }
            if (_eventButton != null)
                _eventButton.onClick.AddListener(OnEventFieldClicked);
            if (_eventClearButton != null)
                _eventClearButton.onClick.AddListener(OnEventClearClicked);
        }

        /// <summary>
        /// Removes each listener added in Awake with the same null checks, then drops references so
        /// nothing holds the item or subscribers.
        /// </summary>
        protected override void OnDestroy()
        {
            _okButton.onClick.RemoveListener(OnOkClicked);
            _deleteButton.onClick.RemoveListener(OnDeleteClicked);
            _label.onValueChanged.RemoveListener(OnLabelChanged);
            _desc.onValueChanged.RemoveListener(OnDescChanged);
            if (_importantToggle != null)
                _importantToggle.toggle.onValueChanged.RemoveListener(OnImportantChanged);
            if (_eventButton != null)
                _eventButton.onClick.RemoveListener(OnEventFieldClicked);
            if (_eventClearButton != null)
                _eventClearButton.onClick.RemoveListener(OnEventClearClicked);

            _todoItem = null;
            _todoListId = null;
            onTodoItemChanged = null;

            base.OnDestroy();
        }

        #region EVENT_BUTTONS

        private void OnOkClicked()
        {
            if (_submitting)
                return;

            // _name comes only from the label input. An item opened for editing whose title never
            // reached the field still counts as empty.
            if (string.IsNullOrEmpty(_name))
            {
                _errorLabel.text = LangManager.L.Get("PopupEditTodoItem_Error_Empty");
                return;
            }

            if (_standaloneMode)
            {
                _submitting = true;
                if (_todoItem == null)
                    StartCoroutine(CreateStandaloneTaskEnum());
                else
                {
                    // An unchanged link is saved as a plain field update. A changed or cleared
                    // link needs the item moved to another hidden list, because the link belongs
                    // to the list, not the item.
                    if (_eventId == _originalEventId)
                        StartCoroutine(UpdateTodoItemEnum(OnUpdateTodoItemResult));
                    else
                        StartCoroutine(RelinkStandaloneTaskEnum());
                }
                return;
            }

            if (_todoItem != null)
            {
                _submitting = true;
                StartCoroutine(UpdateTodoItemEnum(OnUpdateTodoItemResult));
            }
            else
            {
                // For a visible list, a new item is refused when the lookup with the entered name
                // and list id returns an item. Only then does the create start.
                UserTodoLists.TodoItem test = AppManager.instance.userManager.todoLists.GetTodoItemFromId(_name, _todoListId);
                if (test != null)
                {
                    _errorLabel.text = LangManager.L.Get("PopupEditTodoItem_Error_Already");
                }
                else
                {
                    _submitting = true;
                    StartCoroutine(CreateTodoItemEnum(OnAddTodoItemResult));
                }
            }
        }

        private void SetEventFieldVisible(bool visible)
        {
            if (_eventFieldRow != null)
                _eventFieldRow.SetActive(visible);
            if (_eventFieldLabel != null)
                _eventFieldLabel.SetActive(visible);
        }

        private void RefreshEventField()
        {
            bool hasEvent = !string.IsNullOrEmpty(_eventId);
            // The event is resolved from the calendar manager only when there is an id. If the id
            // is not found there, the label still shows a generic linked text instead of "none".
            CalendarItem evt = hasEvent ? AppManager.instance.calendarManager.GetItemFromId(_eventId) : null;
            if (_eventLabel != null)
            {
                if (evt != null)
                    _eventLabel.text = evt.GetEventSummaryLine();
                else if (hasEvent)
                    _eventLabel.text = LangManager.L.Get("PopupEditTodoList_Event_Linked");
                else
                    _eventLabel.text = LangManager.L.Get("PopupEditTodoList_Event_None");
            }
            // The clear button shows only while a link exists, so clearing an already empty link
            // is not offered.
            if (_eventClearButton != null)
                _eventClearButton.gameObject.SetActive(hasEvent);
        }

        private void OnEventFieldClicked()
        {
            // Opens the event search as a picker; the chosen event comes back through
            // OnEventPicked.
            var popup = AppManager.instance.popupManager.OpenPopup<PopupAgendaEventSearch>(PopupManager.PopupId.AgendaEventSearch, true);
            popup.InitAsPicker(OnEventPicked);
        }

        private void OnEventPicked(CalendarItem item)
        {
            // A null item keeps the current link unchanged.
            if (item == null)
                return;
            _eventId = item.id;
            RefreshEventField();
        }

        private void OnEventClearClicked()
        {
            // Clearing sets the link to null. When editing, this differs from _originalEventId, so
            // OK relinks the task into whatever hidden list EnsureEnum returns for a null event.
            _eventId = null;
            RefreshEventField();
        }

        /// <summary>Create a new task inside the user's hidden list for the
        /// current _eventId, then tell the parent view.</summary>
        private IEnumerator CreateStandaloneTaskEnum()
        {
            UserTodoLists.TodoList target = null;
            // EnsureEnum hands back the hidden list for the event through the callback. A null
            // list means it could not be found or made, and the save stops with an error.
            yield return TodoHiddenList.EnsureEnum(_eventId, (UserTodoLists.TodoList list) =>
            {
                target = list;
            });
            if (target == null)
            {
                ShowSaveError();
                yield break;
            }

            string token = AppManager.instance.userManager.token;
            var ws = new WebServices.WebServiceApiTodoCreateListItem(token, target.id, _name, _notes, _isImportant);
            yield return ws.Run();
            if (ws.hasFailed)
            {
                ShowSaveError();
                yield break;
            }
            UserTodoLists.TodoItem item = new UserTodoLists.TodoItem(ws.GetResultAsDic());
            // The server response is parsed into a new item and stored under the hidden list id,
            // not _todoListId, which is null for a new standalone task.
            AppManager.instance.userManager.todoLists.UpdateTodoListItem(item, target.id);
            onTodoItemChanged?.Invoke(TodoItemEvent.ADDED, item);
            ClosePopup();
        }

        /// <summary>Move a task between two hidden sub-lists: create in the
        /// destination then destroy in the source. If create fails, original is left.</summary>
        private IEnumerator RelinkStandaloneTaskEnum()
        {
            UserTodoLists.TodoList target = null;
            yield return TodoHiddenList.EnsureEnum(_eventId, (UserTodoLists.TodoList list) =>
            {
                target = list;
            });
            if (target == null)
            {
                ShowSaveError();
                yield break;
            }

            string token = AppManager.instance.userManager.token;
            // The copy is created in the destination list first. If that fails, nothing has been
            // deleted and the original item stays where it was.
            var createWs = new WebServices.WebServiceApiTodoCreateListItem(token, target.id, _name, _notes, _isImportant);
            yield return createWs.Run();
            if (createWs.hasFailed)
            {
                ShowSaveError();
                yield break;
            }
            var deleteWs = new WebServices.WebServiceApiTodoDeleteListItem(token, _todoListId, _todoItem.id);
            // The delete result is checked only after the new item is stored locally. A failed
            // delete keeps the old item in the local lists too, yet the move is still reported and
            // the popup closes.
            yield return deleteWs.Run();

            UserTodoLists.TodoItem newItem = new UserTodoLists.TodoItem(createWs.GetResultAsDic());
            AppManager.instance.userManager.todoLists.UpdateTodoListItem(newItem, target.id);
            if (!deleteWs.hasFailed)
                AppManager.instance.userManager.todoLists.RemoveTodoItem(_todoItem, _todoListId);
            // Reported as ADDED because the item has a new id in a new list. Listeners see the new
            // item, not the removed one.
            onTodoItemChanged?.Invoke(TodoItemEvent.ADDED, newItem);
            ClosePopup();
        }
        private void OnLabelChanged(string name)
        {
            _name = name;
            // Any typing clears the previous validation or network error.
            _errorLabel.text = string.Empty;
        }

        private void OnDescChanged(string name)
        {
            _notes = name;
            _errorLabel.text = string.Empty;
        }

        private void OnImportantChanged(bool value)
        {
            _isImportant = value;
        }

        void OnDeleteClicked()
        {
            // Deletion waits for confirmation; OnDeleteTodoItem runs only when the confirm popup
            // is validated.
            PopupConfirm popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
            popup.SetTitle(LangManager.L.Get("PopupConfirm_DeleteTodoItem_Title"));
            popup.SetBody(LangManager.L.Get("PopupConfirm_DeleteTodoItem_Body"));
            popup.onValidPopup += OnDeleteTodoItem;
        }

        void OnDeleteTodoItem()
        {
            // The same submit lock as OK, so a delete cannot overlap a pending save or another
            // delete.
            if (_submitting)
                return;
            _submitting = true;
            StartCoroutine(DeleteTodoItemEnum(OnDeleteTodoItemResult));
        }

        private void OnDeleteTodoItemResult(bool result)
        {
            if (!result)
            {
                ShowSaveError();
                return;
            }
            // _todoItem is passed after it has been removed from the local lists, so listeners get
            // the item object that was deleted.
            onTodoItemChanged?.Invoke(TodoItemEvent.DELETED, _todoItem);
            ClosePopup();
        }

        private void OnUpdateTodoItemResult(UserTodoLists.TodoItem item)
        {
            if (item == null)
            {
                ShowSaveError();
                return;
            }
            onTodoItemChanged?.Invoke(TodoItemEvent.UPDATED, item);
            ClosePopup();
        }

        private void OnAddTodoItemResult(UserTodoLists.TodoItem item)
        {
            if (item == null)
            {
                ShowSaveError();
                return;
            }
            onTodoItemChanged?.Invoke(TodoItemEvent.ADDED, item);
            ClosePopup();
        }

        /// <summary>
        /// Clears the submit lock so the user can retry, and shows the localised network message or
        /// the built-in text when no key is found.
        /// </summary>
        private void ShowSaveError()
        {
            _submitting = false;
            if (_errorLabel != null)
                _errorLabel.text = LocText.GetOr("PopupEditTodoItem_Error_Network",
                    "Ça n'a pas marché. Vérifie ta connexion et réessaie.");
        }

        #endregion

        #region COROUTINES

        /// <summary>
        /// Removes the item from the local lists only after the server confirms, so on failure the
        /// local state still matches the server.
        /// </summary>
        IEnumerator DeleteTodoItemEnum(Action<bool> onResult = null)
        {
            string token = AppManager.instance.userManager.token;
            var webservice = new WebServices.WebServiceApiTodoDeleteListItem(token, _todoListId, _todoItem.id);
            yield return webservice.Run();
            if (!webservice.hasFailed)
            {
                AppManager.instance.userManager.todoLists.RemoveTodoItem(_todoItem, _todoListId);
                onResult?.Invoke(true);
            }
            else
                onResult?.Invoke(false);
        }

        private IEnumerator UpdateTodoItemEnum(Action<UserTodoLists.TodoItem> onResult = null)
        {
            string token = AppManager.instance.userManager.token;
            // Sends the current name, notes and importance for the existing item id in its current
            // list.
            var ws = new WebServices.WebServiceApiTodoUpdateListItem(token, _todoListId, _todoItem.id, _name, _notes, null, null, _isImportant);
            yield return ws.Run();
            if (!ws.hasFailed)
            {
                UserTodoLists.TodoItem item = new UserTodoLists.TodoItem(ws.GetResultAsDic());
                // The local copy is replaced with the item parsed from the server response, so the
                // caller gets the server's version of the item.
                AppManager.instance.userManager.todoLists.UpdateTodoListItem(item, _todoListId);
                onResult?.Invoke(item);
            }
            else
                onResult?.Invoke(null);
        }

        private IEnumerator CreateTodoItemEnum(Action<UserTodoLists.TodoItem> onResult = null)
        {
            string token = AppManager.instance.userManager.token;
            // Creates the item in the visible list given to InitNewTodoItem, after OnOkClicked has
            // already checked for a duplicate there.
            var ws = new WebServices.WebServiceApiTodoCreateListItem(token, _todoListId, _name, _notes, _isImportant);
            yield return ws.Run();
            if (!ws.hasFailed)
            {
                UserTodoLists.TodoItem item = new UserTodoLists.TodoItem(ws.GetResultAsDic());
                // The created item is added to the local list before the callback, so listeners
                // find it in the lists when they are notified.
                AppManager.instance.userManager.todoLists.UpdateTodoListItem(item, _todoListId);
                onResult?.Invoke(item);
            }
            else
                onResult?.Invoke(null);
        }
        #endregion
    }
}
