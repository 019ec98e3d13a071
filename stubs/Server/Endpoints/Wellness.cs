// Replacement backend (stands in for the app's server): wellness consent, activity summary from the user's own data, garden (§2.15).
using System.Text.Json.Nodes;

namespace Server.Endpoints
{
	/// <summary>
	/// Indicators are counted from the user's calendar events (annotation tags, thumb, energy), emotion and
	/// widget events (POST /api/events) and to-do items of event lists, in Paris wall-clock buckets.
	/// </summary>
	public static class WellnessEndpoints
	{
		static readonly string[] Indicators = { "activity_type", "activity_quality", "feelings", "energy", "usage", "tasks_completion" };

		public static void MapWellness(this WebApplication app)
		{
			app.Get("/api/wellness/consent", c => Consent(c.Me()));
			app.Patch("/api/wellness/consent", c => { Consent(c.Me()).Merge(c.Body(), Indicators); return null; });
			app.Get("/api/wellness/display-prefs", c => Consent(c.Me()));
			app.Get("/api/wellness/summary", c =>
			{
				var u = c.Me();
				var all = new JsonObject();
				foreach (string name in Indicators.Where(n => Consent(u).Bool(n, true)))
					all[name] = Indicator(u, name, c.Q("period") ?? "week", Day(c.Q("date")), c.Q("activity_grouping") ?? "tag");
				return new JsonObject { ["indicators"] = all };
			});
			app.Get("/api/wellness/indicator/{name}", c =>
				Indicators.Contains(c.Route("name")) ? Indicator(c.Me(), c.Route("name"), c.Q("period") ?? "week", Day(c.Q("anchor")), "tag") : throw Api.NotFound("indicator"));
			app.Get("/api/wellness/garden/settings", c => Garden(c.Me()));
			app.Put("/api/wellness/garden/settings", c =>
			{
				Garden(c.Me()).Merge(c.Body(), "enabled", "criteria_weights", "scoring_window_days");
				return new JsonObject { ["updated_at"] = Api.Now() };
			});
			app.Get("/api/wellness/garden/state", c =>
			{
				var u = c.Me();
				var g = Garden(u);
				DateTime to = Local(DateTime.UtcNow).Date.AddDays(1), from = to.AddDays(-Math.Max(1, g.Int("scoring_window_days", 7)));
				var events = Events(u, from, to).ToList();
				var days = events.GroupBy(e => e.Start.Date).Select(d => d.Sum(e => e.Energy)).ToList();
				var items = TaskItems(u, from, to).ToList();
				var scores = new Dictionary<string, float?>
				{
					["energy.time_above_threshold"] = days.Count == 0 ? null : 100f * days.Count(e => e <= Energy(u).Int("threshold_per_day", 15)) / days.Count,
					["emotions.average"] = EmotionsAverage(u, from, to),
					["tasks.completion_ratio"] = items.Count == 0 ? null : 100f * items.Count(i => i.Bool("is_done")) / items.Count,
				};
				var weights = g.Obj("criteria_weights") ?? new JsonObject();
				var scored = scores.Where(s => s.Value != null && weights.Int(s.Key, 0) > 0).ToList();
				int total = scored.Sum(s => weights.Int(s.Key)), percent = total == 0 ? 50 : (int)Math.Round(scored.Sum(s => s.Value.Value * weights.Int(s.Key)) / total);
				return new JsonObject
				{
					["visual_state"] = percent < 40 ? "dry" : percent < 70 ? "normal" : "lush", ["score_percent"] = percent,
					["animals"] = percent / 20, ["fountain_flow"] = percent / 25,
					["breakdown"] = new JsonArray(scores.Select(s => (JsonNode)new JsonObject { ["criterion_key"] = s.Key, ["score"] = s.Value }).ToArray()),
				};
			});
		}

		static JsonObject Consent(JsonObject u) => u.Obj("_wellness_consent") ?? (JsonObject)(u["_wellness_consent"] = new JsonObject(Indicators.Select(n => KeyValuePair.Create(n, (JsonNode)true))));

		static JsonObject Garden(JsonObject u) => u.Obj("_garden") ?? (JsonObject)(u["_garden"] = new JsonObject
		{
			["enabled"] = true, ["scoring_window_days"] = 7,
			["criteria_weights"] = new JsonObject { ["energy.time_above_threshold"] = 50, ["emotions.average"] = 50, ["tasks.completion_ratio"] = 50 },
		});

		static JsonObject Energy(JsonObject u) => u.Obj("energy_settings");

