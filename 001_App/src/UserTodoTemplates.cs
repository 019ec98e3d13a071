using System.Collections.Generic;
using ExternalTools.Common.Tools;

public class UserTodoTemplates
{
    //-----------------------------------------------------------------------------------------------------------------------------------------------------------

    public class TodoTemplate
    {
        //-------------------------------------------------------------------------------------------------------------------------------

        public const string KEY_ID           = "id";
        public const string KEY_TITLE        = "title";
        public const string KEY_DESC         = "description";
        public const string KEY_ITEMS        = "items";
        public const string KEY_IS_IMPORTANT = "is_important";

        /// <summary>
        /// items stays null until a payload with KEY_ITEMS arrives or UpdateTodoItem creates it.
        /// </summary>
        public string                 id { get; private set; }
        public string                 title { get; private set; }
        public string                 description { get; private set; }
        public bool                   isImportant { get; private set; }
        public List<UserTodoLists.TodoItem> items { get; private set; }

        //-------------------------------------------------------------------------------------------------------------------------------

        public TodoTemplate(Dictionary<string, object> dic)
        {
            UpdateData(dic);
        }

        //-------------------------------------------------------------------------------------------------------------------------------

        public void UpdateData(Dictionary<string, object> dic)
        {
            // A null payload is ignored. Otherwise the scalar fields are overwritten, and items
            // are rebuilt only when the items key is present.
            if (dic == null) return;

            id          = DicTools.GetValueString(dic, KEY_ID);
            title       = DicTools.GetValueString(dic, KEY_TITLE);
            description = DicTools.GetValueString(dic, KEY_DESC);
            isImportant = DicTools.GetValueBool(dic, KEY_IS_IMPORTANT);

            // A missing items key keeps the current items; a present key whose value reads back as
            // null clears them.
            if (dic.ContainsKey(KEY_ITEMS))
            {
                var itemsList = DicTools.GetValueList(dic, KEY_ITEMS);
                RefreshItems(itemsList);
            }
        }

        private void RefreshItems(List<object> itemList)
        {
            if (items == null)
                items = new List<UserTodoLists.TodoItem>();
            if (itemList == null)
            {
                items.Clear();
                return;
            }
            // Collecting into a separate list first means lookups by id during the loop still see
            // the old items.
            var newItems = new List<UserTodoLists.TodoItem>();
            foreach (var itemObj in itemList)
            {
                if (itemObj is Dictionary<string, object> itemDic)
                {
                    string itemId = DicTools.GetValueString(itemDic, UserTodoLists.TodoItem.KEY_ID);
                    var cached    = GetTodoItemFromId(itemId);
                    if (cached != null)
                    {
                        cached.UpdateData(itemDic);
                        newItems.Add(cached);
                    }
                    else
                        newItems.Add(new UserTodoLists.TodoItem(itemDic));
                }
            }
            // Clearing and refilling keeps the same List instance, so a reference to items stays
            // valid after a refresh.
            items.Clear();
            items.AddRange(newItems);
        }

        public void SetImportant(bool important)
        {
            isImportant = important;
        }

        /// <summary>
        /// Returns null for an empty id without scanning.
        /// </summary>
        public UserTodoLists.TodoItem GetTodoItemFromId(string id)
        {
            if (items == null || string.IsNullOrEmpty(id)) return null;
            foreach (var item in items)
                if (item.id == id) return item;
            return null;
        }

        public UserTodoLists.TodoItem GetTodoItemFromName(string name)
        {
            if (items != null)
                foreach (var item in items)
                    if (item.title == name) return item;
            return null;
        }

        public void RemoveTodoItem(UserTodoLists.TodoItem item)
        {
            // Removes by reference only. An item must be the exact cached instance, not just carry
            // the same id.
            if (item != null && items != null && items.Contains(item)) items.Remove(item);
        }

        /// <summary>
        /// Replaces the item that has the same id or appends it. An item with an empty id is always
        /// appended.
        /// </summary>
        public void UpdateTodoItem(UserTodoLists.TodoItem item)
        {
            if (item == null) return;
            if (items == null) { items = new List<UserTodoLists.TodoItem> { item }; return; }
            int idx = string.IsNullOrEmpty(item.id) ? -1 : items.FindIndex(i => i != null && i.id == item.id);
            if (idx >= 0) items[idx] = item;
            else items.Add(item);
        }
    }


    //-------------------------------------------------------------------------------------------------------------------------------

    public const string STANDALONE_TEMPLATE_TITLE = "__standalone_task_templates__";

    /// <summary>
    /// Created in the constructor and never replaced, since templates are not re-sorted.
    /// </summary>
    private List<TodoTemplate> _todoTemplates;
    public List<TodoTemplate> todoTemplates
    {
        get { return _todoTemplates; }
    }

