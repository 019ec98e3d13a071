/*
 * Lets the user list, reorder, rename, delete and create social categories in one of two domains,
 * chosen by two tabs. Start builds the tabs and calls Refresh. Refresh runs a list request for
 * _domain under an app lock, parses the reply into _categories and rebuilds one row per entry from
 * a hidden template. Every row reports actions through one shared callbacks object, so moves,
 * renames and deletes come back here, go to the server, and usually end in another Refresh.
 * BuildRows clears and rebuilds the rows from _categories, so any edit to that list needs a
 * BuildRows call to show.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ExternalTools;
using ExternalTools.App.Menus;
using App.Managers;
using App.Popups;
using App.Social;
using App.WebServices;
using L = ExternalTools.LangManager.L;

namespace App.Menus
{
    // Category manager with two tabs: the user's contact categories and groups.
    public class MenuContactCategories : Menu
    {
        /// <summary>
        /// These ids double as scroll element ids. OnTabClicked maps TAB_GROUPS to the Groups
        /// domain and any other non-empty id to Contacts.
        /// </summary>
        private const string TAB_CONTACTS = "contacts";
        private const string TAB_GROUPS   = "groups";

        [Header("MenuContactCategories")]
        [SerializeField] private TextMeshProUGUI _titleLabel = null;
        [SerializeField] private ScrollBase _tabScrollBase   = null;
        [SerializeField] private Transform _categoryContainer = null;
        [SerializeField] private CategoryRow _categoryRowTemplate = null;
        [SerializeField] private Button _createButton        = null;
        /// <summary>
        /// Set in BuildRows. It is shown only when at least one category passes
        /// CategoryRow.ShowsOffIcon.
        /// </summary>
        [SerializeField] private GameObject _offLegend       = null;

        private MenuWidget_Top _top = null;
        private readonly List<CategoryRow> _rows = new List<CategoryRow>();
        private CategoryRow.Callbacks _callbacks;
        private List<ISocialCategory> _categories = new List<ISocialCategory>();
        /// <summary>
        /// Holds the running list load so that Refresh can stop it before starting a new one,
        /// leaving only the latest load to fill the list.
        /// </summary>
        private Coroutine _refreshRoutine = null;

        protected override void Awake()
        {
            base.Awake();

            if (_titleLabel != null)
            {
                _titleLabel.text = L.Get("MenuContactCategories_Title");
            }

            _top = GetComponentInChildren<MenuWidget_Top>(true);
            if (_top != null) { _top.onBackClicked += OnBackClicked; }

            // The template stays inactive so it never shows as a row itself. Each clone is
            // activated in BuildRows.
            if (_categoryRowTemplate != null) { _categoryRowTemplate.gameObject.SetActive(false); }
            if (_createButton != null) { _createButton.onClick.AddListener(OnCreateClicked); }

            // One Callbacks instance is handed to every row through SetData, so all row buttons
            // route into the four handlers below.
            _callbacks = new CategoryRow.Callbacks
                         {
                             OnUp     = OnMoveUp,
                             OnDown   = OnMoveDown,
                             OnRename = OnRenameCategory,
                             OnDelete = OnDeleteCategory,
                         };
        }

        protected override void Start()
        {
            base.Start();
            // InitTabs runs first and selects the contacts tab, which matches the initial _domain
            // before the first load.
            InitTabs();
            Refresh();
        }

        protected override void OnDestroy()
        {
            if (_top != null) { _top.onBackClicked -= OnBackClicked; }
            if (_createButton != null) { _createButton.onClick.RemoveListener(OnCreateClicked); }
            if (_tabScrollBase != null) { _tabScrollBase.ResetZones(); }
            base.OnDestroy();
        }

        // -----------------------------------------------------------------
        // Init
        // -----------------------------------------------------------------

        private void InitTabs()
        {
            if (_tabScrollBase == null) { return; }

            List<IScrollElem> tabs = new List<IScrollElem>
                                     {
                                         new ScrollTabElem(TAB_CONTACTS, L.Get(SocialCategoryDomain.Contacts.TabLocKey), null),
                                         new ScrollTabElem(TAB_GROUPS, L.Get(SocialCategoryDomain.Groups.TabLocKey), null),
                                     };
            _tabScrollBase.InitElems(tabs, OnTabClicked);
            // Marks the contacts tab as selected to agree with the default _domain of Contacts.
            _tabScrollBase.SetElemSelected(TAB_CONTACTS, false);
        }

        private void OnTabClicked(IScrollElem elem)
        {
            if (elem == null || string.IsNullOrEmpty(elem.id)) { return; }

            SocialCategoryDomain domain = elem.id == TAB_GROUPS ? SocialCategoryDomain.Groups : SocialCategoryDomain.Contacts;
            // Clicking the tab that is already active does nothing and does not reload.
            if (domain == _domain) { return; }

            _domain = domain;
            // The old domain's data and rows are dropped before loading. If the new load fails,
            // the screen stays empty rather than showing the other domain.
            _categories = new List<ISocialCategory>();
            ClearRows();
            Refresh();
        }

        private void OnBackClicked()
        {
            Back();
        }

        // -----------------------------------------------------------------
        // List
        // -----------------------------------------------------------------

        private SocialCategoryDomain _domain = SocialCategoryDomain.Contacts;

        /// <summary>
        /// Called on start, on tab change, after a delete and whenever an edit popup raises
        /// onChanged.
        /// </summary>
        private void Refresh()
        {
            if (_refreshRoutine != null) { StopCoroutine(_refreshRoutine); }
            _refreshRoutine = StartCoroutine(RefreshEnum());
        }

        private IEnumerator RefreshEnum()
        {
            AppManager.instance.Lock(this);
            WebServiceBase ws = _domain.ListRequest(AppManager.instance.userManager.token);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            List<ISocialCategory> list = null;
            if (!ws.hasFailed)
            {
                Dictionary<string, object> dicRes = null;
                // An exception while reading the result is treated the same as a failed request.
                try { dicRes = ws.GetResultAsDic(); }
                catch { dicRes = null; }

                if (dicRes != null) { list = _domain.ParseList(dicRes); }
            }

            // Any failure leaves the current _categories and rows on screen (none after a tab
            // switch) and only shows the generic error.
            if (list == null)
            {
                ShowError();
                yield break;
            }

            _categories = list;
            if (_domain == SocialCategoryDomain.Contacts)
            {
                // The local AdminBadgeCategory is appended after the server entries, and only in
                // the Contacts domain.
                _categories.Add(AdminBadgeCategory.Instance);
            }

            BuildRows();
        }

        private void BuildRows()
        {
            ClearRows();

            // Without a container or template, the rows stay cleared and the legend is left
            // unchanged.
            if (_categoryContainer == null || _categoryRowTemplate == null) { return; }

            foreach (ISocialCategory cat in _categories)
            {
                CategoryRow row = Instantiate(_categoryRowTemplate, _categoryContainer);
                row.gameObject.SetActive(true);
                row.SetData(cat, _callbacks);
                _rows.Add(row);
            }

            if (_offLegend != null)
            {
                _offLegend.SetActive(_categories.Exists(CategoryRow.ShowsOffIcon));
            }
        }

        private void ClearRows()
        {
            foreach (CategoryRow row in _rows)
            {
                // The null check skips rows whose objects were already destroyed, for example by
                // scene teardown.
                if (row != null) { Destroy(row.gameObject); }
            }
            _rows.Clear();
        }

        // -----------------------------------------------------------------
        // Reorder
        // -----------------------------------------------------------------

        private void OnMoveUp(ISocialCategory cat)   { Move(cat, -1); }
        private void OnMoveDown(ISocialCategory cat) { Move(cat, 1); }

        // Swaps two entries and reposts the full order. Never moves an entry into index 0,
        // and never swaps with a virtual (id <= 0) entry.
        private void Move(ISocialCategory cat, int dir)
        {
            // FindIndex returns -1 for an unknown category, which the next check rejects. Example
            // with four entries: the entry at index 2 moving up gives newOrder 1 and swaps. The
            // entry at index 1 moving up gives newOrder 0 and is refused. The entry at index 0
            // never moves because order < 1.
            int order = _categories.FindIndex(c => c.Id == cat.Id);
            int newOrder = order + dir;
            if (order < 1 || newOrder < 1 || newOrder >= _categories.Count) { return; }
            // The neighbour is refused when its Id is 0 or less, so such entries keep their
            // position.
            if (_categories[newOrder].Id <= 0) { return; }

            ISocialCategory tmp = _categories[order];
            _categories[order] = _categories[newOrder];
            _categories[newOrder] = tmp;

            // The local order and rows change at once, without waiting for the server. The posted
            // request's result is not read.
            BuildRows();
            StartCoroutine(PostOrderEnum());
        }

        private IEnumerator PostOrderEnum()
        {
            // Virtual entries (id <= 0) are not sent.
            List<int> ids = new List<int>();
            foreach (ISocialCategory c in _categories)
            {
                // Ids are sent in the new list order, so the server receives the full ordering of
                // the real entries.
                if (c.Id > 0) { ids.Add(c.Id); }
            }

            WebServiceBase ws = _domain.OrderRequest(AppManager.instance.userManager.token, ids);
            yield return ws.Run();
        }

        // -----------------------------------------------------------------
        // Delete
        // -----------------------------------------------------------------

        private void OnDeleteCategory(ISocialCategory cat)
        {
            PopupManager pm = AppManager.instance.popupManager;
            PopupConfirm popup = pm.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm);
            if (popup == null)
            {
                // If the confirm popup cannot be opened, the delete runs at once without
                // confirmation.
                StartCoroutine(DeleteEnum(cat.Id));
                return;
            }

            popup.SetTitle(L.Get("MenuContactCategories_DeleteTitle"));
            popup.SetBody(string.Format(L.Get("MenuContactCategories_DeleteBody"), cat.DisplayName));
            // The lambda captures cat, so the id deleted is the one from the row that was clicked.
            popup.onValidPopup += () => StartCoroutine(DeleteEnum(cat.Id));
        }

        private IEnumerator DeleteEnum(int id)
        {
            AppManager.instance.Lock(this);
            WebServiceBase ws = _domain.DeleteRequest(AppManager.instance.userManager.token, id);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            if (ws.hasFailed)
            {
                ShowError();
            }

            // Reloads from the server whether or not the delete succeeded, so the list reflects
            // the server's state.
            Refresh();
        }

        private void ShowError()
        {
            PopupInfo popup = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info);
            if (popup == null) { return; }

            // The info popup is shown with no title and a generic error body.
            popup.SetTitle(null);
            popup.SetBody(L.Get("Social_Error_Generic"));
        }

        private void OnRenameCategory(ISocialCategory cat)
        {
            PopupEditContactCategory popup = AppManager.instance.popupManager.OpenPopup<PopupEditContactCategory>(PopupManager.PopupId.EditContactCategory);
            if (popup == null) { return; }

            // The AdminBadgeCategory exists only locally, so it is edited with its own Save.
            // Server-backed categories are edited through the current domain.
            if (cat is AdminBadgeCategory localBadge)
            {
                popup.EditLocalBadge(localBadge, localBadge.Save);
            }
            else
            {
                popup.EditCategory(_domain, cat);
            }
            // Any change made in the popup triggers a full reload of the list.
            popup.onChanged += Refresh;
        }

        private void OnCreateClicked()
        {
            PopupEditContactCategory popup = AppManager.instance.popupManager.OpenPopup<PopupEditContactCategory>(PopupManager.PopupId.EditContactCategory);
            if (popup == null) { return; }

            // The new category is created in whichever domain's tab is active.
            popup.InitNewCategory(_domain);
            popup.onChanged += Refresh;
        }
    }
}
