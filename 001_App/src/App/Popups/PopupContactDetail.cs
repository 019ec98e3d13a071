/*
 * Shows a popup describing one other user, either from a Relationship passed to SetData or from
 * just an id and name passed to SetUser (reached through OpenForUser). Both entry points reset the
 * visible state at once, then start coroutines that fill it in later: FetchProfileEnum pulls the
 * public profile for name, role badge, talk line, mood icons and avatar, and LoadCategoriesEnum,
 * for accepted relationships, builds toggle rows for assignable categories. Category edits are
 * compared against _savedCategoryIds so the save button appears only when the selection differs,
 * and SaveCategoriesEnum sends it. Most action buttons close the popup and hand the relationship
 * to a caller-supplied callback, while FitToScreen re-measures the height after each asynchronous
 * change and shrinks the categories viewport when the popup would overflow the screen.
 */
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.Menus;
using App.Social;
using App.WebServices;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    /// <summary>
    /// Contact detail popup: avatar, name, status, a "talk status" line and moods
    /// (from the public profile), actions, plus the categories assignable to the
    /// contact's relationship.
    /// </summary>
    public class PopupContactDetail : Popup
    {
        #region Fields

        /// <summary>
        /// Gap in canvas units kept free above and below the popup; AvailableHeight subtracts it
        /// twice.
        /// </summary>
        private const float SCREEN_MARGIN = 48f;
        /// <summary>
        /// Floor for the categories viewport's MaxHeight when FitToScreenEnum shrinks it; the list
        /// is not squeezed below this even if the popup still overflows.
        /// </summary>
        private const float MIN_CATEGORIES_HEIGHT = 196f;

        [Header("PopupContactDetail")]
        [SerializeField] private RectTransform _visual;
        [SerializeField] private RawImage _avatarImage;
        [SerializeField] private TMPro.TextMeshProUGUI _nameLabel;
        [SerializeField] private TMPro.TextMeshProUGUI _statusLabel;
        [SerializeField] private GameObject _roleBadge;
        [SerializeField] private TMPro.TextMeshProUGUI _roleBadgeLabel;
        [SerializeField] private GameObject _talkSection;
        [SerializeField] private TMPro.TextMeshProUGUI _talkLabel;
        [SerializeField] private Image _talkIcon;
        /// <summary>
        /// Maps the profile's canTalk value to the sprite and tint used for _talkIcon.
        /// </summary>
        [SerializeField] private SpriteLabelAssets _talkAssets;
        [SerializeField] private GameObject _moodSection;
        [SerializeField] private TMPro.TextMeshProUGUI _moodLabel;
        [SerializeField] private Transform _moodIconsParent;
        [SerializeField] private EmotionElem _moodIconPrefab;
        /// <summary>
        /// Looked up by mood name in ApplyMoodIcons; a mood with no entry gets no icon.
        /// </summary>
        [SerializeField] private SpriteLabelAssets _emotionAssets;
        [SerializeField] private Button _chatButton;
        [SerializeField] private Button _referentButton;
        [SerializeField] private Button _blockButton;
        [SerializeField] private Button _deleteButton;

        [Header("Categories (#11)")]
        [SerializeField] private GameObject _categoriesSection;
        [SerializeField] private Transform _categoriesParent;
        [SerializeField] private SelectableFriendRow _categoryRowPrefab;
        [SerializeField] private Button _saveCategoriesButton;
        /// <summary>
        /// Its MaxHeight is the value FitToScreenEnum adjusts; the inspector value is captured in
        /// Awake as _categoriesDesignMax.
        /// </summary>
        [SerializeField] private MaxLayoutElement _categoriesViewport;

        /// <summary>
        /// Rows built by LoadCategoriesEnum; ClearCategoryRows destroys them and empties the list
        /// whenever the popup is reset or the list reloaded.
        /// </summary>
        private readonly List<SelectableFriendRow> _categoryRows = new List<SelectableFriendRow>();
        /// <summary>
        /// Category ids as last loaded or last saved; RefreshSaveCategoriesButton compares the
        /// current toggle selection with this set to decide whether there are unsaved changes.
        /// </summary>
        private readonly HashSet<int> _savedCategoryIds = new HashSet<int>();
        /// <summary>
        /// Icons created by ApplyMoodIcons, kept so ClearMoodIcons can destroy them before a new
        /// profile is shown.
        /// </summary>
        private readonly List<EmotionElem> _moodIcons = new List<EmotionElem>();
        private Relationship _relationship;                // null for a directory contact
        private int _otherUserId;
        private System.Action<Relationship> _onChat;
        private System.Action<Relationship> _onAddReferent;
        private System.Action<Relationship> _onRemoveReferent;
        /// <summary>
        /// Set in SetData; decides both the referent button's text and whether a click invokes the
        /// remove or the add callback.
        /// </summary>
        private bool _isReferent;
        private System.Action<Relationship> _onBlock;
        private System.Action<Relationship> _onDelete;
        private System.Action<Relationship> _onReport;
        private string _otherUserName;                     // only used when _relationship == null
        private Button _reportButton;                      // created at Awake by duplicating _blockButton
        private System.Action<Relationship> _onCategoriesSaved;
        /// <summary>
        /// False until the category rows have been built for the current contact; while false the
        /// save button stays hidden and save clicks are ignored.
        /// </summary>
        private bool _categoriesLoaded;
        /// <summary>
        /// Designed MaxHeight of the categories viewport, restored at the start of every fit.
        /// </summary>
        private float _categoriesDesignMax;
        /// <summary>
        /// Handle of the pending FitToScreenEnum, so a new fit request can stop the previous one.
        /// </summary>
        private Coroutine _fitRoutine;

        #endregion

        /// <summary>
        /// Opens the popup for a user without a relationship, doing nothing for a non-positive id
        /// or the signed-in user's own id; SetUser runs only when OpenPopup returned an instance.
        /// </summary>
        public static void OpenForUser(int userId, string displayName)
        {
            if (userId <= 0 || userId == AppManager.instance.userManager.userId)
            {
                return;
            }

            PopupContactDetail popup = AppManager.instance.popupManager.OpenPopup<PopupContactDetail>(PopupManager.PopupId.ContactDetail, true);
            if (popup != null)
            {
                popup.SetUser(userId, displayName);
            }
        }

        /// <summary>
        /// Fills the popup from a relationship as seen by currentUserId: fields and callbacks are
        /// replaced, visible sections reset, then the profile fetch and, for an accepted
        /// relationship, the category load start as coroutines. A null r is tolerated: the
        /// other-user id becomes 0, so no profile is fetched and the relationship-only buttons stay
        /// hidden.
        /// </summary>
        public void SetData(Relationship r, int currentUserId, System.Action<Relationship> onChat, System.Action<Relationship> onAddReferent, System.Action<Relationship> onBlock, System.Action<Relationship> onDelete)
        {
            _relationship = r;
            _otherUserId = r != null ? r.OtherUserId(currentUserId) : 0;
            _otherUserName = null;
            _onChat = onChat;
            _onAddReferent = onAddReferent;
            _onBlock = onBlock;
            _onDelete = onDelete;

            if (_avatarImage != null)
            {
                _avatarImage.gameObject.SetActive(false);   // shown once the avatar is loaded
            }

            // Falls back to "#" plus the other user's id when the relationship has no display
            // name, e.g. "#42"; a later profile with a name replaces it.
            string name = r != null ? r.OtherUserDisplayName(currentUserId) : null;
            if (string.IsNullOrEmpty(name) && r != null)
            {
                name = "#" + r.OtherUserId(currentUserId);
            }
            if (_nameLabel != null) _nameLabel.text = name;

            if (_statusLabel != null)
            {
                // Pending-state text takes precedence; the emergency-contact line is used only
                // when there is none and the relationship is both accepted and referent. The label
                // is hidden when neither applies.
                string key = r != null ? r.PendingStatusLocKey(currentUserId) : null;
                string text = key != null ? LangManager.L.Get(key) : null;
                if (text == null && r != null && r.IsAccepted() && r.IsReferent())
                {
                    text = LocText.GetOr("PopupContactDetail_IsEmergencyContact", "Contact d'urgence : reçoit tes alertes");
                }
                _statusLabel.text = text ?? "";
                _statusLabel.gameObject.SetActive(!string.IsNullOrEmpty(text));
            }

            ApplyRoleBadge(r != null ? r.OtherUserGlobalRoles : null);

            // The talk line / mood comes from the public profile (canTalk field).
            if (_talkSection != null) _talkSection.SetActive(false);
            if (_moodSection != null) _moodSection.SetActive(false);
            // Icons from a previous contact are destroyed before the new profile arrives.
            ClearMoodIcons();
            if (_otherUserId > 0)
            {
                StartCoroutine(FetchProfileEnum());
            }

            // Chat, referent and block need an accepted relationship, while report and delete also
            // appear for a blocked one.
            bool accepted = r != null && r.IsAccepted();
            bool blocked = r != null && r.IsBlocked();

            if (_chatButton != null) _chatButton.gameObject.SetActive(accepted);
            _isReferent = r != null && r.IsReferent();
            if (_referentButton != null)
            {
                _referentButton.gameObject.SetActive(accepted);
                // A null key makes SetButtonText leave the text untouched, so the referent case
                // writes its own remove text just below.
                SetButtonText(_referentButton, _isReferent ? null : "PopupContactDetail_AddReferent");
                if (_isReferent)
                {
                    TMPro.TMP_Text label = _referentButton.GetComponentInChildren<TMPro.TMP_Text>(true);
                    if (label != null) label.text = LocText.GetOr("PopupContactDetail_RemoveReferent", "Retirer des urgences");
                }
            }
            if (_blockButton != null) _blockButton.gameObject.SetActive(accepted);
            if (_reportButton != null) _reportButton.gameObject.SetActive(accepted || blocked);
            if (_deleteButton != null) _deleteButton.gameObject.SetActive(accepted || blocked);
            // The delete button's parent row is toggled as well, so the whole row disappears when
            // the relationship is neither accepted nor blocked.
            if (_deleteButton != null) _deleteButton.transform.parent.gameObject.SetActive(accepted || blocked);

            // Categories: reset, then load the assignable ones for a relationship
            ClearCategoryRows();
            // Category state is reset before the load starts, removing the previous contact's rows
            // and save button while the new list loads.
            _categoriesLoaded = false;
            _savedCategoryIds.Clear();
            RefreshSaveCategoriesButton();
            if (_categoriesSection != null) _categoriesSection.SetActive(false);
            // Categories are editable only on an accepted relationship; otherwise the section
            // stays hidden.
            if (accepted)
            {
                StartCoroutine(LoadCategoriesEnum());
            }
        }

        #region Public methods

        /// <summary>Opens the popup for any user id with a known name (no relationship).</summary>
        public void SetUser(int userId, string displayName)
        {
            // Reset for a contact known only by id and name: every callback is cleared, the status
            // line and relationship-only buttons are hidden, and report is the one action left
            // visible.
            _relationship = null;
            _otherUserId = userId;
            // An empty name becomes "#" plus the id, e.g. "#42".
            _otherUserName = string.IsNullOrEmpty(displayName) ? "#" + userId : displayName;
            _onCategoriesSaved = null;
            _onChat = _onAddReferent = _onRemoveReferent = _onBlock = _onDelete = _onReport = null;
            _isReferent = false;

            if (_avatarImage != null) _avatarImage.gameObject.SetActive(false);
            if (_nameLabel != null) _nameLabel.text = _otherUserName;
            if (_statusLabel != null) _statusLabel.gameObject.SetActive(false);
            ApplyRoleBadge(null);

            if (_talkSection != null) _talkSection.SetActive(false);
            if (_moodSection != null) _moodSection.SetActive(false);
            ClearMoodIcons();
            StartCoroutine(FetchProfileEnum());

            if (_chatButton != null) _chatButton.gameObject.SetActive(false);
            if (_referentButton != null) _referentButton.gameObject.SetActive(false);
            if (_blockButton != null) _blockButton.gameObject.SetActive(false);
            if (_deleteButton != null) _deleteButton.gameObject.SetActive(false);
            // With no relationship, OnReportClicked starts the report flow itself, so the report
            // button needs no caller callback; its parent row is shown too.
            if (_reportButton != null) _reportButton.gameObject.SetActive(true);
            if (_reportButton != null) _reportButton.transform.parent.gameObject.SetActive(true);

            ClearCategoryRows();
            _categoriesLoaded = false;
            _savedCategoryIds.Clear();
            RefreshSaveCategoriesButton();
            if (_categoriesSection != null) _categoriesSection.SetActive(false);

            // Fits now with the reset content; ApplyProfile fits again once the profile arrives.
            FitToScreen();
        }

        /// <summary>Report action for a relationship: handled by the caller.</summary>
        public void SetOnReport(System.Action<Relationship> onReport)
        {
            _onReport = onReport;
        }

        /// <summary>Remove-from-referents action shown instead of "Add as referent" when the contact is already a referent.</summary>
        public void SetOnRemoveReferent(System.Action<Relationship> onRemove)
        {
            // Consulted only when _isReferent is true at the time the referent button is clicked.
            _onRemoveReferent = onRemove;
        }

        /// <summary>Invoked once the assigned categories are saved (lets the opener refresh its own UI).</summary>
        public void SetOnCategoriesSaved(System.Action<Relationship> onSaved)
        {
            // Runs after the popup closes, receiving the relationship whose CategoryIds was just
            // updated.
            _onCategoriesSaved = onSaved;
        }
        #endregion

        #region Unity lifecycle

        protected override void Awake()
        {
            base.Awake();
            // Captured before any fit shrinks MaxHeight, so each FitToScreenEnum can start again
            // from the designed value.
            if (_categoriesViewport != null) _categoriesDesignMax = _categoriesViewport.MaxHeight;
            if (_chatButton != null) _chatButton.onClick.AddListener(OnChatClicked);
            if (_referentButton != null) _referentButton.onClick.AddListener(OnAddReferentClicked);
            if (_blockButton != null) _blockButton.onClick.AddListener(OnBlockClicked);
            if (_deleteButton != null) _deleteButton.onClick.AddListener(OnDeleteClicked);
            if (_saveCategoriesButton != null) _saveCategoriesButton.onClick.AddListener(OnSaveCategoriesClicked);

            // "Report" button: a copy of the block button placed right after it (same row layout).
            if (_blockButton != null)
            {
                // The clone is placed under the block button's parent, and SetSiblingIndex puts it
                // directly after the block button in the row.
                _reportButton = Instantiate(_blockButton, _blockButton.transform.parent);
                _reportButton.name = "ReportButton";
                _reportButton.transform.SetSiblingIndex(_blockButton.transform.GetSiblingIndex() + 1);
                // Drops the clone's runtime listeners before wiring OnReportClicked.
                _reportButton.onClick.RemoveAllListeners();
                _reportButton.onClick.AddListener(OnReportClicked);
                TMPro.TMP_Text rl = _reportButton.GetComponentInChildren<TMPro.TMP_Text>(true);
                if (rl != null) rl.text = LocText.GetOr("Report_Action", "Signaler");
            }

            SetButtonText(_chatButton, "MenuContacts_Action_Chat");
            SetButtonText(_referentButton, "PopupContactDetail_AddReferent");
            SetButtonText(_blockButton, "MenuContacts_Action_Block");
            SetButtonText(_deleteButton, "MenuContacts_Action_Delete");
            SetButtonText(_saveCategoriesButton, "PopupContactDetail_SaveCategories");

            // Formats the mood header with an empty argument and trims the trailing whitespace,
            // leaving the localized prefix without a value.
            if (_moodLabel != null) _moodLabel.text = string.Format(LangManager.L.Get("PopupContactDetail_MoodFormat"), "").TrimEnd();
        }

        protected override void OnDestroy()
        {
            // Removes the listeners added in Awake, including the report button's.
            if (_chatButton != null) _chatButton.onClick.RemoveListener(OnChatClicked);
            if (_referentButton != null) _referentButton.onClick.RemoveListener(OnAddReferentClicked);
            if (_blockButton != null) _blockButton.onClick.RemoveListener(OnBlockClicked);
            if (_deleteButton != null) _deleteButton.onClick.RemoveListener(OnDeleteClicked);
            if (_saveCategoriesButton != null) _saveCategoriesButton.onClick.RemoveListener(OnSaveCategoriesClicked);
            if (_reportButton != null) _reportButton.onClick.RemoveListener(OnReportClicked);
            base.OnDestroy();
        }
        #endregion

        #region Event handlers

        private void OnChatClicked()
        {
            // The relationship and callback are read into locals first, then the popup closes,
            // then the callback runs with what was current at click time; a null callback is
            // skipped. The other action handlers follow the same order.
            Relationship r = _relationship;
            System.Action<Relationship> cb = _onChat;
            ClosePopup();
            cb?.Invoke(r);
        }

        private void OnAddReferentClicked()
        {
            Relationship r = _relationship;
            // The same button serves both meanings: with _isReferent set it invokes the remove
            // callback, otherwise the add one.
            System.Action<Relationship> cb = _isReferent ? _onRemoveReferent : _onAddReferent;
            ClosePopup();
            cb?.Invoke(r);
        }

        private void OnBlockClicked()
        {
            Relationship r = _relationship;
            System.Action<Relationship> cb = _onBlock;
            ClosePopup();
            cb?.Invoke(r);
        }

        private void OnDeleteClicked()
        {
            Relationship r = _relationship;
            System.Action<Relationship> cb = _onDelete;
            ClosePopup();
            cb?.Invoke(r);
        }

        private void OnReportClicked()
        {
            Relationship r = _relationship;
            System.Action<Relationship> cb = _onReport;
            int uid = _otherUserId;
            // The name comes from the label, which ApplyProfile may have updated, and falls back
            // to _otherUserName only when there is no label.
            string displayName = _nameLabel != null ? _nameLabel.text : _otherUserName;
            ClosePopup();
            // Without a relationship the report flow is started directly with the user id and
            // name; with one, reporting is left to the caller's callback.
            if (r == null)
            {
                ReportFlow.ForUser(uid, displayName, null);
            }
            else
            {
                cb?.Invoke(r);
            }
        }
        #endregion

        #region Data fetching

        private IEnumerator FetchProfileEnum()
        {
            // Requests the public profile of _otherUserId with the signed-in user's token. A
            // failed request or a response that can't be read as a dictionary ends the coroutine
            // quietly, leaving talk, mood and avatar hidden.
            WebServiceApiUserPublicProfile ws = new WebServiceApiUserPublicProfile(AppManager.instance.userManager.token, _otherUserId);
            yield return ws.Run(0);
            if (ws.hasFailed) yield break;
            Dictionary<string, object> json = null;
            // Any exception while parsing is swallowed and treated as no result.
            try { json = ws.GetResultAsDic(); } catch { json = null; }
            if (json == null) yield break;
            ApplyProfile(new UserPublicProfile(json));
        }
        #endregion

        #region UI

        private void ApplyProfile(UserPublicProfile p)
        {
            if (p == null) return;
            // The name is overwritten only when the profile has one, so a "#id" fallback survives
            // an empty display name.
            if (_nameLabel != null && !string.IsNullOrEmpty(p.DisplayName)) _nameLabel.text = p.DisplayName;
            ApplyRoleBadge(p.GlobalRoles);

            string label = TalkLabel(p.CanTalk);
            // The talk section shows only when TalkLabel returns text; when it is hidden the
            // previous label text is left as is.
            if (_talkSection != null) _talkSection.SetActive(!string.IsNullOrEmpty(label));
            if (_talkLabel != null && !string.IsNullOrEmpty(label)) _talkLabel.text = label;
            ApplyTalkIcon(p.CanTalk);
            ApplyMoodIcons(p);
            FitToScreen();   // the data may make the popup taller

            // The avatar is requested last and only when the profile has a URL; until it loads the
            // image stays hidden.
            if (_avatarImage != null && !string.IsNullOrEmpty(p.AvatarUrl))
            {
                LoadAvatar(p.AvatarUrl, p.UpdatedAt);
            }
        }

        /// <summary>Downloads avatarUrl through the shared texture loader (with the server's updatedAt) and applies it cropped to the avatar frame.</summary>
        private async void LoadAvatar(string relativeUrl, System.DateTime updatedAt)
        {
            // The relative URL from the profile is prefixed with a fixed server address, and
            // updatedAt is passed to the shared loader with it.
            Texture2D tex = await AppManager.instance.spriteManager.LoadTexture("https://api.contacts-server.example" + relativeUrl, updatedAt);
            if (_avatarImage == null || tex == null) return;   // popup closed in the meantime

            _avatarImage.texture = tex;
            _avatarImage.gameObject.SetActive(true);
            FitToScreen();
            Canvas.ForceUpdateCanvases();   // the rect must reflect the new width before computing the UVs
            ApplyCenterCrop(tex);
        }

        /// <summary>Center-crops the image (uvRect) so its aspect fills the avatar frame without stretching.</summary>
        private void ApplyCenterCrop(Texture tex)
        {
            // Falls back to the full texture when either texture or frame has a zero size.
            if (_avatarImage == null || tex == null) return;
            Rect frame = _avatarImage.rectTransform.rect;
            if (tex.width <= 0 || tex.height <= 0 || frame.width <= 0f || frame.height <= 0f)
            {
                _avatarImage.uvRect = new Rect(0f, 0f, 1f, 1f);
                return;
            }

            // Example: a 200x100 texture in a 100x100 frame gives texRatio 2 and frameRatio 1, so
            // fraction 0.5 and uvRect (0.25, 0, 0.5, 1), the middle half of the width. A 100x200
            // texture in the same frame gives (0, 0.25, 1, 0.5). Equal ratios take the else branch
            // with fraction 1, the full texture.
            float texRatio = (float)tex.width / tex.height;
            float frameRatio = frame.width / frame.height;
            if (texRatio > frameRatio)
            {
                // Picture too wide: keep the centered horizontal slice
                float fraction = frameRatio / texRatio;
                _avatarImage.uvRect = new Rect((1f - fraction) * 0.5f, 0f, fraction, 1f);
            }
            else
            {
                // Picture too tall: keep the centered vertical slice
                float fraction = texRatio / frameRatio;
                _avatarImage.uvRect = new Rect(0f, (1f - fraction) * 0.5f, 1f, fraction);
            }
        }

        /// <summary>Talk status line in the user's language; null when not declared.</summary>
        private static string TalkLabel(string canTalk)
        {
            // Empty and "None" mean not declared. Otherwise "Talk_" plus the value is looked up,
            // e.g. "Talk_X", and a non-empty translation is inserted into the
            // PopupContactDetail_TalkFormat string.
            if (string.IsNullOrEmpty(canTalk) || canTalk == "None") return null;
            string key = LangManager.L.Get("Talk_" + canTalk);
            return string.IsNullOrEmpty(key) ? null : string.Format(LangManager.L.Get("PopupContactDetail_TalkFormat"), key);
        }

        /// <summary>Shows the matching talk-status icon (colored) next to the line; hidden when unknown.</summary>
        private void ApplyTalkIcon(string canTalk)
        {
            if (_talkIcon == null) return;
            // No asset set or no entry for the name hides the icon; a match sets both sprite and
            // color.
            SpriteLabelAssets.SpriteLabel entry = _talkAssets != null ? _talkAssets.GetSpriteLabelFromName(canTalk) : null;
            _talkIcon.gameObject.SetActive(entry != null);
            if (entry == null) return;
            _talkIcon.sprite = entry.sprite;
            _talkIcon.color = entry.color;
        }

        /// <summary>Shows one colored icon per declared mood (excluding "None") in the mood row; the section is hidden when there are none.</summary>
        private void ApplyMoodIcons(UserPublicProfile p)
        {
            // Previous icons are destroyed first, so calling this again replaces the row rather
            // than appending to it.
            ClearMoodIcons();
            if (p != null && _moodIconsParent != null && _moodIconPrefab != null && _emotionAssets != null)
            {
                foreach (string mood in p.EmotionArray)
                {
                    if (string.IsNullOrEmpty(mood) || mood == "None") continue;   // never add an empty icon
                    SpriteLabelAssets.SpriteLabel entry = _emotionAssets.GetSpriteLabelFromName(mood);
                    // Names without an asset entry are skipped, so the section can stay hidden
                    // even when moods were declared.
                    if (entry == null) continue;
                    EmotionElem icon = Instantiate(_moodIconPrefab, _moodIconsParent);
                    // The icon gets the entry's sprite and color, and its label is the localized
                    // entry label.
                    icon.Init(entry.sprite, entry.color, LangManager.L.Get(entry.label));
                    _moodIcons.Add(icon);
                }
            }
            if (_moodSection != null) _moodSection.SetActive(_moodIcons.Count > 0);
        }

        private void ClearMoodIcons()
        {
            foreach (EmotionElem icon in _moodIcons)
            {
                // The null check covers icons whose objects are already destroyed.
                if (icon != null) Destroy(icon.gameObject);
            }
            _moodIcons.Clear();
        }
        #endregion

        #region Categories

        /// <summary>
        /// Fetches the contact categories, keeps the assignable ones and builds one toggle row for
        /// each, pre-checked when the relationship's CategoryIds contains its id. The resulting
        /// selection is then copied into _savedCategoryIds, so the save button starts hidden.
        /// </summary>
        private IEnumerator LoadCategoriesEnum()
        {
            // Without a parent or row prefab nothing is loaded and _categoriesLoaded stays false.
            if (_categoriesParent == null || _categoryRowPrefab == null) yield break;

            WebServiceApiContactCategoriesList ws = new WebServiceApiContactCategoriesList(AppManager.instance.userManager.token);
            yield return ws.Run(0);
            if (ws.hasFailed) yield break;

            Dictionary<string, object> json = null;
            try { json = ws.GetResultAsDic(); } catch { json = null; }
            ContactCategoryListResponse resp = json != null ? new ContactCategoryListResponse(json) : null;
            if (resp == null) yield break;

            // Rows are cleared again right before building, so rows present when the response
            // arrives are replaced instead of added to.
            ClearCategoryRows();
            // Missing CategoryIds is treated as no assigned categories.
            HashSet<int> assigned = _relationship != null && _relationship.CategoryIds != null
                ? new HashSet<int>(_relationship.CategoryIds)
                : new HashSet<int>();

            foreach (ContactCategory c in resp.Items)
            {
                if (!c.IsAssignable) continue;
                SelectableFriendRow row = Instantiate(_categoryRowPrefab, _categoriesParent);
                row.SetData(c.Id, c.DisplayName, assigned.Contains(c.Id));
                // Every toggle change re-checks whether the selection differs from the saved one.
                if (row.Toggle != null) row.Toggle.onValueChanged.AddListener(OnCategoryToggled);
                _categoryRows.Add(row);
            }

            if (_categoriesSection != null) _categoriesSection.SetActive(_categoryRows.Count > 0);
            _savedCategoryIds.Clear();
            _savedCategoryIds.UnionWith(SelectedCategoryIds());   // loaded state = saved state
            _categoriesLoaded = true;
            RefreshSaveCategoriesButton();
            FitToScreen();
        }

        private void OnCategoryToggled(bool _)
        {
            // The new toggle value itself is ignored; the whole selection is recomputed.
            RefreshSaveCategoriesButton();
        }

        /// <summary>Shows the save button only when the displayed selection differs from the saved one.</summary>
        private void RefreshSaveCategoriesButton()
        {
            if (_saveCategoriesButton == null) return;
            // Example: loaded with {3, 7}; unchecking 7 gives {3}, which differs, so the button
            // shows; checking 7 again restores equality and hides it. Order and duplicates don't
            // matter because SetEquals compares as sets.
            bool dirty = _categoriesLoaded && !_savedCategoryIds.SetEquals(SelectedCategoryIds());
            // Returning early when visibility is unchanged avoids restarting the fit coroutine on
            // every toggle.
            if (_saveCategoriesButton.gameObject.activeSelf == dirty) return;
            _saveCategoriesButton.gameObject.SetActive(dirty);
            FitToScreen();
        }

        private List<int> SelectedCategoryIds()
        {
            List<int> ids = new List<int>();
            foreach (SelectableFriendRow row in _categoryRows)
            {
                // The row's UserId is read as the category id; destroyed rows and ids of 0 or less
                // are skipped.
                if (row != null && row.IsSelected && row.UserId > 0) ids.Add(row.UserId);
            }
            return ids;
        }

        private void ClearCategoryRows()
        {
            foreach (SelectableFriendRow row in _categoryRows)
            {
                if (row != null) Destroy(row.gameObject);
            }
            _categoryRows.Clear();
        }

        private void OnSaveCategoriesClicked()
        {
            // Ignored without a relationship or before the rows are loaded; the selection is taken
            // into a new list at click time.
            if (_relationship == null || !_categoriesLoaded) return;
            StartCoroutine(SaveCategoriesEnum(_relationship.Id, SelectedCategoryIds()));
        }

        private IEnumerator SaveCategoriesEnum(int relationshipId, List<int> categoryIds)
        {
            // The app lock is held only for the request and released before the result is
            // inspected, on both success and failure.
            AppManager.instance.Lock(this, false, 1.5f);
            WebServiceApiRelationshipSetCategories ws = new WebServiceApiRelationshipSetCategories(AppManager.instance.userManager.token, relationshipId, categoryIds);
            yield return ws.Run(0);
            AppManager.instance.Unlock(this);

            // On failure an info popup shows a generic error; this popup stays open with the
            // unsaved selection and the save button still visible.
            if (ws.hasFailed)
            {
                PopupInfo info = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
                if (info == null) yield break;
                info.SetTitle(LangManager.L.Get("PopupContactDetail_SaveCategories"));
                info.SetBody(LangManager.L.Get("Social_Error_Generic"));
                yield break;
            }

            // Refresh the in-memory relationship so a re-open reflects the save.
            if (_relationship != null) _relationship.CategoryIds = categoryIds;
            // The saved set now matches the new selection, so the save button hides before the
            // popup closes.
            _savedCategoryIds.Clear();
            _savedCategoryIds.UnionWith(categoryIds);
            RefreshSaveCategoriesButton();

            // Same order as the action handlers: capture, close, then invoke the callback if one
            // was set.
            Relationship r = _relationship;
            System.Action<Relationship> cb = _onCategoriesSaved;
            ClosePopup();
            cb?.Invoke(r);
        }
        #endregion

        #region Helpers

        private void ApplyRoleBadge(string[] roles)
        {
            // The badge shows only when RoleBadge.Label returns non-empty text; when hidden, the
            // previous label text is left in place.
            string label = RoleBadge.Label(roles);
            bool any = !string.IsNullOrEmpty(label);
            Image badgeImage = _roleBadge != null ? _roleBadge.GetComponent<Image>() : null;
            if (_roleBadgeLabel != null && any)
            {
                _roleBadgeLabel.text = label;
                // For a skinned label the skin color is turned off and the ink color is chosen by
                // RoleBadge.InkOn from the badge image's color.
                if (badgeImage != null && _roleBadgeLabel is TMPro.SkinnedTMProUGUI skinnedLabel)
                {
                    skinnedLabel.bUseSkinColor = false;
                    skinnedLabel.color = RoleBadge.InkOn(badgeImage.color);
                }
            }
            if (_roleBadge != null) _roleBadge.SetActive(any);
        }

        /// <summary>Re-evaluates the popup height against the available screen height (call again after async content changes).</summary>
        private void FitToScreen()
        {
            // Skipped while the popup is inactive, since coroutines can't start on an inactive
            // object; a newer request stops the pending one so only the latest measurement runs.
            if (!isActiveAndEnabled || _visual == null || _categoriesViewport == null) return;
            if (_fitRoutine != null) StopCoroutine(_fitRoutine);
            _fitRoutine = StartCoroutine(FitToScreenEnum());
        }

        /// <summary>Measures after one frame (async content — category rows, avatar aspect ratio — is rebuilt with a delay): the viewport shrinks to fit, then scrolls (MIN_CATEGORIES_HEIGHT).</summary>
        private IEnumerator FitToScreenEnum()
        {
            yield return null;   // let pending content changes be laid out first
            // MaxHeight is reset to the designed value first, so a popup that had to shrink
            // earlier can grow back when there is room.
            _categoriesViewport.MaxHeight = _categoriesDesignMax;
            LayoutRebuilder.ForceRebuildLayoutImmediate(_visual);

            // Example: visual height 1500 and available 1300 give overflow 200; with a 600-tall
            // viewport MaxHeight becomes 400. With a 300-tall viewport, 300 - 200 = 100 is raised
            // to MIN_CATEGORIES_HEIGHT, 196, and the popup still overflows by the rest.
            float overflow = _visual.rect.height - AvailableHeight();
            if (overflow > 0f)
            {
                float viewportHeight = ((RectTransform)_categoriesViewport.transform).rect.height;
                _categoriesViewport.MaxHeight = Mathf.Max(MIN_CATEGORIES_HEIGHT, viewportHeight - overflow);
                // The second rebuild applies the new limit within the same frame.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_visual);
            }
            _fitRoutine = null;
        }

        /// <summary>Full-screen dim height in the popup canvas's own units, minus the safe-area insets and the top/bottom margins.</summary>
        private float AvailableHeight()
        {
            float canvas = ((RectTransform)transform).rect.height;
            // Converts screen pixels to canvas units; a zero screen height falls back to a factor
            // of 1.
            float pixelsToCanvas = Screen.height > 0 ? canvas / Screen.height : 1f;
            Rect safeArea = Screen.safeArea;
            // Example: canvas 1920, screen 2400 px (factor 0.8), safe area yMin 60 and yMax 2300:
            // insets 100 + 60 = 160 px, or 128 units, so the result is 1920 - 128 - 96 = 1696.
            float safeAreaBottom = (Screen.height - safeArea.yMax + safeArea.yMin) * pixelsToCanvas;   // top and bottom insets
            return canvas - safeAreaBottom - 2f * SCREEN_MARGIN;
        }

        private static void SetButtonText(Button button, string locKey)
        {
            // A null key leaves the current text as is, and a button without a text child is
            // skipped.
            if (button == null || locKey == null) return;
            TMPro.TMP_Text label = button.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (label != null) label.text = LangManager.L.Get(locKey);
        }
        #endregion
    }
}
