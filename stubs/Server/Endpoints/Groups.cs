// Replacement backend (stands in for the app's server): groups, direct groups, members (§2.12).
using System.Text.Json.Nodes;

namespace Server.Endpoints
{
	/// <summary>Groups are shared rows; members in _members [{user_id, role, joined_at}]; each group has a group_chat conversation.</summary>
	public static class GroupsEndpoints
	{
		static Table Groups => Db.T("groups");

		public static IEnumerable<JsonObject> Members(JsonObject g) => g.Arr("_members").OfType<JsonObject>();
		public static JsonObject Member(JsonObject g, int uid) => Members(g).FirstOrDefault(m => m.Int("user_id") == uid);
		public static IEnumerable<JsonObject> Mine(int uid) => Groups.Rows.Where(g => Member(g, uid) != null);
		public static JsonObject Find(int id) => Groups.Find(id);

		static JsonObject Get(int uid, int id) => Mine(uid).FirstOrDefault(g => g.Int("id") == id) ?? throw Api.NotFound("group");

		static JsonObject View(JsonObject g)
		{
			var o = g.DeepClone().AsObject();
			o["member_count"] = Members(g).Count();
			return o;
		}

		static JsonObject Create(int uid, string name, string type, JsonObject b)
		{
			var g = Groups.Add(uid, new JsonObject
			{
				["name"] = name, ["type"] = type, ["establishment_id"] = null, ["created_by"] = uid, ["metadata"] = new JsonObject(),
				["responsible_teacher_id"] = null, ["responsible_teacher_name"] = null,
				["_members"] = new JsonArray(new JsonObject { ["user_id"] = uid, ["role"] = "owner", ["joined_at"] = Api.Now() }),
			}.Merge(b, "establishment_id", "metadata"));
			g["conversation_id"] = MessagingEndpoints.Open(uid, "group_chat", g.Int("id"));
			return g;
		}

		static void Join(JsonObject g, int uid, string role)
		{
			if (Member(g, uid) == null) g.Arr("_members").Add(new JsonObject { ["user_id"] = uid, ["role"] = role ?? "member", ["joined_at"] = Api.Now() });
		}

		static void Remove(JsonObject g)
		{
			Groups.Rows.Remove(g);
			MessagingEndpoints.Drop(g.Int("conversation_id"));
		}

		/// <summary>403 unless the caller is the owner or a moderator.</summary>
		static JsonObject Manager(int uid, int id)
		{
			var g = Get(uid, id);
			if (Member(g, uid).Str("role") == "member") throw Api.Fail(403, "forbidden", "Only the group's owner or moderators can do this");
			return g;
		}

		public static void MapGroups(this WebApplication app)
		{
			app.Get("/api/groups", c => c.Page(Mine(c.Uid()).Where(g => c.Q("type") == null ? g.Str("type") != "direct" : g.Str("type") == c.Q("type")).Select(View)));
			app.Post("/api/groups", c =>
			{
				var b = c.Body();
				if (string.IsNullOrWhiteSpace(b.Str("name"))) throw Api.Bad("name is required");
				return View(Create(c.Uid(), b.Str("name"), b.Str("type") ?? "friends", b));
			});
			app.Post("/api/groups/direct", c =>
			{
				int uid = c.Uid(), friend = c.Body().Int("friend_id");
				if (!ContactsEndpoints.AreContacts(uid, friend)) throw Api.Fail(403, "not_a_contact", "This user is not one of your contacts");
				var g = Mine(uid).FirstOrDefault(x => x.Str("type") == "direct" && Member(x, friend) != null && Members(x).Count() == 2);
				bool created = g == null;
				if (created) Join(g = Create(uid, "", "direct", new JsonObject()), friend, "member");
				return new JsonObject { ["group"] = View(g), ["created"] = created };
			});
			app.Get("/api/groups/{id}", c => View(Get(c.Uid(), c.Id())));
			app.Patch("/api/groups/{id}", c => { Manager(c.Uid(), c.Id()).Merge(c.Body(), "name", "metadata")["updated_at"] = Api.Now(); return null; });
			app.Delete("/api/groups/{id}", c =>
			{
				int uid = c.Uid();
				var g = Get(uid, c.Id());
				if (Member(g, uid).Str("role") != "owner") throw Api.Fail(403, "forbidden", "Only the owner can delete the group");
				Remove(g);
				return null;
			});
			app.Get("/api/groups/{id}/members", c =>
			{
				var g = Get(c.Uid(), c.Id());
				return Api.Items(Members(g).Select(m =>
				{
					var u = Accounts.User(m.Int("user_id"));
					return new JsonObject { ["group_id"] = g.Int("id"), ["display_name"] = Accounts.DisplayName(u), ["avatar_url"] = Accounts.AvatarUrl(u) }.Merge(m);
				}));
			});
			app.Post("/api/groups/{id}/members", c =>
			{
				int uid = c.Uid(), user = c.Body().Int("user_id");
				var g = Get(uid, c.Id());
				if (Accounts.User(user) == null) throw Api.NotFound("user");
				if (user != uid && !ContactsEndpoints.AreContacts(uid, user)) throw Api.Fail(403, "not_a_contact", "Only your contacts can be added");
				Join(g, user, c.Body().Str("role"));
				return null;
			});
			app.Delete("/api/groups/{id}/members/{userId}", c =>
			{
				int uid = c.Uid(), user = c.Id("userId");
				var g = user == uid ? Get(uid, c.Id()) : Manager(uid, c.Id());
				g.Arr("_members").Remove(Member(g, user) ?? throw Api.NotFound("member"));
				if (!Members(g).Any()) Remove(g);
				return null;
			});
		}
	}
}