    public UserTodoTemplates(List<object> todoTemplates)
    {
        _todoTemplates = new List<TodoTemplate>();
        Refresh(todoTemplates);
    }

    /// <summary>
    /// A null payload leaves incomingIds empty, so every cached template is pruned.
    /// </summary>
    public void Refresh(List<object> todoTemplates)
    {
        if (_todoTemplates == null) _todoTemplates = new List<TodoTemplate>();
        HashSet<string> incomingIds = new HashSet<string>();

        if (todoTemplates != null)
            foreach (var ttDic in todoTemplates)
                if (ttDic is Dictionary<string, object> dic)
                {
                    string templateId = DicTools.GetValueString(dic, TodoTemplate.KEY_ID);
                    if (!string.IsNullOrEmpty(templateId)) incomingIds.Add(templateId);

                    TodoTemplate cachedTemplate = GetTodoTemplateFromId(templateId);
                    if (cachedTemplate != null)
                        cachedTemplate.UpdateData(dic);
                    else
                        _todoTemplates.Add(new TodoTemplate(dic));
                }

        // Backward iteration keeps the remaining indices valid. Templates with a null or empty id
        // never enter incomingIds and are dropped.
        for (int i = _todoTemplates.Count - 1; i >= 0; i--)
            if (!incomingIds.Contains(_todoTemplates[i].id))
                _todoTemplates.RemoveAt(i);
    }

    //-------------------------------------------------------------------------------------------------------------------------------

    public void UpdateTodoTemplate(TodoTemplate template)
    {
        // A null argument is ignored.
        if (template == null) return;

        TodoTemplate cachedTemplate = GetTodoTemplateFromId(template.id);

        // Only replaces a template already cached under the same id. The new one is appended at
        // the end, which changes the order of the cache.
        if (cachedTemplate != null)
        {
            RemoveTodoTemplate(cachedTemplate);
            _todoTemplates.Add(template);
        }
    }

    /// <summary>
    /// Removes by reference only, unlike UserTodoLists.RemoveTodoList, which first resolves the
    /// cached instance by id.
    /// </summary>
    public void RemoveTodoTemplate(TodoTemplate template)
    {
        if (_todoTemplates.Contains(template)) _todoTemplates.Remove(template);
    }


    //-------------------------------------------------------------------------------------------------------------------------------

    public TodoTemplate GetTodoTemplateFromId(string id)
    {
        foreach (TodoTemplate todo in _todoTemplates)
            if (todo.id == id)
                return todo;

        return null;
    }

    public TodoTemplate GetTodoTemplateFromName(string name)
    {
        foreach (TodoTemplate todo in _todoTemplates)
            if (todo.title == name)
                return todo;

        return null;
    }

    /// <summary>
    /// Static and based on the title alone.
    /// </summary>
    public static bool IsHiddenTemplate(TodoTemplate template)
    {
        return template != null && template.title == STANDALONE_TEMPLATE_TITLE;
    }

    /// <summary>
    /// Found by title alone and returns the first match, or null when none is cached.
    /// </summary>
    public TodoTemplate GetStandaloneTasksTemplate()
    {
        foreach (TodoTemplate todo in _todoTemplates)
            if (todo.title == STANDALONE_TEMPLATE_TITLE)
                return todo;

        return null;
    }

    /// <summary>
    /// True when any non-hidden template exists. Otherwise it is true only if the hidden standalone
    /// container holds at least one item, whose loose tasks then count as something to choose.
    /// </summary>
    public bool HasAnyChooseableTemplate()
    {
        if (_todoTemplates != null)
            foreach (TodoTemplate t in _todoTemplates)
                if (!IsHiddenTemplate(t)) return true;
        // Reached only when every cached template is hidden or none is cached.
        TodoTemplate standalone = GetStandaloneTasksTemplate();
        return standalone?.items != null && standalone.items.Count > 0;
    }

    /// <summary>
    /// Despite the name, this matches the item by title within the template. Returns null when the
    /// template or item is not found.
    /// </summary>
    public UserTodoLists.TodoItem GetTodoItemFromId(string name, string templateId)
    {
        return GetTodoTemplateFromId(templateId)?.GetTodoItemFromName(name);
    }

    /// <summary>
    /// Nothing happens when the template id is not cached. Removal inside the template is by
    /// reference.
    /// </summary>
    public void RemoveTodoItem(UserTodoLists.TodoItem item, string templateId)
    {
        GetTodoTemplateFromId(templateId)?.RemoveTodoItem(item);
    }

    public void UpdateTodoTemplateItem(UserTodoLists.TodoItem item, string templateId)
    {
        GetTodoTemplateFromId(templateId)?.UpdateTodoItem(item);
    }
}
