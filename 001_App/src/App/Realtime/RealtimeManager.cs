/*
 * Keeps one WebSocket open to the server's push channel while at least one conversation is
 * followed, and turns its frames into main-thread events. A connect runs as a coroutine: it
 * fetches a ticket, starts the handshake and polls it each frame, then starts an async receive
 * loop that pushes whole text frames into a concurrent queue. Update drains that queue into
 * HandleFrame and also watches for logout or account switch, a dropped socket, a due retry and the
 * idle timeout. Subscribe, Unsubscribe and the typing calls keep the subscription set, while
 * SendFrame reads the current socket and serialises sends through one semaphore. The receive loop
 * reports a drop only through the volatile close flag and reason, which Update acts on.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using App.Managers;
using App.WebServices;
using ExternalTools.Common.Tools;
using UnityEngine;
using UnityEngine.Networking;

namespace App.Realtime
{
    /// <summary>
    /// Live connection to the server push channel (<c>/api/ws</c>).
    ///
    /// It owns the socket, the send loop and the reconnect policy. Screens never
    /// touch a <see cref="ClientWebSocket"/> — they subscribe to the events below
    /// and ask for a conversation to be followed.
    ///
    /// Auth. There is no bearer header on a WebSocket, so the connection is
    /// authenticated BEFORE it is opened: <c>/api/wsticket</c> hands out a ticket
    /// which is put in the URL.
    ///
    /// Threading. <see cref="_inbox"/> is filled on the ReceiveAsync thread and
    /// DRAINED in <see cref="Update"/>, so every event below is raised on the
    /// main thread and callers may touch UI.
    /// </summary>
    public class RealtimeManager : MonoBehaviour
    {
        /// <summary>
        /// Per-conversation throttle for typing_start: a start sent within 2.5 s of the previous
        /// one for the same conversation is dropped.
        /// </summary>
        const float TYPING_SEND_INTERVAL = 2.5f;
        /// <summary>
        /// Once the subscription set is empty, the connection stays open this long, measured from
        /// _idleSince, before Update closes it.
        /// </summary>
        const float IDLE_DISCONNECT_SECONDS = 30f;
        /// <summary>
        /// Frames larger than this arrive over several ReceiveAsync calls and are joined in
        /// ReceiveLoop.
        /// </summary>
        const int RECEIVE_BUFFER_SIZE = 8 * 1024;

        /// <summary>Wire keys.</summary>
        const string KEY_TYPE = "type";
        const string KEY_CONVERSATION_ID = "conversation_id";
        const string KEY_MESSAGE_ID = "message_id";
        const string KEY_USER_ID = "user_id";
        const string KEY_STATE = "state";
        const string KEY_ONLINE_USER_IDS = "online_user_ids";

        /// <summary>Wire values, both directions.</summary>
        const string TYPE_SUBSCRIBE = "subscribe";
        const string TYPE_UNSUBSCRIBE = "unsubscribe";
        const string TYPE_TYPING_START = "typing_start";
        const string TYPE_TYPING_STOP = "typing_stop";
        const string TYPE_MESSAGE_NEW = "message_new";
        const string TYPE_TYPING = "typing";
        const string TYPE_SUBSCRIBED = "subscribed";
        const string TYPE_PRESENCE_CHANGED = "presence_changed";
        const string STATE_START = "start";
        const string STATE_ONLINE = "online";

        /// <summary>
        /// Connecting covers both the ticket request and the handshake; Idle is also the state
        /// while a retry is pending in _retryAt.
        /// </summary>
        enum State { Idle, Connecting, Connected }

        /// <summary>Followed conversations.</summary>
        readonly HashSet<int> _subscriptions = new HashSet<int>();

        /// <summary>
        /// Filled from presence_changed and subscribed frames, and emptied whenever the socket is
        /// retried or disconnected.
        /// </summary>
        readonly HashSet<int> _onlineUsers = new HashSet<int>();
        /// <summary>
        /// The only collection touched off the main thread: ReceiveLoop enqueues, Update dequeues.
        /// </summary>
        readonly ConcurrentQueue<string> _inbox = new ConcurrentQueue<string>();
        /// <summary>
        /// Unscaled time of the last typing_start sent per conversation; a missing entry reads as
        /// 0, which means nothing has been sent yet.
        /// </summary>
        readonly Dictionary<int, float> _lastTypingSentAt = new Dictionary<int, float>();
        /// <summary>Serialises ClientWebSocket.SendAsync — forbidden to overlap.</summary>
        readonly SemaphoreSlim _sendGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// User id captured at connect start; Update compares it with the current user to detect an
        /// account switch.
        /// </summary>
        int _connectedUserId;
        State _state = State.Idle;

        ClientWebSocket _socket;
        CancellationTokenSource _cts;
        Coroutine _connectRoutine;

        /// <summary>
        /// _retryIndex picks the backoff delay and is reset on a successful connect and on
        /// Disconnect; _retryAt of 0 means no retry is pending.
        /// </summary>
        int _retryIndex;
        float _retryAt;
        float _idleSince;
        /// <summary>
        /// Written by the receive loop continuation, which may run off the main thread, and read by
        /// Update.
        /// </summary>
        volatile bool _socketClosed;
        volatile string _closeReason;

        /// <summary>
        /// The index is clamped to the last entry, so successive retries wait 1, 2, 5, 10, 20, 30,
        /// 30, … seconds.
        /// </summary>
        static readonly float[] RETRY_DELAYS = { 1f, 2f, 5f, 10f, 20f, 30f };

        /// <summary>
        /// A message was created in a conversation. Carries NO content — fetch it
        /// the way the polling path fetches the conversation.
        /// </summary>
        public event Action<int /*conversationId*/, int /*messageId*/> onMessageNew;

        /// <summary>Another user started / stopped typing.</summary>
        public event Action<int /*conversationId*/, int /*userId*/, bool /*typing*/> onTyping;

        /// <summary>A user the viewer can see connected or disconnected.</summary>
        public event Action<int /*userId*/, bool /*online*/> onPresence;

        public bool isConnected { get { return _state == State.Connected; } }

        public bool IsUserOnline(int userId) { return _onlineUsers.Contains(userId); }

        /// <summary>
        /// Ids of zero or below and ids already followed are ignored. If a connect is already
        /// running, EnsureConnected returns early, but the new id is still in the set that
        /// ConnectEnum subscribes once the handshake ends.
        /// </summary>
        public void Subscribe(int conversationId)
        {
            if (conversationId <= 0) { return; }
            if (!_subscriptions.Add(conversationId)) { return; }
            if (_state == State.Connected)
            {
                SendFrame(Frame(TYPE_SUBSCRIBE, conversationId));
                return;
            }
            EnsureConnected();
        }

        /// <summary>
        /// Unknown ids are a no-op. Emptying the set stamps _idleSince, which starts the idle
        /// countdown checked in Update.
        /// </summary>
        public void Unsubscribe(int conversationId)
        {
            if (!_subscriptions.Remove(conversationId)) { return; }
            _lastTypingSentAt.Remove(conversationId);
            if (_state == State.Connected) { SendFrame(Frame(TYPE_UNSUBSCRIBE, conversationId)); }
            if (_subscriptions.Count == 0) { _idleSince = Time.unscaledTime; }
        }

        /// <summary>
        /// Example: sent at t=10, a call at t=11.5 is dropped (1.5 &lt; 2.5), and a call at t=12.6
        /// is sent. The last &gt; 0 test lets the first call through when no entry exists.
        /// </summary>
        public void SendTypingStart(int conversationId)
        {
            if (_state != State.Connected || !_subscriptions.Contains(conversationId)) { return; }
            float last;
            _lastTypingSentAt.TryGetValue(conversationId, out last);
            if (last > 0f && Time.unscaledTime - last < TYPING_SEND_INTERVAL) { return; }
            _lastTypingSentAt[conversationId] = Time.unscaledTime;
            SendFrame(Frame(TYPE_TYPING_START, conversationId));
        }

        /// <summary>
        /// Dropping the timestamp means the next typing_start is sent at once, without waiting for
        /// the throttle.
        /// </summary>
        public void SendTypingStop(int conversationId)
        {
            if (_state != State.Connected || !_subscriptions.Contains(conversationId)) { return; }
            _lastTypingSentAt.Remove(conversationId);
            SendFrame(Frame(TYPE_TYPING_STOP, conversationId));
        }

        /// <summary>
        /// The account check runs first so frames for a previous user are never raised. The inbox
        /// is drained before the drop flag is handled, so frames received just before a drop still
        /// fire.
        /// </summary>
        void Update()
        {
            int userId = CurrentUserId();
            if (string.IsNullOrEmpty(CurrentToken()) ||
                (_connectedUserId > 0 && userId > 0 && userId != _connectedUserId))
            {
                // Resets only when something is live, and clears the subscriptions so a new user
                // does not inherit the previous user's followed conversations.
                if (_state != State.Idle || _subscriptions.Count > 0 || _connectedUserId > 0)
                {
                    Disconnect();
                    _subscriptions.Clear();
                    _connectedUserId = 0;
                    return;
                }
            }

            string raw;
            while (_inbox.TryDequeue(out raw)) { HandleFrame(raw); }

            if (_socketClosed)
            {
                // A flag left by a loop that Disconnect already ended is cleared here without a
                // retry, because the state is then Idle.
                _socketClosed = false;
                if (_state != State.Idle)
                {
                    LogWarning("socket dropped (" + (_closeReason ?? "no reason") + ") — reconnecting");
                    ScheduleRetry();
                }
                _closeReason = null;
            }

            if (_state != State.Idle && string.IsNullOrEmpty(CurrentToken()))
            {
                Disconnect();
                return;
            }

            // The retry fires once; EnsureConnected still does nothing if the subscriptions
            // emptied meanwhile.
            if (_retryAt > 0f && Time.unscaledTime >= _retryAt)
            {
                _retryAt = 0f;
                EnsureConnected();
            }

            if (_state == State.Connected && _subscriptions.Count == 0 &&
                Time.unscaledTime - _idleSince >= IDLE_DISCONNECT_SECONDS)
            {
                Disconnect();
            }
        }

        void OnApplicationPause(bool paused)
        {
            // Pausing always drops the connection; resuming reconnects only if conversations are
            // still followed and a token exists.
            if (paused) { Disconnect(); return; }
            EnsureConnected();
        }

        void OnDestroy()
        {
            // The gate is disposed after Disconnect so that cancelled sends are released first.
            Disconnect();
            _sendGate.Dispose();
        }

        /// <summary>
        /// No-op unless Idle, with at least one subscription and a non-empty token, so repeated
        /// calls cannot start a second connect.
        /// </summary>
        void EnsureConnected()
        {
            if (_state != State.Idle || _subscriptions.Count == 0) { return; }
            if (string.IsNullOrEmpty(CurrentToken())) { return; }
            _connectRoutine = StartCoroutine(ConnectEnum());
        }

        IEnumerator ConnectEnum()
        {
            _state = State.Connecting;
            // Recorded before the ticket request, so a switch of user during the connect is also
            // seen by Update.
            _connectedUserId = CurrentUserId();

            var ticketCall = new WebServiceApiWSTicket(CurrentToken());
            yield return ticketCall.Run(0);
            string ticket = null;
            if (!ticketCall.hasFailed)
            {
                Dictionary<string, object> dic = null;
                // A result that cannot be parsed is treated like a missing ticket, which schedules
                // a retry.
                try { dic = ticketCall.GetResultAsDic(); }
                catch { dic = null; }
                ticket = DicTools.GetValueString(dic, "ticket");
            }
            if (string.IsNullOrEmpty(ticket))
            {
                LogWarning("ticket refused (failed=" + ticketCall.hasFailed + ") — retry #" + _retryIndex);
                ScheduleRetry();
                yield break;
            }

            var socket = new ClientWebSocket();
            var cts = new CancellationTokenSource();
            // Held in the fields during the handshake so Disconnect can cancel and free them.
            _socket = socket;
            _cts = cts;
            Uri uri = new Uri(SocketUrl(ticket));
            // The task is polled each frame instead of awaited, so the coroutine stays on the main
            // thread and StopCoroutine in Disconnect can end it.
            System.Threading.Tasks.Task connect = socket.ConnectAsync(uri, cts.Token);
            while (!connect.IsCompleted) { yield return null; }

            if (connect.IsFaulted || connect.IsCanceled || socket.State != WebSocketState.Open)
            {
                LogWarning("handshake failed (state=" + socket.State + ") — retry #" + _retryIndex + ": " +
                    (connect.Exception != null ? connect.Exception.GetBaseException().Message : "cancelled"));
                // The failed socket and token source are taken out of the fields and freed here
                // rather than by CloseSocket.
                _socket = null;
                _cts = null;
                socket.Dispose();
                cts.Dispose();
                ScheduleRetry();
                yield break;
            }

            _socket = socket;
            _cts = cts;
            _state = State.Connected;
            _retryIndex = 0;
            _connectRoutine = null;
            Log("connected");
            // ReceiveLoop returns at its first await, so the subscribe frames below are sent
            // straight after, one for every followed id, including ids added while connecting.
            ReceiveLoop(socket, cts.Token);
            foreach (int id in _subscriptions) { SendFrame(Frame(TYPE_SUBSCRIBE, id)); }
        }

        /// <summary>
        /// Appends decoded chunks until EndOfMessage and then queues the joined text; for example,
        /// a 20 KB frame arrives over at least three 8 KB receives.
        /// </summary>
        async void ReceiveLoop(ClientWebSocket socket, CancellationToken token)
        {
            byte[] buffer = new byte[RECEIVE_BUFFER_SIZE];
            var pending = new StringBuilder();
            try
            {
                while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
                {
                    WebSocketReceiveResult result =
                        await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        _closeReason = "server closed: " + result.CloseStatus + " " + result.CloseStatusDescription;
                        break;
                    }
                    pending.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    if (result.EndOfMessage) { _inbox.Enqueue(pending.ToString()); pending.Length = 0; }
                }
            }
            catch (OperationCanceledException) { _closeReason = null; }
            catch (Exception e) { _closeReason = e.Message; }
            // CloseSocket nulls _socket before cancelling, so a loop whose socket was closed on
            // purpose raises no flag; only an unexpected end of the current socket does.
            if (socket == _socket) { _socketClosed = true; }
        }

        /// <summary>
        /// Takes a snapshot of the socket and token so that a later CloseSocket cannot swap them
        /// mid-send. Any failure, including cancellation or a disposed gate, silently drops the
        /// frame.
        /// </summary>
        async void SendFrame(string json)
        {
            ClientWebSocket socket = _socket;
            CancellationTokenSource cts = _cts;
            if (socket == null || cts == null) { return; }
            var payload = new ArraySegment<byte>(Encoding.UTF8.GetBytes(json));
            try
            {
                await _sendGate.WaitAsync(cts.Token);
                try { await socket.SendAsync(payload, WebSocketMessageType.Text, true, cts.Token); }
                finally { _sendGate.Release(); }
            }
            catch { }
        }

        /// <summary>
        /// Runs on the main thread from Update. Frames that are not JSON objects, or whose type is
        /// unknown, are ignored, and missing ids arrive as 0.
        /// </summary>
        void HandleFrame(string raw)
        {
            Dictionary<string, object> dic = null;
            try { dic = JSON.Deserialize(raw) as Dictionary<string, object>; }
            catch { dic = null; }
            if (dic == null) { return; }

            switch (DicTools.GetValueString(dic, KEY_TYPE))
            {
                case TYPE_MESSAGE_NEW:
                    if (onMessageNew != null)
                    {
                        onMessageNew(
                            DicTools.GetValueInt32(dic, KEY_CONVERSATION_ID, 0),
                            DicTools.GetValueInt32(dic, KEY_MESSAGE_ID, 0));
                    }
                    break;

                case TYPE_TYPING:
                    if (onTyping != null)
                    {
                        onTyping(
                            DicTools.GetValueInt32(dic, KEY_CONVERSATION_ID, 0),
                            DicTools.GetValueInt32(dic, KEY_USER_ID, 0),
                            DicTools.GetValueString(dic, KEY_STATE) == STATE_START);
                    }
                    break;

                case TYPE_PRESENCE_CHANGED:
                    SetPresence(
                        DicTools.GetValueInt32(dic, KEY_USER_ID, 0),
                        DicTools.GetValueString(dic, KEY_STATE) == STATE_ONLINE);
                    break;

                case TYPE_SUBSCRIBED:
                    SeedPresence(dic);
                    break;
            }
        }

        /// <summary>
        /// Raises onPresence only when the set really changes, so a repeated online or offline
        /// report for the same user is silent.
        /// </summary>
        void SetPresence(int userId, bool online)
        {
            if (userId <= 0) { return; }
            if (online ? _onlineUsers.Add(userId) : _onlineUsers.Remove(userId))
            {
                if (onPresence != null) { onPresence(userId, online); }
            }
        }

        /// <summary>
        /// Seeds presence from the online_user_ids list in a subscribed reply; entries that fail
        /// Convert.ToInt32 are skipped one by one.
        /// </summary>
        void SeedPresence(Dictionary<string, object> dic)
        {
            object raw;
            if (dic == null || !dic.TryGetValue(KEY_ONLINE_USER_IDS, out raw)) { return; }
            var list = raw as System.Collections.Generic.List<object>;
            if (list == null) { return; }
            foreach (object item in list)
            {
                try { SetPresence(Convert.ToInt32(item), true); }
                catch { }
            }
        }

        /// <summary>
        /// While disconnected, presence cannot be tracked, so every user known to be online is
        /// reported offline before the set is emptied. Example: with _retryIndex at 7, the delay is
        /// RETRY_DELAYS[min(7, 5)] = 30 s.
        /// </summary>
        void ScheduleRetry()
        {
            CloseSocket();
            _state = State.Idle;
            _connectRoutine = null;
            if (_onlineUsers.Count > 0)
            {
                var wentOffline = new List<int>(_onlineUsers);
                _onlineUsers.Clear();
                foreach (int id in wentOffline)
                {
                    if (onPresence != null) { onPresence(id, false); }
                }
            }
            if (_subscriptions.Count == 0) { return; }
            _retryAt = Time.unscaledTime
                       + RETRY_DELAYS[Mathf.Min(_retryIndex, RETRY_DELAYS.Length - 1)];
            _retryIndex++;
        }

        /// <summary>
        /// Unlike ScheduleRetry, this clears presence without raising onPresence, resets the
        /// backoff and drops any frames still queued.
        /// </summary>
        void Disconnect()
        {
            if (_connectRoutine != null)
            {
                StopCoroutine(_connectRoutine);
                _connectRoutine = null;
            }
            // Idle here also tells Update to ignore any _socketClosed already set by the old
            // receive loop.
            _state = State.Idle;
            _retryAt = 0f;
            _retryIndex = 0;
            _lastTypingSentAt.Clear();
            _onlineUsers.Clear();
            CloseSocket();
            string stale;
            while (_inbox.TryDequeue(out stale)) { }
        }

        /// <summary>
        /// Cancelling first ends pending ReceiveAsync and SendAsync calls with
        /// OperationCanceledException; Abort closes without a close handshake.
        /// </summary>
        void CloseSocket()
        {
            if (_cts != null) { try { _cts.Cancel(); } catch { } _cts.Dispose(); _cts = null; }
            if (_socket != null) { try { _socket.Abort(); } catch { } _socket.Dispose(); _socket = null; }
        }

        /// <summary>
        /// JSON is built by hand, which holds only because type is one of the constants and the id
        /// is an int; for example ("subscribe", 42) gives
        /// {"type":"subscribe","conversation_id":42}.
        /// </summary>
        static string Frame(string type, int conversationId)
        {
            return "{\"" + KEY_TYPE + "\":\"" + type + "\",\"" + KEY_CONVERSATION_ID + "\":" + conversationId + "}";
        }

        /// <summary>
        /// An https base becomes wss and an http base becomes ws, any other base is used unchanged,
        /// and the ticket is URL-escaped into the query.
        /// </summary>
        static string SocketUrl(string ticket)
        {
            string baseUrl = ApiDefines.baseUrl;
            if (baseUrl.StartsWith("https://")) { baseUrl = "wss://" + baseUrl.Substring("https://".Length); }
            else if (baseUrl.StartsWith("http://")) { baseUrl = "ws://" + baseUrl.Substring("http://".Length); }
            return baseUrl + "/api/ws?ticket=" + UnityWebRequest.EscapeURL(ticket);
        }

        /// <summary>
        /// Returns 0 when the app or user manager is absent; Update treats 0 as unknown and never
        /// as an account switch.
        /// </summary>
        static int CurrentUserId()
        {
            var am = AppManager.instance;
            if (am != null && am.userManager != null) { return am.userManager.userId; }
            return 0;
        }

        /// <summary>
        /// A null result counts as logged out in Update and EnsureConnected.
        /// </summary>
        static string CurrentToken()
        {
            var am = AppManager.instance;
            if (am != null && am.userManager != null) { return am.userManager.token; }
            return null;
        }

        /// <summary>
        /// Calls to Log are compiled out unless BRAREZA_REALTIME_LOGS is defined; warnings always
        /// log.
        /// </summary>
        [Conditional("BRAREZA_REALTIME_LOGS")]
        static void Log(string msg) { UnityEngine.Debug.Log("[Realtime] " + msg); }

        static void LogWarning(string msg) { UnityEngine.Debug.LogWarning("[Realtime] " + msg); }
    }
}
