// Replacement backend (stands in for the app's server): conversations and messages, pushed over /api/ws (§2.13).
using System.Text.Json.Nodes;

namespace Server.Endpoints
{
	/// <summary>
	/// Conversations are shared rows; a group's conversation follows its members, others list theirs in
	/// _members. Per-user state: _unread {"uid": n}, _muted {"uid": bool}.
	/// </summary>
	public static class MessagingEndpoints
	{
		static Table Convs => Db.T("conversations");
		static Table Msgs => Db.T("messages");

		/// <summary>Creates a conversation and returns its id.</summary>
		public static int Open(int uid, string kind, int? groupId, params int[] members) => Convs.Add(uid, new JsonObject
		{
			["kind"] = kind, ["group_id"] = groupId, ["course_id"] = null, ["parent_conversation_id"] = null, ["initiator_user_id"] = uid,
			["broadcast_mode"] = false, ["title"] = null, ["last_message_preview"] = null,
			["_members"] = Api.List(members.Append(uid).Distinct()), ["_unread"] = new JsonObject(), ["_muted"] = new JsonObject(),
		}).Int("id");

		public static void Drop(int conversationId)
		{
			Convs.RemoveAll(c => c.Int("id") == conversationId);
			Msgs.RemoveAll(m => m.Int("conversation_id") == conversationId);
		}

		static IEnumerable<int> MemberIds(JsonObject conv)
		{
			var g = conv["group_id"] == null ? null : GroupsEndpoints.Find(conv.Int("group_id"));
			return g != null ? GroupsEndpoints.Members(g).Select(m => m.Int("user_id")) : conv.Ints("_members");
		}

		public static bool IsMember(int uid, int conversationId)
		{
			var conv = Convs.Find(conversationId);
			return conv != null && MemberIds(conv).Contains(uid);
		}

		static JsonObject Get(int uid, int id) => IsMember(uid, id) ? Convs.Find(id) : throw Api.NotFound("conversation");

		/// <summary>A conversation as the caller sees it: title (group name, or the peer's name in a direct group), unread, muted.</summary>
		static JsonObject View(int uid, JsonObject conv)
		{
			var o = conv.DeepClone().AsObject();
			var g = conv["group_id"] == null ? null : GroupsEndpoints.Find(conv.Int("group_id"));
			int peer = g?.Str("type") == "direct" ? MemberIds(conv).FirstOrDefault(m => m != uid) : 0;
			o["peer_user_id"] = peer;
			o["peer_name"] = peer > 0 ? Accounts.DisplayName(Accounts.User(peer)) : null;
			o["title"] = peer > 0 ? o["peer_name"].DeepClone() : g?.Str("name") ?? conv.Str("title");
			o["unread_count"] = conv.Obj("_unread").Int(uid.ToString());
			o["muted"] = conv.Obj("_muted").Bool(uid.ToString());
			return o;
		}

		public static void MapMessaging(this WebApplication app)
		{
			Hub.IsMember = IsMember;
			app.Get("/api/conversations", c =>
			{
				int uid = c.Uid();
				return c.Page(Convs.Rows.Where(x => MemberIds(x).Contains(uid)).OrderByDescending(x => x.Str("updated_at")).ThenByDescending(x => x.Int("id")).Select(x => View(uid, x)));
			});
			// before_id=0 → the latest page; before_id=N → older ones; after_id=N → newer ones. Always ascending.
			app.Get("/api/conversations/{id}/messages", c =>
			{
				int id = Get(c.Uid(), c.Id()).Int("id"), limit = Math.Max(1, c.QInt("limit", 50)), before = c.QInt("before_id", 0);
				var all = Msgs.Rows.Where(m => m.Int("conversation_id") == id).ToList();
				var page = c.Q("after_id") != null ? all.Where(m => m.Int("id") > c.QInt("after_id", 0)).Take(limit)
					: all.Where(m => before <= 0 || m.Int("id") < before).TakeLast(limit);
				return new JsonObject { ["items"] = Api.List(page), ["total"] = all.Count };
			});
			app.Post("/api/conversations/{id}/messages", c =>
			{
				int uid = c.Uid();
				var conv = Get(uid, c.Id());
				string content = c.Body().Str("content") ?? "";
				if (content.Trim().Length == 0) throw Api.Bad("content is required");
				var u = Accounts.User(uid);
				var m = Msgs.Add(uid, new JsonObject
				{
					["conversation_id"] = conv.Int("id"), ["sender_id"] = uid, ["content"] = content,
					["sender_display_name"] = Accounts.DisplayName(u), ["sender_avatar_url"] = Accounts.AvatarUrl(u),
				});
				foreach (int other in MemberIds(conv).Where(x => x != uid)) conv.Obj("_unread")[other.ToString()] = conv.Obj("_unread").Int(other.ToString()) + 1;
				conv["last_message_preview"] = content.Length > 80 ? content.Substring(0, 80) : content;
				conv["updated_at"] = Api.Now();
				Hub.Publish(conv.Int("id"), new JsonObject { ["type"] = "message_new", ["conversation_id"] = conv.Int("id"), ["message_id"] = m.Int("id") });
				var o = m.DeepClone().AsObject();
				o["was_redirected"] = false;
				return o;
			});
			app.Post("/api/conversations/{id}/reads", c =>
			{
				int uid = c.Uid(), read = c.Body().Int("message_id");
				var conv = Get(uid, c.Id());
				conv.Obj("_unread")[uid.ToString()] = Msgs.Rows.Count(m => m.Int("conversation_id") == conv.Int("id") && m.Int("id") > read && m.Int("sender_id") != uid);
				return null;
			});
			app.Put("/api/conversations/{id}/mute", c => { int uid = c.Uid(); Get(uid, c.Id()).Obj("_muted")[uid.ToString()] = c.Body().Bool("muted"); return null; });
		}
	}
}
