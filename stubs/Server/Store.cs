// Replacement backend (stands in for the app's server): the in-memory store, the seed, uploaded files.
using System.Text.Json.Nodes;

namespace Server
{
	/// <summary>
	/// A collection of JSON rows. Each row has an int "id" (unique across the whole store) and its owner
	/// in "_uid" (0 = shared / no owner); keys starting with "_" are never sent.
	/// </summary>
	public class Table
	{
		public readonly List<JsonObject> Rows = new List<JsonObject>();

		/// <summary>Rows owned by a user, in insertion order.</summary>
		public IEnumerable<JsonObject> Of(int uid) => Rows.Where(r => r.Int("_uid") == uid);

		/// <summary>Any row by id, or null.</summary>
		public JsonObject Find(int id) => Rows.FirstOrDefault(r => r.Int("id") == id);

		/// <summary>A row of the user by id; 404 otherwise.</summary>
		public JsonObject Get(int uid, int id) => Of(uid).FirstOrDefault(r => r.Int("id") == id) ?? throw Api.NotFound();

		/// <summary>Stores a row for a user: new id, owner, created_at/updated_at (when not given).</summary>
		public JsonObject Add(int uid, JsonObject row)
		{
			row["id"] = Db.NextId();
			row["_uid"] = uid;
			if (!row.Has("created_at")) row["created_at"] = Api.Now();
			if (!row.Has("updated_at")) row["updated_at"] = Api.Now();
			Rows.Add(row);
			return row;
		}

		/// <summary>Copies the given keys of body into the user's row (all keys when none named), bumps updated_at.</summary>
		public JsonObject Patch(int uid, int id, JsonObject body, params string[] keys)
		{
			var row = Get(uid, id).Merge(body, keys);
			row["updated_at"] = Api.Now();
			return row;
		}

		/// <summary>Deletes the user's row; 404 when absent.</summary>
		public JsonObject Delete(int uid, int id)
		{
			var row = Get(uid, id);
			Rows.Remove(row);
			return row;
		}

		public int RemoveAll(Func<JsonObject, bool> match) => Rows.RemoveAll(r => match(r));
	}

	/// <summary>The whole state. Every handler runs under Lock (see Api.Handle).</summary>
	public static class Db
	{
		public static readonly object Lock = new object();
		static readonly Dictionary<string, Table> _tables = new Dictionary<string, Table>();
		static int _lastId = 1000;

		/// <summary>seed.json as loaded (read-only content: config, texts, help, guides, …).</summary>
		public static JsonObject Seed;

		/// <summary>Uploaded files by relative URL, unescaped as a request's path reads it ("/uploads/…"), served without auth.</summary>
		public static readonly Dictionary<string, (byte[] Data, string Mime)> Files = new Dictionary<string, (byte[], string)>();

		public static int NextId() => ++_lastId;

		/// <summary>The named table (created on first use).</summary>
		public static Table T(string name)
		{
			if (!_tables.TryGetValue(name, out var t)) _tables[name] = t = new Table();
			return t;
		}

		public static Table Users => T("users");

		/// <summary>Removes every row a user owns, in every table (account deletion).</summary>
		public static void Wipe(int uid)
		{
			foreach (var t in _tables.Values) t.RemoveAll(r => r.Int("_uid") == uid);
		}

		/// <summary>Stores bytes under a new relative URL and returns it.</summary>
		public static string SaveFile(byte[] data, string mime, string name)
		{
			string url = "/uploads/" + Api.Token(8) + "/" + Uri.EscapeDataString(string.IsNullOrEmpty(name) ? "file" : name);
			Files[Uri.UnescapeDataString(url)] = (data, string.IsNullOrEmpty(mime) ? "application/octet-stream" : mime);
			return url;
		}

		/// <summary>Loads the embedded seed.json and creates its users (each with the defaults Users.Create gives).</summary>
		public static void Load()
		{
			lock (Lock)
			{
				_tables.Clear();
				Files.Clear();
				using var s = typeof(Db).Assembly.GetManifestResourceStream("seed.json");
				Seed = JsonNode.Parse(s).AsObject();
				foreach (JsonObject u in Seed.Arr("users")) Accounts.Create(u.DeepClone().AsObject());
				foreach (JsonObject i in Seed.Arr("invites")) T("activations").Add(0, i.DeepClone().AsObject());
			}
		}
	}
}
