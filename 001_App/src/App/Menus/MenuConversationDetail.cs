/*
 * Shows one messaging conversation: it loads the conversation's metadata and first page of
 * messages from web services and renders them as bubbles. Realtime push events then trigger
 * incremental "after" fetches, and scrolling near the top pages in older history. Callers pick the
 * conversation through the setters before opening; SetConversationId clears any peer id and name,
 * so it must be called before SetPeerUserId and SetPeerName. The initial load, appends, older
 * pages and read acks share the cursors _lastSeenId and _oldestSeenId and the _seenIds set, and
 * ClearBubbles resets all of them. The screen also manages typing and online status lines, mute,
 * and a peer talk-preference banner.
 */
using System.Collections;
using System.Collections.Generic;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using ExternalTools.Common.Tools;
using App.Managers;
using App.Messaging;
using App.Realtime;
using App.Popups;
using App.Social;
using App.UI;
using App.WebServices;
using TMPro;
using Unity.Samples.ScreenReader;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace App.Menus
{
	/// <summary>
	///  Detail of a messaging conversation: history + message input.
	///  Selected via setters before Open().
	/// </summary>
	public class MenuConversationDetail : Menu
	{
		[Header("MenuConversationDetail")]
		[SerializeField] private TextMeshProUGUI _titleLabel;

		[SerializeField] private Transform _messagesParent;
		[SerializeField] private MessageBubble _bubblePrefab;
		[SerializeField] private TMP_InputField _input;
		[SerializeField] private Button _sendButton;
		[SerializeField] private TextMeshProUGUI _emptyLabel;
		[SerializeField] private TextMeshProUGUI _typingLabel;
		[SerializeField] private TextMeshProUGUI _onlineLabel;

		[SerializeField] private ScrollRect _scrollRect;
		[SerializeField] private Button _settingsButton;
		[SerializeField] private Button _muteButton;
		[SerializeField] private Image _muteIcon;
		[SerializeField] private Sprite _muteIconOn;
		[SerializeField] private Sprite _muteIconOff;
		[SerializeField] private AccessibleButton _muteAccessible;

		[Header("Peer talk preference — 1:1 only")]
		[SerializeField] private GameObject _talkBanner;
		[SerializeField] private Image _talkIcon;
		[SerializeField] private TextMeshProUGUI _talkLabel;
		[SerializeField] private SpriteLabelAssets _talkAssets;

		private const float TYPING_HIDE_SECONDS = 8f;
		private const int TALK_BANNER_CLEARANCE = 108;

		/// <summary>
		/// Bubbles currently instantiated under _messagesParent, kept so ClearBubbles can destroy
		/// them.
		/// </summary>
		private readonly List<MessageBubble> _bubbles = new List<MessageBubble>();
		/// <summary>
		/// Ids of every message already rendered; AddBubbles skips duplicates, and realtime pushes
		/// for these ids are ignored.
		/// </summary>
		private readonly HashSet<int> _seenIds = new HashSet<int>();
		private MenuWidget_Top _top;
		private int _conversationId, _peerUserId;
		private string _peerName;
		private Conversation _conversation;
		private TextMeshProUGUI _olderLoader;
		/// <summary>
		/// _lastSeenId is the newest rendered id and drives appends and read acks, _oldestSeenId is
		/// the oldest and drives older-page fetches, and _markedReadId is the last id acknowledged;
		/// 0 means none.
		/// </summary>
		private int _lastSeenId, _oldestSeenId, _markedReadId;
		/// <summary>
		/// Stays 0 until the first load finishes, which lets OnEnable skip the first enable because
		/// Start already starts the load.
		/// </summary>
		private int _loadedConversationId;
		private bool _hasMoreOlder, _loadingOlder;
		private bool _loaded, _appendPending, _muteBusy;
		/// <summary>
		/// -1 until the layout's original top padding is captured, so the banner clearance is
		/// always added to the base value and not to itself.
		/// </summary>
		private int _contentBasePaddingTop = -1;
		/// <summary>
		/// Unscaled-time deadline for hiding the typing line; 0 means no deadline is pending.
		/// </summary>
		private float _typingHideAt;
		/// <summary>
		/// NaN until Awake records the scroll view's original bottom offset; LayoutStatusLines does
		/// nothing while it is NaN.
		/// </summary>
		private float _scrollBaseBottom = float.NaN;
		private float _statusBaseY;
		/// <summary>
		/// Handle of the running AppendEnum, or null; it lets RequestAppend run only one append at
		/// a time.
		/// </summary>
		private Coroutine _appendRoutine;

		public void SetConversationId(int conversationId)
		{
			// Peer data is cleared here so a previous conversation's peer never carries over; any
			// peer set for the new conversation must come after this call.
			_conversationId = conversationId;
			_peerUserId = 0;
			_peerName = null;
			// Hides the talk banner and removes its padding until the new peer's preference is
			// fetched.
			ApplyPeerTalk(null);
		}

		/// <summary>Explicit peer id: talk-preference lookup + header identity.</summary>
		public void SetPeerUserId(int userId)
		{
			_peerUserId = userId;
		}

		public void SetPeerName(string name)
		{
			_peerName = name;
		}

		protected override void Awake()
		{
			base.Awake();
			// Includes inactive children, so the header widget is found even if it starts hidden.
			_top = GetComponentInChildren<MenuWidget_Top>(true);
			if (_top != null)
				_top.onBackClicked += OnBackClicked;
			if (_sendButton != null)
				_sendButton.onClick.AddListener(OnSendClicked);
			if (_input != null)
				_input.onValueChanged.AddListener(OnInputChanged);
			if (_settingsButton != null)
			{
				_settingsButton.onClick.AddListener(OnSettingsClicked);
				// Settings and mute stay hidden until ApplyHeaderAndInputHints knows whether the
				// conversation qualifies.
				_settingsButton.gameObject.SetActive(false);
			}
			if (_muteButton != null)
			{
				_muteButton.onClick.AddListener(OnMuteClicked);
				_muteButton.gameObject.SetActive(false);
			}
			if (_titleLabel != null)
			{
				_titleLabel.textWrappingMode = TextWrappingModes.NoWrap;
				_titleLabel.overflowMode = TextOverflowModes.Ellipsis;
			}
			if (_scrollRect != null)
				_scrollRect.onValueChanged.AddListener(OnScrollChanged);
			if (_scrollRect != null)
				_scrollBaseBottom = ((RectTransform)_scrollRect.transform).offsetMin.y;
			if (_typingLabel != null)
				_statusBaseY = _typingLabel.rectTransform.anchoredPosition.y;
			if (_emptyLabel != null)
				_emptyLabel.gameObject.SetActive(false);
			HideTyping();
			if (_onlineLabel != null)
				_onlineLabel.gameObject.SetActive(false);
			ApplyPeerTalk(null);

			// Realtime handlers are attached once for the menu's lifetime and filter by
			// conversation themselves, so switching conversations needs no re-subscription here.
			var rt = GetRealtime();
			if (rt != null)
			{
				rt.onMessageNew += OnRealtimeMessage;
				rt.onTyping += OnRealtimeTyping;
				rt.onPresence += OnRealtimePresence;
			}
		}

		protected override void OnDestroy()
		{
			var rt = GetRealtime();
			if (rt != null)
			{
				rt.onMessageNew -= OnRealtimeMessage;
				rt.onTyping -= OnRealtimeTyping;
				rt.onPresence -= OnRealtimePresence;
				// Also drops the conversation's server-side subscription if the menu is destroyed
				// while still open.
				rt.Unsubscribe(_conversationId);
			}
			if (_top != null)
				_top.onBackClicked -= OnBackClicked;
			if (_sendButton != null)
				_sendButton.onClick.RemoveListener(OnSendClicked);
			if (_input != null)
				_input.onValueChanged.RemoveListener(OnInputChanged);
			if (_settingsButton != null)
				_settingsButton.onClick.RemoveListener(OnSettingsClicked);
			if (_muteButton != null)
				_muteButton.onClick.RemoveListener(OnMuteClicked);
			if (_scrollRect != null)
				_scrollRect.onValueChanged.RemoveListener(OnScrollChanged);
			base.OnDestroy();
		}

		protected override void Start()
		{
			base.Start();
			StartCoroutine(LoadEnum());
		}

		private void OnEnable()
		{
			// The first enable happens before Start's load has finished, so nothing is resumed
			// yet.
			if (_loadedConversationId == 0)
				return;
			// Another conversation was selected, or a reload was cut short: load it from scratch.
			if (!_loaded || _loadedConversationId != _conversationId)
			{
				_loaded = false;
				_conversation = null;
				ClearBubbles();
				HideEmpty();
				if (_titleLabel != null)
					_titleLabel.text = _peerName ?? "";
				ApplyHeaderAndInputHints();
				StartCoroutine(LoadEnum());
				return;
			}
			// Same conversation and fully loaded: only re-subscribe, resync presence and fetch
			// whatever arrived while the screen was hidden.
			GetRealtime()?.Subscribe(_conversationId);
			RefreshPresence();
			RequestAppend();
		}

		private void OnDisable()
		{
			var rt = GetRealtime();
			if (rt != null)
			{
				// Tells the peer that typing stopped, because input changes will not be reported
				// while the screen is hidden.
				rt.SendTypingStop(_conversationId);
				rt.Unsubscribe(_conversationId);
			}
			HideTyping();
			_loadingOlder = false;
			ShowOlderLoader(false);
			// The handle is cleared so RequestAppend can start a fresh append after re-enabling
			// instead of waiting on this one.
			_appendRoutine = null;
			// Resetting these flags keeps a stale busy state from blocking mute taps or triggering
			// an extra poll later.
			_muteBusy = false;
			_appendPending = false;
		}

		private void Update()
		{
			// Fallback: if no typing_stop event arrives, hide the indicator anyway.
			if (_typingHideAt > 0 && Time.unscaledTime >= _typingHideAt)
				HideTyping();
		}

		private void OnBackClicked()
		{
			Back();
		}

		private IEnumerator LoadEnum()
		{
			// Blocks other input while the conversation and its messages are fetched; it is
			// released right after the messages request returns.
			AppManager.instance.Lock(this, false, 1.5f);
			string token = AppManager.instance.userManager.token;
			// When the caller already supplied the peer, the talk-preference lookup starts
			// immediately.
			if (_peerUserId > 0)
				StartCoroutine(FetchPeerTalkEnum(_peerUserId));
			// Looks up this conversation in the paged conversation list; _conversation is replaced
			// only when a matching id is found, so a miss leaves it as it was.
			yield return PagedFetch.Find((limit, offset) => new WebServiceApiConversationsList(token, limit, offset),
				dic => new ConversationListResponse(dic).Items,
				c => c.Id == _conversationId,
				found => { if (found != null) _conversation = found; });
			// No peer argument from the caller: the conversations list already
			// carries the peer for 1:1, so the peer_talk lookup can run in
			// parallel with the messages below.
			if (_peerUserId <= 0 && _conversation != null && _conversation.IsDirect)
			{
				_peerUserId = _conversation.PeerUserId;
				if (string.IsNullOrEmpty(_peerName))
					_peerName = _conversation.PeerName;
				StartCoroutine(FetchPeerTalkEnum(_peerUserId));
			}
			// First page, with a zero cursor and a limit of 50; the same 50 later decides whether
			// older pages may exist.
			WebServiceApiMessagesList wsMsgs = WebServiceApiMessagesList.Before(token, _conversationId, 0, 50);
			yield return wsMsgs.Run();
			AppManager.instance.Unlock(this);

			// Bubbles are cleared only after the fetch, so a reload replaces the old view in one
			// step.
			ClearBubbles();
			// _loaded is set even when the fetch fails, so realtime pushes can still trigger
			// appends afterwards.
			_loaded = true;
			_loadedConversationId = _conversationId;
			GetRealtime()?.Subscribe(_conversationId);
			RefreshPresence();
			if (wsMsgs.hasFailed)
			{
				ShowEmpty(LangManager.L.Get("Social_Error_Generic"));
				ApplyHeaderAndInputHints();
				yield break;
			}
			Dictionary<string, object> msgsDic = null;
			// A malformed response is treated like an empty one instead of throwing out of the
			// coroutine.
			try { msgsDic = wsMsgs.GetResultAsDic(); } catch { msgsDic = null; }
			MessageListResponse list = msgsDic != null ? new MessageListResponse(msgsDic) : null;
			if (list == null || list.Items.Count == 0)
			{
				if (LangManager.L.HasKey("MenuConversation_Empty"))
					ShowEmpty(LangManager.L.Get("MenuConversation_Empty"));
				else
					HideEmpty();
				ApplyHeaderAndInputHints();
				yield break;
			}
			HideEmpty();
			// A full page of 50 means older messages may remain; a short page ends the history.
			// With exactly 50 left, the next older fetch returns empty and clears the flag.
			_hasMoreOlder = list.Items.Count >= 50;
			AddBubbles(list.Items);
			ApplyHeaderAndInputHints();
			ScrollToBottom();
			// Acknowledges the newest message now that the bubbles are shown.
			MarkRead();
		}

		/// <summary>Acks the last seen message, once per id.</summary>
		private void MarkRead()
		{
			if (!_loaded || _conversationId <= 0)
				return;
			// Once messages up to id 120 are acked, another call with _lastSeenId still 120 sends
			// nothing.
			if (_lastSeenId <= _markedReadId)
				return;
			// Recorded before the request, so calls made while it is in flight do not send the
			// same id again.
			_markedReadId = _lastSeenId;
			StartCoroutine(MarkReadEnum(_lastSeenId));
		}

		private IEnumerator MarkReadEnum(int messageId)
		{
			WebServiceApiConversationMarkRead ws = new WebServiceApiConversationMarkRead(
				AppManager.instance.userManager.token, _conversationId, messageId);
			yield return ws.Run();
			if (ws.hasFailed)
			{
				// The reset applies only if no newer id was acked in the meantime; the next
				// MarkRead then resends once _lastSeenId is above 0.
				if (_markedReadId == messageId)
					_markedReadId = 0; // allow retry on the next pass
				yield break;
			}
			// Unread badges are refreshed only after the server has accepted the ack.
			NavBarUnreadBadge.RefreshAll();
		}

		/// <summary>
		///  Vertical normalized position 0 = bottom, so "near the top" = near 1.
		/// </summary>
		private void OnScrollChanged(Vector2 position)
		{
			// Skips when history is exhausted, a page is already loading, or there is no oldest id
			// to page from.
			if (!_loaded || !_hasMoreOlder || _loadingOlder || _oldestSeenId <= 0)
				return;
			// Prefetch one viewport early so the fetch overlaps the scroll.
			if (DistanceToTop(position.y) > PrefetchMargin())
				return;
			// Example: content 2000 high and viewport 800 give 1200 scrollable; at position 0.5
			// the distance is 600, which is within the 800 margin, so the fetch starts.
			StartCoroutine(LoadOlderEnum());
		}

		/// <summary>Remaining scroll distance to the oldest loaded bubble.</summary>
		private float DistanceToTop(float normalizedPosition)
		{
			if (_scrollRect == null || _scrollRect.content == null || _scrollRect.viewport == null)
				return float.MaxValue;
			// Content height minus viewport height is the distance the view can scroll at all.
			float scrollable = _scrollRect.content.rect.height - _scrollRect.viewport.rect.height;
			if (scrollable <= 0)
				return float.MaxValue; // whole history already visible
			// At position 1 (top) this returns 0; at 0 (bottom) it returns the full scrollable
			// distance.
			return (1f - normalizedPosition) * scrollable;
		}

		/// <summary>One viewport height of distance triggers the fetch.</summary>
		private float PrefetchMargin()
		{
			if (_scrollRect == null || _scrollRect.viewport == null)
				return 0f;
			return _scrollRect.viewport.rect.height;
		}

		/// <summary>Loads the page before the oldest bubble and inserts it above.</summary>
		private IEnumerator LoadOlderEnum()
		{
			_loadingOlder = true;
			float heightBefore = ContentHeight();
			ShowOlderLoader(true);
			// The loader row adds height above the visible bubbles; shifting by that gain keeps
			// them still.
			PreserveScrollAnchor(heightBefore);

			WebServiceApiMessagesList ws = WebServiceApiMessagesList.Before(AppManager.instance.userManager.token, _conversationId, _oldestSeenId, 50);
			yield return ws.Run();
			MessageListResponse list = null;
			if (!ws.hasFailed)
			{
				Dictionary<string, object> dic = null;
				try { dic = ws.GetResultAsDic(); } catch { dic = null; }
				list = dic != null ? new MessageListResponse(dic) : null;
			}
			// Height is measured again because appends may have changed the content during the
			// request.
			heightBefore = ContentHeight();
			ShowOlderLoader(false);
			if (list == null || list.Items.Count == 0)
			{
				if (!ws.hasFailed)
					_hasMoreOlder = false; // genuine end of history; retry on failure
				// Removing the loader shrinks the content, so the anchor shifts back by the lost
				// height.
				PreserveScrollAnchor(heightBefore);
				_loadingOlder = false;
				yield break;
			}
			// Same full-page rule as the initial load.
			_hasMoreOlder = list.Items.Count >= 50;
			AddBubbles(list.Items, atTop: true);
			// Example: content grows from 2000 to 3200 after the insert, so the content moves up
			// by 1200 and the on-screen bubbles stay where they were.
			PreserveScrollAnchor(heightBefore);
			_loadingOlder = false;
		}

		private IEnumerator AppendEnum()
		{
			// Fetches messages newer than _lastSeenId, up to 50 at a time.
			WebServiceApiMessagesList ws = WebServiceApiMessagesList.After(AppManager.instance.userManager.token, _conversationId, _lastSeenId, 50);
			yield return ws.Run();
			if (!ws.hasFailed)
			{
				Dictionary<string, object> dic = null;
				try { dic = ws.GetResultAsDic(); } catch { dic = null; }
				MessageListResponse list = dic != null ? new MessageListResponse(dic) : null;
				if (list != null && list.Items.Count > 0)
				{
					HideEmpty();
					AddBubbles(list.Items);
					ApplyHeaderAndInputHints();
					ScrollToBottom();
					MarkRead();
					// A full page may leave more behind: poll again.
					if (list.Items.Count >= 50)
						_appendPending = true;
				}
			}
			// The handle is cleared before re-polling so RequestAppend can start a new routine
			// instead of only setting the flag again.
			_appendRoutine = null;
			if (_appendPending)
			{
				_appendPending = false;
				RequestAppend();
			}
		}

		/// <summary>
		///  Run at most one append at a time; pushes arriving meanwhile only
		///  flag a follow-up poll.
		/// </summary>
		private void RequestAppend()
		{
			// isActiveAndEnabled is required because StartCoroutine fails on an inactive object;
			// OnEnable calls this again when the screen comes back.
			if (!_loaded || _conversationId <= 0 || !isActiveAndEnabled)
				return;
			if (_appendRoutine != null)
			{
				_appendPending = true;
				return;
			}
			_appendRoutine = StartCoroutine(AppendEnum());
		}

		private void OnRealtimeMessage(int conversationId, int messageId)
		{
			if (conversationId != _conversationId)
				return;
			// Pushes for messages already rendered (such as one fetched by the append after
			// sending) are ignored; ids of 0 or below always trigger a fetch.
			if (messageId > 0 && _seenIds.Contains(messageId))
				return;
			// A new message from the peer ends their typing indicator at once.
			HideTyping();
			RequestAppend();
		}

		private void OnRealtimeTyping(int conversationId, int userId, bool isTyping)
		{
			if (conversationId != _conversationId)
				return;
			// Typing events echoing the local user are ignored.
			if (userId == AppManager.instance.userManager.userId)
				return;
			if (isTyping) ShowTyping(); else HideTyping();
		}

		private void OnRealtimePresence(int userId, bool isOnline)
		{
			// Presence only matters for a known 1:1 peer.
			if (_peerUserId <= 0 || userId != _peerUserId)
				return;
			SetOnline(isOnline);
		}

		/// <summary>One-shot sync: the socket may already be connected when the page opens.</summary>
		private void RefreshPresence()
		{
			if (_peerUserId <= 0)
			{
				// With no peer id the online line is hidden.
				SetOnline(false);
				return;
			}
			RealtimeManager rt = GetRealtime();
			SetOnline(rt != null && rt.IsUserOnline(_peerUserId));
		}

		private void SetOnline(bool online)
		{
			if (_onlineLabel == null)
				return;
			// The text is set only when showing; a hidden label keeps its old text.
			if (online)
				_onlineLabel.text = LangManager.L.Get("MenuConversation_Online");
			_onlineLabel.gameObject.SetActive(online);
			LayoutStatusLines();
		}

		/// <summary>
		///  Typing and online lines stack above the input row, pushing the
		///  bottom edge of the scroll area up.
		/// </summary>
		private void LayoutStatusLines()
		{
			if (_scrollRect == null || float.IsNaN(_scrollBaseBottom))
				return;
			float y = _statusBaseY;
			y = StackStatusLine(_typingLabel, y);
			y = StackStatusLine(_onlineLabel, y);
			// The scroll bottom never drops below its original offset. Example: base y 20 with two
			// active 30-high lines puts typing at 20 and online at 50, giving 80; with a base
			// bottom of 100 the offset stays 100.
			float desired = Mathf.Max(_scrollBaseBottom, y);
			RectTransform rt = (RectTransform)_scrollRect.transform;
			// Skipping when the offset is unchanged avoids a needless scroll reset.
			if (Mathf.Approximately(rt.offsetMin.y, desired))
				return;
			// Stay pinned to the bottom if the view was there before the resize.
			bool wasPinned = DistanceToTop(1f) == float.MaxValue
				|| _scrollRect.verticalNormalizedPosition <= 0.01f;
			rt.offsetMin = new Vector2(rt.offsetMin.x, desired);
			if (wasPinned)
				ScrollToBottom();
		}

		/// <summary>Stacks a bottom-anchored status line; returns the next free y.</summary>
		private static float StackStatusLine(TextMeshProUGUI label, float y)
		{
			// An inactive label takes no space, so the next line reuses its y.
			if (label == null || !label.gameObject.activeSelf)
				return y;
			RectTransform rt = label.rectTransform;
			rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, y);
			return y + rt.rect.height;
		}

		private IEnumerator FetchPeerTalkEnum(int peerUserId)
		{
			WebServiceApiUserPublicProfile ws = new WebServiceApiUserPublicProfile(AppManager.instance.userManager.token, peerUserId);
			yield return ws.Run();
			// The result is dropped if the peer changed while the request was running.
			if (ws.hasFailed || peerUserId != _peerUserId)
				yield break;
			Dictionary<string, object> dic = null;
			try { dic = ws.GetResultAsDic(); } catch { dic = null; }
			if (dic == null)
				yield break;
			ApplyPeerTalk(new UserPublicProfile(dic).CanTalk);
		}

		/// <summary>Shows the banner only when the peer's talk preference is ours to convey.</summary>
		private void ApplyPeerTalk(string canTalk)
		{
			// Empty or "None" hides the banner, as does a name that the asset table cannot
			// resolve.
			SpriteLabelAssets.SpriteLabel entry = string.IsNullOrEmpty(canTalk) || canTalk == "None" || _talkAssets == null
				? null : _talkAssets.GetSpriteLabelFromName(canTalk);
			if (_talkBanner != null)
				_talkBanner.SetActive(entry != null);
			// Runs on every call, so hiding the banner also removes the extra padding.
			ApplyTalkBannerClearance(entry != null);
			if (entry == null)
				return;
			if (_talkIcon != null)
			{
				_talkIcon.sprite = entry.sprite;
				_talkIcon.color = entry.color;
			}
			if (_talkLabel != null)
				_talkLabel.text = LangManager.L.Get(TalkShortLocKey(canTalk));
		}

		/// <summary>
		///  The banner floats over the content's top-left corner: give the
		///  oldest bubble clearance instead of resizing the scroll view
		///  (no scroll jump, no re-layout on banner show/hide).
		/// </summary>
		private void ApplyTalkBannerClearance(bool shown)
		{
			VerticalLayoutGroup layout = _messagesParent != null
				? _messagesParent.GetComponent<VerticalLayoutGroup>() : null;
			if (layout == null)
				return;
			if (_contentBasePaddingTop < 0)
				_contentBasePaddingTop = layout.padding.top;
			int wanted = _contentBasePaddingTop + (shown ? TALK_BANNER_CLEARANCE : 0);
			if (layout.padding.top == wanted)
				return;
			layout.padding.top = wanted;
			// Marks the content layout for rebuild because changing the padding field does not by
			// itself trigger re-layout.
			LayoutRebuilder.MarkLayoutForRebuild((RectTransform)_messagesParent);
		}

		private static string TalkShortLocKey(string canTalk)
		{
			if (canTalk == "Open") return "ContactRow_Talk_Open";
			if (canTalk == "WrittenOnly") return "ContactRow_Talk_WrittenOnly";
			// Any value other than Open or WrittenOnly, including unknown ones, maps to the closed
			// wording.
			return "ContactRow_Talk_Close";
		}

		/// <summary>
		///  Reports a local typing burst while the input holds at least one char.
		/// </summary>
		private void OnInputChanged(string value)
		{
			// Typing is not reported before the first load completes.
			if (!_loaded)
				return;
			RealtimeManager rt = GetRealtime();
			if (rt == null)
				return;
			// Each non-empty change sends a start event; clearing the field sends a stop.
			if (string.IsNullOrEmpty(value))
				rt.SendTypingStop(_conversationId);
			else
				rt.SendTypingStart(_conversationId);
		}

		private void ShowTyping()
		{
			// Each typing event pushes the deadline 8 seconds past the latest event; unscaled time
			// keeps it independent of Time.timeScale.
			_typingHideAt = Time.unscaledTime + TYPING_HIDE_SECONDS;
			if (_typingLabel == null)
				return;
			_typingLabel.text = LangManager.L.Get("MenuConversation_Typing");
			_typingLabel.gameObject.SetActive(true);
			LayoutStatusLines();
		}

		private void HideTyping()
		{
			// Zeroing the deadline stops Update from calling this again.
			_typingHideAt = 0f;
			if (_typingLabel != null)
				_typingLabel.gameObject.SetActive(false);
			LayoutStatusLines();
		}

		/// <summary>Refreshes the fetched header title and the input placeholder once metadata is known.</summary>
		private void ApplyHeaderAndInputHints()
		{
			if (_titleLabel != null && _conversation != null)
				_titleLabel.text = HeaderLabel(_conversation);
			if (_settingsButton != null)
				_settingsButton.gameObject.SetActive(_conversation != null && _conversation.IsGroupChat && _conversation.GroupId.HasValue && _conversation.GroupId.Value > 0);
			ApplyMuteState();
			if (_input != null)
			{
				_input.placeholder = _input.placeholder;
				var tmp = _input.placeholder as TextMeshProUGUI;
				if (tmp != null)
					tmp.text = _conversation != null && _conversation.ShouldShowPrivateReplyHint(AppManager.instance.userManager)
						? LangManager.L.Get("MenuConversation_Placeholder_BroadcastStudent")
						: LangManager.L.Get("MenuConversation_Placeholder_Normal");
			}
		}

		private string HeaderLabel(Conversation c)
		{
			// A name supplied by the caller or taken from the 1:1 peer wins over the
			// conversation's own label.
			if (!string.IsNullOrEmpty(_peerName))
				return _peerName;
			return c.DisplayLabel();
		}

		private void ApplyMuteState()
		{
			// Mute is offered only once the conversation metadata is known.
			if (_muteButton != null)
				_muteButton.gameObject.SetActive(_conversation != null);
			if (_conversation == null)
				return;
			// The icon shows what a tap will do: muted -> unmute.
			if (_muteIcon != null)
			{
				Sprite icon = _conversation.Muted ? _muteIconOff : _muteIconOn;
				if (icon != null)
					_muteIcon.sprite = icon;
			}
			if (_muteAccessible != null)
			{
				// The accessible label follows the same rule as the icon: it names the action a
				// tap will perform.
				_muteAccessible.labelKey = _conversation.Muted ? "MenuConversation_Mute_Off" : "MenuConversation_Mute_On";
				_muteAccessible.SetNodeProperties();
			}
		}

		private void OnMuteClicked()
		{
			// _muteBusy drops taps while a mute request is in flight.
			if (_conversation == null || _muteBusy)
				return;
			StartCoroutine(MuteEnum(!_conversation.Muted));
		}

		/// <summary>Group detail reported a mute change: just refresh the icon.</summary>
		private void OnMuteChangedElsewhere(bool muted)
		{
			if (_conversation == null)
				return;
			// Only local state changes here; the other screen has already sent the request.
			_conversation.Muted = muted;
			ApplyMuteState();
		}

		private IEnumerator MuteEnum(bool muted)
		{
			_muteBusy = true;
			bool previous = _conversation.Muted;
			// Optimistic update: the icon flips at once and is reverted if the server rejects the
			// change.
			_conversation.Muted = muted;
			ApplyMuteState();
			WebServiceApiConversationMute ws = new WebServiceApiConversationMute(
				AppManager.instance.userManager.token, _conversationId, muted);
			yield return ws.Run();
			Debug.Log($"PUT conversations/{_conversationId}/mute muted={muted} -> {(ws.hasFailed ? "failed " + ws.errorCode : "ok")}");
			if (ws.hasFailed)
			{
				_conversation.Muted = previous;
				ApplyMuteState();
				ShowMuteError();
			}
			_muteBusy = false;
		}

		private void OnSettingsClicked()
		{
			if (_conversation == null || !_conversation.GroupId.HasValue || _conversation.GroupId.Value <= 0)
				return;
			MenuGroupDetail detail = AppManager.instance.menuManager.GetMenu<MenuGroupDetail>(MenuId.MenuGroupDetail);
			detail.SetGroupId(_conversation.GroupId.Value);
			// Direct conversations pass the header label so the group screen can present them as a
			// 1:1.
			if (_conversation.IsDirect || _peerUserId > 0)
				detail.SetDirect(HeaderLabel(_conversation));
			// The callback keeps this screen's mute icon in sync with changes made on the group
			// screen.
			detail.SetOpenedFromConversation(OnMuteChangedElsewhere);
			detail.Open();
		}

		private void OnSendClicked()
		{
			if (_input == null || string.IsNullOrWhiteSpace(_input.text))
				return;
			// The input is cleared before sending; on failure SendEnum puts the text back.
			string content = _input.text.Trim();
			_input.text = "";
			GetRealtime()?.SendTypingStop(_conversationId);
			StartCoroutine(SendEnum(content));
		}

		private IEnumerator SendEnum(string content)
		{
			AppManager.instance.Lock(this, false, 1.5f);
			// Locks input for the duration of the post, the same way the initial load does.
			WebServiceApiMessagePost ws = new WebServiceApiMessagePost(AppManager.instance.userManager.token, _conversationId, content);
			yield return ws.Run();
			AppManager.instance.Unlock(this);
			if (ws.hasFailed)
			{
				if (_input != null)
					_input.text = string.IsNullOrEmpty(_input.text) ? content : content + "\n" + _input.text;
				ShowSendError();
				yield break;
			}
			Dictionary<string, object> sendDic = null;
			try { sendDic = ws.GetResultAsDic(); } catch { sendDic = null; }
			// A redirected send switches the placeholder to the broadcast hint.
			if (sendDic != null && DicTools.GetValueBool(sendDic, "was_redirected", false) && _input != null)
			{
				var tmp = _input.placeholder as TextMeshProUGUI;
				if (tmp != null)
					tmp.text = LangManager.L.Get("MenuConversation_Placeholder_BroadcastStudent");
			}
			// The sent message is not inserted locally; the append fetches it from the server, and
			// _seenIds prevents a duplicate bubble.
			RequestAppend();
		}

		private void OnMessageLongPressed(Message m)
		{
			// Messages without a positive id cannot be reported.
			if (m == null || m.Id <= 0)
				return;
			ReportFlow.ForMessage(m.Id, m.SenderDisplayName);
		}

		private void OnMessageTapped(Message m)
		{
			if (m == null)
				return;
			PopupContactDetail.OpenForUser(m.SenderId, m.SenderDisplayName);
		}

		private void AddBubbles(List<Message> items, bool atTop = false)
		{
			int myUserId = AppManager.instance.userManager.userId;
			int offset = 0;
			foreach (Message m in items)
			{
				// HashSet.Add returns false for an id already present, so repeated or overlapping
				// pages add nothing twice.
				if (!_seenIds.Add(m.Id))
					continue;
				MessageBubble bubble = Instantiate(_bubblePrefab, _messagesParent);
				if (atTop)
				{
					// Inserting at 0, 1, 2… keeps the page's own order above the existing bubbles.
					bubble.transform.SetSiblingIndex(offset);
					offset++;
				}
				bubble.SetData(m, myUserId, OnMessageLongPressed, OnMessageTapped);
				_bubbles.Add(bubble);
				// Both cursors widen to cover every rendered id, whichever end the page came from.
				if (m.Id > _lastSeenId)
					_lastSeenId = m.Id;
				if (_oldestSeenId <= 0 || m.Id < _oldestSeenId)
					_oldestSeenId = m.Id;
			}
		}

		private void ClearBubbles()
		{
			foreach (MessageBubble bubble in _bubbles)
			{
				if (bubble != null)
					Destroy(bubble.gameObject);
			}
			_bubbles.Clear();
			_seenIds.Clear();
			// Cursors and the read marker return to 0 so the next load behaves as a first load.
			_lastSeenId = 0;
			_oldestSeenId = 0;
			_hasMoreOlder = false;
			_markedReadId = 0;
		}

		private static void ShowMuteError()
		{
			PopupInfo popup = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info);
			if (popup == null)
				return;
			popup.SetBody(LangManager.L.Get("Social_Error_Generic"));
		}

		private static void ShowSendError()
		{
			PopupInfo popup = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info);
			if (popup == null)
				return;
			popup.SetTitle(LangManager.L.Get("MenuConversation_Send"));
			// Falls back to the generic error text when no send-specific key exists.
			popup.SetBody(LangManager.L.HasKey("MenuConversation_SendError")
				? LangManager.L.Get("MenuConversation_SendError")
				: LangManager.L.Get("Social_Error_Generic"));
		}

		private void ShowEmpty(string text)
		{
			if (_emptyLabel == null)
				return;
			_emptyLabel.text = text;
			_emptyLabel.gameObject.SetActive(true);
		}

		private void HideEmpty()
		{
			if (_emptyLabel != null)
				_emptyLabel.gameObject.SetActive(false);
		}

		private void ScrollToBottom()
		{
			if (_scrollRect == null)
				return;
			// The canvases are updated first so the content height includes freshly added bubbles
			// before the position is set.
			Canvas.ForceUpdateCanvases();
			// 0 is the bottom of the content, where new bubbles land.
			_scrollRect.verticalNormalizedPosition = 0f;
		}

		private void ShowOlderLoader(bool show)
		{
			if (!show)
			{
				// Hiding does nothing if the loader was never created.
				if (_olderLoader != null)
					_olderLoader.gameObject.SetActive(false);
				return;
			}
			// Reuse the existing empty-label widget as a "loading…" marker.
			if (_emptyLabel == null || _scrollRect == null || _scrollRect.content == null)
				return;
			if (_olderLoader == null)
			{
				// Created once, as a clone of the empty label inside the scroll content, then
				// reused on later loads.
				_olderLoader = Instantiate(_emptyLabel, _scrollRect.content);
				_olderLoader.name = "OlderLoader";
				_olderLoader.text = LangManager.L.Get("PopupAgendaSubscription_Loading");
				_olderLoader.alignment = TextAlignmentOptions.Center;
				LayoutElement layout = _olderLoader.GetComponent<LayoutElement>();
				if (layout == null)
					layout = _olderLoader.gameObject.AddComponent<LayoutElement>();
				// A fixed 48-unit height gives the loader a stable size that PreserveScrollAnchor
				// can compensate for.
				layout.preferredHeight = 48;
				layout.flexibleHeight = 0;
			}
			_olderLoader.gameObject.SetActive(true);
			// Moved to the first child so it appears above the oldest bubble.
			_olderLoader.transform.SetSiblingIndex(0);
		}

		private float ContentHeight()
		{
			RectTransform content = _scrollRect != null ? _scrollRect.content : null;
			// Returns 0 without a scroll view, so anchor adjustments then measure against zero.
			return content != null ? content.rect.height : 0;
		}

		/// <summary>
		///  Keeps the bubbles currently on screen in place when content is
		///  inserted above them: anchoredPosition.y changed by the height gain.
		/// </summary>
		private void PreserveScrollAnchor(float heightBefore)
		{
			RectTransform content = _scrollRect != null ? _scrollRect.content : null;
			if (content == null)
				return;
			Canvas.ForceUpdateCanvases();
			// The layout is rebuilt immediately so rect.height already reflects the inserted or
			// removed rows.
			LayoutRebuilder.ForceRebuildLayoutImmediate(content);
			Vector2 pos = content.anchoredPosition;
			content.anchoredPosition = new Vector2(pos.x, pos.y + (content.rect.height - heightBefore));
		}

		private static RealtimeManager GetRealtime()
		{
			AppManager app = AppManager.instance;
			// Returns null when there is no AppManager instance; callers check for null before
			// using it.
			return app != null ? app.realtimeManager : null;
		}
	}
}
