/*
 * Builds the to-do screen, a tab strip for lists tied to calendar events, standalone lists and
 * templates, whose content under _viewsRoot is rebuilt from the user manager's cached data after
 * every change. UpdateViews is the single rebuild path: it destroys every header and view it
 * created before and calls one Build*Tab method, whose returned count controls the empty
 * placeholder. Buttons and view callbacks open popups or start coroutines that call web services,
 * update the cache and then call UpdateViews again. Standalone lists can be dragged: the reorder
 * helper reports each move, which is applied to the local order at once and sent to the server
 * when the drag is committed.
 */
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using ExternalTools.App.Menus;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using App.Guides;
using App.Managers;
using App.Popups;
using App.UI;
using App.WebServices;
using TMPro;

public class MenuWidgetToDoLists : MenuWidgetBase
{
    /// <summary>
    /// Tab strip filled by InitTabs; element ids are Tab enum names, which OnTabClicked parses back
    /// into a Tab.
    /// </summary>
    [SerializeField] ScrollBase _tabs;
    [SerializeField] Button _createListButton;
    [SerializeField] Button _addStandaloneTaskButton;
    [SerializeField] Button _useTemplateButton;
    [SerializeField] private Transform _viewsRoot;
    [SerializeField] private TodoListView _viewPrefab;
    [SerializeField] private TodoTemplateView _templatePrefab;
    [SerializeField] TodoListCategoryView _categoryPrefab;
    [SerializeField] GameObject _noTaskGo;
    /// <summary>
    /// Optional drag-and-drop helper; only BuildStandaloneTab registers rows and callbacks on it.
    /// </summary>
    [SerializeField] ReorderableList _viewsReorder;
    [Header("Tri par date d'événement — onglet « Liés à des événements »")]
    [Tooltip("Catégorie Aujourd'hui : sens du tri par date de l'événement.")]
    [SerializeField] EventSortDirection _sortToday = EventSortDirection.Ascending;
    [Tooltip("Catégorie Planifié : sens du tri par date de l'événement.")]
    [SerializeField] EventSortDirection _sortScheduled = EventSortDirection.Ascending;
    [Tooltip("Catégorie En retard : sens du tri par date de l'événement.")]
    [SerializeField] EventSortDirection _sortOverdue = EventSortDirection.Descending;
    [Tooltip("Catégorie Terminé : sens du tri par date de l'événement.")]
    [SerializeField] EventSortDirection _sortCompleted = EventSortDirection.Descending;

    public enum EventSortDirection
    {
        Ascending, // Date d'événement la plus ancienne en premier
        Descending // Date d'événement la plus tardive en premier
    }

    /// <summary>
    /// Every object created by the last rebuild is tracked in these three lists so the next
    /// UpdateViews can destroy it; they are created lazily on the first rebuild.
    /// </summary>
    List<TodoListView> _views;
    List<TodoTemplateView> _templateViews;
    List<TodoListCategoryView> _categories;
    /// <summary>
    /// Active standalone list views in displayed order; its indices are the ones the reorder
    /// callbacks use, so it is emptied on each rebuild before any new view is added.
    /// </summary>
    readonly List<TodoListView> _standaloneActiveViews = new List<TodoListView>();

    public enum Tab
    {
        EventLinked,
        Standalone,
        Templates
    }

    /// <summary>
    /// The event-linked tab shows Today, Overdue, Scheduled and Completed; General labels the
    /// standalone section and is what GetTodoListInCategory returns for a list with a null event
    /// id.
    /// </summary>
    public enum Category
    {
        Today,
        Overdue,
        General,
        Scheduled,
        Completed
    }

    Tab _currentTab;
    /// <summary>
    /// Id of a list to show expanded on the next rebuild only; UpdateViews resets it after
    /// building.
    /// </summary>
    string _expandListId;
    /// <summary>
    /// Id of the list last created through this widget; rebuilds register its guide anchors on its
    /// view. It is not cleared, so later rebuilds do this again until another list is added.
    /// </summary>
    string _newListId;
    bool _skipNextMenuReady;

    protected override void Awake()
    {
        base.Awake();
        // The list anchor is given the _viewsRoot container rather than a row; rows are destroyed
        // and recreated on every rebuild.
        GuideAnchors.Register(this, "NewList", _createListButton);
        GuideAnchors.RegisterList(this, "List", _viewsRoot, null);
        GuideAnchors.Register(this, "Tabs", _tabs);
        _createListButton.onClick.AddListener(OnCreateListClicked);
        // Both extra buttons are optional in the scene, hence the null checks here and wherever
        // they are used.
        if (_addStandaloneTaskButton != null)
        {
            _addStandaloneTaskButton.onClick.AddListener(OnAddStandaloneTaskClicked);
        }
        if (_useTemplateButton != null)
        {
            _useTemplateButton.onClick.AddListener(OnUseTemplateClicked);
        }
    }

