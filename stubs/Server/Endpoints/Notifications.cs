// Replacement backend (stands in for the app's server): notifications and their preferences (§2.5).
using System.Text.Json.Nodes;

namespace Server.Endpoints
{
	public static class NotificationsEndpoints
	{
		static Table Notes => Db.T("notifications");

		/// <summary>Adds a notification for a user (kind: broadcast, relationship_request, alert, calendar_source, …).</summary>
		public static JsonObject Notify(int uid, string kind, string title, string body, JsonObject payload = null) =>
			Notes.Add(uid, new JsonObject { ["user_id"] = uid, ["kind"] = kind, ["title"] = title, ["body"] = body, ["payload"] = payload ?? new JsonObject(), ["read_at"] = null });

		public static void MapNotifications(this WebApplication app)
		{
			app.Get("/api/notifications", c =>
			{
				bool unread = c.Q("unread_only") == "true";
				return c.Page(Notes.Of(c.Uid()).Where(n => !unread || n["read_at"] == null).Reverse());
			});
			app.Patch("/api/notifications/{id}/read", c => { var n = Notes.Get(c.Uid(), c.Id()); n["read_at"] ??= Api.Now(); return null; });
			app.Patch("/api/notifications/mark-all-read", c =>
			{
				foreach (var n in Notes.Of(c.Uid()).Where(n => n["read_at"] == null)) n["read_at"] = Api.Now();
				return null;
			});
			app.Get("/api/notification-preferences", c => Prefs(c.Me()));
			app.Patch("/api/notification-preferences", c =>
			{
				var p = Prefs(c.Me());
				var b = c.Body();
				p.Obj("preferences").Merge(b.Obj("preferences") ?? new JsonObject());
				p.Obj("times").Merge(b.Obj("times") ?? new JsonObject());
				return null;
			});
		}

		/// <summary>The user's {preferences:{Type:bool}, times:{Type:minutes}}, kept on the user record.</summary>
		static JsonObject Prefs(JsonObject u) => u.Obj("_notification_prefs") ?? (JsonObject)(u["_notification_prefs"] = new JsonObject { ["preferences"] = new JsonObject(), ["times"] = new JsonObject() });
	}
}
