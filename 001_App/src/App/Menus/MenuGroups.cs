/*
 * Lists the user's groups in a Unity menu, filtered by tab, and opens a chat or a detail screen
 * for the chosen group. Start builds the filter tabs and then runs the first refresh, and each
 * later activation refreshes again. Each refresh stops any load already running, locks the app,
 * pages through the web service until it has every result, unlocks, and then either rebuilds the
 * rows from the prefab or shows a message in the empty label. Clicking a group opens its
 * conversation, fetching the group again when no conversation id is known, and falls back to the
 * group detail menu.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using ExternalTools;
using LangManager = ExternalTools.LangManager;
using ExternalTools.App.Menus;
using App.Managers;
using App.Social;
using App.Academic;
using App.WebServices;

namespace App.Menus
{
    public class MenuGroups : Menu
    {
        /// <summary>
        /// Gates the courses tab; while it is false no tab carries the courses id, so the courses
        /// branch of the refresh cannot be selected.
        /// </summary>
        private static readonly bool ShowCoursesFilter = false;

        /// <summary>
        /// These ids serve both as tab ids in the filter scroll and, except "all", as the type sent
        /// to the groups list service.
        /// </summary>
        private const string FILTER_ALL = "all";
        private const string FILTER_CLASS = "class";
        private const string FILTER_THEMATIC = "thematic";
        private const string FILTER_FRIENDS = "friends";
        private const string FILTER_COURSES = "courses";

        [Header("MenuGroups")]
        [SerializeField] TextMeshProUGUI _titleLabel = null;
        [SerializeField] TextMeshProUGUI _categoriesLabel = null;
        [SerializeField] ScrollBase _filterScrollBase = null;
        [SerializeField] Transform _rowsParent = null;
        [SerializeField] GroupRow _rowPrefab = null;
        [SerializeField] TextMeshProUGUI _emptyLabel = null;
        [SerializeField] Button _createButton = null;

        private MenuWidget_Top _top = null;
        /// <summary>
        /// Kept across activations; it starts at "all" and changes only when a different tab is
        /// clicked.
        /// </summary>
        private string _selectedFilter = FILTER_ALL;
        private readonly System.Collections.Generic.List<GroupRow> _rows = new System.Collections.Generic.List<GroupRow>();
        /// <summary>
        /// Handle of the running load, kept so Refresh can stop it before starting another.
        /// </summary>
        private Coroutine _refreshRoutine = null;
        /// <summary>
        /// Set only after Start has built the filters and done its first refresh, so an activation
        /// before that does not load on its own.
        /// </summary>
        private bool _started = false;

        protected override void Awake()
        {
            base.Awake();

            if (_titleLabel != null)
                _titleLabel.text = LangManager.L.Get("MenuGroups_Title");
            if (_categoriesLabel != null)
                _categoriesLabel.text = LangManager.L.Get("Social_CategoriesLabel");

            // The true argument also searches inactive children.
            _top = GetComponentInChildren<MenuWidget_Top>(true);
            if (_top != null)
                _top.onBackClicked += OnBackClicked;

            if (_createButton != null)
                _createButton.onClick.AddListener(OnCreateClicked);

            if (_emptyLabel != null)
                _emptyLabel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Detaches the same handlers Awake attached and resets the filter scroll's zones.
        /// </summary>
        protected override void OnDestroy()
        {
            if (_top != null)
                _top.onBackClicked -= OnBackClicked;
            if (_createButton != null)
                _createButton.onClick.RemoveListener(OnCreateClicked);
            if (_filterScrollBase != null)
                _filterScrollBase.ResetZones();
            base.OnDestroy();
        }

        protected override void Start()
        {
            base.Start();
            InitFilters();
            _started = true;
            Refresh();
        }

        protected override void Activation()
        {
            base.Activation();
            if (_started)
                Refresh();
        }

        private void InitFilters()
        {
            if (_filterScrollBase == null) return;

            var elems = new System.Collections.Generic.List<IScrollElem>
            {
                new ScrollTabElem(FILTER_ALL, LangManager.L.Get("MenuGroups_Filter_All"), null),
                new ScrollTabElem(FILTER_CLASS, LangManager.L.Get("MenuGroups_Filter_Promo"), null),
                new ScrollTabElem(FILTER_THEMATIC, LangManager.L.Get("MenuGroups_Filter_Thematiques"), null),
                new ScrollTabElem(FILTER_FRIENDS, LangManager.L.Get("MenuGroups_Filter_Amis"), null),
            };
            if (ShowCoursesFilter)
                elems.Add(new ScrollTabElem(FILTER_COURSES, LangManager.L.Get("MenuGroups_Filter_Cours"), null));

            _filterScrollBase.InitElems(elems, OnFilterClicked);
            // Marks the current filter's tab, which is "all" on first build.
            _filterScrollBase.SetElemSelected(_selectedFilter, false);
        }

        private void OnFilterClicked(IScrollElem elem)
        {
            if (elem == null || string.IsNullOrEmpty(elem.id)) return;
            // Clicking the tab that is already active does not reload.
            if (elem.id == _selectedFilter) return;
            _selectedFilter = elem.id;
            Refresh();
        }

        private void Refresh()
        {
            // Stopping the previous coroutine means only the latest filter's results fill the
            // rows, so a slower earlier load cannot add its rows later.
            if (_refreshRoutine != null) StopCoroutine(_refreshRoutine);
            _refreshRoutine = StartCoroutine(RefreshEnum());
        }

        private System.Collections.IEnumerator RefreshEnum()
        {
            // Courses use another service and another item type, so they go through their own
            // routine.
            if (_selectedFilter == FILTER_COURSES)
            {
                yield return RefreshCoursesEnum();
                yield break;
            }

            AppManager.instance.Lock(this);

            string token = AppManager.instance.userManager.token;
            // "all" is sent as a null type; any other filter, such as "class", is sent as is.
            string type = (_selectedFilter == FILTER_ALL) ? null : _selectedFilter;

            System.Collections.Generic.List<Group> items = null;
            bool failed = false;
            // PagedFetch builds one request for each limit and offset and parses each page through
            // GroupListResponse; its callback writes the gathered list and a failure flag into the
            // locals read below.
            yield return PagedFetch.All<Group>(
                (limit, offset) => new WebServiceApiGroupsList(token, type, limit, offset),
                dic => new GroupListResponse(dic).Items,
                (result, fail) =>
                {
                    items = result;
                    failed = fail;
                }
            );

            AppManager.instance.Unlock(this);
            // Old rows are removed only after the fetch ends, so they stay on screen while
            // loading, and a failed load still empties the list before the error text shows.
            ClearRows();

            if (failed)
            {
                ShowEmpty(LangManager.L.Get("Social_Error_Generic"));
                yield break;
            }
            // This is reached only when the fetch did not fail, and the code relies on the list
            // being set in that case.
            if (items.Count == 0)
            {
                ShowEmpty(LangManager.L.Get("MenuGroups_Empty"));
                yield break;
            }
            HideEmpty();

            foreach (var g in items)
            {
                // One row is created per group, and each row calls OnGroupClicked with its group.
                var row = Instantiate(_rowPrefab, _rowsParent);
                row.SetData(g, OnGroupClicked);
                _rows.Add(row);
            }
        }

        /// <summary>
        /// Follows the same steps as RefreshEnum but over the user's courses, with its own empty
        /// message and click handler.
        /// </summary>
        private System.Collections.IEnumerator RefreshCoursesEnum()
        {
            AppManager.instance.Lock(this);
            string token = AppManager.instance.userManager.token;
            System.Collections.Generic.List<CourseWithDetails> items = null;
            bool failed = false;
            yield return PagedFetch.All<CourseWithDetails>(
                (limit, offset) => new WebServiceApiMeCourses(token, limit, offset),
                dic => new CoursesListResponse(dic).Items,
                (result, fail) =>
                {
                    items = result;
                    failed = fail;
                }
            );
            AppManager.instance.Unlock(this);

            ClearRows();
            if (failed)
            {
                ShowEmpty(LangManager.L.Get("Social_Error_Generic"));
                yield break;
            }
            if (items.Count == 0)
            {
                ShowEmpty(LangManager.L.Get("MenuMyCourses_Empty"));
                yield break;
            }
            HideEmpty();

            foreach (var c in items)
            {
                var row = Instantiate(_rowPrefab, _rowsParent);
                row.SetData(c, OnCourseClicked);
                _rows.Add(row);
            }
        }

        private void OnGroupClicked(Group g)
        {
            StartCoroutine(OpenGroupChatEnum(g));
        }

        private void OnCourseClicked(CourseWithDetails c)
        {
            // Courses whose conversation id is zero or less are ignored on click.
            if (c == null || c.ConversationId <= 0) return;
            // Cours → MenuConversationDetail directement sur son conv_id
            var convDetail = AppManager.instance.menuManager.GetMenu<MenuConversationDetail>(MenuId.MenuConversationDetail);
            convDetail.SetConversationId(c.ConversationId);
            convDetail.Open();
        }

        private System.Collections.IEnumerator OpenGroupChatEnum(Group g)
        {
            // Si le groupe a une conversation, on va directement au chat ;
            // sinon on recharge le groupe, puis on fall-back au détail.
            int conversationId = g.ConversationId.GetValueOrDefault();
            // GetValueOrDefault turns a missing id into 0, which leads here to a fresh fetch of
            // the group by its id.
            if (conversationId <= 0)
            {
                AppManager.instance.Lock(this);
                var ws = new WebServiceApiGroupGet(AppManager.instance.userManager.token, g.Id);
                yield return ws.Run(0);
                AppManager.instance.Unlock(this);
                if (!ws.hasFailed)
                {
                    System.Collections.Generic.Dictionary<string, object> dic = null;
                    // A parse exception is handled like an empty result, so the menu still falls
                    // back to the group detail.
                    try
                    {
                        dic = ws.GetResultAsDic();
                    }
                    catch
                    {
                        dic = null;
                    }
                    if (dic != null)
                        conversationId = new Group(dic).ConversationId.GetValueOrDefault();
                }
            }

            // For example, if the fetched group still has no conversation id, the value stays 0
            // and the group detail opens for g.Id.
            if (conversationId > 0)
            {
                var cd = AppManager.instance.menuManager.GetMenu<MenuConversationDetail>(MenuId.MenuConversationDetail);
                cd.SetConversationId(conversationId);
                cd.Open();
            }
            else
            {
                var detail = AppManager.instance.menuManager.GetMenu<MenuGroupDetail>(MenuId.MenuGroupDetail);
                detail.SetGroupId(g.Id);
                detail.Open();
            }
        }

        private void OnCreateClicked()
        {
            var create = AppManager.instance.menuManager.GetMenu<MenuGroupCreate>(MenuId.MenuGroupCreate);
            // Create mode is set before the menu opens.
            create.SetCreateMode();
            create.Open();
        }

        private void OnBackClicked()
        {
            Back();
        }

        private void ClearRows()
        {
            foreach (var r in _rows)
            {
                // Rows that Unity has already destroyed compare equal to null and are skipped.
                if (r != null) Destroy(r.gameObject);
            }
            _rows.Clear();
        }

        private void ShowEmpty(string text)
        {
            // The label is optional; when it is not assigned, empty and error messages are not
            // shown.
            if (_emptyLabel == null) return;
            _emptyLabel.text = text;
            _emptyLabel.gameObject.SetActive(true);
        }

        private void HideEmpty()
        {
            if (_emptyLabel != null) _emptyLabel.gameObject.SetActive(false);
        }
    }
}
