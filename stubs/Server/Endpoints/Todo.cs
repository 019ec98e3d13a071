// Replacement backend (stands in for the app's server): to-do lists, their items, templates (§2.8).
using System.Text.Json.Nodes;

namespace Server.Endpoints
{
	/// <summary>Lists and templates keep their items inside the row ("items"), each item with its own id.</summary>
	public static class TodoEndpoints
	{
		static Table Lists => Db.T("todo_lists");
		static Table Templates => Db.T("todo_templates");

		/// <summary>The user's lists attached to a calendar event.</summary>
		public static IEnumerable<JsonObject> ListsOf(int uid, int eventId, bool withItems) =>
			Lists.Of(uid).Where(l => l.Int("calendar_event_id") == eventId).OrderBy(l => l.Int("position")).Select(l => Out(l, withItems));

		static JsonObject Out(JsonObject row, bool withItems)
		{
			var o = row.DeepClone().AsObject();
			if (withItems) o["items"] = Api.List(Items(row).OrderBy(i => i.Int("position")));
			else o.Remove("items");
			return o;
		}

		static IEnumerable<JsonObject> Items(JsonObject row) => row.Arr("items").OfType<JsonObject>();

		/// <summary>Copies of items with new ids, not done.</summary>
		static JsonArray Copy(JsonObject row) => new JsonArray(Items(row).Select(i => { var c = i.DeepClone().AsObject(); c["id"] = Db.NextId(); c["is_done"] = false; return (JsonNode)c; }).ToArray());

		public static void MapTodo(this WebApplication app)
		{
			app.Get("/api/todo/lists", c => Api.List(Lists.Of(c.Uid()).OrderBy(l => l.Int("position")).Select(l => Out(l, c.Q("include_items") == "true"))));
			app.Post("/api/todo/lists", c => NewList(c.Uid(), c.Body()));
			app.Patch("/api/todo/lists/reorder", c => Reorder(Lists.Of(c.Uid()), c.Body().Ints("list_ids")));
			app.Patch("/api/todo/lists/{id}", c => Lists.Patch(c.Uid(), c.Id(), c.Body(), "title", "description", "calendar_event_id", "color", "is_important"));
			app.Delete("/api/todo/lists/{id}", c => { Lists.Delete(c.Uid(), c.Id()); return null; });
			app.Post("/api/todo/lists/{id}/to-template", c =>
			{
				int uid = c.Uid();
				var l = Lists.Get(uid, c.Id());
				return Templates.Add(uid, new JsonObject { ["title"] = c.Body().Str("title") ?? l.Str("title"), ["description"] = l.Str("description"), ["is_important"] = l.Bool("is_important"), ["items"] = Copy(l) });
			});
			app.MapItems("/api/todo/lists", () => Lists);

			app.Get("/api/todo/templates", c => Api.List(Templates.Of(c.Uid()).Select(t => Out(t, c.Q("include_items") == "true"))));
			app.Post("/api/todo/templates", c => Templates.Add(c.Uid(), new JsonObject { ["title"] = null, ["description"] = null, ["is_important"] = false, ["items"] = new JsonArray() }.Merge(c.Body(), "title", "description", "is_important")));
			app.Patch("/api/todo/templates/{id}", c => Templates.Patch(c.Uid(), c.Id(), c.Body(), "title", "description", "is_important"));
			app.Delete("/api/todo/templates/{id}", c => { Templates.Delete(c.Uid(), c.Id()); return null; });
			app.Post("/api/todo/templates/{id}/apply", c =>
			{
				int uid = c.Uid();
				var t = Templates.Get(uid, c.Id());
				var l = NewList(uid, new JsonObject { ["title"] = c.Body().Str("title") ?? t.Str("title"), ["description"] = t.Str("description"), ["is_important"] = t.Bool("is_important") }.Merge(c.Body(), "calendar_event_id"));
				l["items"] = Copy(t);
				return l;
			});
			app.MapItems("/api/todo/templates", () => Templates);
		}

		static JsonObject NewList(int uid, JsonObject b) => Lists.Add(uid, new JsonObject
		{
			["title"] = null, ["description"] = null, ["calendar_event_id"] = null, ["color"] = null, ["position"] = Lists.Of(uid).Count(),
			["scope"] = null, ["is_important"] = false, ["items"] = new JsonArray(),
		}.Merge(b, "title", "description", "calendar_event_id", "color", "is_important"));

		/// <summary>position = index in the given order.</summary>
		static object Reorder(IEnumerable<JsonObject> rows, List<int> ids)
		{
			foreach (var r in rows) if (ids.Contains(r.Int("id"))) r["position"] = ids.IndexOf(r.Int("id"));
			return null;
		}

		/// <summary>Item routes shared by lists and templates: create (description is stored as notes), reorder, patch, delete.</summary>
		static void MapItems(this WebApplication app, string prefix, Func<Table> table)
		{
			app.Post(prefix + "/{id}/items", c =>
			{
				var row = table().Get(c.Uid(), c.Id());
				var b = c.Body();
				var item = new JsonObject
				{
					["id"] = Db.NextId(), ["title"] = b.Str("title"), ["notes"] = b.Str("notes") ?? b.Str("description"), ["is_done"] = b.Bool("is_done"),
					["position"] = b.Int("position", Items(row).Count()), ["is_important"] = b.Bool("is_important"),
				};
				row.Arr("items").Add(item);
				return item;
			});
			app.Patch(prefix + "/{id}/items/reorder", c => Reorder(Items(table().Get(c.Uid(), c.Id())), c.Body().Ints("item_ids")));
			app.Patch(prefix + "/{id}/items/{itemId}", c => Item(table().Get(c.Uid(), c.Id()), c.Id("itemId")).Merge(c.Body(), "title", "notes", "is_done", "is_important", "position", "calendar_event_id"));
			app.Delete(prefix + "/{id}/items/{itemId}", c =>
			{
				var row = table().Get(c.Uid(), c.Id());
				row.Arr("items").Remove(Item(row, c.Id("itemId")));
				return null;
			});
		}

		static JsonObject Item(JsonObject row, int id) => Items(row).FirstOrDefault(i => i.Int("id") == id) ?? throw Api.NotFound("item");
	}
}
