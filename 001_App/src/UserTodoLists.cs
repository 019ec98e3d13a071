using System.Collections.Generic;
using System.Linq;
using ExternalTools.Common.Tools;

public class UserTodoLists
{
    //-----------------------------------------------------------------------------------------------------------------------------------------------------------

    public class TodoItem
    {
        //-------------------------------------------------------------------------------------------------------------------------------

        public const string KEY_ID          = "id";
        public const string KEY_TITLE       = "title";
        public const string KEY_NOTES       = "notes";
        public const string KEY_IS_DONE     = "is_done";
        public const string KEY_POSITION    = "position";
        public const string KEY_IS_IMPORTANT = "is_important";

        /// <summary>
        /// Setters are private, so outside code changes an item only through UpdateData or the Set
        /// methods below.
        /// </summary>
        public string id { get; private set; }
        public string title { get; private set; }
        public string notes { get; private set; }
        public bool   isDone { get; private set; }
        public int    position { get; private set; }
        public bool   isImportant { get; private set; }

        //-------------------------------------------------------------------------------------------------------------------------------

        public TodoItem(Dictionary<string, object> dic)
        {
            // Fills every field from the payload. A null dictionary leaves all fields at their
            // defaults.
            UpdateData(dic);
        }


        //-------------------------------------------------------------------------------------------------------------------------------

        public void UpdateData(Dictionary<string, object> dic)
        {
            // A null payload is ignored, so the earlier values survive. With a non-null payload
            // every field is overwritten with whatever DicTools reads for its key.
            if (dic == null) return;

            id              = DicTools.GetValueString(dic, KEY_ID);
            title           = DicTools.GetValueString(dic, KEY_TITLE);
            notes           = DicTools.GetValueString(dic, KEY_NOTES);
            isDone          = DicTools.GetValueBool(dic, KEY_IS_DONE);
            position        = DicTools.GetValueInt32(dic, KEY_POSITION);
            isImportant     = DicTools.GetValueBool(dic, KEY_IS_IMPORTANT);
        }

        //-------------------------------------------------------------------------------------------------------------------------------

        public void SetDone(bool done)
        {
            isDone = done;
        }

        //-------------------------------------------------------------------------------------------------------------------------------

        public void SetPosition(int newPosition)
        {
            position = newPosition;
        }

        //-------------------------------------------------------------------------------------------------------------------------------

        public void SetImportant(bool important)
        {
            isImportant = important;
        }
    }


    //-----------------------------------------------------------------------------------------------------------------------------------------------------------

    public class TodoList
    {
        //-------------------------------------------------------------------------------------------------------------------------------

        public const string KEY_ID           = "id";
        /// <summary>
        /// KEY_ITEMS is only acted on when the key is present, which lets a payload update a list's
        /// fields without touching its items.
        /// </summary>
        public const string KEY_TITLE        = "title";
        public const string KEY_DESC         = "description";
        public const string KEY_EVENT_ID     = "calendar_event_id";
        public const string KEY_ITEMS        = "items";
        public const string KEY_POSITION     = "position";
        public const string KEY_SCOPE        = "scope";
        public const string KEY_IS_IMPORTANT = "is_important";

        /// <summary>
        /// items stays null until a payload with KEY_ITEMS arrives or UpdateTodoItem creates it, so
        /// readers check it for null.
        /// </summary>
        public string                id { get; private set; }
        public string                title { get; private set; }
        public string                description { get; private set; }
        public string                eventId { get; private set; }
        public int                   position { get; private set; }
        public bool                  isImportant { get; private set; }
        public List<TodoItem>        items { get; private set; }
        public string                scope { get; private set; }

        /// <summary>
        /// True only for the scope strings "all" and "this_and_following"; a null, empty or other
        /// scope gives false.
        /// </summary>
        public bool isSeriesScope => scope == "all" || scope == "this_and_following";

        //-------------------------------------------------------------------------------------------------------------------------------

        public TodoList(Dictionary<string, object> dic)
        {
            UpdateData(dic);
        }

        //-------------------------------------------------------------------------------------------------------------------------------

