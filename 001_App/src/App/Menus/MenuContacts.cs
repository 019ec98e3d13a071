/*
 * Shows the user's contacts screen. On Start, and on every later activation, it loads the contact
 * categories and then all of the user's relationships, and rebuilds the tab strip and the rows
 * from those two lists. Switching tabs only filters the relationships already held, through
 * IsInTab, and sends no request. Each row or detail-popup action sends one web service call
 * through ActionEnum, which then reloads both lists. _selectedTab is the state that the tabs, the
 * rows and the add button share. _refreshRoutine lets only one reload run at a time.
 */
using System.Collections;
using System.Collections.Generic;
using ExternalTools.App.Menus;
using ExternalTools.Common.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using App.Managers;
using App.Popups;
using App.Social;
using App.WebServices;
using L = ExternalTools.LangManager.L;

namespace App.Menus
{
    /// <summary>
    /// Mes contacts : un onglet par catégorie de contacts (Tous, En attente, Urgences, catégories
    /// par défaut et perso), la liste des relations de l'onglet choisi, et les actions accepter /
    /// refuser / annuler une demande, discuter, bloquer, supprimer (via la fiche contact).
    /// </summary>
    public class MenuContacts : Menu
    {
        [Header("MenuContacts")]
        [SerializeField] private TextMeshProUGUI _titleLabel;
        [SerializeField] private ScrollBase _tabScrollBase;
        [SerializeField] private Transform _rowsParent;
        [SerializeField] private ContactRow _rowPrefab;
        [SerializeField] private TextMeshProUGUI _emptyLabel;
        [SerializeField] private Button _addButton;

        private MenuWidget_Top _top;
        private ContactRow.Callbacks _callbacks;
        /// <summary>
        /// Row instances currently on screen; BuildRows destroys and recreates all of them each
        /// time.
        /// </summary>
        private readonly List<ContactRow> _rows = new List<ContactRow>();
        /// <summary>
        /// Last loaded categories and relationships; tabs and rows are built only from these, so
        /// tab switches need no request.
        /// </summary>
        private List<ContactCategory> _categories = new List<ContactCategory>();
        private List<Relationship> _relationships = new List<Relationship>();
        /// <summary>
        /// Tab id: the category kind for system tabs, the category id for assignable ones.
        /// </summary>
        private string _selectedTab = ContactCategory.KIND_ALL;
        /// <summary>
        /// The running reload, kept so a new Refresh can stop it before starting another.
        /// </summary>
        private Coroutine _refreshRoutine;
        private bool _started;

        /// <summary>
        /// Read from the user manager on every access, so it follows the current user rather than
        /// the one at Awake.
        /// </summary>
        private static int Me => AppManager.instance.userManager.userId;
        private static string Token => AppManager.instance.userManager.token;

        /// <summary>
        /// Opens the screen on the pending requests (notification or push of a relationship request).
        /// </summary>
        public void OpenOnPendingTab()
        {
            _selectedTab = ContactCategory.KIND_PENDING;
            // Before Start only the tab id is stored, and Start's first refresh builds with it;
            // afterwards the tabs and rows are rebuilt at once from the held data.
            if (_started) { BuildTabs(); BuildRows(false); }
            Open();
        }

        // ================================================================================
        protected override void Awake()
        {
            base.Awake();

            if (_titleLabel != null) { _titleLabel.text = L.Get("MenuContacts_Title"); }
            _top = GetComponentInChildren<MenuWidget_Top>(true);
            if (_top != null) { _top.onBackClicked += OnBackClicked; }
            if (_addButton != null) { _addButton.onClick.AddListener(OnAddClicked); }
            if (_emptyLabel != null) { _emptyLabel.gameObject.SetActive(false); }
            // Built once and handed to every row; accept, decline and cancel each send one call
            // keyed by the relationship Id and then reload through ActionEnum.
            _callbacks = new ContactRow.Callbacks
            {
                OnAccept = r => StartCoroutine(ActionEnum(new WebServiceApiRelationshipAccept(Token, r.Id))),
                OnDecline = r => StartCoroutine(ActionEnum(new WebServiceApiRelationshipDecline(Token, r.Id))),
                // Annuler une demande envoyée = supprimer la relation.
                OnCancel = r => StartCoroutine(ActionEnum(new WebServiceApiRelationshipDelete(Token, r.Id))),
                OnChat = OpenChat,
                OnOpenDetail = OpenDetail,
            };
        }

