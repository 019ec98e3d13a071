/*
 * Shows one contact row: a name, an optional pending-status line, role badges, talk and mood
 * icons, an optional avatar and action buttons that depend on the relationship's state. SetData
 * binds a Relationship and SetExternal binds a plain name and status with no actions, and either
 * can be called again to reuse the row. Awake wires each button once to a handler that reads the
 * row's current fields when clicked. So each click sends whatever Relationship is bound at that
 * moment to the matching delegate in Callbacks. Cloned badges and mood icons are kept in lists and
 * destroyed at the start of each rebind, and a request counter drops avatar loads that finish
 * after the row has been rebound.
 */
using System;
using System.Collections.Generic;
using App.Academic;
using App.Managers;
using App.Social;
using ExternalTools.Common.UI;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace App.Menus
{
    public class ContactRow : MonoBehaviour
    {
        /// <summary>
        /// Delegates supplied by the owner of the row, and any of them may be null, in which case
        /// the matching click does nothing. OnUnblock also decides whether the unblock button is
        /// shown at all.
        /// </summary>
        public class Callbacks
        {
            public Action<Relationship> OnAccept;
            public Action<Relationship> OnDecline;
            public Action<Relationship> OnBlock;
            public Action<Relationship> OnDelete;
            public Action<Relationship> OnCancel;
            public Action<Relationship> OnChat;
            public Action<Relationship> OnOpenDetail;
            public Action<Relationship> OnUnblock;
        }

        [Header("ContactRow")]
        [SerializeField] private Button _rowButton;
        [SerializeField] private RawImage _avatarImage;
        [SerializeField] private TextMeshProUGUI _nameLabel;
        [SerializeField] private TextMeshProUGUI _statusLabel;
        [SerializeField] private Button _acceptButton;
        [SerializeField] private Button _declineButton;
        [SerializeField] private Button _blockButton;
        [SerializeField] private Button _deleteButton;
        [SerializeField] private Button _cancelButton;
        [SerializeField] private Button _chatButton;
        [SerializeField] private Button _unblockButton;
        /// <summary>
        /// Template badge: the first badge is written into it directly and any further badges are
        /// cloned from it into the same parent.
        /// </summary>
        [SerializeField] private GameObject _roleBadge;
        [SerializeField] private TextMeshProUGUI _roleBadgeLabel;
        [Header("Mood — accepted rows only")]
        [SerializeField] private GameObject _moodRow;
        [SerializeField] private Image _talkIcon;
        [SerializeField] private TextMeshProUGUI _talkLabel;
        [SerializeField] private Transform _moodIconsParent;
        [SerializeField] private EmotionElem _moodIconPrefab;
        [SerializeField] private SpriteLabelAssets _emotionAssets;
        [SerializeField] private SpriteLabelAssets _talkAssets;

        private Relationship _relationship;
        private Callbacks _callbacks;
        /// <summary>
        /// Bumped on every bind. LoadAvatar saves its value before awaiting and compares it for
        /// equality afterwards, so a stale texture is dropped and an int wrap does no harm.
        /// </summary>
        private int _avatarRequest;
        /// <summary>
        /// Badge clones beyond the template, destroyed on the next ApplyBadges.
        /// </summary>
        private readonly List<GameObject> _extraBadges = new List<GameObject>();
        private readonly List<EmotionElem> _moodIcons = new List<EmotionElem>();

        public Relationship Data => _relationship;

        /// <summary>
        /// Rebinds the row. The counter is raised before LoadAvatar runs, which cuts off any
        /// earlier load. _callbacks is stored before SetActionsForState because the unblock
        /// button's visibility reads it. The avatar stays hidden unless showAvatar is set and a
        /// texture arrives.
        /// </summary>
        public void SetData(Relationship r, int currentUserId, Callbacks callbacks, bool showAvatar = false)
        {
            _relationship = r;
            _callbacks = callbacks;
            _avatarRequest++;
            if (_avatarImage != null) _avatarImage.gameObject.SetActive(false);
            if (showAvatar) LoadAvatar(r.OtherUserAvatarUrl(currentUserId), r.UpdatedAt);
            string displayName = r.OtherUserDisplayName(currentUserId);
            // With an empty name and another user id of 42, the row shows "#42".
            if (string.IsNullOrEmpty(displayName)) displayName = $"#{r.OtherUserId(currentUserId)}";

            if (_nameLabel != null) _nameLabel.text = displayName;
            if (_statusLabel != null)
            {
                // A null key means there is no status, and the label is hidden whenever the
                // looked-up text is null or empty.
                string statusKey = r.PendingStatusLocKey(currentUserId);
                string statusText = statusKey != null ? L.Get(statusKey) : null;
                _statusLabel.text = statusText ?? "";
                _statusLabel.gameObject.SetActive(!string.IsNullOrEmpty(statusText));
            }
            ApplyBadges(r.Type, r.OtherUserGlobalRoles, r.CategoryIds);
            ApplyMood(r);

            SetActionsForState(r, currentUserId);
        }

        /// <summary>
        /// Binds a row not backed by a Relationship. With the relationship and callbacks cleared,
        /// every click handler becomes a no-op, and every action button is hidden. The counter bump
        /// stops an avatar load from an earlier binding from appearing here.
        /// </summary>
        public void SetExternal(string name, string status)
        {
            _relationship = null;
            _callbacks = null;
            _avatarRequest++;
            if (_avatarImage != null) _avatarImage.gameObject.SetActive(false);
            if (_nameLabel != null) _nameLabel.text = name;
            if (_statusLabel != null)
            {
                _statusLabel.text = status ?? "";
                _statusLabel.gameObject.SetActive(!string.IsNullOrEmpty(status));
            }
            // Badges are computed for type "referent" with no roles or categories, and passing a
            // null relationship clears the mood row.
            ApplyBadges("referent", null, null);
            ApplyMood(null);

            SetBtn(_acceptButton, false);
            SetBtn(_declineButton, false);
            SetBtn(_cancelButton, false);
            SetBtn(_blockButton, false);
            SetBtn(_deleteButton, false);
            SetBtn(_chatButton, false);
            SetBtn(_unblockButton, false);
        }

        void Awake()
        {
            // Wired once for the row's lifetime. The handlers read _callbacks and _relationship at
            // click time, so rebinding needs no rewiring.
            if (_rowButton != null) _rowButton.onClick.AddListener(OnRowClicked);
            if (_acceptButton != null) _acceptButton.onClick.AddListener(OnAcceptClicked);
            if (_declineButton != null) _declineButton.onClick.AddListener(OnDeclineClicked);
            if (_blockButton != null) _blockButton.onClick.AddListener(OnBlockClicked);
            if (_deleteButton != null) _deleteButton.onClick.AddListener(OnDeleteClicked);
            if (_cancelButton != null) _cancelButton.onClick.AddListener(OnCancelClicked);
            if (_chatButton != null) _chatButton.onClick.AddListener(OnChatClicked);
            if (_unblockButton != null)
            {
                _unblockButton.onClick.AddListener(OnUnblockClicked);
                // Searches inactive children too, since the unblock button may be hidden when
                // Awake runs.
                var t = _unblockButton.GetComponentInChildren<TMP_Text>(true);
                if (t != null) t.text = L.Get("MenuContacts_Action_Unblock");
            }
        }

        /// <summary>
        /// Removes exactly the listeners that Awake added.
        /// </summary>
        void OnDestroy()
        {
            if (_rowButton != null) _rowButton.onClick.RemoveListener(OnRowClicked);
            if (_acceptButton != null) _acceptButton.onClick.RemoveListener(OnAcceptClicked);
            if (_declineButton != null) _declineButton.onClick.RemoveListener(OnDeclineClicked);
            if (_blockButton != null) _blockButton.onClick.RemoveListener(OnBlockClicked);
            if (_deleteButton != null) _deleteButton.onClick.RemoveListener(OnDeleteClicked);
            if (_cancelButton != null) _cancelButton.onClick.RemoveListener(OnCancelClicked);
            if (_chatButton != null) _chatButton.onClick.RemoveListener(OnChatClicked);
            if (_unblockButton != null) _unblockButton.onClick.RemoveListener(OnUnblockClicked);
        }

        /// <summary>
        /// Maps state to buttons. Incoming pending shows accept and decline, outgoing pending shows
        /// cancel, accepted shows chat, and blocked shows unblock only if an OnUnblock callback
        /// exists. A pending relationship that is neither incoming nor outgoing gets no buttons.
        /// </summary>
        private void SetActionsForState(Relationship r, int currentUserId)
        {
            bool pending = r.IsPending();
            bool incoming = pending && r.IsIncoming(currentUserId);
            bool outgoing = pending && r.IsOutgoing(currentUserId);
            bool accepted = r.IsAccepted();
            bool blocked = r.IsBlocked();
            SetBtn(_acceptButton, incoming);
            SetBtn(_declineButton, incoming);
            SetBtn(_cancelButton, outgoing);
            SetBtn(_blockButton, false);
            SetBtn(_deleteButton, false);
            SetBtn(_chatButton, accepted);
            SetBtn(_unblockButton, blocked && _callbacks?.OnUnblock != null);
        }

        private static void SetBtn(Button b, bool visible)
        {
            if (b != null) b.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Clears the previous clones before anything else, so a missing template still leaves no
        /// stale badges. An empty result hides the template. With three badges, the template holds
        /// badges[0] and two clones are added to _extraBadges.
        /// </summary>
        private void ApplyBadges(string type, string[] roles, List<int> categoryIds)
        {
            // Unity's Destroy takes effect later in the frame, but the list is cleared at once so
            // this bind starts from an empty set.
            foreach (var badge in _extraBadges) if (badge != null) Destroy(badge);
            _extraBadges.Clear();
            if (_roleBadge == null) return;

            var badges = RoleBadge.Badges(type, roles, categoryIds);
            _roleBadge.SetActive(badges.Count > 0);
            if (badges.Count == 0) return;

            ApplyBadge(_roleBadge, _roleBadgeLabel, badges[0]);
            for (int i = 1; i < badges.Count; i++)
            {
                // The clone copies the template as already set up for badges[0] and is then
                // overwritten with its own data.
                var extra = Instantiate(_roleBadge, _roleBadge.transform.parent);
                ApplyBadge(extra, extra.GetComponentInChildren<TextMeshProUGUI>(true), badges[i]);
                _extraBadges.Add(extra);
            }
        }

        const float BADGE_SIDE_PADDING = 28f;

        /// <summary>
        /// An explicit Color turns off skin colouring and sets the image colour, and otherwise the
        /// badge's skin is applied. The label ink comes from RoleBadge.InkOn on the image's current
        /// colour, and only for a SkinnedTMProUGUI label. Width is the text's preferred width plus
        /// BADGE_SIDE_PADDING with no flex, so a 60-wide label gives an 88-wide badge.
        /// </summary>
        private static void ApplyBadge(GameObject badge, TextMeshProUGUI label, RoleBadge.Badge data)
        {
            var img = badge != null ? badge.GetComponent<SkinnedImage>() : null;
            if (img != null)
            {
                img.bUseSkinColor = !data.Color.HasValue;
                if (data.Color.HasValue) img.color = data.Color.Value;
                else img.skin = data.Skin;
            }
            if (label == null) return;
            label.text = data.Label;
            if (img != null && label is SkinnedTMProUGUI st)
            {
                st.bUseSkinColor = false;
                st.color = RoleBadge.InkOn(img.color);
            }
            var le = badge != null ? badge.GetComponent<LayoutElement>() : null;
            if (le == null) return;
            le.preferredWidth = label.GetPreferredValues(data.Label).x + BADGE_SIDE_PADDING;
            le.flexibleWidth = 0f;
        }

        const float MOOD_ICON_SIZE = 36f;
        /// <summary>
        /// Passed to EmotionElem.SetScale together with MOOD_ICON_SIZE, and equal to about 0.714.
        /// </summary>
        const float MOOD_LABEL_SCALE = 25f / 35f;

        /// <summary>
        /// Old icons are cleared first, so a null relationship leaves the row empty. The mood row
        /// shows if the talk icon or at least one emotion icon is present.
        /// </summary>
        private void ApplyMood(Relationship r)
        {
            ClearMoodIcons();
            bool hasTalk = ApplyTalkIcon(r?.OtherUserCanTalk);
            int iconCount = SpawnMoodIcons(r?.OtherUserEmotion);
            if (_moodRow != null) _moodRow.SetActive(hasTalk || iconCount > 0);
        }

        /// <summary>
        /// Returns whether the talk icon is shown. An empty value, "None", missing assets or a name
        /// with no matching sprite hides both the icon and its label.
        /// </summary>
        private bool ApplyTalkIcon(string canTalk)
        {
            if (_talkIcon == null) return false;
            SpriteLabelAssets.SpriteLabel talk =
                string.IsNullOrEmpty(canTalk) || canTalk == nameof(CanTalkType.None) || _talkAssets == null
                    ? null : _talkAssets.GetSpriteLabelFromName(canTalk);
            _talkIcon.gameObject.SetActive(talk != null);
            if (_talkLabel != null)
            {
                _talkLabel.gameObject.SetActive(talk != null);
                if (talk != null) _talkLabel.text = L.Get(TalkShortLocKey(canTalk));
            }
            if (talk == null) return false;
            _talkIcon.sprite = talk.sprite;
            _talkIcon.color = talk.color;
            return true;
        }
        /// <summary>
        /// Any value other than Open or WrittenOnly falls through to the Close key.
        /// </summary>
        private static string TalkShortLocKey(string canTalk)
        {
            if (canTalk == nameof(CanTalkType.Open)) return "ContactRow_Talk_Open";
            if (canTalk == nameof(CanTalkType.WrittenOnly)) return "ContactRow_Talk_WrittenOnly";
            return "ContactRow_Talk_Close";
        }

        /// <summary>
        /// The emotion string is split on ';'. For "A;None;;B", the empty token and "None" are
        /// skipped, and names with no sprite are skipped too. Missing prefab, parent or assets
        /// spawn nothing.
        /// </summary>
        private int SpawnMoodIcons(string emotion)
        {
            if (string.IsNullOrEmpty(emotion) || _moodIconsParent == null || _moodIconPrefab == null || _emotionAssets == null)
                return 0;
            foreach (var token in emotion.Split(';'))
            {
                if (string.IsNullOrEmpty(token) || token == nameof(EmotionType.None)) continue;
                var sl = _emotionAssets.GetSpriteLabelFromName(token);
                if (sl == null) continue;
                var icon = Instantiate(_moodIconPrefab, _moodIconsParent);
                icon.Init(sl.sprite, sl.color, L.Get(sl.label));
                icon.SetScale(MOOD_ICON_SIZE, MOOD_LABEL_SCALE);
                _moodIcons.Add(icon);
            }
            // This counts only icons from this call, because ApplyMood clears the list first.
            return _moodIcons.Count;
        }

        private void ClearMoodIcons()
        {
            foreach (var icon in _moodIcons) if (icon != null) Destroy(icon.gameObject);
            _moodIcons.Clear();
        }

        private void OnAcceptClicked() => _callbacks?.OnAccept?.Invoke(_relationship);
        private void OnDeclineClicked() => _callbacks?.OnDecline?.Invoke(_relationship);
        private void OnBlockClicked() => _callbacks?.OnBlock?.Invoke(_relationship);
        private void OnDeleteClicked() => _callbacks?.OnDelete?.Invoke(_relationship);
        private void OnCancelClicked() => _callbacks?.OnCancel?.Invoke(_relationship);
        private void OnChatClicked() => _callbacks?.OnChat?.Invoke(_relationship);
        private void OnRowClicked() => _callbacks?.OnOpenDetail?.Invoke(_relationship);
        private void OnUnblockClicked() => _callbacks?.OnUnblock?.Invoke(_relationship);

        /// <summary>
        /// A local copy of the counter is taken before the await. After the await the result is
        /// dropped if the image is gone, the texture is null, or SetData/SetExternal has run since.
        /// For example, a bind raises the counter to 5 and starts a load, a rebind raises it to 6,
        /// and when the first texture arrives 5≠6, so it is ignored.
        /// </summary>
        private async void LoadAvatar(string relativeUrl, DateTime updatedAt)
        {
            if (_avatarImage == null || string.IsNullOrEmpty(relativeUrl)) return;
            int request = _avatarRequest;
            // The relative path is appended to a fixed base address, and updatedAt is passed
            // through to LoadTexture.
            Texture2D texture = await AppManager.instance.spriteManager.LoadTexture("https://api.social.example" + relativeUrl, updatedAt);
            if (_avatarImage == null || texture == null || request != _avatarRequest) return;
            _avatarImage.texture = texture;
            _avatarImage.gameObject.SetActive(true);
        }
    }
}