		/// <summary>The mean score (0–100, the seed's emotion_scores) of the emotions declared in the window; null when none has one.</summary>
		static float? EmotionsAverage(JsonObject u, DateTime from, DateTime to)
		{
			var scores = Db.Seed.Obj("emotion_scores");
			var declared = Usage(u, "EMOTION", from, to).SelectMany(e => (e.Item2.Str("value") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
				.Where(scores.Has).Select(emotion => (float)scores.Int(emotion)).ToList();
			return declared.Count == 0 ? null : declared.Average();
		}

		/// <summary>One indicator: a bar per bucket of the period.</summary>
		static JsonObject Indicator(JsonObject u, string name, string period, DateTime anchor, string grouping)
		{
			// day: one bar; week: its 7 days from Monday; month: its days; 6months: the weeks of the anchor's month and the 5 before; year: its months.
			DateTime month = new DateTime(anchor.Year, anchor.Month, 1);
			DateTime Monday(DateTime d) => d.AddDays(-(((int)d.DayOfWeek + 6) % 7));
			var (start, end, step) = period switch
			{
				"day" => (anchor, anchor.AddDays(1), 1),
				"month" => (month, month.AddMonths(1), 1),
				"6months" => (Monday(month.AddMonths(-5)), month.AddMonths(1), 7),
				"year" => (new DateTime(anchor.Year, 1, 1), new DateTime(anchor.Year + 1, 1, 1), 0),
				_ => (Monday(anchor), Monday(anchor).AddDays(7), 1),
			};
			var buckets = new List<DateTime>();
			for (var b = start; b < end; b = step == 0 ? b.AddMonths(1) : b.AddDays(step)) buckets.Add(b);
			if (step > 0) end = buckets.Last().AddDays(step);
			DateTime Bucket(DateTime t) => buckets.Last(b => b <= t);
			var bars = buckets.ToDictionary(b => b, b => new Dictionary<string, float>());
			void Add(DateTime t, string key, float v) { var d = bars[Bucket(t)]; d[key] = d.GetValueOrDefault(key) + v; }

			var tags = Db.T("tags").Of(u.Int("id")).ToDictionary(t => t.Str("id"), t => t.Str("category_id"));
			foreach (var e in Events(u, start, end))
			{
				var a = e.Row.Obj("annotation");
				var ids = (a?.Arr("tags") ?? new JsonArray()).Select(t => t?.ToString()).Select(t => grouping == "category" ? tags.GetValueOrDefault(t ?? "") : t).Where(t => t != null).Distinct().ToList();
				if (name == "activity_type") foreach (string k in ids.Count == 0 ? new List<string> { "uncategorized" } : ids) Add(e.Start, k, e.Hours);
				if (name == "activity_quality" && a?.Obj("extra")?.Str("thumb") is string thumb) Add(e.Start, thumb, 1);
				if (name == "energy") Add(e.Start, "energy", e.Energy);
			}
			if (name == "feelings")
				foreach (var (t, d) in Usage(u, "EMOTION", start, end))
					foreach (string emotion in (d.Str("value") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)) Add(t, emotion, 1);
			if (name == "usage") foreach (var (t, d) in Usage(u, "WIDGET_OPENED", start, end)) Add(t, d.Str("feature") ?? "other", 1);
			if (name == "tasks_completion")
				foreach (var (t, item) in TaskItemsAt(u, start, end)) { Add(t, "due_total", 1); Add(t, "done_in_time", item.Bool("is_done") ? 1 : 0); }
			if (name == "energy")
			{
				float limit = Energy(u).Int("threshold_per_day", 15) * (step == 0 ? 30 : step);
				foreach (var d in bars.Values.Where(d => d.ContainsKey("energy")))
				{
					float total = d["energy"];
					d.Remove("energy");
					d["below"] = Math.Min(total, limit);
					d["above"] = total - d["below"];
				}
			}
			return new JsonObject
			{
				["name"] = name, ["period"] = period, ["anchor"] = anchor.ToString("yyyy-MM-dd"),
				["bars"] = new JsonArray(bars.Select(b => (JsonNode)new JsonObject
				{
					["bucket"] = b.Key.ToString("yyyy-MM-ddTHH:mm:ss"),
					["values"] = new JsonObject(b.Value.Select(v => KeyValuePair.Create(v.Key, (JsonNode)v.Value))),
				}).ToArray()),
				["series_keys"] = Api.List(bars.Values.SelectMany(d => d.Keys).Distinct().OrderBy(k => k)),
			};
		}

		record Ev(JsonObject Row, DateTime Start, float Hours, int Energy);

		/// <summary>The user's calendar events starting in [from, to) (Paris wall clock).</summary>
		static IEnumerable<Ev> Events(JsonObject u, DateTime from, DateTime to) =>
			Db.T("calendar_events").Of(u.Int("id")).Select(e =>
			{
				DateTime s = Api.Date(e.Str("start")) ?? DateTime.MinValue, end = Api.Date(e.Str("end")) ?? s;
				var a = e.Obj("annotation");
				// Points spent: the app gives a cost as negative points (a rest as positive).
				return new Ev(e, Local(s), (float)(end - s).TotalHours, -(a?["energy_points"] != null ? a.Int("energy_points") : a.Int("energy_planned_points")));
			}).Where(e => e.Start >= from && e.Start < to);

		static IEnumerable<(DateTime, JsonObject)> Usage(JsonObject u, string type, DateTime from, DateTime to) =>
			Db.T("usage_events").Of(u.Int("id")).Where(e => e.Str("event_type") == type)
				.Select(e => (Local(Api.Date(e.Str("occured_at")) ?? Api.Date(e.Str("created_at")).Value), e.Obj("data") ?? new JsonObject()))
				.Where(e => e.Item1 >= from && e.Item1 < to);

		/// <summary>Items of the lists attached to events of the window, dated by their event.</summary>
		static IEnumerable<(DateTime, JsonObject)> TaskItemsAt(JsonObject u, DateTime from, DateTime to)
		{
			var events = Events(u, from, to).ToDictionary(e => e.Row.Int("id"), e => e.Start);
			return Db.T("todo_lists").Of(u.Int("id")).Where(l => events.ContainsKey(l.Int("calendar_event_id")))
				.SelectMany(l => l.Arr("items").OfType<JsonObject>().Select(i => (events[l.Int("calendar_event_id")], i)));
		}

		static IEnumerable<JsonObject> TaskItems(JsonObject u, DateTime from, DateTime to) => TaskItemsAt(u, from, to).Select(x => x.Item2);

		static DateTime Local(DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Api.Paris);

		static DateTime Day(string s) => DateTime.TryParse(s, out var d) ? d.Date : Local(DateTime.UtcNow).Date;
	}
}
