using System;
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.Social;
using App.WebServices;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using ExternalTools.Common.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Menus
{
    /// <summary>
    /// Sub-menu of Social for creating a new group:
    ///   1. Pick friends (checkbox list) — friends only — → tap "Create".
    ///   2. Type the group name (starts empty, live-validated) → tap "Create".
    /// In edit mode (SetEditGroup) it renames the group and hides the friend picker.
    /// </summary>
    public class MenuGroupCreate : Menu
    {
        [Header("MenuGroupCreate")]
        [SerializeField] private TextMeshProUGUI _titleLabel;       // MenuGroupCreate_Title / _Edit
        [SerializeField] private TMP_InputField _nameInput;         // placeholder MenuGroupCreate_Name
        [SerializeField] private Button _submitButton;              // label MenuGroupCreate_Submit / MenuGroupDetail_Edit
        [SerializeField] private TextMeshProUGUI _statusLabel;      // hidden by default

        [Header("Friend selector (create mode only)")]
        [SerializeField] private GameObject _membersSection;        // whole block, hidden in edit mode
        [SerializeField] private TextMeshProUGUI _membersTitle;     // "Ajouter des amis"
        [SerializeField] private Transform _friendsParent;          // vertical list
        [SerializeField] private SelectableFriendRow _friendRowPrefab;
        [SerializeField] private TextMeshProUGUI _noFriendsLabel;   // hidden by default
        [SerializeField] private Button _addContactsButton;         // hidden by default

        private MenuWidget_Top _top;
        private int _editGroupId;                       // 0 = create mode
        private string _pendingName = "";               // group name carried into the "add friends" flow
        private Action _onEditSaved;
        private Coroutine _friendsRoutine;
        private readonly List<SelectableFriendRow> _friendRows = new List<SelectableFriendRow>();

        /// <summary>Switches the menu into "edit group" mode for the given group (null = create mode).</summary>
        public void SetEditGroup(Group group, Action onSaved)
        {
            _editGroupId = group != null ? group.Id : 0;
            _onEditSaved = onSaved;
            _pendingName = group != null ? group.Name : "";
        }

        /// <summary>Switches the menu back to its default "create group" mode (no group to edit, friend picker visible).</summary>
        public void SetCreateMode()
        {
            _editGroupId = 0;
            _onEditSaved = null;
            _pendingName = "";
        }

        protected override void Awake()
        {
            base.Awake();
            if (_titleLabel != null) _titleLabel.text = LangManager.L.Get("MenuGroupCreate_Title");
            if (_nameInput != null)
            {
                var ph = _nameInput.placeholder as TMP_Text;
                if (ph != null) ph.text = LangManager.L.Get("MenuGroupCreate_Name");
            }
            if (_membersTitle != null) _membersTitle.text = LangManager.L.Get("MenuGroupCreate_Members_Title");
            SetSubmitLabel("MenuGroupCreate_Submit");

            _top = GetComponentInChildren<MenuWidget_Top>(true);
            if (_top != null) _top.onBackClicked += OnBackClicked;
            if (_submitButton != null) _submitButton.onClick.AddListener(OnSubmitClicked);
            if (_addContactsButton != null) _addContactsButton.onClick.AddListener(OnAddContactsClicked);
            if (_statusLabel != null) _statusLabel.gameObject.SetActive(false);
            if (_nameInput != null) _nameInput.onValueChanged.AddListener(OnNameChanged);
            // The button starts disabled; setting the text in ApplyMode raises onValueChanged,
            // which enables it again when the carried-over name is non-empty.
            if (_submitButton != null) _submitButton.interactable = false; // start empty
        }

        /// <summary>Enables the "Create / Save" button only when the name is non-empty (live validation).</summary>
        private void OnNameChanged(string value)
        {
            // A name made only of spaces counts as empty, the same test OnSubmitClicked applies
            // after trimming.
            if (_submitButton != null) _submitButton.interactable = !string.IsNullOrEmpty(value?.Trim());
        }

        protected override void OnDestroy()
        {
            // Each listener added in Awake is removed here, so the widgets hold no handlers once
            // this menu is destroyed.
            if (_top != null) _top.onBackClicked -= OnBackClicked;
            if (_submitButton != null) _submitButton.onClick.RemoveListener(OnSubmitClicked);
            if (_addContactsButton != null) _addContactsButton.onClick.RemoveListener(OnAddContactsClicked);
            if (_nameInput != null) _nameInput.onValueChanged.RemoveListener(OnNameChanged);
            base.OnDestroy();
        }

        protected override void Activation()
        {
            base.Activation();
            ApplyMode();
        }

        /// <summary>Applies create vs edit labels/behaviours (called on activation).</summary>
        private void ApplyMode()
        {
            // Edit mode is any id above zero; SetEditGroup and SetCreateMode both store 0 for
            // create mode.
            bool editing = _editGroupId > 0;

            if (_titleLabel != null) _titleLabel.text = LangManager.L.Get(editing ? "MenuGroupDetail_Edit" : "MenuGroupCreate_Title");
            SetSubmitLabel(editing ? "MenuGroupDetail_Edit" : "MenuGroupCreate_Submit");

            // Carry the (maybe edited) name back into the create flow when returning from "add friends".
            if (_nameInput != null) _nameInput.text = _pendingName ?? "";

            // Friend picker only in create mode (no members in edit mode).
            if (_membersSection != null) _membersSection.SetActive(!editing);
            // The rows are cleared on every activation, so returning from "add friends" rebuilds
            // the list and drops any earlier checkbox choices.
            ClearFriendRows();
            if (_noFriendsLabel != null) _noFriendsLabel.gameObject.SetActive(false);
            if (_addContactsButton != null) _addContactsButton.gameObject.SetActive(false);

            if (!editing)
            {
                // Any load that is still running is stopped first, so two loads cannot both append
                // rows.
                if (_friendsRoutine != null) StopCoroutine(_friendsRoutine);
                _friendsRoutine = StartCoroutine(LoadFriendsEnum());
            }
        }

        /// <summary>Loads accepted friends and populates the selectable list.</summary>
        private IEnumerator LoadFriendsEnum()
        {
            if (_friendsParent == null || _friendRowPrefab == null)
                yield break;

            string token = AppManager.instance.userManager.token;
            List<Relationship> friends = null;
            bool failed = false;
            yield return PagedFetch.All<Relationship>(
                (limit, offset) => new WebServiceApiMyFriendsList(token, limit, offset),
                d => new RelationshipListResponse(d).Items,
                (items, f) => { friends = items; failed = f; });

            // A partial page failure still shows whatever friends arrived; the error popup appears
            // only when nothing came back at all, and the list is then left empty with no "no
            // friends" label.
            if (friends == null || (failed && friends.Count == 0))
            {
                var popupError = AppManager.instance.popupManager.OpenPopup<Popups.PopupInfo>(Popups.PopupManager.PopupId.Info, true);
                if (popupError != null) { popupError.SetTitle(null); popupError.SetBody(LangManager.L.Get("Social_Error_Generic")); }
                yield break;
            }

            // Clearing again after the wait removes any rows left from before the fetch finished,
            // so rows are never duplicated.
            ClearFriendRows();
            int myId = AppManager.instance.userManager.userId;

            foreach (Relationship rel in friends)
            {
                int otherId = rel.OtherUserId(myId);
                // Relationships whose other side resolves to a non-positive id are dropped, so
                // GetSelectedFriendIds can rely on every row having a usable id.
                if (otherId <= 0) continue;
                string name = rel.OtherUserDisplayName(myId);
                // A friend without a display name is listed by id, e.g. user 42 shows as "#42".
                if (string.IsNullOrEmpty(name)) name = $"#{otherId}";
                var row = Instantiate(_friendRowPrefab, _friendsParent);
                row.SetData(otherId, name, false);
                _friendRows.Add(row);
            }

            bool empty = _friendRows.Count == 0;
            if (_noFriendsLabel != null)
            {
                if (empty) _noFriendsLabel.text = LocText.GetOr("MenuGroupCreate_NoFriends", "Tu n'as pas encore d'amis à ajouter. Ajoute des contacts d'abord.");
                _noFriendsLabel.gameObject.SetActive(empty);
            }
            if (_addContactsButton != null) _addContactsButton.gameObject.SetActive(empty);
        }

        /// <summary>Opens the "add friends" flow (friend-request menu) so the user can add contacts first.</summary>
        private void OnAddContactsClicked()
        {
            // The current text is saved because ApplyMode rewrites the input from _pendingName
            // when this menu is activated again.
            _pendingName = _nameInput != null ? _nameInput.text : _pendingName;
            var menuRelationshipRequest = AppManager.instance.menuManager.GetMenu<MenuRelationshipRequest>(MenuId.MenuRelationshipRequest);
            menuRelationshipRequest.Open();
        }

        /// <summary>Returns the user ids of the selected friends.</summary>
        private List<int> GetSelectedFriendIds()
        {
            var list = new List<int>();
            foreach (var row in _friendRows)
            {
                if (row != null && row.IsSelected && row.UserId > 0) list.Add(row.UserId);
            }
            return list;
        }

        private void ClearFriendRows()
        {
            foreach (var row in _friendRows)
            {
                if (row != null) Destroy(row.gameObject);
            }
            _friendRows.Clear();
        }

        private void OnBackClicked() { Back(); }

        private void OnSubmitClicked()
        {
            // The check is repeated here because the button state and the submit handler are
            // separate paths.
            string name = _nameInput != null ? _nameInput.text?.Trim() : "";
            if (string.IsNullOrEmpty(name))
            {
                ShowStatus(LangManager.L.Get("Social_Error_Generic"));
                return;
            }

            if (_editGroupId > 0)
            {
                // Only a strictly positive group id selects edit mode, matching ApplyMode; the
                // trimmed name is what gets sent, so leading and trailing spaces never reach the
                // server.
                StartCoroutine(EditEnum(_editGroupId, name));
                return;
            }

            // Type is always "friends"; created directly, then the selected friends are added as members.
            StartCoroutine(CreateEnum(name, "friends"));
        }

        private IEnumerator CreateEnum(string name, string type)
        {
            AppManager.instance.Lock(this);

            string token = AppManager.instance.userManager.token;
            var ws = new WebServiceApiGroupCreate(token, name, type, null, null);
            yield return ws.Run();
            if (ws.hasFailed)
            {
                AppManager.instance.Unlock(this);
                ShowStatus(LangManager.L.Get("Social_Error_Generic"));
                yield break;
            }

            // The group is created. Add the selected friends now, if any.
            System.Collections.Generic.Dictionary<string, object> dic = null;
            // A result that cannot be parsed is treated like a missing id: the group may exist on
            // the server, but no members are added and the menu simply goes back.
            try { dic = ws.GetResultAsDic(); } catch { dic = null; }
            int newId = DicTools.GetValueInt32(dic, "id", 0);

            int failedAdds = 0;
            // Members are added one request at a time, in list order; a failed add is only
            // counted, never retried, and does not stop the remaining adds.
            if (newId > 0)
            {
                var ids = GetSelectedFriendIds();
                foreach (int userId in ids)
                {
                    var add = new WebServiceApiGroupMemberAdd(token, newId, userId, "member");
                    yield return add.Run();
                    if (add.hasFailed) failedAdds++;
                }
            }

            // Unlock must run on every exit path; the early failure branch above unlocks itself
            // before returning, so a new exit added between Lock and here needs its own Unlock.
            AppManager.instance.Unlock(this);

            // The partial-failure popup is shown before navigation starts, so it opens over this
            // menu while the back transition and the detail menu follow.
            if (newId > 0 && failedAdds > 0)
            {
                var popup = AppManager.instance.popupManager.OpenPopup<Popups.PopupInfo>(Popups.PopupManager.PopupId.Info, true);
                if (popup != null)
                {
                    popup.SetTitle(null);
                    popup.SetBody(string.Format(LocText.GetOr("MenuGroupCreate_AddMembersFailed", "Le groupe est créé, mais {0} personne(s) n'ont pas pu être ajoutée(s). Tu peux les ajouter depuis la fiche du groupe."), failedAdds));
                }
            }

            // Close this menu (restoring the previous one) and then open the new group's detail menu on top —
            // the coroutine fully finishes the back fade before showing the next menu.
            if (newId > 0)
            {
                var mm = AppManager.instance.menuManager;
                // The coroutine runs on the menu manager rather than on this menu, because going
                // back deactivates this menu and would stop a coroutine it owns.
                mm.StartCoroutine(BackThenOpenGroupDetail(mm, newId));
            }
            else
            {
                Back(); // creation returned no id: just restore the previous menu
            }
        }

        /// <summary>Removes this menu from the stack, then opens MenuGroupDetail after the transition ends (never open/close interleaved).</summary>
        private static IEnumerator BackThenOpenGroupDetail(MenuManager menuManager, int groupId)
        {
            // Opening the detail menu only after this wait keeps the close and the open from
            // overlapping in the menu stack.
            yield return menuManager.GoBackOneTime(); // coroutine-based → waits for the fade to actually end
            var detail = menuManager.GetMenu<MenuGroupDetail>(MenuId.MenuGroupDetail);
            detail.SetGroupId(groupId);
            detail.Open();
        }

        private IEnumerator EditEnum(int groupId, string name)
        {
            AppManager.instance.Lock(this);

            var ws = new WebServiceApiGroupPatch(AppManager.instance.userManager.token, groupId, name, null);
            yield return ws.Run();

            // Unlocking before checking hasFailed releases the lock on both the success and the
            // failure path.
            AppManager.instance.Unlock(this);

            if (ws.hasFailed)
            {
                ShowStatus(LangManager.L.Get("Social_Error_Generic"));
                yield break;
            }

            // The caller is notified before Back so it can refresh its data while this menu is
            // still on the stack.
            _onEditSaved?.Invoke();
            Back();
        }

        private void SetSubmitLabel(string locKey)
        {
            if (_submitButton == null) return;
            var label = _submitButton.GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = LangManager.L.Get(locKey);
        }

        private void ShowStatus(string text)
        {
            if (_statusLabel == null) return;
            _statusLabel.text = text;
            _statusLabel.gameObject.SetActive(true);
        }
    }
}
