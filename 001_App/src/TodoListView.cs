using App;
using App.Guides;
using App.Managers;
using App.Popups;
using App.UI;
using App.Views;
using App.WebServices;
using DG.Tweening;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static App.Popups.PopupEditTodoItem;


/// <summary>
/// One list card: builds a task row per item passing the filter, handles add/edit popups, drag
/// reordering, and server-confirmed done toggles, and reports deletion and completion changes
/// upward.
/// </summary>
public class TodoListView : MonoBehaviour
{
    public enum TodoListEvent
    {
        DELETE_VIEW,
        COMPLETION_CHANGED   // a task's Done state changed, or the list was edited (its place may change)
    }

    public enum ItemFilter
    {
        All,
        ActiveOnly,
        DoneOnly
    }

    [SerializeField] TextMeshProUGUI _label;
    [SerializeField] RectTransform _viewsRT;
    [SerializeField] TodoItemView _viewPrefab;
    [SerializeField] RetractableCategory _rectractableCat;
    [SerializeField] Button _addItemButton;
    [SerializeField] Button _editButton;
    [SerializeField] Transform _addItemTr;
    [SerializeField] GameObject _datePartGo;
    [SerializeField] TextMeshProUGUI _dateLabel;
    [SerializeField] VerticalLayoutGroup _mainVerticalLayout;
    [SerializeField] ReorderableList _reorderList;
    [SerializeField] ReorderableRowHandle _listDragHandle;
    [SerializeField] ReorderModeTrigger _listModeTrigger;
    [SerializeField] GameObject _importantIcon;

    public UnityEvent<TodoListEvent, TodoListView> onTodoListEvent;

    public string id { get; private set; }

    public ReorderableRowHandle listDragHandle { get { return _listDragHandle; } }
    public ReorderModeTrigger listModeTrigger { get { return _listModeTrigger; } }

    bool _canEdit;
    List<TodoItemView> _views;
    UserTodoLists.TodoList _todoList;
    bool _insideAgenda;
    bool _expand;
    ItemFilter _itemFilter;
    bool _headerHidden;
    string _perTaskEventLine;

    /// <summary>
    /// Order matters: UpdateTodoList must run before rows are built, because it sets _todoList and
    /// _perTaskEventLine, which AddView hands to every row.
    /// </summary>
    public void Init(UserTodoLists.TodoList todoList, bool canEdit = false, bool expand = true, bool insideAgenda = false, ItemFilter itemFilter = ItemFilter.All)
    {
        _insideAgenda = insideAgenda;
        _canEdit = canEdit;
        _expand = expand;
        _itemFilter = itemFilter;
        UpdateTodoList(todoList);

        if (_views != null)
        {
            foreach (TodoItemView oldView in _views)
                Destroy(oldView.gameObject);
            _views.Clear();
        }

        if (_reorderList != null)
        {
            // Init may run again on the same view, so registered rows are cleared before new ones
            // are added.
            _reorderList.ClearRows();
            // Hidden event lists are positionally locked → not reorderable.
            bool lockedPositions = UserTodoLists.IsHiddenList(_todoList) && !string.IsNullOrEmpty(_todoList.eventId);
            _reorderList.SetEnabled(canEdit && !lockedPositions);
            _reorderList.onReordered = OnItemsReordered;
            _reorderList.onCommit = CommitItemsReorder;
        }

        if (todoList.items != null)
        {
            foreach (UserTodoLists.TodoItem item in todoList.items)
            {
                // Rows are built only for items that pass the filter, so _views indexes differ
                // from _todoList.items indexes whenever the filter is not All.
                if (_itemFilter == ItemFilter.ActiveOnly && item.isDone)
                    continue;
                if (_itemFilter == ItemFilter.DoneOnly && !item.isDone)
                    continue;
                AddView(item);
            }
        }


        // Keeps the "add task" row below the task rows that were just instantiated.
        _addItemTr.SetAsLastSibling();

        _editButton.gameObject.SetActive(canEdit);
        _addItemButton.gameObject.SetActive(canEdit);
        _rectractableCat.SetEditable(canEdit);
    }

    public void RegisterNewListAnchors()
    {
        GuideAnchors.RegisterAs(this, "MenuWidgetToDoLists", "NewListAddTask", _addItemButton);
        GuideAnchors.RegisterList(this, "NewListTasks", _viewsRT, "MenuWidgetToDoLists");
    }

