// Replacement backend (stands in for the app's server): alerts, alert types and recipients, referents, referent invites, reports (§2.14).
using System.Text.Json.Nodes;

namespace Server.Endpoints
{
	/// <summary>
	/// Referents are the union of accepted referent-type relationships (id = relationship id) and accepted
	/// external invites (id = "ext-&lt;inviteId&gt;"). An external invite is accepted through the link the
	/// server logs in place of the mail.
	/// </summary>
	public static class AlertsEndpoints
	{
		const int MaxCustomTypes = 5;
		static Table Types => Db.T("alert_types");
		static Table Invites => Db.T("referent_invites");

		public static void MapAlerts(this WebApplication app)
		{
			app.Get("/api/me/alert-types", c => Api.Items(AlertTypes(c.Uid())));
			app.Post("/api/me/alert-types", c =>
			{
				int uid = c.Uid();
				string label = c.Body().Str("label")?.Trim();
				if (string.IsNullOrEmpty(label)) throw Api.Bad("label is required");
				if (AlertTypes(uid).Count(t => !t.Bool("builtin")) >= MaxCustomTypes) throw Api.Fail(409, "alert_type_cap", $"At most {MaxCustomTypes} custom alert types");
				var t = Types.Add(uid, new JsonObject { ["label"] = label, ["builtin"] = false });
				t["key"] = "custom_" + t.Int("id");
				return t;
			});
			app.Delete("/api/me/alert-types/{id}", c =>
			{
				int uid = c.Uid();
				AlertTypes(uid);
				if (Types.Get(uid, c.Id()).Bool("builtin")) throw Api.Fail(403, "builtin_alert_type", "Built-in alert types can't be deleted");
				Types.Delete(uid, c.Id());
				return null;
			});
			app.Get("/api/me/alert-recipients", c => Api.Items(Defaults(c.Me()).Select(kv => new JsonObject { ["type"] = kv.Key, ["recipient_ids"] = kv.Value.DeepClone() })));
			app.Put("/api/me/alert-recipients/{type}", c => { Defaults(c.Me())[c.Route("type")] = Api.List((c.Body().Arr("recipient_ids") ?? new JsonArray()).Select(x => x?.ToString())); return null; });
			app.Post("/api/alerts", c =>
			{
				var u = c.Me();
				int uid = u.Int("id");
				string type = c.Body().Str("type");
				var all = Referents(uid).ToList();
				var wanted = (c.Body().Arr("recipient_ids") ?? Defaults(u).Arr(type ?? ""))?.Select(x => x?.ToString()).ToList();
				var to = wanted?.Count > 0 ? all.Where(r => wanted.Contains(r.Str("id"))).ToList() : all;
				if (to.Count == 0) throw Api.Fail(409, "no_referent", "No referent to alert");
				string label = AlertTypes(uid).FirstOrDefault(t => t.Str("key") == type)?.Str("label") ?? type;
				foreach (var r in to)
				{
					if (r.Str("kind") == "internal") NotificationsEndpoints.Notify(r.Int("_user_id"), "alert", "Alerte de " + Accounts.DisplayName(u), label, new JsonObject { ["type"] = type, ["from_user_id"] = uid });
					else Console.WriteLine($"[mail] alert '{label}' from {u.Str("email")} to {r.Str("_email")}");
				}
				Db.T("alerts").Add(uid, new JsonObject { ["type"] = type, ["recipients"] = Api.List(to.Select(r => new JsonObject { ["name"] = r.Str("name"), ["channel"] = r.Str("channel"), ["delivered"] = true })) });
				return new JsonObject { ["delivered_count"] = to.Count, ["total_count"] = to.Count };
			});
			app.Get("/api/me/alerts", c => c.Page(Db.T("alerts").Of(c.Uid()).Reverse()));

			app.Get("/api/me/referents", c => Api.Items(Referents(c.Uid())));
			app.Delete("/api/me/referents/{id}", c =>
			{
				int uid = c.Uid();
				var r = Referents(uid).FirstOrDefault(r => r.Str("id") == c.Route("id")) ?? throw Api.NotFound("referent");
				var row = r.Str("kind") == "internal" ? ContactsEndpoints.Mine(uid).First(x => x.Int("id") == r.Int("id")) : Invites.Get(uid, r.Int("_invite_id"));
				if (r.Str("kind") == "internal") row["type"] = "ami";
				else row["status"] = "revoked";
				return null;
			});
			app.Get("/api/me/referent-invites", c => Api.Items(Invites.Of(c.Uid()).Select(i => i.Pick("id", "name", "email_masked", "status"))));
			app.Post("/api/me/referent-invites", c =>
			{
				var me = c.Me();
				int uid = me.Int("id");
				var b = c.Body();
				string email = b.Str("email")?.Trim();
				if (string.IsNullOrEmpty(email) || !email.Contains('@')) throw Api.Bad("a valid email is required");
				if (string.Equals(email, me.Str("email"), StringComparison.OrdinalIgnoreCase)) throw Api.Fail(400, "self_invite", "You can't invite yourself");
				var user = Accounts.Find(email);
				if (user != null)
				{
					var r = ContactsEndpoints.Between(uid, user.Int("id"));
					bool already = r?.Str("status") == "accepted" && ContactsEndpoints.IsReferentType(r.Str("type"));
					if (!already) r = ContactsEndpoints.Request(uid, user.Int("id"), "referent");
					return new JsonObject { ["mode"] = "internal_request", ["status"] = already ? "accepted" : "sent", ["relationship_id"] = r.Int("id") };
				}
				var inv = Invites.Add(uid, new JsonObject
				{
					["name"] = b.Str("name"), ["email_masked"] = email[0] + "***" + email.Substring(email.IndexOf('@')), ["status"] = "sent",
					["referent_type"] = b.Str("referent_type") ?? "other", ["_email"] = email, ["_token"] = Api.Token(12),
				});
				Console.WriteLine($"[mail] referent invite to {email}: GET /api/referent-invites/{inv.Str("_token")}/accept");
				return new JsonObject { ["mode"] = "external_invite", ["status"] = "sent", ["id"] = inv.Int("id") };
			});
			app.Delete("/api/me/referent-invites/{id}", c => { Invites.Get(c.Uid(), c.Id())["status"] = "revoked"; return null; });
			// The link of the invitation mail (no auth: the invitee has no account).
			app.Get("/api/referent-invites/{token}/accept", c =>
			{
				var inv = Invites.Rows.FirstOrDefault(i => i.Str("_token") == c.Route("token") && i.Str("status") == "sent") ?? throw Api.NotFound("invitation");
				inv["status"] = "accepted";
				return "Invitation accepted.";
			});
			app.Post("/api/reports", c => { Db.T("reports").Add(c.Uid(), c.Body().Pick("reason", "message_id", "user_id")); return null; });
		}

