// Replacement backend (stands in for the app's server): /me, profile, avatar, phone, onboarding, users, courses, usage events (§2.3).
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Server.Endpoints
{
	public static class MeEndpoints
	{
		static readonly string[] ProfileKeys = { "birthdate", "firstname", "lastname", "avatar_url", "gender", "university", "formation", "hobbies", "emotion", "calendar", "can_talk" };

		public static void MapMe(this WebApplication app)
		{
			app.Get("/api/me", c => c.Me());
			app.Patch("/api/me", c =>
			{
				var u = c.Me();
				var b = c.Body();
				var est = (Db.Seed.Arr("establishments") ?? new JsonArray()).OfType<JsonObject>().FirstOrDefault(e => b.Int("establishment_id", -1) == e.Int("id"));
				if (est == null && b.Int("establishment_id", -1) != -1) throw Api.NotFound("establishment");
				if (est != null)
				{
					var ids = b.Ints("campus_ids");
					est = est.DeepClone().AsObject();
					est["campuses_selected"] = Api.List(est.Arr("campuses").OfType<JsonObject>().Where(x => ids.Contains(x.Int("id"))));
				}
				u["establishment"] = est;
				return u;
			});
			app.Post("/api/profile", c =>
			{
				var u = c.Me();
				var b = c.Body();
				string pseudo = b.Str("pseudo");
				var other = string.IsNullOrEmpty(pseudo) ? null : Accounts.Find(pseudo);
				if (other != null && other != u) throw Api.Fail(409, "pseudo_taken", "This pseudo is already used");
				var p = u.Obj("profile").Merge(b, ProfileKeys);
				if (!string.IsNullOrEmpty(pseudo)) p["pseudo"] = pseudo;
				u["avatar"] = new JsonObject { ["url"] = p.Str("avatar_url"), ["updated_at"] = Api.Now() };
				return null;
			});
			app.Post("/api/media/avatar", c =>
			{
				var f = c.Request.HasFormContentType ? c.Request.Form.Files["avatar"] : null;
				int uid = c.Uid();
				if (f == null) throw Api.Bad("avatar part missing");
				using var ms = new MemoryStream();
				f.CopyTo(ms);
				return new JsonObject { ["url"] = Db.SaveFile(ms.ToArray(), "image/jpeg", uid + "-avatar.jpg") };
			});
			app.Post("/api/me/phone", c =>
			{
				var u = c.Me();
				string phone = c.Body().Str("phone") ?? "";
				if (!Regex.IsMatch(phone, @"^\+\d{8,15}$")) throw Api.Bad("invalid phone number");
				u["_phone_pending"] = phone;
				u["_phone_code"] = Random.Shared.Next(100000, 1000000).ToString();
				Console.WriteLine($"[sms] code for {phone}: {u.Str("_phone_code")}");
				return new JsonObject { ["sent"] = true, ["to_masked"] = Mask(phone) };
			});
			app.Post("/api/me/phone/verify", c =>
			{
				var u = c.Me();
				bool ok = u.Str("_phone_code") != null && c.Body().Str("code") == u.Str("_phone_code");
				if (ok)
				{
					u["phone"] = u.Str("_phone_pending");
					u["phone_verified"] = true;
					u.Remove("_phone_code");
				}
				return new JsonObject { ["verified"] = ok, ["phone_masked"] = Mask(u.Str("phone")) };
			});
			app.Put("/api/me/sms-consent", c => { c.Me()["sms_consent"] = c.Body().Bool("enabled"); return null; });
			app.Put("/api/me/onboarding", c =>
			{
				var u = c.Me();
				u["_onboarding"] = c.Body().DeepClone();
				u["_first_login"] = false;
				return null;
			});
			app.Get("/api/users/{id}/public", c =>
			{
				c.Uid();
				var u = Accounts.User(c.Id()) ?? throw Api.NotFound("user");
				var p = u.Obj("profile");
				return new JsonObject
				{
					["id"] = u.Int("id"), ["pseudo"] = p.Str("pseudo"), ["first_name"] = p.Str("firstname"), ["last_name"] = p.Str("lastname"),
					["avatar_url"] = Accounts.AvatarUrl(u), ["can_talk"] = p.Str("can_talk"), ["emotion"] = p.Str("emotion"),
					["global_roles"] = u["global_roles"].DeepClone(), ["updated_at"] = u.Str("updated_at"),
				};
			});
			app.Get("/api/users/search", c =>
			{
				int me = c.Uid();
				string q = (c.Q("q") ?? "").Trim();
				var hits = Db.Users.Rows.Where(u => q.Length > 0 && new[] { u.Str("email"), u.Obj("profile").Str("pseudo"), u.Obj("profile").Str("firstname"), u.Obj("profile").Str("lastname") }
					.Any(s => s != null && s.Contains(q, StringComparison.OrdinalIgnoreCase)));
				return c.Page(hits.Select(u => new JsonObject
				{
					["id"] = u.Int("id"), ["pseudo"] = u.Obj("profile").Str("pseudo"), ["firstname"] = u.Obj("profile").Str("firstname"),
					["lastname"] = u.Obj("profile").Str("lastname"), ["email"] = u.Str("email"), ["avatar_url"] = Accounts.AvatarUrl(u),
					["relationship_status"] = RelationshipStatus(me, u.Int("id")),
				}));
			});
			app.Get("/api/me/courses", c => c.Page(Db.T("courses").Of(c.Uid())));
			app.Post("/api/events", c => { Db.T("usage_events").Add(c.Uid(), c.Body().Pick("event_type", "data", "occured_at")); return null; });
		}

		/// <summary>The link between me and another user as search shows it (accepted, blocked, pending_out, pending_in) or null.</summary>
		public static string RelationshipStatus(int me, int other)
		{
			var r = Db.T("relationships").Rows.LastOrDefault(x => (x.Int("from_user_id") == me && x.Int("to_user_id") == other) || (x.Int("from_user_id") == other && x.Int("to_user_id") == me));
			string s = r?.Str("status");
			if (s == "pending") return r.Int("from_user_id") == me ? "pending_out" : "pending_in";
			return s == "accepted" || s == "blocked" ? s : null;
		}

		/// <summary>"+33612345678" → "+33******78".</summary>
		static string Mask(string phone) => string.IsNullOrEmpty(phone) || phone.Length < 6 ? phone : phone.Substring(0, 3) + new string('*', phone.Length - 5) + phone.Substring(phone.Length - 2);
	}
}