    /// <summary>
    /// Hides the list name + its expand chrome (RetractableCategory children) and
    /// collapses the list header height, so only the task rows show. Task rows
    /// always stay visible. Called AFTER Init and before use.
    /// </summary>
    public void SetHeaderHidden(bool hidden)
    {
        _headerHidden = hidden;
        if (_rectractableCat == null)
            return;
        // Hide all of the toggle's children.
        Transform header = _rectractableCat.transform;
        // This loop also hides the header children that Init may have turned on, such as the edit
        // button.
        for (int i = 0; i < header.childCount; i++)
            header.GetChild(i).gameObject.SetActive(!hidden);
        var tl = _rectractableCat.GetComponent<LayoutElement>();
        if (tl != null)
            tl.preferredHeight = hidden ? 0f : 120f;
        if (_addItemTr != null)   // "add task" row belongs to the header too
            _addItemTr.gameObject.SetActive(!hidden && _canEdit);
        // Hidden header also drops the items container's 24px vertical padding (it
        // exists only to separate rows from the header) so tasks sit flush at the top.
        if (_viewsRT != null)
        {
            var viewsVl = _viewsRT.GetComponent<VerticalLayoutGroup>();
            if (viewsVl != null)
                viewsVl.padding = new RectOffset(viewsVl.padding.left, viewsVl.padding.right,
                    hidden ? 0 : 24, hidden ? 0 : 24);
        }
        // The outer main layout's spacing was set before the header rows were
        // hidden, leaving a dead gap above the task rows. Collapse it.
        if (hidden && _mainVerticalLayout != null)
            _mainVerticalLayout.spacing = 0f;
    }

    void OnEnable()
    {
        StartCoroutine(InitExpandEnum());
    }

    /// <summary>
    /// Waits one frame so the freshly instantiated rows exist before the layout is rebuilt;
    /// otherwise Expand/Retract would measure an empty container.
    /// </summary>
    IEnumerator InitExpandEnum()
    {
        yield return null;
        LayoutRebuilder.ForceRebuildLayoutImmediate(_viewsRT);
        if (_expand)
            _rectractableCat.Expand();
        else
            _rectractableCat.Retract();
    }

    #region Item views

    /// <summary>
    /// Creates _views on first use, so a list with no rows keeps _views null and the handlers that
    /// use it check for null first.
    /// </summary>
    void AddView(UserTodoLists.TodoItem item)
    {
        if (_views == null)
            _views = new List<TodoItemView>();

        TodoItemView view = Instantiate(_viewPrefab, _viewsRT);
        view.Init(item, _todoList.id, _canEdit, _perTaskEventLine);
        view.onTodoItemViewEvent.AddListener(OnTodoItemViewEvent);
        _views.Add(view);

        // Rows without a drag handle still show but cannot be dragged.
        if (_reorderList != null && view.dragHandle != null)
            _reorderList.RegisterRow(view.dragHandle, view.modeTrigger);
    }

    #endregion

    #region Reorder items handlers

    /// <summary>
    /// Called during a drag with indexes into the shown rows; out-of-range or equal indexes are
    /// ignored. Only the local cache is updated here, and the server is written in
    /// CommitItemsReorder.
    /// </summary>
    void OnItemsReordered(int from, int to)
    {
        if (_views == null || from == to)
            return;
        if (from < 0 || to < 0 || from >= _views.Count || to >= _views.Count)
            return;
        // Remove then insert at the target index, e.g. [A,B,C] with from=0, to=2 gives [B,C,A].
        TodoItemView moved = _views[from];
        _views.RemoveAt(from);
        _views.Insert(to, moved);
        // Keep the cached list order in step so other surfaces
        // render the new order immediately.
        _todoList.ReorderItems(BuildFullItemOrder());
    }

    /// <summary>
    /// Sends the whole order once, when the reorder ends, rather than once per move.
    /// </summary>
    void CommitItemsReorder()
    {
        if (_views == null)
            return;
        StartCoroutine(ReorderItemsEnum(BuildFullItemOrder()));
    }