        // ================================================================================
        protected override void OnDestroy()
        {
            if (_top != null) { _top.onBackClicked -= OnBackClicked; }
            if (_addButton != null) { _addButton.onClick.RemoveListener(OnAddClicked); }
            if (_tabScrollBase != null) { _tabScrollBase.ResetZones(); }
            base.OnDestroy();
        }

        // ================================================================================
        protected override void Start()
        {
            base.Start();
            // Activation may run before Start; this flag stops a refresh until Start has done the
            // first one.
            _started = true;
            // Start makes the first load; later ones come from Activation, actions and referent
            // removal.
            Refresh();
        }

        // ================================================================================
        protected override void Activation()
        {
            base.Activation();
            if (_started) { Refresh(); }
        }

        // ================================================================================
        private void Refresh()
        {
            // Stopping the previous reload keeps an older, slower answer from overwriting the
            // lists after a newer request.
            if (_refreshRoutine != null) { StopCoroutine(_refreshRoutine); }
            _refreshRoutine = StartCoroutine(RefreshEnum());
        }

        // ================================================================================
        private IEnumerator RefreshEnum()
        {
            AppManager.instance.Lock(this);
            // Read once so the category request and every page of the relationship walk use the
            // same token.
            string token = Token;
            // Categories first: they make the tabs and fill ContactCategoryCache, which the rows
            // read for their badges. A failed load keeps the previous tabs.
            WebServiceApiContactCategoriesList wsCat = new WebServiceApiContactCategoriesList(token);
            yield return wsCat.Run();
            if (!wsCat.hasFailed) { _categories = new ContactCategoryListResponse(wsCat.GetResultAsDic()).Items; }

            // Every relationship of the user, in one paged walk; each tab filters it locally.
            List<Relationship> items = null;
            bool failed = false;
            // PagedFetch.All gets a factory that builds a request for each limit and offset, a
            // parser for each page's items, and a callback that receives the gathered list and a
            // failure flag.
            yield return PagedFetch.All<Relationship>(
                (limit, offset) => new WebServiceApiRelationshipsList(token, null, null, limit, offset),
                dic => new RelationshipListResponse(dic).Items,
                (result, fail) => { items = result; failed = fail; });
            AppManager.instance.Unlock(this);
            _refreshRoutine = null;

            // A missing list becomes empty, so the rows are cleared; the failure flag then puts
            // the error text in the empty label instead of the empty message.
            _relationships = items ?? new List<Relationship>();
            BuildTabs();
            BuildRows(failed);
        }

        // ================================================================================
        private static string TabId(ContactCategory c)
        {
            // An assignable category with Id 12 gives "12"; a system category gives its Kind, the
            // same kind of value as the KIND_ALL default of _selectedTab.
            return c.IsAssignable ? c.Id.ToString() : c.Kind;
        }

        // ================================================================================
        private void BuildTabs()
        {
            if (_tabScrollBase == null) { return; }
            List<IScrollElem> tabs = new List<IScrollElem>();
            foreach (ContactCategory c in _categories) { tabs.Add(new ScrollTabElem(TabId(c), c.DisplayName, null)); }
            _tabScrollBase.InitElems(tabs, OnTabClicked);
            // Selecting the stored id again after InitElems keeps the chosen tab across reloads.
            _tabScrollBase.SetElemSelected(_selectedTab, false);
        }