    protected override void OnDestroy()
    {
        // Listeners are removed in the same pairs Awake added them, before the base teardown runs.
        _createListButton.onClick.RemoveListener(OnCreateListClicked);
        if (_addStandaloneTaskButton != null)
        {
            _addStandaloneTaskButton.onClick.RemoveListener(OnAddStandaloneTaskClicked);
        }
        if (_useTemplateButton != null)
        {
            _useTemplateButton.onClick.RemoveListener(OnUseTemplateClicked);
        }
        base.OnDestroy();
    }

    protected override void Start()
    {
        base.Start();
        // InitTabs must run first: it sets _currentTab, which UpdateViews reads to choose what to
        // build.
        InitTabs();
        UpdateViews();
        // Start() s'exécute juste avant, avec les mêmes données : on neutralise
        // le premier OnMenuReady() pour ne pas reconstruire les vues deux fois.
        _skipNextMenuReady = true;
    }

    public override void OnMenuReady()
    {
        base.OnMenuReady();
        if (_skipNextMenuReady)
        {
            _skipNextMenuReady = false;
            return;
        }
        UpdateViews();
    }

    private void InitTabs()
    {
        // With the feature off the Templates tab gets no element, and TabHasContent also reports
        // it empty, so it can never be the initial tab.
        bool showTemplates = AppManager.instance.configManager.features.HasTodoListTemplates;
        var elems = new List<IScrollElem>();
        foreach (Tab tab in Enum.GetValues(typeof(Tab)))
        {
            if (tab == Tab.Templates && !showTemplates) continue;
            elems.Add(new ScrollTabElem(tab.ToString(),
                LangManager.L.Get("MenuWidgetTodoLists_Tab_" + tab.ToString()), null));
        }
        _tabs.InitElems(elems, OnTabClicked);
        // The Standalone element is added whatever the feature flag is, so this lookup always
        // finds a created element.
        GuideAnchors.Register(this, "StandaloneTab", _tabs.GetElem(Tab.Standalone.ToString()));

        // Onglet affiché au chargement : le premier onglet non vide.
        Tab initial = GetFirstNonEmptyTab();
        _currentTab = initial;
        _tabs.SetElemSelected(initial.ToString(), false);
    }

    private Tab GetFirstNonEmptyTab()
    {
        // Tabs are tried in enum order, EventLinked, Standalone, Templates; if none has content,
        // EventLinked is returned. Example: no event-linked list and one standalone list gives
        // Standalone.
        foreach (Tab tab in Enum.GetValues(typeof(Tab)))
        {
            if (TabHasContent(tab)) return tab;
        }
        return Tab.EventLinked;
    }

    /// <summary>
    /// Tests only whether matching data exists, not whether the tab would show rows: any list with
    /// an event id, even a hidden one whose items are all filtered out, makes EventLinked
    /// non-empty. A null list cache counts as empty.
    /// </summary>
    private bool TabHasContent(Tab tab)
    {
        switch (tab)
        {
            case Tab.EventLinked:
                if (AppManager.instance.userManager.todoLists == null) return false;
                foreach (var list in AppManager.instance.userManager.todoLists.todoLists)
                {
                    if (!string.IsNullOrEmpty(list.eventId)) return true;
                }
                return false;
            case Tab.Standalone:
                if (AppManager.instance.userManager.todoLists == null) return false;
                foreach (var list in AppManager.instance.userManager.todoLists.todoLists)
                {
                    if (string.IsNullOrEmpty(list.eventId)) return true;
                }
                return false;
            case Tab.Templates:
                if (!AppManager.instance.configManager.features.HasTodoListTemplates) return false;
                return AppManager.instance.userManager.todoTemplates != null
                    && AppManager.instance.userManager.todoTemplates.todoTemplates.Count > 0;
            default:
                return false;
        }
    }

    private void OnTabClicked(IScrollElem elem)
    {
        // Ids that are not Tab names are ignored; a valid id switches tab and rebuilds even when
        // that tab is already current.
        if (Enum.TryParse(elem.id, out Tab tab))
        {
            _currentTab = tab;
            UpdateViews();
        }
    }