    /// <summary>
    /// The list's FULL item-id order. A filtered view only owns part of it, so the
    /// unshown items are re-appended in their stored order. Active view → done items
    /// are the tail remainder; Done view → active items lead.
    /// </summary>
    List<string> BuildFullItemOrder()
    {
        var shown = new List<string>();
        if (_views != null)
        {
            foreach (TodoItemView v in _views)
                shown.Add(v.item.id);
        }
        // The All filter shows every item, so the shown order is already the full order.
        if (_itemFilter == ItemFilter.All || _todoList == null || _todoList.items == null)
            return shown;

        var active = new List<string>();
        var done = new List<string>();
        if (_itemFilter == ItemFilter.ActiveOnly)
        {
            active = shown;
            foreach (UserTodoLists.TodoItem it in _todoList.items)
                if (it.isDone)
                    done.Add(it.id);
        }
        else
        {
            done = shown;
            foreach (UserTodoLists.TodoItem it in _todoList.items)
                if (!it.isDone)
                    active.Add(it.id);
        }
        // Active ids always come before done ids. With ActiveOnly shown [B,A] and stored done
        // items [C], the result is [B,A,C].
        var full = new List<string>(active);
        full.AddRange(done);
        return full;
    }

    IEnumerator ReorderItemsEnum(List<string> orderedIds)
    {
        string token = AppManager.instance.userManager.token;
        WebServiceApiTodoReorderItems ws = new WebServiceApiTodoReorderItems(token, _todoList.id, orderedIds);
        // A failure is only logged: the local order stays as moved and is not rolled back.
        yield return ws.Run();
        if (ws.hasFailed)
            Debug.LogWarning($"[TodoListView] Item reorder commit failed. err={ws.error}");
    }
    #endregion

    void OnTodoItemViewEvent(TodoItemView view, TodoItemView.TodoItemViewEvent viewEvent, bool isDone)
    {
        // Row events are ignored on read-only lists.
        if (!_canEdit)
            return;
        switch (viewEvent)
        {
            case TodoItemView.TodoItemViewEvent.DELETE_VIEW:
                // _views is not null here, because a row can only send events once AddView has
                // created it.
                _views.Remove(view);
                Destroy(view.gameObject);
                // Header is hidden: the tile disappears once its last task is gone.
                if (_headerHidden && _views.Count == 0)
                {
                    // The card is hidden before the parent is told, so it does not show empty
                    // meanwhile.
                    gameObject.SetActive(false);
                    onTodoListEvent?.Invoke(TodoListEvent.DELETE_VIEW, this);
                }
                break;
            case TodoItemView.TodoItemViewEvent.CHANGE_IS_DONE:
                StartCoroutine(UpdateTodoItemEnum(view, isDone));
                break;
        }
    }


    public void UpdateTodoList(UserTodoLists.TodoList todoList)
    {
        _todoList = todoList;
        this.id = todoList.id;
        if (_importantIcon != null)
            _importantIcon.SetActive(todoList.isImportant);
        // The per-list description is the user's own text and rides appended to the title
        // ("Courses ce soir (acheter l'apéro)") so it reads in one place.
        if (!string.IsNullOrEmpty(todoList.description))
            _label.text = todoList.title + " (" + todoList.description + ")";
        else
            _label.text = todoList.title ?? "";
        bool hasPerList = false;
        _perTaskEventLine = null;
        // Inside the agenda the event is already the context, so the date line is left out.
        if (todoList.eventId != null && !_insideAgenda)
        {
            CalendarItem item = AppManager.instance.calendarManager.GetItemFromId(todoList.eventId);
            if (item != null)
            {
                string line = item.GetEventSummaryLine();
                _dateLabel.text = line;
                hasPerList = true;
                // Hidden event lists pass the event line down to each task row.
                if (UserTodoLists.IsHiddenList(todoList))
                    _perTaskEventLine = line;
            }
        }

        _datePartGo.SetActive(hasPerList);
        // 48 is the gap kept between the date part and the rest of the card; with no date part the
        // gap is 0.
        _mainVerticalLayout.spacing = hasPerList ? 48 : 0;
    }


    void OnAddItemClicked()
    {
        PopupEditTodoItem popup = AppManager.instance.popupManager.OpenPopup<PopupEditTodoItem>(PopupManager.PopupId.EditTodoItem, true);
        popup.InitNewTodoItem(_todoList.id);
        popup.onTodoItemChanged.AddListener(OnTodoItemEvent);
    }

    void OnTodoItemEvent(TodoItemEvent todoItemEvent, UserTodoLists.TodoItem item)
    {
        switch (todoItemEvent)
        {
            case TodoItemEvent.ADDED:
                _todoList.UpdateTodoItem(item); // the popup adds it to the cached list, which may be another copy
                AddView(item);
                _addItemTr.SetAsLastSibling();
                break;
        }
    }