        // ================================================================================
        /// <summary>
        /// Pending tab: the requests in both directions. Other tabs list accepted contacts: all of
        /// them, the emergency contacts (tuteur, aidant, référent), or those filed in the category.
        /// </summary>
        private bool IsInTab(Relationship r)
        {
            if (_selectedTab == ContactCategory.KIND_PENDING) { return r.IsPending(); }
            if (!r.IsAccepted()) { return false; }
            // When the selected id matches no loaded category, tab is null and every accepted
            // contact is shown, as on the All tab.
            ContactCategory tab = _categories.Find(c => TabId(c) == _selectedTab);
            if (tab == null || tab.IsAll) { return true; }
            // Emergency and referent tabs test the relationship's referent status, not
            // CategoryIds.
            if (tab.IsEmergency || tab.Kind == ContactCategory.KIND_ROLE_REFERENT) { return r.IsReferent(); }
            return r.CategoryIds.Contains(tab.Id);
        }

        // ================================================================================
        private void BuildRows(bool failed)
        {
            // Old rows are destroyed first so that a rebuild never stacks a second copy of the
            // list.
            foreach (ContactRow row in _rows)
            {
                if (row != null) { Destroy(row.gameObject); }
            }
            _rows.Clear();

            int me = Me;
            foreach (Relationship r in _relationships)
            {
                if (!IsInTab(r)) { continue; }
                ContactRow row = Instantiate(_rowPrefab, _rowsParent);
                row.SetData(r, me, _callbacks, true);
                _rows.Add(row);
            }

            if (_emptyLabel == null) { return; }
            // The error text takes priority over the empty message, and All has its own empty
            // message; either text shows only when no row matched the tab.
            _emptyLabel.text = failed ? L.Get("Social_Error_Generic")
                : L.Get(_selectedTab == ContactCategory.KIND_ALL ? "MenuContacts_Empty_Amis" : "MenuContacts_Empty_Generic");
            _emptyLabel.gameObject.SetActive(_rows.Count == 0);
        }

        #region Events

        private void OnBackClicked() { Back(); }

        // ================================================================================
        private void OnTabClicked(IScrollElem elem)
        {
            // A click on the tab already selected, or on an element without an id, changes nothing
            // and skips the rebuild.
            if (elem == null || string.IsNullOrEmpty(elem.id) || elem.id == _selectedTab) { return; }
            _selectedTab = elem.id;
            BuildRows(false);
        }

        // ================================================================================
        /// <summary>
        /// On a category tab the add screen files an existing contact in that category; elsewhere
        /// it sends a contact request.
        /// </summary>
        private void OnAddClicked()
        {
            MenuRelationshipRequest add = AppManager.instance.menuManager.GetMenu<MenuRelationshipRequest>(MenuId.MenuRelationshipRequest);
            ContactCategory tab = _categories.Find(c => TabId(c) == _selectedTab);
            // Only an assignable tab passes its category; on All, Pending or emergency tabs the
            // add screen opens without one.
            if (tab != null && tab.IsAssignable) { add.SetCategoryContext(tab.Id, tab.DisplayName, null); }
            add.Open();
        }

        // ================================================================================
        private void OpenDetail(Relationship r)
        {
            PopupContactDetail popup = AppManager.instance.popupManager.OpenPopup<PopupContactDetail>(PopupManager.PopupId.ContactDetail, true);
            if (popup == null) { return; }
            // Chat opens the direct conversation, make-referent creates a referent relationship
            // toward the other user, and block and delete first ask through Confirm.
            popup.SetData(r, Me, OpenChat,
                x => StartCoroutine(ActionEnum(new WebServiceApiRelationshipCreate(Token, x.OtherUserId(Me), Relationship.TYPE_REFERENT))),
                x => Confirm("MenuContacts_Action_Block", x, new WebServiceApiRelationshipBlock(Token, x.Id)),
                x => Confirm("MenuContacts_Action_Delete", x, new WebServiceApiRelationshipDelete(Token, x.Id)));
            // Removal of a referent is confirmed by MenuReferents, which is given Refresh as its
            // follow-up.
            popup.SetOnRemoveReferent(x => MenuReferents.ConfirmRemoveReferent(x.Id.ToString(), x.OtherUserDisplayName(Me), Refresh));
            // After a report, ReportFlow offers to block as well.
            popup.SetOnReport(x => ReportFlow.ForUser(x.OtherUserId(Me), x.OtherUserDisplayName(Me),
                () => StartCoroutine(ActionEnum(new WebServiceApiRelationshipBlock(Token, x.Id)))));
            // The popup has already updated the relationship's categories.
            popup.SetOnCategoriesSaved(x => BuildRows(false));
        }