    void UpdateViews()
    {
        // Full rebuild: every previous header and view is destroyed and all tracking lists emptied
        // before the current tab is built from scratch. Unity's Destroy takes effect at the end of
        // the frame, so the old objects linger until then.
        if (_views == null) _views = new List<TodoListView>();
        if (_templateViews == null) _templateViews = new List<TodoTemplateView>();
        if (_categories == null) _categories = new List<TodoListCategoryView>();

        foreach (var view in _views) Destroy(view.gameObject);
        foreach (var tv in _templateViews) Destroy(tv.gameObject);
        foreach (var cat in _categories) Destroy(cat.gameObject);
        _views.Clear();
        _templateViews.Clear();
        _categories.Clear();
        _standaloneActiveViews.Clear();

        if (_viewsReorder != null)
        {
            // Rows registered by the previous build are dropped; only BuildStandaloneTab registers
            // new ones.
            _viewsReorder.ClearRows();
        }

        int count = 0;

        switch (_currentTab)
        {
            case Tab.EventLinked:
                count = BuildEventLinkedTab();
                break;

            case Tab.Standalone:
                count = BuildStandaloneTab();
                break;

            case Tab.Templates:
                count = BuildTemplatesTab();
                break;
        }

        // The placeholder shows only when the built tab created no list or template view; category
        // headers never count.
        _noTaskGo.SetActive(count == 0);

        // Clearing here makes an expansion requested by OnTodoListChanged apply to a single
        // rebuild.
        _expandListId = null;

        // Wording/visibilité du bouton « ajouter » selon l'onglet
        ApplyTabWording();

        // Met les boutons en dernier des enfants pour qu'ils ne passent pas derrière un template, un tri ou autre
        _createListButton.transform.SetAsLastSibling();
        if (_addStandaloneTaskButton != null)
        {
            _addStandaloneTaskButton.transform.SetAsLastSibling();
        }
        if (_useTemplateButton != null)
        {
            _useTemplateButton.transform.SetAsLastSibling();
            // N'apparaît pas dans l'onglet Modèles.
            _useTemplateButton.gameObject.SetActive(_currentTab != Tab.Templates);
        }
    }

    private void ApplyTabWording()
    {
        bool templatesTab = _currentTab == Tab.Templates;
        // Each text depends on whether the Templates tab is current: a localization key and a
        // literal text are passed for the placeholder, the create button and the optional add-task
        // button. Inactive children are searched too, so the placeholder text is set even while it
        // is hidden.
        App.LocText.Apply(_noTaskGo.GetComponentInChildren<TMP_Text>(true),
            templatesTab ? "PopupChooseTodoTemplate_Empty" : "MenuWidgetTodoLists_NoTasks",
            templatesTab ? "Aucun modèle disponible" : "Aucune tâche en cours");
        App.LocText.Apply(_createListButton.GetComponentInChildren<TMP_Text>(true),
            templatesTab ? "MenuWidgetTodoLists_NewListTemplate" : "MenuWidgetTodoLists_CreateList",
            templatesTab ? "Nouveau modèle de liste" : "Nouvelle liste de tâches");
        if (_addStandaloneTaskButton != null)
        {
            App.LocText.Apply(_addStandaloneTaskButton.GetComponentInChildren<TMP_Text>(true),
                templatesTab ? "MenuWidgetTodoLists_NewTaskTemplate" : "MenuWidgetTodoLists_AddStandaloneTask",
                templatesTab ? "Nouveau modèle de tâche" : "Nouvelle tâche");
        }
    }

    #region Tabs