        public void UpdateData(Dictionary<string, object> dic)
        {
            // Scalar fields are always overwritten from the payload, while items are merged only
            // when the items key exists.
            if (dic == null) return;

            id          = DicTools.GetValueString(dic, KEY_ID);
            title       = DicTools.GetValueString(dic, KEY_TITLE);
            description = DicTools.GetValueString(dic, KEY_DESC);
            eventId     = DicTools.GetValueString(dic, KEY_EVENT_ID);
            position    = DicTools.GetValueInt32(dic, KEY_POSITION);
            scope       = DicTools.GetValueString(dic, KEY_SCOPE);
            isImportant = DicTools.GetValueBool(dic, KEY_IS_IMPORTANT);

            // A present key whose value DicTools reads back as null reaches RefreshItems as null,
            // and that clears every item.
            if (dic.ContainsKey(KEY_ITEMS))
            {
                var itemsList = DicTools.GetValueList(dic, KEY_ITEMS);
                RefreshItems(itemsList);
            }
        }

        /// <summary>
        /// Merges the incoming item dictionaries into the current items by id. Entries that are not
        /// Dictionary&lt;string, object&gt; are skipped.
        /// </summary>
        private void RefreshItems(List<object> itemList)
        {
            if (items == null)
                items = new List<TodoItem>();

            if (itemList == null)
            {
                items.Clear();
                return;
            }

            // Only non-empty ids are recorded here. An item with a null or empty id is added by
            // the loop below and then removed by the prune step, so it does not survive a refresh.
            HashSet<string> incomingIds = new HashSet<string>();
            foreach (var itemObj in itemList)
            {
                if (itemObj is Dictionary<string, object> itemDic)
                {
                    string itemId = DicTools.GetValueString(itemDic, KEY_ID);
                    if (!string.IsNullOrEmpty(itemId)) incomingIds.Add(itemId);

                    // An existing item is updated in place, so references to it remain valid. If
                    // two incoming entries share an id, the second one updates the object created
                    // for the first.
                    TodoItem existing = GetTodoItemFromId(itemId);
                    if (existing != null)
                        existing.UpdateData(itemDic);
                    else
                        items.Add(new TodoItem(itemDic));
                }
            }

            // Iterates backwards so that RemoveAt does not shift the indices still to be visited.
            // Any cached item whose id was not in the payload is dropped.
            for (int i = items.Count - 1; i >= 0; i--)
                if (!incomingIds.Contains(items[i].id))
                    items.RemoveAt(i);
            // Sorting comes last, so items appended in payload order end up ordered by their
            // position values.
            SortItemsByPosition();
        }

        /// <summary>
        /// Replaces items with a new sorted list, so a reference to items taken before this call no
        /// longer tracks the list. OrderBy is stable, so items with equal positions keep their
        /// relative order.
        /// </summary>
        public void SortItemsByPosition()
        {
            if (items != null)
                items = items.OrderBy(it => it.position).ToList();
        }

        /// <summary>
        /// Assigns each listed id its index as the new position: for ids ["b", "a"], b gets 0 and a
        /// gets 1. Unknown ids are skipped. Items missing from orderedIds keep their old positions
        /// and may tie with the new ones.
        /// </summary>
        public void ReorderItems(List<string> orderedIds)
        {
            if (orderedIds == null || items == null) return;
            for (int i = 0; i < orderedIds.Count; i++)
                GetTodoItemFromId(orderedIds[i])?.SetPosition(i);
            SortItemsByPosition();
        }

        //-------------------------------------------------------------------------------------------------------------------------------

        public void SetPosition(int newPosition)
        {
            position = newPosition;
        }

        //-------------------------------------------------------------------------------------------------------------------------------

        public void SetImportant(bool important)
        {
            isImportant = important;
        }

        /// <summary>
        /// Returns null for an empty id without scanning, so items without an id can never be found
        /// by id.
        /// </summary>
        public TodoItem GetTodoItemFromId(string id)
        {
            if (items == null || string.IsNullOrEmpty(id)) return null;
            foreach (TodoItem item in items)
                if (item.id == id) return item;
            return null;
        }

        public TodoItem GetTodoItemFromName(string name)
        {
            if (items != null)
                foreach (TodoItem item in items)
                    if (item.title == name) return item;
            return null;
        }

        public void RemoveTodoItem(TodoItem item)
        {
            // Swaps in the cached instance with the same id. A different object carrying the same
            // id therefore removes the cached item, and when nothing matches, the object passed in
            // is removed by reference.
            if (item != null) item = GetTodoItemFromId(item.id) ?? item;
            if (item != null && items != null && items.Contains(item)) items.Remove(item);
        }

