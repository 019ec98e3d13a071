// Replacement backend (stands in for the app's server): reflective companion sessions, messages, actions, syntheses, prefs (§2.16).
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Server.Endpoints
{
	/// <summary>
	/// No language model here: the assistant answers from the user's own words, proposes an event when a
	/// message asks to add one ("ajoute …"), and a synthesis draft gathers what the user wrote.
	/// </summary>
	public static class ReflectiveEndpoints
	{
		static Table Sessions => Db.T("reflective_sessions");
		static Table Messages => Db.T("reflective_messages");
		static Table Syntheses => Db.T("reflective_syntheses");
		static readonly string[] PrefKeys = { "enabled", "address_form", "warmth", "encouragement", "default_period", "send_indicator_summary" };

		public static void MapReflective(this WebApplication app)
		{
			app.Get("/api/reflective/prefs", c => Prefs(c.Me()));
			app.Patch("/api/reflective/prefs", c => { Prefs(c.Me()).Merge(c.Body(), PrefKeys); return null; });
			app.Get("/api/reflective/sessions", c => c.Page(Sessions.Of(c.Uid()).Where(s => c.Q("status") == null || s.Str("status") == c.Q("status")).Reverse()));
			app.Post("/api/reflective/sessions", c =>
			{
				var u = c.Me();
				var b = c.Body();
				DateTime anchor = Date(b.Str("anchor")) ?? DateTime.UtcNow.Date;
				DateTime start = Date(b.Str("period_start")) ?? (b.Str("period") switch
				{
					"day" => anchor, "month" => anchor.AddMonths(-1).AddDays(1), "6months" => anchor.AddMonths(-6).AddDays(1),
					"year" => anchor.AddYears(-1).AddDays(1), _ => anchor.AddDays(-6),
				});
				DateTime end = Date(b.Str("period_end")) ?? anchor;
				string label = start == end ? $"le {start:dd/MM/yyyy}" : $"du {start:dd/MM/yyyy} au {end:dd/MM/yyyy}";
				var s = Sessions.Add(u.Int("id"), new JsonObject
				{
					["user_id"] = u.Int("id"), ["period_start"] = start.ToString("yyyy-MM-dd"), ["period_end"] = end.ToString("yyyy-MM-dd"), ["period_label"] = label,
					["status"] = "open", ["ai_persona_snapshot"] = Prefs(u).DeepClone(), ["indicator_snapshot"] = new JsonObject(), ["closed_at"] = null,
				});
				bool vous = Prefs(u).Str("address_form") == "vous";
				string name = u.Obj("profile").Str("firstname") ?? u.Obj("profile").Str("pseudo");
				var greeting = Say(s, "assistant", vous ? $"Bonjour {name}. Comment s'est passée votre période ({label}) ?" : $"Salut {name} ! Comment s'est passée ta période ({label}) ?");
				return new JsonObject { ["session"] = s.DeepClone(), ["greeting"] = greeting.DeepClone() };
			});
			app.Get("/api/reflective/sessions/{id}", c => Sessions.Get(c.Uid(), c.Id()));
			app.Post("/api/reflective/sessions/{id}/close", c =>
			{
				var s = Sessions.Get(c.Uid(), c.Id());
				s["status"] = "closed";
				s["closed_at"] = Api.Now();
				return null;
			});
			app.Get("/api/reflective/sessions/{id}/messages", c =>
			{
				int sid = Sessions.Get(c.Uid(), c.Id()).Int("id"), after = c.QInt("after_id", 0), limit = Math.Max(1, c.QInt("limit", 50));
				var rest = Messages.Rows.Where(m => m.Int("session_id") == sid && m.Int("id") > after).ToList();
				return new JsonObject { ["items"] = Api.List(rest.Take(limit)), ["has_more"] = rest.Count > limit };
			});
			app.Post("/api/reflective/sessions/{id}/messages", c =>
			{
				var u = c.Me();
				var s = Sessions.Get(u.Int("id"), c.Id());
				if (s.Str("status") != "open") throw Api.Fail(409, "session_closed", "This session is closed");
				string text = (c.Body().Str("content") ?? "").Trim();
				if (text.Length == 0) throw Api.Bad("content is required");
				var mine = Say(s, "user", text);
				bool vous = Prefs(u).Str("address_form") == "vous";
				var add = Regex.Match(text, @"\bajoute[rz]?\s+(.+)", RegexOptions.IgnoreCase);
				JsonObject reply;
				if (add.Success)
				{
					var at = TimeZoneInfo.ConvertTimeToUtc(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Api.Paris).Date.AddDays(1).AddHours(9), Api.Paris);
					reply = Say(s, "assistant", vous ? "Je vous propose d'ajouter cet événement à votre agenda :" : "Je te propose d'ajouter cet événement à ton agenda :");
					reply["metadata"] = new JsonObject { ["pending_action"] = new JsonObject { ["action"] = "create_event", ["params"] = new JsonObject { ["title"] = add.Groups[1].Value.TrimEnd('.', '!'), ["start_iso"] = Api.Iso(at) } } };
				}
				else reply = Say(s, "assistant", vous ? $"Vous dites : « {text} ». Qu'est-ce qui a le plus compté pour vous dans ce moment ?" : $"Tu dis : « {text} ». Qu'est-ce qui a le plus compté pour toi dans ce moment ?");
				return new JsonObject { ["user_message"] = mine.DeepClone(), ["assistant_message"] = reply.DeepClone() };
			});
			app.Post("/api/reflective/sessions/{id}/messages/{mid}/confirm-action", c => Resolve(c, "confirmed_at"));
			app.Post("/api/reflective/sessions/{id}/messages/{mid}/cancel-action", c => Resolve(c, "cancelled_at"));

			app.Get("/api/reflective/sessions/{id}/syntheses", c =>
			{
				int sid = Sessions.Get(c.Uid(), c.Id()).Int("id");
				return c.Page(Syntheses.Rows.Where(x => x.Int("session_id") == sid).Reverse());
			});
			app.Post("/api/reflective/sessions/{id}/syntheses", c =>
			{
				int uid = c.Uid();
				var s = Sessions.Get(uid, c.Id());
				var b = c.Body();
				return Syntheses.Add(uid, new JsonObject
				{
					["user_id"] = uid, ["session_id"] = s.Int("id"), ["title"] = b.Str("title") ?? "", ["body"] = b.Str("body") ?? "",
					["period_label"] = b.Str("period_label") ?? s.Str("period_label"), ["preview"] = Preview(b.Str("body")),
					["structured"] = b.Obj("structured")?.DeepClone(), ["version"] = Syntheses.Rows.Count(x => x.Int("session_id") == s.Int("id")) + 1,
				});
			});
			app.Post("/api/reflective/sessions/{id}/syntheses/generate", c =>
			{
				int uid = c.Uid();
				var s = Sessions.Get(uid, c.Id());
				var said = Messages.Rows.Where(m => m.Int("session_id") == s.Int("id") && m.Str("role") == "user").Select(m => m.Str("content")).ToList();
				string body = said.Count == 0 ? "Rien n'a encore été dit dans cette session." : string.Join("\n", said.Select(t => "- " + t));
				return new JsonObject
				{
					["id"] = 0, ["user_id"] = uid, ["session_id"] = s.Int("id"), ["title"] = "Synthèse " + s.Str("period_label"), ["period_label"] = s.Str("period_label"),
					["body"] = body, ["preview"] = Preview(body), ["version"] = 0, ["created_at"] = Api.Now(),
					["structured"] = new JsonObject
					{
						["topics"] = Api.List(said.Take(3)), ["requests"] = Api.List(said.Where(t => t.Contains('?'))),
						["conclusions"] = Api.List(said.Skip(Math.Max(0, said.Count - 1))),
					},
				};
			});
			app.Get("/api/reflective/syntheses/{id}", c => Syntheses.Get(c.Uid(), c.Id()));
			app.Get("/api/reflective/syntheses", c => c.Page(Syntheses.Of(c.Uid()).Reverse()));
		}

		static JsonObject Prefs(JsonObject u) => u.Obj("_reflective_prefs") ?? (JsonObject)(u["_reflective_prefs"] = new JsonObject
		{
			["enabled"] = true, ["address_form"] = "tu", ["warmth"] = 60, ["encouragement"] = 50, ["default_period"] = "week", ["send_indicator_summary"] = true,
		});

		static JsonObject Say(JsonObject session, string role, string content) => Messages.Add(session.Int("_uid"), new JsonObject
		{
			["session_id"] = session.Int("id"), ["role"] = role, ["content"] = content, ["token_count"] = content.Split(' ').Length,
			["llm_model"] = role == "user" ? null : "none", ["latency_ms"] = 0, ["metadata"] = new JsonObject(),
		});

		/// <summary>Confirms (doing the action) or cancels a pending action once; 409 when already resolved.</summary>
		static object Resolve(HttpContext c, string stamp)
		{
			var s = Sessions.Get(c.Uid(), c.Id());
			var m = Messages.Rows.FirstOrDefault(x => x.Int("id") == c.Id("mid") && x.Int("session_id") == s.Int("id")) ?? throw Api.NotFound("message");
			var action = m.Obj("metadata")?.Obj("pending_action") ?? throw Api.Fail(409, "no_pending_action", "This message has no action");
			if (action.Has("confirmed_at") || action.Has("cancelled_at")) throw Api.Fail(409, "action_resolved", "Cette action a déjà été traitée.");
			action[stamp] = Api.Now();
			if (stamp == "cancelled_at") return Say(s, "assistant", "D'accord, je n'ajoute rien.");
			var p = action.Obj("params");
			DateTime start = Api.Date(p.Str("start_iso")) ?? DateTime.UtcNow;
			CalendarEndpoints.AddInternal(s.Int("_uid"), new JsonObject { ["title"] = p.Str("title"), ["start"] = Api.Iso(start), ["end"] = Api.Iso(start.AddHours(1)) });
			return Say(s, "assistant", $"C'est fait : « {p.Str("title")} » est dans l'agenda.");
		}

		static string Preview(string body) => body == null || body.Length <= 120 ? body ?? "" : body.Substring(0, 120) + "…";

		static DateTime? Date(string s) => DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
	}
}
