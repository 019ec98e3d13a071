// Replacement backend (stands in for the app's server): ambiance assets (uploads) and ambiances (§2.10).
using System.Text.Json.Nodes;

namespace Server.Endpoints
{
	/// <summary>An ambiance keeps the ids of its image and sound assets (_image_id, _sound_id) and shows the assets themselves.</summary>
	public static class AmbiancesEndpoints
	{
		static Table Assets => Db.T("ambiance_assets");
		static Table Ambiances => Db.T("ambiances");

		public static void MapAmbiances(this WebApplication app)
		{
			app.Get("/api/ambiance-assets", c => new JsonObject { ["assets"] = Api.List(Assets.Of(c.Uid()).Where(a => c.Q("kind") == null || a.Str("kind") == c.Q("kind"))) });
			app.Post("/api/ambiance-assets", c =>
			{
				int uid = c.Uid();
				var f = c.Request.HasFormContentType ? c.Request.Form.Files["file"] : null;
				if (f == null) throw Api.Bad("file part missing");
				using var ms = new MemoryStream();
				f.CopyTo(ms);
				byte[] data = ms.ToArray();
				var (w, h, seconds, frames) = Probe(data);
				string kind = c.Request.Form["kind"].ToString();
				return new JsonObject
				{
					["asset"] = Assets.Add(uid, new JsonObject
					{
						["kind"] = string.IsNullOrEmpty(kind) ? (f.ContentType.StartsWith("audio") ? "sound" : "image_static") : kind,
						["title"] = c.Request.Form["title"].ToString() is string t && t.Length > 0 ? t : Path.GetFileNameWithoutExtension(f.FileName),
						["url"] = Db.SaveFile(data, f.ContentType, f.FileName), ["mime"] = f.ContentType,
						["duration"] = seconds, ["frame_count"] = frames, ["width"] = w, ["height"] = h,
					}).DeepClone(),
				};
			});
			app.Patch("/api/ambiance-assets/{id}", c => Assets.Patch(c.Uid(), c.Id(), c.Body(), "title"));
			app.Delete("/api/ambiance-assets/{id}", c =>
			{
				int uid = c.Uid(), id = Assets.Get(uid, c.Id()).Int("id");
				if (Ambiances.Of(uid).Any(a => a.Int("_image_id") == id || a.Int("_sound_id") == id)) throw Api.Fail(409, "asset_in_use", "This asset is used by an ambiance");
				Assets.Delete(uid, id);
				return null;
			});
			app.Get("/api/ambiances", c => { int uid = c.Uid(); return new JsonObject { ["ambiances"] = Api.List(Ambiances.Of(uid).Select(a => View(uid, a))) }; });
			app.Post("/api/ambiances", c => { int uid = c.Uid(); return View(uid, Set(uid, Ambiances.Add(uid, new JsonObject { ["title"] = "" }), c.Body())); });
			app.Patch("/api/ambiances/{id}", c => { int uid = c.Uid(); return View(uid, Set(uid, Ambiances.Get(uid, c.Id()), c.Body())); });
			app.Delete("/api/ambiances/{id}", c => { Ambiances.Delete(c.Uid(), c.Id()); return null; });
		}

		/// <summary>Applies title / image_asset_id / sound_asset_id (each asset must be the user's; null clears).</summary>
		static JsonObject Set(int uid, JsonObject a, JsonObject b)
		{
			a.Merge(b, "title");
			foreach (var (key, field) in new[] { ("image_asset_id", "_image_id"), ("sound_asset_id", "_sound_id") })
				if (b.Has(key)) a[field] = b[key] == null ? null : Assets.Get(uid, b.Int(key)).Int("id");
			a["updated_at"] = Api.Now();
			return a;
		}

		static JsonObject View(int uid, JsonObject a)
		{
			var o = a.DeepClone().AsObject();
			o["image"] = Assets.Of(uid).FirstOrDefault(x => a["_image_id"] != null && x.Int("id") == a.Int("_image_id"))?.DeepClone();
			o["sound"] = Assets.Of(uid).FirstOrDefault(x => a["_sound_id"] != null && x.Int("id") == a.Int("_sound_id"))?.DeepClone();
			return o;
		}

		/// <summary>Width, height, duration (s) and frame count read from PNG, GIF, JPEG or WAV headers (0 when unknown).</summary>
		static (int, int, float, int) Probe(byte[] d)
		{
			int Be16(int i) => d[i] << 8 | d[i + 1];
			int Le32(int i) => BitConverter.ToInt32(d, i);
			if (d.Length > 24 && d[0] == 0x89 && d[1] == 'P') return (Be16(16) << 16 | Be16(18), Be16(20) << 16 | Be16(22), 0, 1);
			if (d.Length > 10 && d[0] == 'G' && d[1] == 'I' && d[2] == 'F')
			{
				int frames = 0;
				for (int i = 0; i + 2 < d.Length; i++) if (d[i] == 0x21 && d[i + 1] == 0xF9 && d[i + 2] == 0x04) frames++;
				return (d[6] | d[7] << 8, d[8] | d[9] << 8, 0, Math.Max(1, frames));
			}
			if (d.Length > 4 && d[0] == 0xFF && d[1] == 0xD8)
				for (int i = 2; i + 9 < d.Length; i += 2 + Be16(i + 2))
				{
					while (i < d.Length - 9 && d[i] != 0xFF) i++;
					if (d[i + 1] >= 0xC0 && d[i + 1] <= 0xC3) return (Be16(i + 7), Be16(i + 5), 0, 1);
				}
			if (d.Length > 44 && d[0] == 'R' && d[8] == 'W' && Le32(28) > 0) return (0, 0, (float)(d.Length - 44) / Le32(28), 0);
			return (0, 0, 0, 0);
		}
	}
}
