// Replacement backend (stands in for the app's server): tags and tag categories (§2.6).
using System.Text.Json.Nodes;

namespace Server.Endpoints
{
	public static class TagsEndpoints
	{
		static readonly string[] TagKeys = { "category_id", "label", "color", "energy_points" }, CategoryKeys = { "name", "slug", "description" };
		static Table Tags => Db.T("tags");
		static Table Categories => Db.T("tag_categories");

		public static void MapTags(this WebApplication app)
		{
			app.Get("/api/tags", c => Api.List(Tags.Of(c.Uid())));
			app.Post("/api/tags", c =>
			{
				int uid = c.Uid();
				Categories.Get(uid, c.Body().Int("category_id"));
				return Tags.Add(uid, new JsonObject().Merge(c.Body(), TagKeys));
			});
			app.Patch("/api/tags/{id}", c =>
			{
				int uid = c.Uid();
				if (c.Body().Has("category_id")) Categories.Get(uid, c.Body().Int("category_id"));
				return Tags.Patch(uid, c.Id(), c.Body(), TagKeys);
			});
			app.Delete("/api/tags/{id}", c => { int uid = c.Uid(); DeleteTag(uid, Tags.Delete(uid, c.Id())); return null; });
			app.Get("/api/tags/categories", c => Api.List(Categories.Of(c.Uid())));
			app.Post("/api/tags/categories", c => Categories.Add(c.Uid(), new JsonObject().Merge(c.Body(), CategoryKeys)));
			app.Patch("/api/tags/categories/{id}", c => Categories.Patch(c.Uid(), c.Id(), c.Body(), CategoryKeys));
			app.Delete("/api/tags/categories/{id}", c =>
			{
				int uid = c.Uid(), id = Categories.Delete(uid, c.Id()).Int("id");
				foreach (var t in Tags.Of(uid).Where(t => t.Int("category_id") == id).ToList()) { Tags.Rows.Remove(t); DeleteTag(uid, t); }
				return null;
			});
		}

		/// <summary>Strips a deleted tag from every annotation of the user.</summary>
		static void DeleteTag(int uid, JsonObject tag) => CalendarEndpoints.StripTag(uid, tag.Str("id"));
	}
}
