// Replacement backend (stands in for the app's server): the /api/ws realtime socket and its tickets.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Server
{
	/// <summary>
	/// Realtime hub. A socket opens with a one-time ticket (POST /api/ws/ticket), then subscribes to
	/// conversations. Families push frames with Publish; membership comes from the IsMember hook.
	/// </summary>
	public static class Hub
	{
		class Conn
		{
			public int Uid;
			public WebSocket Ws;
			public readonly HashSet<int> Subs = new HashSet<int>();
			public readonly SemaphoreSlim Sending = new SemaphoreSlim(1, 1);
		}

		static readonly List<Conn> _conns = new List<Conn>();

		/// <summary>(userId, conversationId) → may the user follow it. The messaging family sets it.</summary>
		public static Func<int, int, bool> IsMember = (uid, conversationId) => true;

		/// <summary>Sends a frame to every socket subscribed to the conversation (except one user, when given).</summary>
		public static void Publish(int conversationId, JsonObject frame, int exceptUid = 0)
		{
			foreach (var c in Snapshot().Where(c => c.Subs.Contains(conversationId) && c.Uid != exceptUid)) Send(c, frame);
		}

		/// <summary>Users with at least one open socket.</summary>
		public static bool Online(int uid) => Snapshot().Any(c => c.Uid == uid);

		static List<Conn> Snapshot() { lock (_conns) return _conns.ToList(); }

		static void Send(Conn c, JsonObject frame)
		{
			var bytes = Encoding.UTF8.GetBytes(frame.ToJsonString());
			_ = Task.Run(async () =>
			{
				await c.Sending.WaitAsync();
				try { await c.Ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
				catch (Exception) { }
				finally { c.Sending.Release(); }
			});
		}

		public static void Map(WebApplication app)
		{
			app.Post("/api/ws/ticket", c =>
			{
				var t = Db.T("ws_tickets").Add(c.Uid(), new JsonObject { ["_ticket"] = Api.Token(), ["_exp"] = DateTime.UtcNow.AddMinutes(1).ToString("o") });
				return new JsonObject { ["ticket"] = t.Str("_ticket") };
			});
			app.Map("/api/ws", async (HttpContext http) =>
			{
				int uid = 0;
				lock (Db.Lock)
				{
					string ticket = http.Q("ticket");
					var t = Db.T("ws_tickets").Rows.FirstOrDefault(r => r.Str("_ticket") == ticket);
					if (t != null && Db.T("ws_tickets").Rows.Remove(t) && DateTime.Parse(t.Str("_exp")).ToUniversalTime() > DateTime.UtcNow) uid = t.Int("_uid");
				}
				if (!http.WebSockets.IsWebSocketRequest || uid == 0) { http.Response.StatusCode = uid == 0 ? 401 : 400; return; }
				var conn = new Conn { Uid = uid, Ws = await http.WebSockets.AcceptWebSocketAsync() };
				bool first;
				lock (_conns) { first = !_conns.Any(x => x.Uid == uid); _conns.Add(conn); }
				if (first) Presence(uid, "online");
				try
				{
					var buf = new byte[8192];
					var msg = new MemoryStream();
					while (conn.Ws.State == WebSocketState.Open)
					{
						var r = await conn.Ws.ReceiveAsync(buf, CancellationToken.None);
						if (r.MessageType == WebSocketMessageType.Close) break;
						msg.Write(buf, 0, r.Count);
						if (!r.EndOfMessage) continue;
						string text = Encoding.UTF8.GetString(msg.ToArray());
						msg.SetLength(0);
						try { lock (Db.Lock) OnFrame(conn, JsonNode.Parse(text) as JsonObject); }
						catch (System.Text.Json.JsonException) { }
					}
					await conn.Ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
				}
				catch (Exception) { }
				bool last;
				lock (_conns) { _conns.Remove(conn); last = !_conns.Any(x => x.Uid == uid); }
				if (last) Presence(uid, "offline");
			});
		}

		/// <summary>subscribe (member only; answered with "subscribed" + online members), unsubscribe, typing_start/stop.</summary>
		static void OnFrame(Conn conn, JsonObject f)
		{
			int conv = f.Int("conversation_id");
			switch (f.Str("type"))
			{
				case "subscribe":
					if (!IsMember(conn.Uid, conv)) return;
					lock (_conns) conn.Subs.Add(conv);
					var online = Snapshot().Select(c => c.Uid).Distinct().Where(u => u != conn.Uid && IsMember(u, conv));
					Send(conn, new JsonObject { ["type"] = "subscribed", ["conversation_id"] = conv, ["online_user_ids"] = Api.List(online) });
					break;
				case "unsubscribe":
					lock (_conns) conn.Subs.Remove(conv);
					break;
				case "typing_start":
				case "typing_stop":
					if (conn.Subs.Contains(conv))
						Publish(conv, new JsonObject { ["type"] = "typing", ["conversation_id"] = conv, ["user_id"] = conn.Uid, ["state"] = f.Str("type") == "typing_start" ? "start" : "stop" }, conn.Uid);
					break;
			}
		}

		/// <summary>Tells the sockets following a conversation the user belongs to that the user came or went.</summary>
		static void Presence(int uid, string state)
		{
			lock (Db.Lock)
				foreach (var c in Snapshot().Where(c => c.Uid != uid && c.Subs.Any(conv => IsMember(uid, conv))))
					Send(c, new JsonObject { ["type"] = "presence_changed", ["user_id"] = uid, ["state"] = state });
		}
	}
}