        /// <summary>
        /// Replaces the cached item that has the same id, or appends when there is none. An item
        /// with an empty id is always appended. The list is not re-sorted afterwards.
        /// </summary>
        public void UpdateTodoItem(TodoItem item)
        {
            if (item == null) return;
            if (items == null) { items = new List<TodoItem> { item }; return; }
            int idx = string.IsNullOrEmpty(item.id) ? -1 : items.FindIndex(i => i != null && i.id == item.id);
            if (idx >= 0) items[idx] = item;
            else items.Add(item);
        }

        /// <summary>
        /// True only when at least one item exists and every item is done. A null or empty list
        /// gives false.
        /// </summary>
        public bool IsCompleted()
        {
            if (items != null && items.Count > 0)
            {
                foreach (TodoItem item in items)
                    if (!item.isDone)
                        return false;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts the items whose done flag equals done, so CountItems(true) plus CountItems(false)
        /// equals the total item count.
        /// </summary>
        public int CountItems(bool done)
        {
            int count = 0;
            if (items != null)
                foreach (TodoItem item in items)
                    if (item.isDone == done) count++;

            return count;
        }
    }


    //-------------------------------------------------------------------------------------------------------------------------------

    public const string GLOBAL_TODOLIST_TITLE = "__global_tasks__";

    private List<TodoList> _todoLists;
    public List<TodoList> todoLists
    {
        get { return _todoLists; }
    }

    public UserTodoLists(List<object> todoLists)
    {
        _todoLists = new List<TodoList>();
        Refresh(todoLists);
    }

    public void Refresh(List<object> todoLists)
    {
        if (_todoLists == null) _todoLists = new List<TodoList>();
        // Lists with a null or empty id are never recorded here, so the prune step below drops
        // them even right after they were added.
        HashSet<string> incomingIds = new HashSet<string>();

        if (todoLists != null)
            foreach (var tlDic in todoLists)
                if (tlDic is Dictionary<string, object> dic)
                {
                    string listId = DicTools.GetValueString(dic, TodoList.KEY_ID);
                    if (!string.IsNullOrEmpty(listId)) incomingIds.Add(listId);

                    TodoList cachedList = GetTodoListFromId(listId);
                    if (cachedList != null)
                        cachedList.UpdateData(dic);
                    else
                        _todoLists.Add(new TodoList(dic));
                }

        // Backward iteration keeps the remaining indices valid during RemoveAt.
        for (int i = _todoLists.Count - 1; i >= 0; i--)
            if (!incomingIds.Contains(_todoLists[i].id))
                _todoLists.RemoveAt(i);

        // Re-sorts the whole cache by position after the merge.
        SortListsByPosition();
    }

    /// <summary>
    /// Stable OrderBy into a new list, so lists with equal positions keep their current relative
    /// order.
    /// </summary>
    private void SortListsByPosition()
    {
        if (_todoLists != null)
            _todoLists = _todoLists.OrderBy(l => l.position).ToList();
    }

    /// <summary>
    /// Gives each listed id its index as position, then re-sorts. The order is applied to the lists
    /// that match orderedIds, whatever their eventId.
    /// </summary>
    public void ReorderListsInScope(string eventId, List<string> orderedIds)
    {
        if (orderedIds == null) return;
        for (int i = 0; i < orderedIds.Count; i++)
            GetTodoListFromId(orderedIds[i])?.SetPosition(i);
        SortListsByPosition();
    }

    //-------------------------------------------------------------------------------------------------------------------------------

    public void UpdateTodoList(TodoList todoList)
    {
        // A null argument is ignored.
        if (todoList == null) return;

        // Only replaces a list already cached under the same id; a list with an unknown id is not
        // added.
        TodoList cachedList = GetTodoListFromId(todoList.id);

        // The old instance is removed and the new one appended at the end without re-sorting, so
        // the new list sits last until the next sort.
        if (cachedList != null)
        {
            RemoveTodoList(cachedList);
            _todoLists.Add(todoList);
        }
    }

    public void RemoveTodoList(TodoList todoList)
    {
        // Swaps in the cached instance with the same id, so a different object carrying that id
        // still removes the cached list. A null argument or empty id is checked by reference only.
        if (!string.IsNullOrEmpty(todoList?.id)) todoList = GetTodoListFromId(todoList.id) ?? todoList;
        if (_todoLists.Contains(todoList)) _todoLists.Remove(todoList);
    }


    //-------------------------------------------------------------------------------------------------------------------------------

    public TodoList GetTodoListFromId(string id)
    {
        // Returns the first list whose id equals id. A null id matches a cached list whose id is
        // also null.
        foreach (TodoList todo in _todoLists)
            if (todo.id == id)
                return todo;

        return null;
    }

    public TodoList GetTodoListFromName(string name)
    {
        foreach (TodoList todo in _todoLists)
            if (todo.title == name)
                return todo;

        return null;
    }


    /// <summary>
    /// Returns only the first list with this eventId; GetTodoListsFromEvent returns them all. A
    /// null eventId matches lists that have no event.
    /// </summary>
    public TodoList GetTodoListFromEvent(string eventId)
    {
        foreach (TodoList todo in _todoLists)
            if (todo.eventId == eventId)
                return todo;

        return null;
    }

    public List<TodoList> GetTodoListsFromEvent(string eventId)
    {
        var result = new List<TodoList>();
        // An empty eventId returns an empty list instead of the lists without an event.
        if (string.IsNullOrEmpty(eventId)) return result;
        foreach (TodoList todo in _todoLists)
            if (todo.eventId == eventId)
                result.Add(todo);
        return result;
    }

    /// <summary>
    /// Checks whether another list in the same event scope already uses this title, skipping the
    /// list with id excludeListId, for example the list being renamed.
    /// </summary>
    public bool HasListWithTitleInScope(string title, string eventId, string excludeListId = null)
    {
        // Null and empty eventIds are normalised to null on both sides, so lists with no event
        // share a single scope whether their eventId is null or "".
        string target = string.IsNullOrEmpty(eventId) ? null : eventId;
        foreach (TodoList todo in _todoLists)
        {
            if (excludeListId != null && todo.id == excludeListId) continue;
            string cur = string.IsNullOrEmpty(todo.eventId) ? null : todo.eventId;
            if (target != cur) continue;
            if (todo.title == title) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns baseTitle when it is free in the scope. Otherwise it tries numbered suffixes: if
    /// "Groceries" and "Groceries (2)" are taken, the result is "Groceries (3)".
    /// </summary>
    public string FindAvailableTitleInScope(string baseTitle, string eventId, string excludeListId = null)
    {
        if (!HasListWithTitleInScope(baseTitle, eventId, excludeListId)) return baseTitle;

        // Tries suffixes 2 through 999, with one scope scan per attempt.
        for (int n = 2; n < 1000; n++)
        {
            string candidate = $"{baseTitle} ({n})";
            if (!HasListWithTitleInScope(candidate, eventId, excludeListId)) return candidate;
        }

        // After all 998 suffixes are taken, it falls back to the first four characters of a new
        // GUID, which is not checked for a clash.
        return baseTitle + " (" + System.Guid.NewGuid().ToString().Substring(0, 4) + ")";
    }

    /// <summary>
    /// The global container is the list that has no event and carries the reserved title. Returns
    /// null until such a list has come in through Refresh.
    /// </summary>
    public TodoList GetGlobalTodoList()
    {
        foreach (TodoList todo in _todoLists)
            if (string.IsNullOrEmpty(todo.eventId) && todo.title == GLOBAL_TODOLIST_TITLE)
                return todo;

        return null;
    }

    /// <summary>
    /// Static and based on the title alone, so a list with the reserved title is hidden whatever
    /// its event.
    /// </summary>
    public static bool IsHiddenList(TodoList list)
    {
        return list != null && list.title == GLOBAL_TODOLIST_TITLE;
    }

    /// <summary>
    /// An empty eventId falls back to the global container. Otherwise it returns the reserved-title
    /// list tied to this event, or null.
    /// </summary>
    public TodoList GetGlobalTodoListForEvent(string eventId)
    {
        if (string.IsNullOrEmpty(eventId)) return GetGlobalTodoList();
        foreach (TodoList todo in _todoLists)
            if (todo.eventId == eventId && todo.title == GLOBAL_TODOLIST_TITLE)
                return todo;

        return null;
    }

    /// <summary>
    /// Despite the name, this matches the item by title within the given list. Returns null when
    /// the list id is not cached.
    /// </summary>
    public TodoItem GetTodoItemFromId(string name, string todoListId)
    {
        TodoList todo = GetTodoListFromId(todoListId);
        if (todo != null)
            return todo.GetTodoItemFromName(name);

        return null;
    }

    public void RemoveTodoItem(TodoItem item, string todoListId)
    {
        TodoList todo = GetTodoListFromId(todoListId);
        if (todo != null)
            todo.RemoveTodoItem(item);
    }

    public void UpdateTodoListItem(TodoItem item, string todoListId)
    {
        TodoList todo = GetTodoListFromId(todoListId);
        if (todo != null)
            todo.UpdateTodoItem(item);
    }
}
