// Replacement backend (stands in for the app's server): documents (file, text, url), URL preview, media uploads (§2.9).
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Server.Endpoints
{
	public static class DocumentsEndpoints
	{
		static readonly string[] Keys = { "name", "description", "context", "campus_id", "establishment_id", "text_content", "external_url", "preview_image_url", "preview_title", "preview_description" };
		static Table Docs => Db.T("documents");

		public static void MapDocuments(this WebApplication app)
		{
			app.Get("/api/documents", c =>
			{
				string ctx = c.Q("context");
				return Api.List(Docs.Of(c.Uid()).Where(d => ctx == null || ctx == "all" || d.Str("context") == ctx));
			});
			app.Post("/api/documents", c =>
			{
				int uid = c.Uid();
				var b = c.Request.HasFormContentType ? FromForm(c) : c.Body();
				string type = c.Request.HasFormContentType ? "file" : b.Str("type") == "url" ? "url" : "text";
				var d = new JsonObject
				{
					["name"] = null, ["description"] = null, ["type"] = type, ["media_url"] = null, ["media_mime"] = null, ["media_thumbnail_url"] = null,
					["campus_id"] = null, ["establishment_id"] = null, ["context"] = "personal", ["external_url"] = null, ["preview_image_url"] = null,
					["preview_title"] = null, ["preview_description"] = null, ["text_content"] = null,
				};
				return Docs.Add(uid, Save(c, uid, d, b));
			});
			app.Put("/api/documents/{id}", c => { int uid = c.Uid(); return Save(c, uid, Docs.Get(uid, c.Id()), FromForm(c)); });
			app.Patch("/api/documents/{id}", c => { int uid = c.Uid(); return Save(c, uid, Docs.Get(uid, c.Id()), c.Body()); });
			app.Delete("/api/documents/{id}", c => { Docs.Delete(c.Uid(), c.Id()); return null; });
			app.HandleAsync("POST", "/api/documents/url/preview", async c =>
			{
				string url;
				lock (Db.Lock) { c.Uid(); url = c.Body().Str("url"); }
				if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.Scheme.StartsWith("http")) throw Api.Bad("url must be an absolute http(s) URL");
				string html;
				try { html = await Api.Http.GetStringAsync(uri); }
				catch (Exception e) { throw Api.Fail(502, "preview_failed", e.Message); }
				string image = Meta(html, "og:image");
				return new JsonObject
				{
					["title"] = Meta(html, "og:title") ?? Regex.Match(html, @"<title[^>]*>([^<]*)</title>", RegexOptions.IgnoreCase).Groups[1].Value.Trim(),
					["description"] = Meta(html, "og:description") ?? Meta(html, "description") ?? "",
					["image_url"] = image == null ? "" : new Uri(uri, image).ToString(),
				};
			});
			app.Get("/api/media", c => Api.List(Db.T("media").Of(c.Uid())));
			app.Post("/api/media", c =>
			{
				int uid = c.Uid();
				var f = c.Request.HasFormContentType ? c.Request.Form.Files["file"] : null;
				if (f == null) throw Api.Bad("file part missing");
				return Db.T("media").Add(uid, new JsonObject { ["name"] = f.FileName, ["mime"] = f.ContentType, ["url"] = Db.SaveFile(Bytes(f), f.ContentType, f.FileName) });
			});
		}

		/// <summary>Applies fields (and a new file, if any) to a document; 409 when another document of the user has that name.</summary>
		static JsonObject Save(HttpContext c, int uid, JsonObject d, JsonObject b)
		{
			string name = b.Str("name") ?? d.Str("name");
			if (string.IsNullOrWhiteSpace(name)) throw Api.Bad("name is required");
			if (Docs.Of(uid).Any(x => x != d && string.Equals(x.Str("name"), name, StringComparison.OrdinalIgnoreCase))) throw Api.Fail(409, "duplicate_name", "A document with this name already exists");
			d.Merge(b, Keys);
			var f = c.Request.HasFormContentType ? c.Request.Form.Files["file"] : null;
			if (f != null)
			{
				d["media_url"] = Db.SaveFile(Bytes(f), f.ContentType, f.FileName);
				d["media_mime"] = f.ContentType;
				d["media_thumbnail_url"] = f.ContentType.StartsWith("image/") ? d.Str("media_url") : null;
			}
			d["updated_at"] = Api.Now();
			return d;
		}

		/// <summary>The text fields of a form (urlencoded or multipart); campus_id / establishment_id as ints.</summary>
		static JsonObject FromForm(HttpContext c)
		{
			var o = new JsonObject();
			foreach (var kv in c.Request.Form)
				o[kv.Key] = kv.Key.EndsWith("_id") && int.TryParse(kv.Value, out int i) ? i : kv.Value.ToString();
			return o;
		}

		static byte[] Bytes(IFormFile f)
		{
			using var ms = new MemoryStream();
			f.CopyTo(ms);
			return ms.ToArray();
		}

		/// <summary>content of &lt;meta property|name="key" content="…"&gt; (either attribute order), or null.</summary>
		static string Meta(string html, string key)
		{
			string k = Regex.Escape(key);
			var m = Regex.Match(html, $@"<meta[^>]+(?:property|name)\s*=\s*[""']{k}[""'][^>]*content\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)')", RegexOptions.IgnoreCase);
			if (!m.Success) m = Regex.Match(html, $@"<meta[^>]+content\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)')[^>]*(?:property|name)\s*=\s*[""']{k}[""']", RegexOptions.IgnoreCase);
			return m.Success ? WebUtility.HtmlDecode(m.Groups["v"].Value).Trim() : null;
		}
	}
}
