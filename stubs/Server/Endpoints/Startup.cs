// Replacement backend (stands in for the app's server): startup config, texts, public content, fixtures, voice files, uploaded files (§2.1).
using System.Text.Json.Nodes;

namespace Server.Endpoints
{
	public static class StartupEndpoints
	{
		/// <summary>A seed section (deep clone), or an empty array.</summary>
		static JsonNode Seeded(string key) => Db.Seed[key]?.DeepClone() ?? new JsonArray();

		static IEnumerable<JsonObject> SeededRows(string key) => (Db.Seed.Arr(key) ?? new JsonArray()).OfType<JsonObject>();

		public static void MapStartup(this WebApplication app)
		{
			app.Get("/startup", c => Seeded("startup"));
			app.Get("/api/texts", c =>
			{
				c.Uid();
				var t = Db.Seed.Obj("texts");
				bool current = Api.Date(c.Q("since")) >= Api.Date(t.Str("updated_at"));
				return new JsonObject { ["texts"] = current ? new JsonObject() : t["texts"].DeepClone(), ["updated_at"] = t.Str("updated_at"), ["version"] = t.Int("version") };
			});
			app.Get("/api/help/topics/{topic}", c => Topic(c.Route("topic")).DeepClone());
			// The articles listed on a screen (app_topics holds screen names such as MenuAgenda); none → empty list.
			app.Get("/api/help/topics/{topic}/articles", c => Api.Items(SeededRows("help_topics").Where(t => t.Arr("app_topics")?.Any(a => a?.ToString() == c.Route("topic")) == true)));
			app.Get("/api/app-guides", c => Api.Items(SeededRows("app_guides").Where(g => c.Q("drafts") == "1" || !g.Bool("draft"))));
			app.Get("/api/useful-apps", c => new JsonObject { ["widgets"] = Seeded("useful_apps") });
			app.Get("/api/public/establishments", c => Api.Items(SeededRows("establishments")));
			app.Get("/api/establishments/me/documents", c =>
			{
				int est = c.Me().Obj("establishment").Int("id");
				return Api.List(SeededRows("establishment_documents").Where(d => d.Int("establishment_id") == est));
			});
			app.Get("/api/wellness/criteria", c => { c.Uid(); return Seeded("wellness_criteria"); });
			app.Get("/api/admin/users", c => { c.Uid(); return c.Page(Db.Users.Rows); });
			// Each file of a local voice: the bytes voice_files holds, its size and SHA-256 computed from them.
			app.Get("/api/public/tts/voices/manifest.json", c =>
			{
				var manifest = Seeded("voice_manifest");
				foreach (JsonObject f in manifest.AsObject().Arr("voices").SelectMany(v => v.AsObject().Arr("files")).OfType<JsonObject>())
				{
					byte[] data = VoiceFile(f.Str("name"));
					f["size"] = data.Length;
					f["sha256"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();
				}
				return manifest;
			});
			app.Get("/api/public/tts/voices/files/{name}", c => Results.Bytes(VoiceFile(c.Route("name")), "application/octet-stream"));
			app.Get("/uploads/{**path}", c => Db.Files.TryGetValue(c.Request.Path.Value, out var f) ? Results.Bytes(f.Data, f.Mime) : throw Api.NotFound("file"));
		}

		/// <summary>A voice file's bytes (the seed's voice_files text); 404 when unknown.</summary>
		static byte[] VoiceFile(string name) => Db.Seed.Obj("voice_files")?.Str(name) is string text ? System.Text.Encoding.UTF8.GetBytes(text) : throw Api.NotFound("voice file");

		/// <summary>The seeded help topic; 404 when unknown.</summary>
		static JsonObject Topic(string topic) => SeededRows("help_topics").FirstOrDefault(t => t.Str("topic") == topic) ?? throw Api.NotFound("help topic");
	}
}