        // ================================================================================
        private void Confirm(string actionKey, Relationship r, WebServiceBase ws)
        {
            PopupConfirm p = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
            // When no confirm popup opens, the action runs at once without asking.
            if (p == null) { StartCoroutine(ActionEnum(ws)); return; }
            string other = r.OtherUserDisplayName(Me);
            p.SetTitle(L.Get(actionKey));
            // With no display name the body falls back to the other user's id, for instance "#42".
            p.SetBody(string.IsNullOrEmpty(other) ? "#" + r.OtherUserId(Me) : other);
            p.SetButtonLabels(L.Get(actionKey), null);
            p.SetDestructive();
            // The call is sent only if the user validates the popup; closing it otherwise sends
            // nothing.
            p.onValidPopup += () => StartCoroutine(ActionEnum(ws));
        }

        // ================================================================================
        /// <summary>
        /// Runs one relationship call, then reloads the list whatever the result.
        /// </summary>
        private IEnumerator ActionEnum(WebServiceBase ws)
        {
            // The screen stays locked for the one call, and is unlocked before the error popup and
            // the reload.
            AppManager.instance.Lock(this, false, 1.5f);
            yield return ws.Run();
            AppManager.instance.Unlock(this);
            // A 404 means the relationship is already gone, which is what delete and cancel aim at.
            if (ws.hasFailed && ws.errorCode != 404) { ShowError(); }
            // Reloading after success and failure alike keeps the list in step with the server
            // either way.
            Refresh();
        }

        // ================================================================================
        private void OpenChat(Relationship r)
        {
            StartCoroutine(ChatEnum(r));
        }

        // ================================================================================
        /// <summary>
        /// Gets or creates the direct group with the contact, then opens its conversation (or the
        /// group detail when it has none yet).
        /// </summary>
        private IEnumerator ChatEnum(Relationship r)
        {
            AppManager.instance.Lock(this, false, 1.5f);
            WebServiceApiGroupDirect ws = new WebServiceApiGroupDirect(Token, r.OtherUserId(Me));
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            // A failed call passes null to Group, and the Id check below then reports it as an
            // error.
            Dictionary<string, object> dic = ws.hasFailed ? null : ws.GetResultAsDic();
            Group g = new Group(dic != null ? DicTools.GetValueDictionary(dic, WebServiceApiGroupDirect.KEY_GROUP) : null);
            // A group whose Id is not positive is treated as a failure and no menu opens.
            if (g.Id <= 0) { ShowError(); yield break; }

            // A missing conversation id reads as 0 and leads to the group detail instead of a
            // conversation.
            int conversationId = g.ConversationId.GetValueOrDefault();
            if (conversationId > 0)
            {
                MenuConversationDetail cd = AppManager.instance.menuManager.GetMenu<MenuConversationDetail>(MenuId.MenuConversationDetail);
                cd.SetConversationId(conversationId);
                cd.Open();
            }
            else
            {
                MenuGroupDetail detail = AppManager.instance.menuManager.GetMenu<MenuGroupDetail>(MenuId.MenuGroupDetail);
                detail.SetGroupId(g.Id);
                detail.Open();
            }
        }

        // ================================================================================
        private static void ShowError()
        {
            // The error popup may fail to open; the error is then dropped without a message.
            PopupInfo pi = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
            if (pi == null) { return; }
            pi.SetTitle(null);
            pi.SetBody(L.Get("Social_Error_Generic"));
        }
        #endregion
    }
}