    /// <summary>
    /// Builds four sections in the fixed order Today, Overdue, Scheduled, Completed and returns the
    /// number of views created. Each header is instantiated before its rows so they follow it under
    /// _viewsRoot, and it is deactivated when nothing lands in it.
    /// </summary>
    private int BuildEventLinkedTab()
    {
        UserTodoLists todoLists = AppManager.instance.userManager.todoLists;
        if (todoLists == null) return 0;

        int count = 0;

        Category[] eventCategories = new Category[]
        {
            Category.Today,
            Category.Overdue,
            Category.Scheduled,
            Category.Completed,
        };

        foreach (Category cat in eventCategories)
        {
            TodoListCategoryView catView = Instantiate(_categoryPrefab, _viewsRoot);
            catView.SetLabel(LangManager.L.Get("MenuWidgetTodoLists_Category_" + cat.ToString()));
            _categories.Add(catView);

            bool isCompleted = cat == Category.Completed;

            var eventLists = new List<UserTodoLists.TodoList>();
            var todoListsList = new List<UserTodoLists.TodoList>();

            // Lists without an event are skipped. A hidden list is shown as a flat item view
            // filtered by state, so it can appear twice: for an event today with 2 active and 1
            // done item it gets an ActiveOnly view under Today and a DoneOnly view under
            // Completed. Other lists are placed once by GetTodoListInCategory.
            foreach (var todoList in todoLists.todoLists)
            {
                if (string.IsNullOrEmpty(todoList.eventId)) continue; // On ne veut que les listes liées à un événement

                if (UserTodoLists.IsHiddenList(todoList))
                {
                    if (isCompleted)
                    {
                        if (todoList.CountItems(true) > 0) eventLists.Add(todoList);
                    }
                    else
                    {
                        if (GetEventDateCategory(todoList) == cat && todoList.CountItems(false) > 0) eventLists.Add(todoList);
                    }
                    continue;
                }

                if (GetTodoListInCategory(todoList) == cat) todoListsList.Add(todoList);
            }

            // Both groups are sorted by event start in the direction set for this category.
            // GetEventDate returns DateTime.MinValue for an unresolved event, so such lists come
            // first when ascending and last when descending. List.Sort is not stable, so lists
            // with equal dates may come out in any order.
            bool ascending = SortDirectionFor(cat) == EventSortDirection.Ascending;
            Comparison<UserTodoLists.TodoList> eventDateOrder =
                (a, b) => {
                    int c = GetEventDate(a).CompareTo(GetEventDate(b));
                    return ascending ? c : -c;
                };
            eventLists.Sort(eventDateOrder);
            todoListsList.Sort(eventDateOrder);

            TodoListView.ItemFilter eventFilter = isCompleted
                ? TodoListView.ItemFilter.DoneOnly
                : TodoListView.ItemFilter.ActiveOnly;
            // Within a category, hidden-list views come before regular lists and have their list
            // header hidden.
            foreach (var todoList in eventLists)
            {
                TodoListView newView = Instantiate(_viewPrefab, _viewsRoot);
                newView.Init(todoList, true, true, false, eventFilter);
                newView.SetHeaderHidden(true);
                newView.onTodoListEvent.AddListener(OnTodoListEvent);
                _views.Add(newView);
            }

            // Listes de tâches liées aux événements
            foreach (var todoList in todoListsList)
            {
                TodoListView newView = Instantiate(_viewPrefab, _viewsRoot);
                // The third Init argument is true only for the list OnTodoListChanged just asked
                // to expand.
                newView.Init(todoList, true, todoList.id == _expandListId);
                if (todoList.id == _newListId)
                {
                    newView.RegisterNewListAnchors();
                }
                newView.onTodoListEvent.AddListener(OnTodoListEvent);
                _views.Add(newView);
            }

            // Each view counts once, so a hidden list shown in two categories adds two to the
            // total.
            int nbInCategory = eventLists.Count + todoListsList.Count;
            if (nbInCategory == 0)
            {
                catView.gameObject.SetActive(false);
            }

            count += nbInCategory;
        }

        return count;
    }

