// Replacement backend (stands in for the app's server): relationships, friends, requests, contact and group categories (§2.11).
using System.Text.Json.Nodes;

namespace Server.Endpoints
{
	/// <summary>
	/// One relationship row per pair of users (shared; _uid = requester). Each side files the contact
	/// in its own categories: _cats {"&lt;userId&gt;": [categoryIds]}.
	/// </summary>
	public static class ContactsEndpoints
	{
		static readonly string[] ReferentTypes = { "referent", "tuteur", "aidant" };
		static readonly (string, string)[] SystemCategories = { ("all", "Tous"), ("pending", "En attente"), ("emergency", "Urgences"), ("default:friends", "Amis"), ("default:teachers", "Enseignants"), ("default:referents", "Référents") };
		static Table Rels => Db.T("relationships");

		public static bool IsReferentType(string type) => ReferentTypes.Contains(type);

		/// <summary>The user's relationships (either side).</summary>
		public static IEnumerable<JsonObject> Mine(int uid) => Rels.Rows.Where(r => r.Int("from_user_id") == uid || r.Int("to_user_id") == uid);

		public static JsonObject Between(int a, int b) => Mine(a).FirstOrDefault(r => r.Int("from_user_id") == b || r.Int("to_user_id") == b);

		public static int Other(int uid, JsonObject r) => r.Int("from_user_id") == uid ? r.Int("to_user_id") : r.Int("from_user_id");

		public static bool AreContacts(int a, int b) => Between(a, b)?.Str("status") == "accepted";

		public static void MapContacts(this WebApplication app)
		{
			app.Get("/api/relationships", c =>
			{
				int uid = c.Uid();
				// A block is listed only on the blocker's side.
				return c.Page(Mine(uid).Where(r => (r.Str("status") != "blocked" || r.Int("_blocked_by") == uid) && (c.Q("type") == null || r.Str("type") == c.Q("type")) && (c.Q("status") == null || r.Str("status") == c.Q("status"))).Select(r => View(uid, r)));
			});
			app.Get("/api/me/friends", c => { int uid = c.Uid(); return c.Page(Mine(uid).Where(r => r.Str("status") == "accepted").Select(r => View(uid, r))); });
			app.Get("/api/me/friend-requests", c =>
			{
				int uid = c.Uid();
				string side = c.Q("direction") == "outgoing" ? "from_user_id" : "to_user_id";
				return c.Page(Mine(uid).Where(r => r.Str("status") == "pending" && r.Int(side) == uid).Select(r => View(uid, r)));
			});
			app.Post("/api/relationships", c =>
			{
				int me = c.Uid(), to = c.Body().Int("to_user_id");
				string type = c.Body().Str("type") ?? "ami";
				if (to == me) throw Api.Fail(400, "self_relationship", "You can't add yourself");
				if (Accounts.User(to) == null) throw Api.NotFound("user");
				string before = Between(me, to)?.ToJsonString();
				var r = Request(me, to, type);
				// 201 when a request is filed; 200 when the existing link is returned as it was.
				if (r.ToJsonString() != before) c.Response.StatusCode = 201;
				return View(me, r);
			});
			app.Patch("/api/relationships/{id}", c =>
			{
				int uid = c.Uid();
				var r = MineById(uid, c.Id());
				r.Obj("_cats")[uid.ToString()] = Api.List(c.Body().Ints("category_ids"));
				return null;
			});
			app.Delete("/api/relationships/{id}", c => { Rels.Rows.Remove(MineById(c.Uid(), c.Id())); return null; });
			app.Post("/api/relationships/{id}/accept", c => Answer(c, r =>
			{
				r["status"] = "accepted";
				r.Remove("_previous_type");
				foreach (int side in new[] { r.Int("from_user_id"), r.Int("to_user_id") }) Shelve(side, r);
			}));
			app.Post("/api/relationships/{id}/decline", c => Answer(c, r =>
			{
				r["status"] = r.Has("_previous_type") ? "accepted" : "declined";
				if (r.Has("_previous_type")) r["type"] = r.Str("_previous_type");
				r.Remove("_previous_type");
			}));
			app.Post("/api/relationships/{id}/block", c =>
			{
				int uid = c.Uid();
				var r = MineById(uid, c.Id());
				r["status"] = "blocked";
				r["_blocked_by"] = uid;
				r["responded_at"] = Api.Now();
				r["updated_at"] = Api.Now();
				return View(uid, r);
			});

			app.MapCategories("/api/me/contact-categories", "contact_categories", SystemCategories,
				(uid, k) => Mine(uid).Count(r => k.Str("kind") switch
				{
					"all" => r.Str("status") == "accepted",
					"pending" => r.Str("status") == "pending",
					"emergency" or "role:referent" => r.Str("status") == "accepted" && IsReferentType(r.Str("type")),
					_ => r.Str("status") == "accepted" && CategoryIds(uid, r).Contains(k.Int("id")),
				}));
			app.MapCategories("/api/me/group-categories", "group_categories", new[] { ("all", "Tous") },
				(uid, k) => k.Str("kind") == "all" ? GroupsEndpoints.Mine(uid).Count() : 0);
		}

