/*
 * Shows one group's details. It fetches the group and its member list by id, then draws the
 * header, one row per member, and action buttons that depend on the viewer's role, and it drives a
 * mute toggle for the group's conversation. SetGroupId, and after it SetDirect or
 * SetOpenedFromConversation, configure the screen, and Start runs FetchEnum. FetchEnum fills
 * _group, _self and _memberIds, and the button handlers read those fields. Edit and add-member
 * pass OnGroupChanged to the next menu, which refetches through the same path. A successful leave
 * or delete unwinds the menu stack past every group and conversation detail screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.Messaging;
using App.Popups;
using App.Social;
using App.WebServices;

using ExternalTools;
using LangManager = ExternalTools.LangManager;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace App.Menus {
    public class MenuGroupDetail : Menu {
        [Header("MenuGroupDetail")]
        [SerializeField] private TextMeshProUGUI _nameLabel;
        [SerializeField] private TextMeshProUGUI _typeBadge;
        [SerializeField] private TextMeshProUGUI _teacherLabel;
        [SerializeField] private Transform _membersParent;
        [SerializeField] private GroupMemberRow _memberRowPrefab;
        [SerializeField] private Button _chatButton;
        [SerializeField] private Button _leaveButton;
        [SerializeField] private Button _deleteButton;
        [SerializeField] private Button _editButton;
        [SerializeField] private Button _addMemberButton;
        [SerializeField] private SkinnedToggleIcon _muteToggle;

        private MenuWidget_Top _top;
        /// <summary>
        /// Set only by SetGroupId; it is the id for every group web call on this screen.
        /// </summary>
        private int _groupId;
        /// <summary>
        /// When true, the chat button is hidden and mute changes are reported through
        /// _onMuteChanged.
        /// </summary>
        private bool _openedFromConversation;
        private bool _isDirect;
        private string _directTitle;
        private Group _group;
        /// <summary>
        /// The viewer's own member entry, found in RenderMembers; it stays null in direct mode or
        /// when the viewer is not listed, and then every membership action is hidden.
        /// </summary>
        private GroupMember _self;
        /// <summary>
        /// Last known conversation mute state; SetMuteEnum sets it before the server answers and
        /// restores it if the request fails.
        /// </summary>
        private bool _muted;
        /// <summary>
        /// Lets SetGroupId tell a first open, where Start will fetch, from a reopen that has to
        /// fetch itself.
        /// </summary>
        private bool _started;
        private Action<bool> _onMuteChanged;
        private readonly List<GroupMemberRow> _rows = new List<GroupMemberRow>();
        /// <summary>
        /// User ids of the members currently rendered, handed to the member picker so it knows who
        /// already belongs to the group.
        /// </summary>
        private readonly List<int> _memberIds = new List<int>();

        /// <summary>
        /// Clears direct mode, the conversation origin and the cached group, so SetDirect and
        /// SetOpenedFromConversation must be called after this, not before.
        /// </summary>
        public void SetGroupId(int groupId) {
            _groupId = groupId;
            _openedFromConversation = false;
            _onMuteChanged = null;
            _isDirect = false;
            _directTitle = null;
            _group = null;
            if (_started) {
                // Reopened for another group: refetch everything for the new id.
                if (_muteToggle != null) {
                    // Hidden until the new conversation's mute state loads; ApplyMuteState shows
                    // it again.
                    _muteToggle.gameObject.SetActive(false);
                }
                // The coroutine is hosted by the menu manager, so the fetch does not rely on this
                // menu's own object being active. FetchEnum reads _isDirect only after its network
                // yields, so a SetDirect call made right after this one still applies.
                AppManager.instance.menuManager.StartCoroutine(FetchEnum());
            }
        }

        // Direct (1-to-1) conversation: just a title, membership actions hidden, and the same
        // conversation-level mute toggle.
        public void SetDirect(string peerName) {
            _isDirect = true;
            _directTitle = peerName;
        }

        // Entered from the conversation screen → hide "Ouvrir la discussion" (a true back then) and
        // report into that screen when the mute toggle changes, so its bell stays in sync.
        public void SetOpenedFromConversation(Action<bool> onMuteChanged = null) {
            _openedFromConversation = true;
            _onMuteChanged = onMuteChanged;
        }

        protected override void Awake() {
            base.Awake();
            _top = GetComponentInChildren<MenuWidget_Top>(true);
            if (_top != null) {
                _top.onBackClicked += OnBackClicked;
            }
            if (_chatButton != null) {
                _chatButton.onClick.AddListener(OnChatClicked);
            }
            if (_leaveButton != null) {
                _leaveButton.onClick.AddListener(OnLeaveClicked);
            }
            if (_deleteButton != null) {
                _deleteButton.onClick.AddListener(OnDeleteClicked);
            }
            if (_editButton != null) {
                _editButton.onClick.AddListener(OnEditClicked);
            }
            if (_addMemberButton != null) {
                _addMemberButton.onClick.AddListener(OnAddMemberClicked);
            }
            if (_muteToggle != null) {
                // Stays hidden until FetchMuteStateEnum finds the conversation, so a failed lookup
                // never shows a toggle with a wrong state.
                _muteToggle.gameObject.SetActive(false);
                if (_muteToggle.toggle != null) {
                    _muteToggle.toggle.onValueChanged.AddListener(OnMuteToggled);
                }
            }

            SetButtonText(_chatButton, "MenuMyCourses_OpenDiscussion");
            SetButtonText(_addMemberButton, "MenuGroupDetail_AddMember");
            SetButtonText(_editButton, "MenuGroupDetail_Edit");
            SetButtonText(_deleteButton, "MenuGroupDetail_Delete");
            SetButtonText(_leaveButton, "MenuGroupDetail_Leave");
        }

        protected override void OnDestroy() {
            if (_top != null) {
                _top.onBackClicked -= OnBackClicked;
            }
            if (_chatButton != null) {
                _chatButton.onClick.RemoveListener(OnChatClicked);
            }
            if (_leaveButton != null) {
                _leaveButton.onClick.RemoveListener(OnLeaveClicked);
            }
            if (_deleteButton != null) {
                _deleteButton.onClick.RemoveListener(OnDeleteClicked);
            }
            if (_editButton != null) {
                _editButton.onClick.RemoveListener(OnEditClicked);
            }
            if (_addMemberButton != null) {
                _addMemberButton.onClick.RemoveListener(OnAddMemberClicked);
            }
            if (_muteToggle != null && _muteToggle.toggle != null) {
                _muteToggle.toggle.onValueChanged.RemoveListener(OnMuteToggled);
            }
            base.OnDestroy();
        }

        protected override void Start() {
            base.Start();
            _started = true;
            StartCoroutine(FetchEnum());
        }

        /// <summary>
        /// Both requests run under one app lock. A failed group request is not fatal: _group keeps
        /// its previous value, which is null right after SetGroupId. Unreadable responses are
        /// caught and treated as missing.
        /// </summary>
        private IEnumerator FetchEnum() {
            AppManager.instance.Lock(this);

            string token = AppManager.instance.userManager.token;
            var wsGroup = new WebServiceApiGroupGet(token, _groupId);
            yield return wsGroup.Run();
            if (!wsGroup.hasFailed) {
                Dictionary<string, object> dic = null;
                try {
                    dic = wsGroup.GetResultAsDic();
                } catch {
                    dic = null;
                }
                if (dic != null) {
                    _group = new Group(dic);
                }
            }

            var wsMembers = new WebServiceApiGroupMembersList(token, _groupId);
            yield return wsMembers.Run();

            // Unlocks before rendering and before the mute lookup, so the screen becomes usable
            // while the mute state is still loading.
            AppManager.instance.Unlock(this);

            // Starts empty, so a failed or unreadable member request renders no rows and leaves
            // _self null.
            List<GroupMember> members = new List<GroupMember>();
            if (!wsMembers.hasFailed) {
                Dictionary<string, object> dic = null;
                try {
                    dic = wsMembers.GetResultAsDic();
                } catch {
                    dic = null;
                }
                GroupMemberListResponse response = dic != null ? new GroupMemberListResponse(dic) : null;
                if (response != null) {
                    members = response.Items;
                }
            }

            RenderHeader();
            // Direct conversations render no member rows. This keeps _self null, so RenderActions
            // hides leave, edit, add and delete.
            RenderMembers(_isDirect ? new List<GroupMember>() : members);
            // Must run after RenderMembers, because the role checks read the _self that
            // RenderMembers sets.
            RenderActions();

            // The mute toggle is conversation-level, so it is driven by the conversation's own
            // `muted` flag, fetched independently of the group.
            if (_group != null && _group.ConversationId.HasValue && _group.ConversationId.Value > 0) {
                yield return FetchMuteStateEnum(token, _group.ConversationId.Value);
            }
        }

        private IEnumerator FetchMuteStateEnum(string token, int conversationId) {
            // Resolve this conversation's `muted` flag from the full conversation list.
            Conversation conv = null;
            // Searches the conversation list for the matching id and writes the hit into conv
            // through the callback; conv stays null if none matches.
            yield return PagedFetch.Find(
                (limit, offset) => new WebServiceApiConversationsList(token, limit, offset),
                dic => new ConversationListResponse(dic).Items,
                c => c.Id == conversationId,
                found => conv = found
            );
            if (conv == null) {
                // Conversation not found: the toggle keeps its hidden or previous state.
                yield break;
            }
            _muted = conv.Muted;
            ApplyMuteState();
        }

        private void ApplyMuteState() {
            if (_muteToggle == null) {
                return;
            }
            _muteToggle.gameObject.SetActive(true);
            if (_muteToggle.label != null) {
                // Direct conversations use their own label with a French fallback text; groups use
                // the normal label key.
                _muteToggle.label.text = _isDirect
                    ? LocText.GetOr("MenuGroupDetail_Mute_Label_Direct", "Notifications de cette discussion")
                    : LangManager.L.Get("MenuGroupDetail_Mute_Label");
            }
            if (_muteToggle.toggle != null) {
                // Uses SetIsOnWithoutNotify so that drawing the state does not fire OnMuteToggled
                // and send another mute request. Example: _muted true sets the toggle to off.
                _muteToggle.toggle.SetIsOnWithoutNotify(!_muted);
            }
        }

        // toggle is styled "Notifications" (inverted): on = notify = !muted.
        private void OnMuteToggled(bool notificationsOn) {
            // No usable conversation id, so there is nothing to mute and the change is ignored.
            if (_group == null || !_group.ConversationId.HasValue || _group.ConversationId.Value <= 0) {
                return;
            }
            // Inverts the value: a toggle turned on (notifications on) sends muted false.
            StartCoroutine(SetMuteEnum(_group.ConversationId.Value, !notificationsOn));
        }

        /// <summary>
        /// Updates _muted before the request and disables the toggle while it runs, so no second
        /// change can overlap.
        /// </summary>
        private IEnumerator SetMuteEnum(int conversationId, bool muted) {
            bool previous = _muted;
            _muted = muted;

            Toggle toggle = _muteToggle != null ? _muteToggle.toggle : null;
            if (toggle != null) {
                toggle.interactable = false;
            }
            var ws = new WebServiceApiConversationMute(AppManager.instance.userManager.token, conversationId, muted);
            yield return ws.Run();
            if (toggle != null) {
                toggle.interactable = true;
            }
            Debug.Log($"PUT conversations/{conversationId}/mute muted={muted} -> {(ws.hasFailed ? $"failed {ws.errorCode}" : "ok")}");

            if (ws.hasFailed) {
                // Rolls back on failure. ApplyMuteState puts the toggle back without notifying, so
                // the rollback sends no new request.
                _muted = previous;
                ApplyMuteState();
                PopupInfo popup = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
                if (popup != null) {
                    popup.SetBody(LangManager.L.Get("Social_Error_Generic"));
                }
                yield break;
            }

            // Only a successful change reaches the conversation screen's callback, which keeps its
            // bell in step with the server.
            _onMuteChanged?.Invoke(muted);
        }

        private void RenderHeader() {
            // With no group data the header keeps whatever it showed before.
            if (_group == null) {
                return;
            }
            // The peer name given to SetDirect wins only in direct mode and only when it is not
            // empty; otherwise the group name is used.
            string displayName = _isDirect && !string.IsNullOrEmpty(_directTitle) ? _directTitle : _group.Name;
            if (_top != null) {
                _top.SetTitle(displayName);
            }
            if (_nameLabel != null) {
                _nameLabel.text = displayName;
            }
            if (_typeBadge != null) {
                _typeBadge.gameObject.SetActive(!_isDirect);
                _typeBadge.text = LangManager.L.Get(_group.LocKeyForType());
            }
            if (_teacherLabel != null) {
                bool show = !string.IsNullOrEmpty(_group.ResponsibleTeacherName);
                _teacherLabel.gameObject.SetActive(show);
                if (show) {
                    // The localized label is a format string, and the teacher's name fills its
                    // first placeholder.
                    _teacherLabel.text = string.Format(LangManager.L.Get("MenuGroupDetail_Teacher_Label"), _group.ResponsibleTeacherName);
                }
            }
        }

        private void RenderMembers(List<GroupMember> members) {
            // Destroys the previous rows first, so a refetch after an edit or added member does
            // not stack duplicate rows.
            ClearMemberRows();
            int selfUserId = AppManager.instance.userManager.userId;
            _self = null;
            _memberIds.Clear();

            foreach (GroupMember m in members) {
                if (m.UserId == selfUserId) {
                    _self = m;
                }
                _memberIds.Add(m.UserId);

                var row = Instantiate(_memberRowPrefab, _membersParent);
                // The viewer's own row gets no tap handler, so only other members open a contact
                // card.
                row.SetData(m, m.UserId == selfUserId ? null : new Action<GroupMember>(OnMemberTapped));
                _rows.Add(row);
            }
        }

        // Open the member's contact card so the user can see who the member is.
        private void OnMemberTapped(GroupMember m) {
            PopupContactDetail.OpenForUser(m.UserId, m.DisplayName);
        }

        private void RenderActions() {
            // Both flags are false in direct mode or when the viewer is not a member. Example: a
            // moderator who is not the owner sees edit, add and leave, but not delete.
            bool isOwner = !_isDirect && _self != null && _self.IsOwner;
            bool isModerator = !_isDirect && _self != null && _self.IsModerator;

            if (_chatButton != null) {
                // The chat button needs a positive conversation id and is hidden when this screen
                // was opened from that conversation.
                _chatButton.gameObject.SetActive(!_openedFromConversation && _group != null && _group.ConversationId.HasValue && _group.ConversationId.Value > 0);
            }
            if (_editButton != null) {
                _editButton.gameObject.SetActive(isOwner || isModerator);
            }
            if (_addMemberButton != null) {
                _addMemberButton.gameObject.SetActive(isOwner || isModerator);
            }
            if (_deleteButton != null) {
                _deleteButton.gameObject.SetActive(isOwner);
            }
            if (_leaveButton != null) {
                // Owners never see leave; they can only delete the group.
                _leaveButton.gameObject.SetActive(!_isDirect && _self != null && !isOwner);
            }
        }

        private void ClearMemberRows() {
            foreach (GroupMemberRow row in _rows) {
                // Rows already destroyed compare equal to null in Unity and are skipped.
                if (row != null) {
                    Destroy(row.gameObject);
                }
            }
            _rows.Clear();
        }

        private static void SetButtonText(Button button, string locKey) {
            if (button == null) {
                return;
            }
            // Searches inactive children too, so labels are set even on buttons that start hidden.
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null) {
                label.text = LangManager.L.Get(locKey);
            }
        }

        private void OnBackClicked() {
            Back();
        }

        private void OnChatClicked() {
            if (_group == null || !_group.ConversationId.HasValue || _group.ConversationId.Value <= 0) {
                return;
            }
            MenuConversationDetail detail = AppManager.instance.menuManager.GetMenu<MenuConversationDetail>(MenuId.MenuConversationDetail);
            detail.SetConversationId(_group.ConversationId.Value);
            detail.Open();
        }

        private void OnLeaveClicked() {
            // Same rule as RenderActions: an owner cannot leave.
            if (_self == null || _self.IsOwner) {
                return;
            }
            // Captures the id now, so a refetch while the popup is open cannot change who is
            // removed.
            int targetUserId = _self.UserId;
            PopupConfirm confirm = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
            if (confirm == null) {
                // If no confirmation popup opens, the viewer leaves at once without confirming.
                StartCoroutine(LeaveOrRemoveEnum(targetUserId));
                return;
            }
            // Falls back to the plain leave label when no dedicated confirmation title exists.
            confirm.SetTitle(LangManager.L.HasKey("MenuGroupDetail_Leave_Confirm_Title")
                ? LangManager.L.Get("MenuGroupDetail_Leave_Confirm_Title")
                : LangManager.L.Get("MenuGroupDetail_Leave"));
            confirm.SetBody(_group != null ? _group.Name : "");
            confirm.onValidPopup += () => StartCoroutine(LeaveOrRemoveEnum(targetUserId));
        }

        private void OnDeleteClicked() {
            PopupConfirm confirm = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
            // As with leave, a missing popup deletes at once without confirming.
            if (confirm == null) {
                StartCoroutine(DeleteGroupEnum());
                return;
            }
            confirm.SetTitle(LangManager.L.Get("MenuGroupDetail_Delete_Confirm_Title"));
            string body = LocText.GetOr("MenuGroupDetail_Delete_Confirm_Body",
                "Le groupe et tous ses messages seront effacés pour tous les membres. C'est définitif.");
            // Puts the group name above the warning, separated by a blank line.
            confirm.SetBody(_group != null ? _group.Name + "\n\n" + body : body);
            // Only the confirm button gets a new label; the other is passed as null.
            confirm.SetButtonLabels(LangManager.L.Get("MenuContacts_Action_Delete"), null);
            confirm.onValidPopup += () => StartCoroutine(DeleteGroupEnum());
        }

        private void OnEditClicked() {
            if (_group == null) {
                return;
            }
            MenuGroupCreate create = AppManager.instance.menuManager.GetMenu<MenuGroupCreate>(MenuId.MenuGroupCreate);
            // The edit menu calls OnGroupChanged back, which refetches so this screen shows the
            // edited data.
            create.SetEditGroup(_group, OnGroupChanged);
            create.Open();
        }

        private void OnAddMemberClicked() {
            MenuRelationshipRequest picker = AppManager.instance.menuManager.GetMenu<MenuRelationshipRequest>(MenuId.MenuRelationshipRequest);
            // Admins are offered as candidates only for groups whose type is "friends".
            bool includeAdmins = _group != null && _group.Type == "friends";
            picker.SetGroupContext(_groupId, OnGroupChanged, includeAdmins, memberIds: _memberIds);
            picker.Open();
        }

        private void OnGroupChanged() {
            StartCoroutine(FetchEnum());
        }

        /// <summary>
        /// Called only for the viewer's own id from OnLeaveClicked; the app stays locked until the
        /// server answers.
        /// </summary>
        private IEnumerator LeaveOrRemoveEnum(int userId) {
            AppManager.instance.Lock(this);

            var ws = new WebServiceApiGroupMemberRemove(AppManager.instance.userManager.token, _groupId, userId);
            yield return ws.Run();

            AppManager.instance.Unlock(this);

            if (ws.hasFailed) {
                // On failure the screen stays open and an error popup titled with the action's
                // name is shown.
                ShowActionError("MenuGroupDetail_Leave");
                yield break;
            }
            CloseGroupScreens();
        }

        private IEnumerator DeleteGroupEnum() {
            AppManager.instance.Lock(this);

            var ws = new WebServiceApiGroupDelete(AppManager.instance.userManager.token, _groupId);
            yield return ws.Run();

            AppManager.instance.Unlock(this);

            if (ws.hasFailed) {
                ShowActionError("MenuGroupDetail_Delete");
                yield break;
            }
            CloseGroupScreens();
        }

        // Leaving or deleting a group closes this detail and any conversation / group detail screens
        // stacked under it, going back to the first other screen.
        private void CloseGroupScreens() {
            MenuManager mm = AppManager.instance.menuManager;
            Menu parent = mm.GetMenuParent(this);
            // Skip the conversation and group detail screens below this one.
            for (int i = 0; i < 8 && (parent is MenuConversationDetail || parent is MenuGroupDetail); i++) {
                parent = mm.GetMenuParent(parent);
            }
            // If there is no parent, or 8 hops still end on a detail screen, it falls back to a
            // plain Back of this screen.
            if (parent == null || parent is MenuConversationDetail || parent is MenuGroupDetail) {
                Back();
                return;
            }
            // Goes back in one step to the first screen that is not a detail screen, closing every
            // detail screen above it.
            mm.StartCoroutine(mm.GoBackTo(parent, useFastBack: false));
        }

        /// <summary>
        /// Static, so it reads no screen state; if no popup can open, the error is not shown.
        /// </summary>
        private static void ShowActionError(string actionLocKey) {
            PopupInfo popup = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
            if (popup == null) {
                return;
            }
            popup.SetTitle(LangManager.L.Get(actionLocKey));
            popup.SetBody(LangManager.L.Get("Social_Error_Generic"));
        }
    }
}