    /// <summary>
    /// Builds a General section then a Completed section and returns the number of views created.
    /// The global list is split into an ActiveOnly view under General and a DoneOnly view under
    /// Completed, each counting as one. Example: a global list with 3 active and no done items, 2
    /// open lists and 1 completed list gives 1 + 2 + 1 = 4.
    /// </summary>
    private int BuildStandaloneTab()
    {
        UserTodoLists todoLists = AppManager.instance.userManager.todoLists;
        if (todoLists == null) return 0;

        int count = 0;

        // En-tête de section "Général"
        TodoListCategoryView generalHeader = Instantiate(_categoryPrefab, _viewsRoot);
        generalHeader.SetLabel(LangManager.L.Get("MenuWidgetTodoLists_Category_General"));
        _categories.Add(generalHeader);

        // Réordonnancement par glisser-déposer des listes autonomes actives.
        if (_viewsReorder != null)
        {
            // The reorder callbacks are rebound on every standalone build, and this is the only
            // place the helper is enabled.
            _viewsReorder.SetEnabled(true);
            _viewsReorder.onReordered = OnStandaloneListsReordered;
            _viewsReorder.onCommit = CommitStandaloneListsReorder;
        }

        // "Général" affiche les tâches autonomes actives
        UserTodoLists.TodoList global = todoLists.GetGlobalTodoList();
        // A missing global list counts as zero items both ways, so neither global view is created.
        int activeCount = global != null ? global.CountItems(false) : 0;
        int doneCount = global != null ? global.CountItems(true) : 0;

        if (activeCount > 0)
        {
            TodoListView newView = Instantiate(_viewPrefab, _viewsRoot);
            newView.Init(global, true, true, false, TodoListView.ItemFilter.ActiveOnly);
            newView.SetHeaderHidden(true); // La section porte déjà le libellé "Général"
            newView.onTodoListEvent.AddListener(OnTodoListEvent);
            _views.Add(newView);
        }

        int standaloneCount = 0;

        // Listes de tâches autonomes actives (non terminées)
        foreach (var todoList in todoLists.todoLists)
        {
            // Only lists that have no event, are not hidden and are not completed go under General
            // and can be dragged.
            if (!string.IsNullOrEmpty(todoList.eventId)) continue;
            if (UserTodoLists.IsHiddenList(todoList)) continue;
            if (todoList.IsCompleted()) continue; // Listes terminées -> section "Terminé"

            TodoListView newView = Instantiate(_viewPrefab, _viewsRoot);
            newView.Init(todoList, true, todoList.id == _expandListId);
            if (todoList.id == _newListId)
            {
                newView.RegisterNewListAnchors();
            }
            newView.onTodoListEvent.AddListener(OnTodoListEvent);

            // Rang réordonnable déplaçable via la poignée de la vue.
            if (_viewsReorder != null && newView.listDragHandle != null)
            {
                _viewsReorder.RegisterRow(newView.listDragHandle, newView.listModeTrigger);
            }

            _views.Add(newView);
            // BuildStandaloneOrder sends the order of this list, so views must be added here in
            // display order.
            _standaloneActiveViews.Add(newView);
            standaloneCount   ++;
        }

        // The General header is hidden only when there are neither open lists nor active global
        // items.
        if (standaloneCount == 0 && activeCount == 0)
        {
            generalHeader.gameObject.SetActive(false);
        }

        count += standaloneCount + (activeCount > 0 ? 1 : 0);

        // En-tête de section "Terminé"
        TodoListCategoryView completedHeader = Instantiate(_categoryPrefab, _viewsRoot);
        completedHeader.SetLabel(LangManager.L.Get("MenuWidgetTodoLists_Category_Completed"));
        _categories.Add(completedHeader);

        // "Terminé" à l'intérieur affiche les tâches autonomes terminées
        if (doneCount > 0)
        {
            TodoListView newView = Instantiate(_viewPrefab, _viewsRoot);
            newView.Init(global, true, true, false, TodoListView.ItemFilter.DoneOnly);
            newView.SetHeaderHidden(true); // La section porte déjà le libellé "Terminé"
            newView.onTodoListEvent.AddListener(OnTodoListEvent);
            _views.Add(newView);
        }

        // Listes de tâches autonomes terminées
        int completedCount = 0;

        foreach (var todoList in todoLists.todoLists)
        {
            if (!string.IsNullOrEmpty(todoList.eventId)) continue;
            if (UserTodoLists.IsHiddenList(todoList)) continue;
            if (!todoList.IsCompleted()) continue;

            TodoListView newView = Instantiate(_viewPrefab, _viewsRoot);
            // Completed standalone lists are never expanded and get no reorder row.
            newView.Init(todoList, true, false);
            newView.onTodoListEvent.AddListener(OnTodoListEvent);
            _views.Add(newView);
            completedCount++;
        }

        if (completedCount == 0 && doneCount == 0)
        {
            completedHeader.gameObject.SetActive(false);
        }

        count += completedCount + (doneCount > 0 ? 1 : 0);

        return count;
    }

    /// <summary>
    /// Returns one count per template view. The hidden standalone-task template is shown first
    /// without a header, and only when it has at least one item; the loop then skips hidden
    /// templates, so it never appears twice.
    /// </summary>
    private int BuildTemplatesTab()
    {
        UserTodoTemplates templates = AppManager.instance.userManager.todoTemplates;
        if (templates == null) return 0;

        int count = 0;

        // Tâches autonomes modélisées dans le template de tâches caché : affichées
        // à plat par-dessus, comme les tâches autonomes réelles de "Général".
        UserTodoTemplates.TodoTemplate hiddenTemplate = templates.GetStandaloneTasksTemplate();
        if (hiddenTemplate != null && hiddenTemplate.items != null && hiddenTemplate.items.Count > 0)
        {
            TodoTemplateView hiddenView = Instantiate(_templatePrefab, _viewsRoot);
            hiddenView.Init(hiddenTemplate, true, true);
            hiddenView.SetHeaderHidden(true);
            hiddenView.onTemplateEvent.AddListener(OnTemplateEvent);
            _templateViews.Add(hiddenView);
            count++;
        }

        foreach (UserTodoTemplates.TodoTemplate template in templates.todoTemplates)
        {
            if (UserTodoTemplates.IsHiddenTemplate(template)) continue;

            TodoTemplateView newView = Instantiate(_templatePrefab, _viewsRoot);
            newView.Init(template, true, true);
            newView.onTemplateEvent.AddListener(OnTemplateEvent);
            _templateViews.Add(newView);
            count++;
        }

        return count;
    }