		/// <summary>Asks another user for a link (again after a decline; or an accepted friend to become referent); an existing link is returned as is.</summary>
		public static JsonObject Request(int me, int to, string type)
		{
			var r = Between(me, to);
			if (r?.Str("status") == "blocked") throw Api.Fail(403, "blocked", "This contact is blocked");
			bool upgrade = r?.Str("status") == "accepted" && IsReferentType(type) && !IsReferentType(r.Str("type"));
			if (r != null && !upgrade && r.Str("status") != "declined") return r;
			if (upgrade) r["_previous_type"] = r.Str("type");
			r ??= Rels.Add(me, new JsonObject { ["source"] = "manual", ["_cats"] = new JsonObject() });
			r.Merge(new JsonObject { ["from_user_id"] = me, ["to_user_id"] = to, ["type"] = type, ["status"] = "pending", ["responded_at"] = null, ["updated_at"] = Api.Now() });
			NotificationsEndpoints.Notify(to, "relationship_request", IsReferentType(type) ? "Demande de référent" : "Demande de contact",
				Accounts.DisplayName(Accounts.User(me)) + " souhaite t'ajouter", new JsonObject { ["relationship_id"] = r.Int("id") });
			return r;
		}

		static JsonObject MineById(int uid, int id) => Mine(uid).FirstOrDefault(r => r.Int("id") == id) ?? throw Api.NotFound("relationship");

		/// <summary>Accept / decline: only the recipient of a pending request.</summary>
		static object Answer(HttpContext c, Action<JsonObject> apply)
		{
			int uid = c.Uid();
			var r = MineById(uid, c.Id());
			if (r.Int("to_user_id") != uid) throw Api.Fail(403, "not_recipient", "Only the recipient can answer this request");
			if (r.Str("status") != "pending") throw Api.Fail(409, "not_pending", "This request was already answered");
			apply(r);
			r["responded_at"] = Api.Now();
			r["updated_at"] = Api.Now();
			return View(uid, r);
		}

		static List<int> CategoryIds(int uid, JsonObject r) => r.Obj("_cats").Ints(uid.ToString());

		/// <summary>Files an accepted contact in the side's default shelves (friends, teachers, referents).</summary>
		static void Shelve(int side, JsonObject r)
		{
			var other = Accounts.User(Other(side, r));
			var kinds = new List<string> { IsReferentType(r.Str("type")) ? "default:referents" : "default:friends" };
			if (other?.Arr("global_roles")?.Any(x => x?.ToString() == "teacher") == true) kinds.Add("default:teachers");
			var ids = CategoryIds(side, r);
			ids.AddRange(Categories(side, "contact_categories", SystemCategories).Where(k => kinds.Contains(k.Str("kind"))).Select(k => k.Int("id")).Except(ids));
			r.Obj("_cats")[side.ToString()] = Api.List(ids);
		}

		/// <summary>A relationship as the caller sees it: names, avatars, own categories, the other user's roles / can_talk / emotion.</summary>
		public static JsonObject View(int uid, JsonObject r)
		{
			var o = r.DeepClone().AsObject();
			JsonObject from = Accounts.User(r.Int("from_user_id")), to = Accounts.User(r.Int("to_user_id")), other = Accounts.User(Other(uid, r));
			o["from_user_display_name"] = Accounts.DisplayName(from);
			o["from_user_avatar_url"] = Accounts.AvatarUrl(from);
			o["to_user_display_name"] = Accounts.DisplayName(to);
			o["to_user_avatar_url"] = Accounts.AvatarUrl(to);
			o["category_ids"] = Api.List(CategoryIds(uid, r));
			o["other_user_global_roles"] = other?["global_roles"]?.DeepClone() ?? new JsonArray();
			o["other_user_can_talk"] = other?.Obj("profile").Str("can_talk");
			o["other_user_emotion"] = other?.Obj("profile").Str("emotion");
			return o;
		}

		/// <summary>A user's categories of one table; the system ones are created on first use.</summary>
		static List<JsonObject> Categories(int uid, string table, (string Kind, string Name)[] system)
		{
			var t = Db.T(table);
			if (system != null && !t.Of(uid).Any())
				for (int i = 0; i < system.Length; i++)
					t.Add(uid, new JsonObject { ["name"] = system[i].Name, ["kind"] = system[i].Kind, ["order"] = i, ["system"] = true, ["color"] = null, ["show_badge"] = true });
			return t.Of(uid).OrderBy(k => k.Int("order")).ToList();
		}

		/// <summary>List (with counts) / create / rename / delete (custom only) / order, shared by contact and group categories.</summary>
		static void MapCategories(this WebApplication app, string path, string table, (string, string)[] system, Func<int, JsonObject, int> count)
		{
			app.Get(path, c =>
			{
				int uid = c.Uid();
				return Api.Items(Categories(uid, table, system).Select(k => { var o = k.DeepClone().AsObject(); o["count"] = count(uid, k); return o; }));
			});
			app.Post(path, c =>
			{
				int uid = c.Uid();
				if (string.IsNullOrWhiteSpace(c.Body().Str("name"))) throw Api.Bad("name is required");
				return Db.T(table).Add(uid, new JsonObject { ["kind"] = "custom", ["order"] = Categories(uid, table, system).Count, ["system"] = false, ["color"] = null, ["show_badge"] = true }
					.Merge(c.Body(), "name", "color", "show_badge"));
			});
			app.Patch(path + "/{id}", c => Db.T(table).Patch(c.Uid(), c.Id(), c.Body(), "name", "color", "show_badge"));
			app.Delete(path + "/{id}", c =>
			{
				int uid = c.Uid(), id = c.Id();
				if (Db.T(table).Get(uid, id).Bool("system")) throw Api.Fail(403, "system_category", "System categories can't be deleted");
				Db.T(table).Delete(uid, id);
				foreach (var r in Mine(uid)) r.Obj("_cats")[uid.ToString()] = Api.List(CategoryIds(uid, r).Where(x => x != id));
				return null;
			});
			app.Put(path + "/order", c =>
			{
				var ids = c.Body().Ints("ids");
				foreach (var k in Categories(c.Uid(), table, system).Where(k => ids.Contains(k.Int("id")))) k["order"] = ids.IndexOf(k.Int("id"));
				return null;
			});
		}
	}
}
