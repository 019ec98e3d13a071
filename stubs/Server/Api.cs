// Replacement backend (stands in for the app's server): routing helpers, request reading, JSON replies and errors.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Server
{
	/// <summary>An error reply: HTTP status and the JSON body {error, message} that WebServiceBase reads.</summary>
	public class ApiError : Exception
	{
		public readonly int Status;
		public readonly string Code;

		public ApiError(int status, string code, string message) : base(message ?? code)
		{
			Status = status;
			Code = code;
		}
	}

	/// <summary>
	/// Handlers are Func&lt;HttpContext, object&gt; run under Db.Lock. They return a JsonNode (sent as JSON,
	/// keys starting with "_" left out), null (204), a string (text) or an IResult; they throw ApiError to fail.
	/// </summary>
	public static class Api
	{
		public static ApiError Fail(int status, string code, string message = null) => new ApiError(status, code, message);
		public static ApiError NotFound(string what = "resource") => Fail(404, "not_found", what + " not found");
		public static ApiError Bad(string message) => Fail(400, "bad_request", message);

		public static void Get(this WebApplication app, string path, Func<HttpContext, object> h) => app.Handle("GET", path, h);
		public static void Post(this WebApplication app, string path, Func<HttpContext, object> h) => app.Handle("POST", path, h);
		public static void Put(this WebApplication app, string path, Func<HttpContext, object> h) => app.Handle("PUT", path, h);
		public static void Patch(this WebApplication app, string path, Func<HttpContext, object> h) => app.Handle("PATCH", path, h);
		public static void Delete(this WebApplication app, string path, Func<HttpContext, object> h) => app.Handle("DELETE", path, h);

		/// <summary>Maps a synchronous handler; it runs under the store lock.</summary>
		public static void Handle(this WebApplication app, string method, string path, Func<HttpContext, object> h)
			=> app.HandleAsync(method, path, c => { lock (Db.Lock) return Task.FromResult(h(c)); });

		/// <summary>Maps an async handler (one that waits on the network); it takes Db.Lock itself around store access.</summary>
		public static void HandleAsync(this WebApplication app, string method, string path, Func<HttpContext, Task<object>> h)
		{
			app.MapMethods(path, new[] { method }, async (HttpContext c) =>
			{
				object r;
				try
				{
					await ReadBody(c);
					r = await h(c);
					if (r is JsonNode n) lock (Db.Lock) r = Write(n);
				}
				catch (ApiError e) { c.Response.StatusCode = e.Status; r = Write(new JsonObject { ["error"] = e.Code, ["message"] = e.Message }); }
				catch (JsonException) { c.Response.StatusCode = 400; r = Write(new JsonObject { ["error"] = "bad_json", ["message"] = "invalid JSON body" }); }
				if (r is IResult ir) { await ir.ExecuteAsync(c); return; }
				if (r == null) { c.Response.StatusCode = c.Response.StatusCode == 200 ? 204 : c.Response.StatusCode; return; }
				if (r is Json j) { c.Response.ContentType = "application/json; charset=utf-8"; await c.Response.WriteAsync(j.Text); return; }
				c.Response.ContentType = "text/plain; charset=utf-8";
				await c.Response.WriteAsync(r.ToString());
			});
		}

		/// <summary>Serialized JSON text, ready to send.</summary>
		public class Json { public string Text; }

		/// <summary>Serializes a node, leaving out every object key that starts with "_" (internal fields).</summary>
		public static Json Write(JsonNode n)
		{
			using var ms = new MemoryStream();
			using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })) WriteNode(w, n);
			return new Json { Text = Encoding.UTF8.GetString(ms.ToArray()) };
		}

		static void WriteNode(Utf8JsonWriter w, JsonNode n)
		{
			switch (n)
			{
				case null: w.WriteNullValue(); break;
				case JsonObject o:
					w.WriteStartObject();
					foreach (var kv in o)
						if (!kv.Key.StartsWith("_")) { w.WritePropertyName(kv.Key); WriteNode(w, kv.Value); }
					w.WriteEndObject();
					break;
				case JsonArray a:
					w.WriteStartArray();
					foreach (var x in a) WriteNode(w, x);
					w.WriteEndArray();
					break;
				default: n.WriteTo(w); break;
			}
		}

		/// <summary>Reads a JSON body (empty or non-object → {}) or a form (urlencoded / multipart) before the handler runs.</summary>
		static async Task ReadBody(HttpContext c)
		{
			if (c.Request.HasFormContentType) { await c.Request.ReadFormAsync(); return; }
			string text = await new StreamReader(c.Request.Body).ReadToEndAsync();
			c.Items["body"] = (string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text)) as JsonObject ?? new JsonObject();
		}

		/// <summary>The JSON body ({} when none).</summary>
		public static JsonObject Body(this HttpContext c) => c.Items["body"] as JsonObject ?? new JsonObject();

		/// <summary>A query-string value, or null.</summary>
		public static string Q(this HttpContext c, string key) => c.Request.Query.TryGetValue(key, out var v) ? v.ToString() : null;

		public static int QInt(this HttpContext c, string key, int def) => int.TryParse(c.Q(key), out int v) ? v : def;

		/// <summary>A route value as int ("id" by default); 404 when it is not a number.</summary>
		public static int Id(this HttpContext c, string key = "id") => int.TryParse(c.Request.RouteValues[key]?.ToString(), out int v) ? v : throw NotFound();

		public static string Route(this HttpContext c, string key) => c.Request.RouteValues[key]?.ToString();

		// ---- JSON access (tolerant: numbers given as strings and strings given as numbers are both read) ----

		public static string Str(this JsonObject o, string k)
		{
			var n = o?[k];
			if (n == null) return null;
			return n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString();
		}

		public static int Int(this JsonObject o, string k, int def = 0) => ToInt(o?[k], def);

		public static int ToInt(JsonNode n, int def = 0)
		{
			if (!(n is JsonValue v)) return def;
			if (v.TryGetValue(out int i)) return i;
			if (v.TryGetValue(out long l)) return (int)l;
			if (v.TryGetValue(out double d)) return (int)d;
			return v.TryGetValue(out string s) && int.TryParse(s, out i) ? i : def;
		}

		public static bool Bool(this JsonObject o, string k, bool def = false)
		{
			var n = o?[k];
			if (n == null) return def;
			var kind = n.GetValueKind();
			return kind == JsonValueKind.True || (kind != JsonValueKind.False && def);
		}

		public static bool Has(this JsonObject o, string k) => o != null && o.ContainsKey(k);
		public static JsonObject Obj(this JsonObject o, string k) => o?[k] as JsonObject;
		public static JsonArray Arr(this JsonObject o, string k) => o?[k] as JsonArray;

		/// <summary>Integers of an array (ids sent as numbers or strings).</summary>
		public static List<int> Ints(this JsonObject o, string k) => (o.Arr(k) ?? new JsonArray()).Select(n => ToInt(n)).ToList();

		/// <summary>Copies the given keys (all keys when none are named) that src has into dst, deep-cloned.</summary>
		public static JsonObject Merge(this JsonObject dst, JsonObject src, params string[] keys)
		{
			foreach (var kv in src.ToList())
				if (keys.Length == 0 || keys.Contains(kv.Key)) dst[kv.Key] = kv.Value?.DeepClone();
			return dst;
		}

		/// <summary>A new object holding only the given keys of src (missing ones as null).</summary>
		public static JsonObject Pick(this JsonObject src, params string[] keys)
		{
			var o = new JsonObject();
			foreach (string k in keys) o[k] = src?[k]?.DeepClone();
			return o;
		}

		/// <summary>A JsonArray of deep clones (a stored node can't sit in two parents).</summary>
		public static JsonArray List(IEnumerable<JsonNode> items) => new JsonArray(items.Select(i => i?.DeepClone()).ToArray());

		public static JsonArray List(IEnumerable<string> items) => new JsonArray(items.Select(s => (JsonNode)s).ToArray());

		public static JsonArray List(IEnumerable<int> items) => new JsonArray(items.Select(i => (JsonNode)i).ToArray());

		/// <summary>{items:[page], total:all} with the request's limit (default all) and offset.</summary>
		public static JsonObject Page(this HttpContext c, IEnumerable<JsonNode> all)
		{
			var list = all.ToList();
			int offset = Math.Max(0, c.QInt("offset", 0)), limit = c.QInt("limit", int.MaxValue);
			return new JsonObject { ["items"] = List(list.Skip(offset).Take(Math.Max(0, limit))), ["total"] = list.Count };
		}

		/// <summary>{items:[…]} without total.</summary>
		public static JsonObject Items(IEnumerable<JsonNode> all) => new JsonObject { ["items"] = List(all) };

		/// <summary>Current UTC time as ISO-8601 ("2025-03-15T09:00:00Z").</summary>
		public static string Now() => Iso(DateTime.UtcNow);

		public static string Iso(DateTime d) => d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss'Z'");

		/// <summary>Parses an ISO date/time to UTC; null when absent or unreadable.</summary>
		public static DateTime? Date(string s) => DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
			System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : (DateTime?)null;

		/// <summary>The app's time zone (all its dates are Paris wall clock); UTC when the system has no tz data.</summary>
		public static readonly TimeZoneInfo Paris = TimeZoneInfo.TryFindSystemTimeZoneById("Europe/Paris", out var tz) ? tz : TimeZoneInfo.Utc;

		/// <summary>Client for the pages and feeds the server fetches (URL preview, ICS sources).</summary>
		public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

		/// <summary>A random URL-safe token.</summary>
		public static string Token(int bytes = 24) => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
	}
}