    #endregion

    /// <summary>
    /// Completion wins over date. For an event list, the event start decides: the same calendar day
    /// as today gives Today, an earlier day Overdue, a later day or an event missing from the
    /// calendar Scheduled. Only date parts are compared, so an event at 23:00 today is Today and
    /// one at 00:30 yesterday is Overdue.
    /// </summary>
    private Category GetTodoListInCategory(UserTodoLists.TodoList todoList)
    {
        // Les listes terminées vont à la catégorie "Terminé" unique, quelle que
        // soit la date de leur événement.
        if (todoList.IsCompleted())
        {
            return Category.Completed;
        }

        // Toutes les listes, sauf la liste orpheline "Général"
        if (todoList.eventId != null)
        {
            // Listes liées aux événements
            CalendarItem item = AppManager.instance.calendarManager.GetItemFromId(todoList.eventId);

            if (item != null)
            {
                if (item.startDateWithOverride.Date == DateTime.Today)
                {
                    return Category.Today;
                }
                if (item.startDateWithOverride.Date < DateTime.Today)
                {
                    return Category.Overdue;
                }
                return Category.Scheduled;
            }
            return Category.Scheduled;
        }

        return Category.General;
    }

    // Catégorie d'une liste d'après la date de son événement, sans tenir
    // compte de l'état terminé (catégories de tri des listes masquées).
    private Category GetEventDateCategory(UserTodoLists.TodoList todoList)
    {
        // Never returns Completed or General; an event missing from the calendar gives Scheduled,
        // as in GetTodoListInCategory.
        CalendarItem item = AppManager.instance.calendarManager.GetItemFromId(todoList.eventId);
        if (item != null)
        {
            if (item.startDateWithOverride.Date == DateTime.Today) return Category.Today;
            if (item.startDateWithOverride.Date < DateTime.Today) return Category.Overdue;
        }
        return Category.Scheduled;
    }

    private EventSortDirection SortDirectionFor(Category cat)
    {
        // General and any other value fall back to Ascending; the four Inspector fields cover the
        // event categories.
        switch (cat)
        {
            case Category.Today: return _sortToday;
            case Category.Overdue: return _sortOverdue;
            case Category.Scheduled: return _sortScheduled;
            case Category.Completed: return _sortCompleted;
            default: return EventSortDirection.Ascending;
        }
    }

    private DateTime GetEventDate(UserTodoLists.TodoList todoList)
    {
        // Returns startDateWithOverride, or DateTime.MinValue when there is no event id or the
        // calendar has no such item.
        if (!string.IsNullOrEmpty(todoList.eventId))
        {
            CalendarItem item = AppManager.instance.calendarManager.GetItemFromId(todoList.eventId);
            if (item != null) return item.startDateWithOverride;            
        }

        return DateTime.MinValue;
    }

    private void OnAddStandaloneTaskClicked()
    {
        // On the Templates tab the button adds a task to the hidden template instead of a real
        // task. Otherwise the popup's second argument is true only on the EventLinked tab.
        if (_currentTab == Tab.Templates)
        {
            StartCoroutine(NewStandaloneTaskTemplateEnum());
            return;
        }

        var popup = AppManager.instance.popupManager.OpenPopup<PopupEditTodoItem>(PopupManager.PopupId.EditTodoItem);
        popup.InitNewStandaloneTask(null, _currentTab == Tab.EventLinked);
        popup.onTodoItemChanged.AddListener(OnStandaloneTaskChanged);
    }

    private void OnStandaloneTaskChanged(PopupEditTodoItem.TodoItemEvent evt, UserTodoLists.TodoItem item)
    {
        // Only ADDED triggers a rebuild; other popup events leave the current views as they are.
        switch (evt)
        {
            case PopupEditTodoItem.TodoItemEvent.ADDED:
                UpdateViews();
                break;
        }
    }

    private IEnumerator NewStandaloneTaskTemplateEnum()
    {
        UserTodoTemplates.TodoTemplate hidden = null;
        // EnsureEnum hands its result through the callback; a null result stops here without
        // opening a popup.
        yield return TodoHiddenTemplate.EnsureEnum(t => hidden = t);

        if (hidden == null)
        {
            yield break;
        }

        var popup = AppManager.instance.popupManager.OpenPopup<PopupEditTodoTemplateItem>(PopupManager.PopupId.EditTodoTemplateItem);
        popup.InitNewTodoTemplateItem(hidden.id);
        popup.onTodoTemplateItemChanged.AddListener(OnStandaloneTaskTemplateChanged);
    }

