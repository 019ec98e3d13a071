// Replacement backend (stands in for the app's server): favorites, energy settings, push devices (§2.4).
using System.Text.Json.Nodes;

namespace Server.Endpoints
{
	public static class SettingsEndpoints
	{
		static readonly string[] EnergyKeys = { "max_per_day", "max_per_event", "threshold_per_day", "threshold_per_week", "display_in_agenda", "pause_reminders_per_day" };

		/// <summary>The user's favorites (strings), kept on the user record.</summary>
		static JsonArray Favorites(JsonObject u) => u.Arr("_favorites") ?? (JsonArray)(u["_favorites"] = new JsonArray());

		public static void MapSettings(this WebApplication app)
		{
			app.Get("/api/favorites", c => Favorites(c.Me()));
			app.Put("/api/favorites", c => { c.Me()["_favorites"] = Api.List((c.Body().Arr("items") ?? new JsonArray()).Select(i => i?.ToString()).Where(s => !string.IsNullOrEmpty(s)).Distinct()); return null; });
			app.Patch("/api/favorites/add", c =>
			{
				var favs = Favorites(c.Me());
				string item = c.Body().Str("item");
				if (!string.IsNullOrEmpty(item) && !favs.Any(f => f.ToString() == item)) favs.Add(item);
				return null;
			});
			app.Get("/api/energy/settings", c => c.Me()["energy_settings"]);
			app.Patch("/api/energy/settings", c => { c.Me().Obj("energy_settings").Merge(c.Body(), EnergyKeys); return null; });
			app.Get("/api/push/devices/me", c => Api.Items(Db.T("push_devices").Of(c.Uid())));
			app.Post("/api/push/devices/me", c =>
			{
				int uid = c.Uid();
				var b = c.Body().Pick("app_version", "device_id", "fcm_token", "locale", "platform", "timezone");
				var dev = Db.T("push_devices").Of(uid).FirstOrDefault(d => d.Str("device_id") == b.Str("device_id")) ?? Db.T("push_devices").Add(uid, new JsonObject());
				dev.Merge(b)["enabled"] = true;
				return null;
			});
			app.Post("/api/push/devices/me/disable", c =>
			{
				var b = c.Body();
				foreach (var d in Db.T("push_devices").Of(c.Uid()).Where(d => (b.Str("device_id") ?? d.Str("device_id")) == d.Str("device_id") && (b.Str("fcm_token") ?? d.Str("fcm_token")) == d.Str("fcm_token")))
					d["enabled"] = false;
				return null;
			});
		}
	}
}
