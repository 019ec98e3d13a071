/*
 * Drives the chat screen for one reflective session. SetSession binds the session and shows an
 * optional greeting, and Start then replaces the list with the server history. The send, retry,
 * close, synthesis and action-resolution handlers each run a web-service coroutine, then update
 * the bubbles, footer, typing indicator and error banner. Shared state is the session, the list of
 * spawned bubbles, the pending optimistic user bubble, the last sent text and a sending flag. Any
 * status other than Open counts as closed, which hides the input footer and the close button.
 * SetSession must run before Start, or the history is never fetched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.Popups;
using App.Reflective;
using App.WebServices;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Menus.Widgets.Reflective
{
    public class MenuReflectiveChat : Menu
    {
        [Header("Header")]
        [SerializeField] private TextMeshProUGUI _titleLabel;
        [SerializeField] private TextMeshProUGUI _periodLabel;
        [SerializeField] private TextMeshProUGUI _statusBadge;

        [Header("Messages list")]
        [SerializeField] private ScrollRect _messagesScroll;
        [SerializeField] private Transform _messagesContent;
        [SerializeField] private ReflectiveMessageBubble _userBubblePrefab;
        [SerializeField] private ReflectiveMessageBubble _assistantBubblePrefab;
        [SerializeField] private GameObject _typingIndicator;

        [Header("Footer / input")]
        [SerializeField] private TMP_InputField _inputField;
        [SerializeField] private Button _sendButton;
        [SerializeField] private TextMeshProUGUI _closedNoticeLabel;
        [SerializeField] private GameObject _footerInputGroup;

        [SerializeField] private TextMeshProUGUI _errorBanner;
        [SerializeField] private Button _retryButton;
        [SerializeField] private TextMeshProUGUI _retryButtonLabel;

        [SerializeField] private Button _closeSessionButton;
        [SerializeField] private Button _writeSynthesisButton;

        private ReflectiveSession _session;
        /// <summary>
        /// Every bubble created by SpawnBubble, in creation order. FindBubble searches it by
        /// message id and ClearBubbles destroys its entries. Destroyed bubbles can stay in the list
        /// and are skipped because Unity makes them compare equal to null.
        /// </summary>
        private readonly List<ReflectiveMessageBubble> _spawnedBubbles = new List<ReflectiveMessageBubble>();
        /// <summary>
        /// Local user bubble shown before the server replies. It carries id 0 until SendMessageEnum
        /// rebinds it to the persisted message, and it is kept after a 504 so a retry can rebind
        /// it.
        /// </summary>
        private ReflectiveMessageBubble _pendingUserBubble;
        /// <summary>
        /// Text of the latest send, which OnRetryClicked reuses.
        /// </summary>
        private string _lastUserContent;
        /// <summary>
        /// True while a post is in flight; it blocks both send and retry.
        /// </summary>
        private bool _sending;

        private MenuWidget_Top _top;

        protected override void Awake()
        {
            base.Awake();
            if (_titleLabel != null) _titleLabel.text = LangManager.L.Get("MenuReflectiveChat_Title");
            if (_retryButtonLabel != null) _retryButtonLabel.text = LangManager.L.Get("MenuReflectiveChat_RetryButton");

            // Passing true includes inactive children, so the back hook is found even if the top
            // bar starts hidden.
            _top = GetComponentInChildren<MenuWidget_Top>(true);
            if (_top != null) _top.onBackClicked += OnBackClicked;

            if (_sendButton != null) _sendButton.onClick.AddListener(OnSendClicked);
            if (_closeSessionButton != null) _closeSessionButton.onClick.AddListener(OnCloseSessionClicked);
            if (_writeSynthesisButton != null) _writeSynthesisButton.onClick.AddListener(OnWriteSynthesisClicked);
            if (_retryButton != null) _retryButton.onClick.AddListener(OnRetryClicked);

            // The menu starts with no typing indicator, error banner or retry button visible.
            HideTyping();
            HideError();
        }

        protected override void OnDestroy()
        {
            if (_top != null) _top.onBackClicked -= OnBackClicked;
            if (_sendButton != null) _sendButton.onClick.RemoveListener(OnSendClicked);
            if (_closeSessionButton != null) _closeSessionButton.onClick.RemoveListener(OnCloseSessionClicked);
            if (_writeSynthesisButton != null) _writeSynthesisButton.onClick.RemoveListener(OnWriteSynthesisClicked);
            if (_retryButton != null) _retryButton.onClick.RemoveListener(OnRetryClicked);
            base.OnDestroy();
        }

        private void OnBackClicked() { Back(); }

        /// <summary>
        /// A null greeting or a System-role greeting adds no bubble; header and closed state are
        /// applied either way.
        /// </summary>
        public void SetSession(ReflectiveSession session, ReflectiveMessage seedGreeting)
        {
            _session = session;
            ApplyHeader();
            ApplyClosedState();

            // Le greeting du serveur arrive seul au POST /sessions/{id}/start : on l'affiche
            // immédiatement pour l'utilisateur, sans attendre le fetch des messages. Le fetch
            // se déclenche ensuite depuis Start (une fois le canvas prêt) pour rafraîchir
            // l'historique complet - au cas où un autre device a posté entretemps.
            if (seedGreeting != null && seedGreeting.role != ReflectiveRole.System)
            {
                SpawnBubble(seedGreeting);
                ScrollToBottom();
            }
        }

        protected override void Start()
        {
            base.Start();
            // Hydration needs a session, so a menu started without SetSession shows only what
            // SetSession or Awake already set.
            if (_session != null) StartCoroutine(HydrateEnum());
        }

        private void ApplyHeader()
        {
            if (_session == null) return;
            if (_periodLabel != null) _periodLabel.text = _session.periodLabel ?? string.Empty;
            // The badge text is the localised string for the status's own key.
            if (_statusBadge != null) _statusBadge.text = LangManager.L.Get(_session.status.ToLocKey());
        }

        private void ApplyClosedState()
        {
            // A null session counts as open, so the footer and close button stay visible.
            bool closed = _session != null && _session.status != ReflectiveStatus.Open;

            if (_footerInputGroup != null) _footerInputGroup.SetActive(!closed);
            if (_closedNoticeLabel != null)
            {
                _closedNoticeLabel.gameObject.SetActive(closed);
                if (closed) _closedNoticeLabel.text = LangManager.L.Get("MenuReflectiveChat_ClosedNotice");
            }
            if (_closeSessionButton != null) _closeSessionButton.gameObject.SetActive(!closed);
        }

        // ------------------------------------------------------------------------------
        // Hydration de l'historique
        // ------------------------------------------------------------------------------

        private IEnumerator HydrateEnum()
        {
            AppManager.instance.Lock(this, false, 1.5f);
            WebServiceApiReflectiveMessageList ws = new WebServiceApiReflectiveMessageList(
                AppManager.instance.userManager.token, _session.id, 0, 200);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            // On failure or an unreadable payload the current bubbles, such as the seed greeting,
            // are left in place.
            if (ws.hasFailed) yield break;

            Dictionary<string, object> dic = null;
            try { dic = ws.GetResultAsDic(); } catch { dic = null; }
            var page = dic != null ? new ReflectiveMessageList(dic) : null;
            if (page == null) yield break;

            // Bubbles are cleared only once a page parsed, then rebuilt in server order.
            ClearBubbles();
            // Premier message systeme = greeting prompt (ex: "Bonjour."), on le saute.
            bool greetingSkipped = false;
            foreach (ReflectiveMessage msg in page.items)
            {
                // Only the first System message is skipped; later System messages go through
                // IsUserFacing. For items System greeting, User, Assistant, System JSON, only the
                // User and Assistant bubbles are shown.
                if (msg.role == ReflectiveRole.System && !greetingSkipped)
                {
                    greetingSkipped = true;
                    continue;
                }
                if (!IsUserFacing(msg)) continue;
                SpawnBubble(msg);
            }
            ScrollToBottom();
        }

        /// <summary>
        /// User and assistant messages always pass. A System message passes only if its text, after
        /// leading whitespace, is non-empty and starts with neither '{' nor '['. So "  {\"a\":1}"
        /// is dropped while plain prose is kept.
        /// </summary>
        private static bool IsUserFacing(ReflectiveMessage msg)
        {
            if (msg == null) return false;
            if (msg.role != ReflectiveRole.System) return true;
            string c = msg.content?.TrimStart();
            if (string.IsNullOrEmpty(c)) return false;
            return c[0] != '{' && c[0] != '['; // drop raw JSON action payloads
        }

        // ------------------------------------------------------------------------------
        // Envoi de message
        // ------------------------------------------------------------------------------

        private void OnSendClicked()
        {
            // A second tap while sending, a non-open session, or whitespace-only text does
            // nothing, and the input is left untouched.
            if (_sending) return;
            if (_session == null || _session.status != ReflectiveStatus.Open) return;
            if (_inputField == null) return;
            string content = _inputField.text;
            if (string.IsNullOrWhiteSpace(content)) return;

            HideError();

            // Bubble optimiste : on ajoute le message utilisateur en local + un indicateur de
            // frappe immediatement, pour donner un retour visuel instantane pendant que
            // l'IA traite (typiquement 5-10 s). En cas d'echec on restaure le texte dans
            // l'input afin que l'utilisateur puisse retry sans tout retaper.
            _lastUserContent = content;
            _inputField.text = string.Empty;
            _pendingUserBubble = SpawnOptimisticUserBubble(content);
            // StartCoroutine runs SendMessageEnum synchronously up to its first yield, so _sending
            // is already true before this handler returns.
            StartCoroutine(SendMessageEnum(content));
        }

        private void OnRetryClicked()
        {
            // Retry resends the stored text without spawning a new optimistic bubble; the bubble
            // kept after a 504 is reused.
            if (_sending) return;
            if (string.IsNullOrEmpty(_lastUserContent)) return;
            HideError();
            StartCoroutine(SendMessageEnum(_lastUserContent));
        }

        private IEnumerator SendMessageEnum(string content)
        {
            _sending = true;
            // Friction : plus aucune saisie possible tant que la reponse n'arrive pas. Evite
            // les double-tap accidentels et l'impression de blocage où l'utilisateur retype
            // pendant que le serveur est encore occupe.
            HideInputFooter();
            ShowTyping();

            WebServiceApiReflectiveMessagePost ws = new WebServiceApiReflectiveMessagePost(
                AppManager.instance.userManager.token, _session.id, content);
            yield return ws.Run();

            HideTyping();
            _sending = false;

            // After a 504 the banner offers retry, the bubble is kept and the footer returns.
            // After a 409 the session is marked Closed, so RestoreUnsent's ShowInputFooter does
            // nothing and the footer stays hidden. Other codes remove the bubble and put the text
            // back.
            if (ws.hasFailed)
            {
                HandleSendError(ws.errorCode);
                // Sur 504 timeout, le serveur a probablement persisté le message côté back
                // (le commit DB survit au close HTTP). On garde l'optimistic bubble et on
                // propose le bouton de retry.
                // Pour les autres erreurs (502/503/429/409), on restaure l'input pour
                // permettre à l'utilisateur de rejouer.
                if (ws.errorCode != 504) RestoreUnsent(content);
                else ShowInputFooter();
                yield break;
            }
            // The footer comes back before parsing, so an unreadable reply still leaves the input
            // usable.
            ShowInputFooter();

            Dictionary<string, object> dic = null;
            try { dic = ws.GetResultAsDic(); } catch { dic = null; }
            var pair = dic != null ? new ReflectiveMessagePair(dic) : null;
            // If parsing fails, the optimistic bubble keeps id 0 and no assistant bubble is added.
            if (pair == null) yield break;

            // Replace l'optimistic bubble par le vrai message persistant pour avoir un id
            // valide côté Unity (nécessaire pour resolve-action). On respecte les memes
            // règles de filtrage que le hydrate (drop les blobs structurés).
            if (IsUserFacing(pair.userMessage) && _pendingUserBubble != null)
            {
                _pendingUserBubble.SetMessage(pair.userMessage, OnActionConfirm, OnActionCancel);
            }
            // Cleared even when the user message is filtered out, so the bubble is no longer
            // treated as pending.
            _pendingUserBubble = null;

            if (IsUserFacing(pair.assistantMessage))
            {
                SpawnBubble(pair.assistantMessage);
            }
            ScrollToBottom();
        }

        private ReflectiveMessageBubble SpawnOptimisticUserBubble(string content)
        {
            // Id 0 marks the message as not yet persisted. Persisted messages carry the server id
            // that FindBubble and the action endpoints rely on.
            ReflectiveMessage optimistic = new ReflectiveMessage
            {
                id = 0,
                sessionId = _session != null ? _session.id : 0,
                role = ReflectiveRole.User,
                content = content,
                createdAt = DateTime.UtcNow
            };
            var bubble = SpawnBubble(optimistic);
            ScrollToBottom();
            return bubble;
        }

        /// <summary>
        /// The text is restored only if the field is empty, so anything already in it is kept.
        /// </summary>
        private void RestoreUnsent(string content)
        {
            if (_pendingUserBubble != null)
            {
                Destroy(_pendingUserBubble.gameObject);
            }
            _pendingUserBubble = null;
            if (_inputField != null && string.IsNullOrEmpty(_inputField.text))
            {
                _inputField.text = content;
            }
            ShowInputFooter();
        }

        private void HideInputFooter()
        {
            // Non-open sessions are left to ApplyClosedState, which keeps the footer hidden. This
            // makes both footer helpers no-ops after a close.
            if (_session != null && _session.status != ReflectiveStatus.Open) return;
            if (_footerInputGroup != null) _footerInputGroup.SetActive(false);
        }

        private void ShowInputFooter()
        {
            if (_session != null && _session.status != ReflectiveStatus.Open) return;
            if (_footerInputGroup != null) _footerInputGroup.SetActive(true);
        }

        /// <summary>
        /// Maps the HTTP code to a localisation key, and only 504 offers the retry button. 409 also
        /// marks the session closed locally before its message shows. Any unlisted code, for
        /// example 500, gets the generic message.
        /// </summary>
        private void HandleSendError(int code)
        {
            string key;
            bool retry = false;
            switch (code)
            {
                case 504: key = "ReflectiveError_504"; retry = true; break;
                case 503: key = "ReflectiveError_503"; break;
                case 502: key = "ReflectiveError_502"; break;
                case 429: key = "ReflectiveError_429"; break;
                case 409:
                    if (_session != null) _session.status = ReflectiveStatus.Closed;
                    ApplyClosedState();
                    key = "ReflectiveError_409";
                    break;
                default:  key = "ReflectiveError_Generic"; break;
            }

            ShowError(LangManager.L.Get(key), retry);
        }

        private void OnCloseSessionClicked()
        {
            // Only an open session can be closed.
            if (_session == null || _session.status != ReflectiveStatus.Open) return;

            PopupConfirm popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
            if (popup == null)
            {
                // Sans popup, on clôture directement.
                StartCoroutine(CloseSessionEnum());
                return;
            }

            popup.SetTitle(LangManager.L.Get("MenuReflectiveChat_CloseConfirm_Title"));
            popup.SetBody(LangManager.L.Get("MenuReflectiveChat_CloseConfirm_Body"));
            // Closing starts only from the popup's validate event.
            popup.onValidPopup += () => { StartCoroutine(CloseSessionEnum()); };
        }

        private IEnumerator CloseSessionEnum()
        {
            AppManager.instance.Lock(this, false, 1.5f);
            WebServiceApiReflectiveSessionClose ws = new WebServiceApiReflectiveSessionClose(
                AppManager.instance.userManager.token, _session.id);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            // On failure the status is unchanged and no error is shown.
            if (ws.hasFailed) yield break;

            // The status is updated locally to match the server. ApplyHeader refreshes the badge,
            // and ApplyClosedState hides the footer and close button.
            _session.status = ReflectiveStatus.Closed;
            ApplyHeader();
            ApplyClosedState();
        }

        private void OnWriteSynthesisClicked()
        {
            // The synthesis editor opens for any session status, with this menu passed to Open.
            if (_session == null) return;

            MenuReflectiveSynthesisEditor editor = AppManager.instance.menuManager.CreateMenu<MenuReflectiveSynthesisEditor>(
                App.Menus.MenuId.MenuReflectiveSynthesisEditor);
            if (editor == null) return;

            editor.SetSession(_session);
            editor.Open(this);
        }

        // ------------------------------------------------------------------------------
        // Typing indicator / error banner
        // ------------------------------------------------------------------------------

        private void ShowTyping()
        {
            if (_typingIndicator != null) _typingIndicator.SetActive(true);
            ScrollToBottom();
        }

        private void HideTyping()
        {
            if (_typingIndicator != null) _typingIndicator.SetActive(false);
        }

        private void ShowError(string message, bool retry)
        {
            if (_errorBanner != null)
            {
                _errorBanner.gameObject.SetActive(true);
                _errorBanner.text = message;
            }
            if (_retryButton != null) _retryButton.gameObject.SetActive(retry);
        }

        private void HideError()
        {
            if (_errorBanner != null) _errorBanner.gameObject.SetActive(false);
            if (_retryButton != null) _retryButton.gameObject.SetActive(false);
        }

        // ------------------------------------------------------------------------------
        // Bubbles
        // ------------------------------------------------------------------------------

        private ReflectiveMessageBubble SpawnBubble(ReflectiveMessage msg)
        {
            // Returns null when the container or the prefab for the role is missing, and callers
            // check for null.
            if (_messagesContent == null) return null;
            // Any role other than User, System included, uses the assistant prefab.
            ReflectiveMessageBubble prefab = msg.role == ReflectiveRole.User ? _userBubblePrefab : _assistantBubblePrefab;
            if (prefab == null) return null;

            ReflectiveMessageBubble bubble = Instantiate(prefab, _messagesContent);

            // L'indicateur de frappe doit rester en bas du contenu : on ré-insère chaque nouvelle
            // bulle juste avant lui, sinon elle apparaîtrait par-dessus.
            if (_typingIndicator != null)
            {
                // The new bubble takes the indicator's index and pushes it down one. With the
                // indicator at 3, the bubble is created at 4, moved to 3, and the indicator ends
                // at 4.
                int typingIdx = _typingIndicator.transform.GetSiblingIndex();
                bubble.transform.SetSiblingIndex(typingIdx);
            }

            // Every bubble gets the same confirm and cancel callbacks, which receive the bubble's
            // message.
            bubble.SetMessage(msg, OnActionConfirm, OnActionCancel);
            _spawnedBubbles.Add(bubble);
            return bubble;
        }

        /// <summary>
        /// Confirm and cancel differ only in the flag passed to ResolveActionEnum.
        /// </summary>
        private void OnActionConfirm(ReflectiveMessage msg)
        {
            if (_session == null || msg == null) return;
            StartCoroutine(ResolveActionEnum(msg, true));
        }

        private void OnActionCancel(ReflectiveMessage msg)
        {
            if (_session == null || msg == null) return;
            StartCoroutine(ResolveActionEnum(msg, false));
        }

        /// <summary>
        /// Posts the confirm or cancel for one message and marks its bubble resolved on success. It
        /// appends any returned assistant message, and on failure shows an error and rebinds the
        /// bubble to its unchanged message.
        /// </summary>
        private IEnumerator ResolveActionEnum(ReflectiveMessage msg, bool confirm)
        {
            AppManager.instance.Lock(this, false, 1.5f);
            string token = AppManager.instance.userManager.token;
            WebServiceBase ws;
            if (confirm)
                ws = new WebServiceApiReflectiveMessageConfirmAction(token, _session.id, msg.id);
            else
                ws = new WebServiceApiReflectiveMessageCancelAction(token, _session.id, msg.id);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            if (ws.hasFailed)
            {
                // Le serveur peut refuser avec 409 (`409 : message not at latest position`)
                // si un nouvel échange a eu lieu depuis le proposal. Dans ce cas on relance
                // le hydrate pour agrémenter l'affichage avec les événements réalisés.
                if (ws.errorCode == 409)
                {
                    // The API message is preferred, then the explicit error, then the generic
                    // text. The hydrate then rebuilds every bubble from the server.
                    string detail = !string.IsNullOrEmpty(ws.apiMessage) ? ws.apiMessage : ws.errorExplicit;
                    ShowError(!string.IsNullOrEmpty(detail) ? detail : LangManager.L.Get("ReflectiveError_Generic"), false);
                    StartCoroutine(HydrateEnum());
                }
                else
                {
                    ShowError(LangManager.L.Get("ReflectiveError_Generic"), false);
                }

                // On any failure the bubble found by id gets the unchanged message applied again.
                var bubbleOnError = FindBubble(msg.id);
                if (bubbleOnError != null) bubbleOnError.SetMessage(msg, OnActionConfirm, OnActionCancel);
                yield break;
            }

            // Côté serveur action_state passe à confirmed/cancelled et message_to_user est
            // remplacé par le wording d'issue. On mute la bulle locale en conséquence et on
            // ajoute le nouveau message persistant en fin de chat.
            var bubble = FindBubble(msg.id);
            // The bubble is updated in place without refetching the history.
            if (bubble != null) bubble.MarkResolvedLocally(confirm);

            Dictionary<string, object> dic = null;
            try { dic = ws.GetResultAsDic(); } catch { dic = null; }
            if (dic != null)
            {
                var assistantMsg = new ReflectiveMessage(dic);
                // The result is read as a single message and spawned only when its id is above 0,
                // so a reply without a valid id adds nothing.
                if (assistantMsg.id > 0) SpawnBubble(assistantMsg);
            }
            ScrollToBottom();
        }

        /// <summary>
        /// Linear search that returns the first live bubble with that id, or null if none match.
        /// </summary>
        private ReflectiveMessageBubble FindBubble(int msgId)
        {
            foreach (var b in _spawnedBubbles)
            {
                if (b != null && b.MessageId == msgId) return b;
            }
            return null;
        }

        private void ClearBubbles()
        {
            foreach (var b in _spawnedBubbles) if (b != null) Destroy(b.gameObject);
            _spawnedBubbles.Clear();
        }

        private void ScrollToBottom()
        {
            if (_messagesScroll == null) return;
            StartCoroutine(ScrollToBottomDeferred());
        }

        private IEnumerator ScrollToBottomDeferred()
        {
            // Waiting one frame lets new bubbles be laid out, since scrolling before that would
            // miss their height.
            yield return null; // attend la recomposition du layout
            Canvas.ForceUpdateCanvases();
            // A normalized position of 0 is the bottom of the ScrollRect.
            if (_messagesScroll != null) _messagesScroll.verticalNormalizedPosition = 0f;
        }
    }
}