    // Tâche ajoutée au template caché via API : on rafraîchit la page.
    private void OnStandaloneTaskTemplateChanged(PopupEditTodoTemplateItem.TodoTemplateItemEvent evt, UserTodoLists.TodoItem item)
    {
        if (evt == PopupEditTodoTemplateItem.TodoTemplateItemEvent.ADDED)
        {
            UpdateViews();
        }
    }

    private void OnUseTemplateClicked()
    {
        // UpdateViews hides this button on the Templates tab, so choices arrive only while
        // EventLinked or Standalone is current.
        var popup = AppManager.instance.popupManager.OpenPopup<PopupChooseTodoTemplate>(PopupManager.PopupId.ChooseTodoTemplate);
        popup.Init(OnTemplateChosen);
    }

    private void OnTemplateChosen(PopupChooseTodoTemplate.Choice choice)
    {
        // On EventLinked the chosen template is applied only after an event is picked; a null pick
        // drops the choice.
        if (_currentTab == Tab.EventLinked)
        {
            // Onglet "Liés à des événements" : demande l'événement auquel
            // appliquer le modèle.
            AppManager.instance.popupManager
                .OpenPopup<PopupAgendaEventSearch>(PopupManager.PopupId.AgendaEventSearch)
                .InitAsPicker(picked =>
                {
                    if (picked != null) InstantiateChoice(choice, picked.id);
                });
            return;
        }

        // Onglet "Autonomes" : instanciation directe.
        InstantiateChoice(choice, null);
    }

    private void InstantiateChoice(PopupChooseTodoTemplate.Choice choice, string eventId)
    {
        // A standalone-task choice needs a task template and a list-template choice needs a
        // template id; a choice with neither does nothing. eventId is null for standalone use.
        if (choice.isStandaloneTask)
        {
            if (choice.taskTemplate != null)
            {
                StartCoroutine(InstantiateTaskTemplateEnum(choice.taskTemplate, eventId));
            }
        }
        else if (!string.IsNullOrEmpty(choice.templateId))
        {
            StartCoroutine(ApplyListTemplateEnum(choice.templateId, eventId));
        }
    }

    private IEnumerator ApplyListTemplateEnum(string templateId, string eventId)
    {
        // The new list's title is the template title made unique within the target scope, the
        // event or standalone when eventId is null; an unknown or empty template title sends null.
        // Lists are fetched again and views rebuilt whether or not the request failed.
        string token = AppManager.instance.userManager.token;
        string templateTitle = AppManager.instance.userManager.todoTemplates?.GetTodoTemplateFromId(templateId)?.title;
        string title = string.IsNullOrEmpty(templateTitle)
            ? null
            : AppManager.instance.userManager.todoLists.FindAvailableTitleInScope(templateTitle, eventId);

        var ws = new WebServiceApiTodoApplyTemplate(token, templateId, title, eventId);
        yield return ws.Run();

        yield return AppManager.instance.userManager.FetchTodoListsEnum();
        UpdateViews();
    }

    private IEnumerator InstantiateTaskTemplateEnum(UserTodoLists.TodoItem taskTemplate, string eventId)
    {
        UserTodoLists.TodoList target = null;
        // The item goes into a hidden list for the event, or for standalone when eventId is null,
        // which EnsureEnum returns through its callback; a null result stops without a request.
        yield return TodoHiddenList.EnsureEnum(eventId, l => target = l);

        if (target == null)
        {
            yield break;
        }

        string token = AppManager.instance.userManager.token;
        // Only title, notes and importance are copied from the template item.
        var ws = new WebServiceApiTodoCreateListItem(token, target.id, taskTemplate.title, taskTemplate.notes, taskTemplate.isImportant);
        yield return ws.Run();

        if (!ws.hasFailed)
        {
            // On success the server's item is merged into the local cache so the rebuild shows it
            // with no refetch; the rebuild runs even when the request failed.
            UserTodoLists.TodoItem serverItem = new UserTodoLists.TodoItem(ws.GetResultAsDic());
            AppManager.instance.userManager.todoLists.UpdateTodoListItem(serverItem, target.id);
        }

        UpdateViews();
    }

    // Réordonnancement par drag de la poignée : applique l'ordre affiché
    // localement ; le commit envoie l'ordre au serveur en fin de glisser.
    private void OnStandaloneListsReordered(int from, int to)
    {
        // Moves the view within _standaloneActiveViews and applies the full new order locally.
        // Example: views A, B, C with from 0 and to 2 become B, C, A. Equal or out-of-range
        // indices are ignored.
        UserTodoLists todoLists = AppManager.instance.userManager?.todoLists;
        if (todoLists == null || from == to) return;
        if (from < 0 || to < 0 || from >= _standaloneActiveViews.Count || to >= _standaloneActiveViews.Count) return;

        TodoListView moved = _standaloneActiveViews[from];
        _standaloneActiveViews.RemoveAt(from);
        _standaloneActiveViews.Insert(to, moved);

        todoLists.ReorderListsInScope(null, BuildStandaloneOrder(todoLists));
    }