		/// <summary>The user's alert types: the built-in ones (seed alert_types, copied on first use) then the custom ones.</summary>
		static List<JsonObject> AlertTypes(int uid)
		{
			if (!Types.Of(uid).Any())
				foreach (JsonObject t in Db.Seed.Arr("alert_types")) Types.Add(uid, t.Pick("key", "label").Merge(new JsonObject { ["builtin"] = true }));
			return Types.Of(uid).ToList();
		}

		/// <summary>Saved default recipients per alert type, kept on the user record.</summary>
		static JsonObject Defaults(JsonObject u) => u.Obj("_alert_recipients") ?? (JsonObject)(u["_alert_recipients"] = new JsonObject());

		static IEnumerable<JsonObject> Referents(int uid) =>
			ContactsEndpoints.Mine(uid).Where(r => r.Str("status") == "accepted" && ContactsEndpoints.IsReferentType(r.Str("type"))).Select(r => new JsonObject
			{
				["id"] = r.Int("id").ToString(), ["kind"] = "internal", ["name"] = Accounts.DisplayName(Accounts.User(ContactsEndpoints.Other(uid, r))),
				["channel"] = "app", ["reachable"] = true, ["referent_type"] = r.Str("type") == "tuteur" ? "tutor" : r.Str("type") == "aidant" ? "caregiver" : "other",
				["_user_id"] = ContactsEndpoints.Other(uid, r),
			}).Concat(Invites.Of(uid).Where(i => i.Str("status") == "accepted").Select(i => new JsonObject
			{
				["id"] = "ext-" + i.Int("id"), ["kind"] = "external", ["name"] = i.Str("name"), ["channel"] = "email", ["reachable"] = true,
				["referent_type"] = i.Str("referent_type"), ["_invite_id"] = i.Int("id"), ["_email"] = i.Str("_email"),
			}));
	}
}