    void OnEditClicked()
    {
        // Leaving reorder mode first persists the new order (the edit button is hidden
        // while reordering, but a reorder may still have been committed just before).
        ReorderableList.CommitActive();
        PopupEditTodoList popup = AppManager.instance.popupManager.OpenPopup<PopupEditTodoList>(PopupManager.PopupId.EditTodoList, true);
        popup.EditTodoList(_todoList);
        popup.onTodoListChanged.AddListener(OnTodoListEvent);
    }

    void OnTodoListEvent(PopupEditTodoList.TodoListEvent todoListEvent, UserTodoLists.TodoList todoList)
    {
        switch (todoListEvent)
        {
            case PopupEditTodoList.TodoListEvent.UPDATED:
                UpdateView(todoList);
                // An edit can move the list elsewhere (another event or none): the parent rebuilds.
                onTodoListEvent?.Invoke(TodoListEvent.COMPLETION_CHANGED, this);
                break;
            case PopupEditTodoList.TodoListEvent.DELETED:
                onTodoListEvent?.Invoke(TodoListEvent.DELETE_VIEW, this);
                break;
        }
    }


    void UpdateView(UserTodoLists.TodoList todoList)
    {
        UpdateTodoList(todoList);
    }

    IEnumerator UpdateTodoItemEnum(TodoItemView view, bool selected)
    {
        // Read before the request so that after the ack we can tell whether the whole list just
        // became completed or stopped being completed.
        bool wasCompleted = _todoList.IsCompleted();
        string token = AppManager.instance.userManager.token;
        WebServiceApiTodoUpdateListItem ws = new WebServiceApiTodoUpdateListItem(token, _todoList.id, view.item.id, view.item.title, view.item.notes, selected, _todoList.eventId, view.item.isImportant);
        // The done-circle visually settles on SERVER ack, never on click: the row shows a
        // spinner while the request is in flight, and reverts if it fails.
        view.SetBusy(true);
        yield return ws.Run();
        // The view may have been destroyed while the request was in flight; a destroyed Unity
        // object compares equal to null.
        if (view != null)
            view.SetBusy(false);
        if (ws.hasFailed)
        {
            if (view != null)
                view.SetSelected(view.item.isDone);   // snap back to the last server-acked state
            PopupInfo err = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
            if (err != null)
            {
                err.SetTitle(null);
                err.SetBody(LocText.GetOr("PopupEditTodoItem_Error_Network", "Ça n'a pas marché. Vérifie ta connexion et réessaie."));
            }
            yield break;
        }
        // After success, view is dereferenced without a null check.
        view.SetSelected(selected);
        view.item.SetDone(selected);

        // The manager may hold its own copy of the item (not the one held by this view),
        // so mirror the acked state onto it as well.
        UserTodoLists.TodoItem managerItem = AppManager.instance.userManager.todoLists?.GetTodoListFromId(_todoList.id)?.GetTodoItemFromId(view.item.id);
        if (managerItem != null && managerItem != view.item)
            managerItem.SetDone(selected);

        // Hidden event lists never trigger the whole-list "task completed" popup;
        // just let the parent view recount the badge.
        if (UserTodoLists.IsHiddenList(_todoList))
        {
            onTodoListEvent?.Invoke(TodoListEvent.COMPLETION_CHANGED, this);
            yield break;
        }

        // Early return if completion status has not changed
        bool isCompleted = _todoList.IsCompleted();
        // Tells the parent only when the list's completed state changed, e.g. ticking the last
        // open task, or unticking a task in a finished list.
        if (wasCompleted == isCompleted)
            yield break;

        if (isCompleted)
        {
            PopupInfo popup = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
            popup.SetTitle(LangManager.L.Get("Popup_TodoListCompleted_Title"));
            popup.SetBody(LangManager.L.Get("Popup_TodoListCompleted_Body").Replace("%TITLE%", _todoList.title));
        }

        onTodoListEvent?.Invoke(TodoListEvent.COMPLETION_CHANGED, this);
    }

    #region Unity

    void Awake()
    {
        _addItemButton.onClick.AddListener(OnAddItemClicked);
        GuideAnchors.RegisterAs(this, "MenuWidgetToDoLists", "AddTask", _addItemButton);
        _editButton.onClick.AddListener(OnEditClicked);
    }

    void OnDestroy()
    {
        _addItemButton.onClick.RemoveListener(OnAddItemClicked);
        _editButton.onClick.RemoveListener(OnEditClicked);
        // Drops the row references so no handler keeps using rows that are being destroyed.
        _views = null;
    }

    #endregion
}