    private void CommitStandaloneListsReorder()
    {
        // The order is rebuilt from the current views at commit time, so it matches what the last
        // reorder applied locally.
        UserTodoLists todoLists = AppManager.instance.userManager?.todoLists;
        if (todoLists == null) return;
        StartCoroutine(ReorderListsEnum(BuildStandaloneOrder(todoLists)));
    }

    // Ordre complet du scope "listes autonomes" : les listes actives dans
    // l'ordre affiché, puis les autres dans leur ordre courant.
    private List<string> BuildStandaloneOrder(UserTodoLists todoLists)
    {
        // Example: displayed lists B, A, plus a hidden list H and a completed list C with cache
        // order H, A, B, C, give B, A, H, C. Lists with an event are never included.
        var ordered = new List<string>();
        foreach (var view in _standaloneActiveViews)
        {
            ordered.Add(view.id);
        }
        var activeIds = new HashSet<string>(ordered);
        foreach (var list in todoLists.todoLists)
        {
            if (string.IsNullOrEmpty(list.eventId) && !activeIds.Contains(list.id))
            {
                ordered.Add(list.id);
            }
        }
        return ordered;
    }

    private IEnumerator ReorderListsEnum(List<string> orderedIds)
    {
        string token = AppManager.instance.userManager.token;
        // A failure is only logged; the local order already applied by ReorderListsInScope stays
        // in place.
        var ws = new WebServiceApiTodoReorderLists(token, orderedIds);
        yield return ws.Run();
        if (ws.hasFailed) Debug.LogWarning("[MenuWidgetToDoLists] List reorder commit failed. err=" + ws.error);
    }

    private void OnCreateListClicked()
    {
        // On the Templates tab this creates a list template; otherwise a new list whose popup gets
        // true as second argument only on EventLinked. Each popup's listener rebuilds when it
        // reports ADDED.
        if (_currentTab == Tab.Templates)
        {
            var popupTpl = AppManager.instance.popupManager.OpenPopup<PopupEditTodoTemplate>(PopupManager.PopupId.EditTodoTemplate);
            popupTpl.InitNewTodoTemplate();
            popupTpl.onTodoTemplateChanged.AddListener(OnTodoTemplateChanged);
            return;
        }

        var popup = AppManager.instance.popupManager.OpenPopup<PopupEditTodoList>(PopupManager.PopupId.EditTodoList);
        popup.InitNewTodoList(null, _currentTab == Tab.EventLinked);
        popup.onTodoListChanged.AddListener(OnTodoListChanged);
    }

    private void OnTodoListEvent(TodoListView.TodoListEvent todoListEvent, TodoListView view)
    {
        // A completion change can move a list to another category or section, so it rebuilds
        // everything like a deletion; other events are ignored.
        switch (todoListEvent)
        {
            case TodoListView.TodoListEvent.COMPLETION_CHANGED: // L'user a coché des items -> on refresh
            case TodoListView.TodoListEvent.DELETE_VIEW:
                UpdateViews();
                break;
        }
    }

    private void OnTemplateEvent(TodoTemplateView.TodoTemplateEvent evt, TodoTemplateView view)
    {
        // A deleted template view triggers a rebuild.
        if (evt == TodoTemplateView.TodoTemplateEvent.DELETE_VIEW)
        {
            UpdateViews();
        }
    }

    private void OnTodoListChanged(PopupEditTodoList.TodoListEvent todoListEvent, UserTodoLists.TodoList todoList)
    {
        switch (todoListEvent)
        {
            case PopupEditTodoList.TodoListEvent.ADDED: 
                // The id feeds both _expandListId, used by the next rebuild only, and _newListId,
                // which stays set; a null list clears both.
                _expandListId = todoList != null ? todoList.id : null;
                // La liste vient d'être créée par cet utilisateur : ses ancres
                // de guide doivent suivre la vue reconstruite.
                _newListId = _expandListId;
                UpdateViews();
                break;
        }
    }

    private void OnTodoTemplateChanged(PopupEditTodoTemplate.TodoTemplateEvent evt, UserTodoTemplates.TodoTemplate template)
    {
        // Sauvegardé via API : on rafraîchit.
        if (evt == PopupEditTodoTemplate.TodoTemplateEvent.ADDED)
        {
            UpdateViews();
        }
    }
}
