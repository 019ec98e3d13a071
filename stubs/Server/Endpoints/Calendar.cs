// Replacement backend (stands in for the app's server): calendar sources, events, recurrences, reminders, annotations, ICS, feed (§2.7).
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Server.Endpoints
{
	/// <summary>
	/// Every occurrence is a stored row (recurring series are materialised, sharing series_id, with
	/// recurrence_id = the occurrence start). Internal events carry their annotation; ICS events get it
	/// from the annotation store (occurrence / range / series notes), so a re-sync keeps it.
	/// </summary>
	public static class CalendarEndpoints
	{
		static readonly string[] EventKeys = { "title", "description", "location", "all_day" };
		static readonly string[] WeekDays = { "MO", "TU", "WE", "TH", "FR", "SA", "SU" };
		static Table Sources => Db.T("calendar_sources");
		static Table Events => Db.T("calendar_events");
		static Table Notes => Db.T("calendar_annotations");

		public static void MapCalendar(this WebApplication app)
		{
			app.Get("/api/calendar/sources", c => { int uid = c.Uid(); Internal(uid); return Api.List(Sources.Of(uid)); });
			app.HandleAsync("POST", "/api/calendar/sources/ics", async c =>
			{
				int uid, id;
				lock (Db.Lock)
				{
					uid = c.Uid();
					var b = c.Body();
					if (string.IsNullOrWhiteSpace(b.Str("url"))) throw Api.Bad("url is required");
					id = Sources.Add(uid, NewSource("ics", b.Str("display_name") ?? "ICS", b.Str("url").Trim(), "#7E57C2")).Int("id");
				}
				await Sync(uid, id);
				lock (Db.Lock) return new JsonObject { ["source"] = Sources.Get(uid, id).DeepClone() };
			});
			app.Patch("/api/calendar/sources/{id}", c =>
			{
				var s = Sources.Patch(c.Uid(), c.Id(), c.Body(), "enabled", "color", "display_name", "url");
				if (c.Body().Has("enabled")) s["disabled_reason"] = s.Bool("enabled") ? null : "user_disabled";
				return null;
			});
			app.Delete("/api/calendar/sources/{id}", c =>
			{
				int uid = c.Uid(), id = Sources.Delete(uid, c.Id()).Int("id");
				Events.RemoveAll(e => e.Int("source_id") == id);
				Notes.RemoveAll(n => n.Int("source_id") == id);
				return null;
			});
			app.Post("/api/calendar/sources/{id}/archive", c =>
			{
				var s = Sources.Get(c.Uid(), c.Id());
				s["enabled"] = false;
				s["disabled_reason"] = "user_archived";
				return null;
			});
			app.HandleAsync("POST", "/api/calendar/sources/{id}/sync", async c =>
			{
				int uid;
				lock (Db.Lock) { uid = c.Uid(); Sources.Get(uid, c.Id()); }
				await Sync(uid, c.Id());
				return Results.StatusCode(202);
			});
			app.Get("/api/calendar/feed", c => Feed(c, c.Me(), false));
			app.Post("/api/calendar/feed/rotate", c => Feed(c, c.Me(), true).Pick("url", "webcal_url"));
			app.Get("/api/calendar/feed/{token}.ics", c =>
			{
				var u = Db.Users.Rows.FirstOrDefault(r => r.Str("_feed_token") == c.Route("token")) ?? throw Api.NotFound("feed");
				var sb = new StringBuilder("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//replacement backend//EN\r\n");
				int internalId = Internal(u.Int("id")).Int("id");
				foreach (var e in Events.Of(u.Int("id")).Where(e => e.Int("source_id") == internalId))
					sb.Append($"BEGIN:VEVENT\r\nUID:{e.Int("id")}@feed\r\nDTSTAMP:{IcsDate(DateTime.UtcNow)}\r\nDTSTART:{IcsDate(Start(e))}\r\nDTEND:{IcsDate(End(e))}\r\n"
						+ $"SUMMARY:{IcsText(e.Str("title"))}\r\nLOCATION:{IcsText(e.Str("location"))}\r\nDESCRIPTION:{IcsText(e.Str("description"))}\r\nEND:VEVENT\r\n");
				return Results.Text(sb.Append("END:VCALENDAR\r\n").ToString(), "text/calendar");
			});

			app.Get("/api/calendar/events", c =>
			{
				int uid = c.Uid();
				// from/to are the app's local (Paris) dates, both included.
				DateTime from = IcsParse((c.Q("from") ?? "").Replace("-", ""), null) ?? DateTime.MinValue;
				DateTime to = IcsParse((c.Q("to") ?? "").Replace("-", ""), null)?.AddDays(1) ?? DateTime.MaxValue;
				var enabled = Sources.Of(uid).Where(s => s.Bool("enabled", true)).Select(s => s.Int("id")).ToHashSet();
				return new JsonArray(Events.Of(uid).Where(e => enabled.Contains(e.Int("source_id")) && Start(e) >= from && Start(e) < to)
					.OrderBy(Start).Select(e => (JsonNode)Render(uid, e)).ToArray());
			});
			app.Post("/api/calendar/events", c =>
			{
				int uid = c.Uid();
				var b = c.Body();
				var ev = AddInternal(uid, new JsonObject
				{
					["start"] = Api.Iso(Api.Date(b.Str("start")) ?? throw Api.Bad("start is required")),
					["end"] = Api.Iso(Api.Date(b.Str("end")) ?? Api.Date(b.Str("start")).Value),
					["annotation"] = Norm(b.Obj("annotation")), ["_tzid"] = b.Str("tzid") ?? "Europe/Paris",
				}.Merge(b, EventKeys));
				Expand(uid, ev, b.Obj("recurrence"));
				return new JsonObject { ["event"] = Render(uid, ev) };
			});
			app.Patch("/api/calendar/events/{id}", c =>
			{
				int uid = c.Uid();
				var b = c.Body();
				var ev = Events.Get(uid, c.Id());
				string scope = b.Str("scope") ?? "single";
				bool inSeries = ev["series_id"] != null;
				var rule = b.Obj("recurrence");
				bool ruleChanged = rule != null && !JsonNode.DeepEquals(rule, ev["recurrence"]) && (!inSeries || scope != "single");
				var targets = Targets(uid, ev, scope);
				if (inSeries && scope == "this_and_following") Split(uid, ev, targets);
				if (b.Bool("clear_recurrence") || ruleChanged)
				{
					foreach (var t in targets.Where(t => t != ev)) Events.Rows.Remove(t);
					ev["recurrence"] = ev["series_id"] = ev["recurrence_id"] = null;
					targets = new List<JsonObject> { ev };
				}
				DateTime newStart = Api.Date(b.Str("start")) ?? Start(ev);
				TimeSpan delta = newStart - Start(ev), length = (Api.Date(b.Str("end")) ?? End(ev)) - newStart;
				foreach (var t in targets)
				{
					t.Merge(b, EventKeys);
					t["start"] = Api.Iso(Start(t) + delta);
					t["end"] = Api.Iso(Start(t) + length);
					// The annotation keys sent replace theirs; the others keep what is stored.
					if (b.Has("annotation")) t["annotation"] = Norm((t.Obj("annotation")?.DeepClone().AsObject() ?? new JsonObject()).Merge(b.Obj("annotation") ?? new JsonObject()), t != ev);
					t["updated_at"] = Api.Now();
				}
				if (ruleChanged) Expand(uid, ev, rule);
				return new JsonObject { ["event"] = Render(uid, ev) };
			});
			app.Delete("/api/calendar/events/{id}", c =>
			{
				int uid = c.Uid();
				foreach (var t in Targets(uid, Events.Get(uid, c.Id()), c.Q("scope"))) Events.Rows.Remove(t);
				return null;
			});
			app.Post("/api/calendar/events/tags/bulk/patch", c =>
			{
				int uid = c.Uid();
				var b = c.Body();
				var add = b.Ints("add_tag_ids").Select(i => i.ToString()).ToList();
				var remove = b.Ints("remove_tag_ids").Select(i => i.ToString()).ToHashSet();
				var seen = new HashSet<JsonObject>();
				foreach (int id in b.Ints("event_ids"))
					foreach (var a in ToEdit(uid, Events.Get(uid, id), b.Bool("apply_to_series_or_ranges") ? "all" : "single").Where(seen.Add))
					{
						var tags = Tags(a).Where(t => !remove.Contains(t)).ToList();
						a["tags"] = Api.List(tags.Concat(add.Where(t => !tags.Contains(t))));
					}
				return null;
			});
			app.Post("/api/calendar/annotations/upsert", c =>
			{
				int uid = c.Uid();
				var b = c.Body();
				var n = Notes.Of(uid).FirstOrDefault(n => n.Str("kind") == "occurrence" && SameEvent(n, b) && n.Str("recurrence_id") == b.Str("recurrence_id"))
					?? Notes.Add(uid, new JsonObject { ["kind"] = "occurrence" }.Merge(b, "source_id", "external_id", "recurrence_id"));
				n["annotation"] = Norm(b);
				return null;
			});
			app.Post("/api/calendar/events/{id}/annotation-scope", c =>
			{
				int uid = c.Uid();
				var ev = Events.Get(uid, c.Id());
				foreach (var a in ToEdit(uid, ev, c.Body().Str("scope") ?? "all")) Replace(a, Norm(c.Body().Obj("annotation"), true));
				return new JsonObject { ["event"] = Render(uid, ev) };
			});
			app.Post("/api/calendar/events/{id}/annotation-scope/reset", c =>
			{
				int uid = c.Uid();
				var ev = Events.Get(uid, c.Id());
				var note = Note(uid, ev, c.Body().Str("scope") ?? "all", false);
				if (note != null) Notes.Rows.Remove(note);
				return new JsonObject { ["event"] = Render(uid, ev) };
			});
			app.Patch("/api/calendar/series/{id}/annotation", c =>
			{
				int uid = c.Uid();
				var ev = Events.Of(uid).FirstOrDefault(e => e["series_id"] != null && e.Int("series_id") == c.Id()) ?? throw Api.NotFound("series");
				foreach (var a in ToEdit(uid, ev, "all")) Replace(a, Norm(c.Body(), true));
				return null;
			});

			app.Get("/api/calendar/events/{id}/reminders", c => Events.Get(c.Uid(), c.Id())["reminders"]);
			app.Post("/api/calendar/events/{id}/reminders", c =>
			{
				int uid = c.Uid();
				var r = new JsonObject { ["id"] = Db.NextId(), ["offset_minutes"] = c.Body().Int("offset_minutes"), ["scope"] = c.Body().Str("scope") ?? "single" };
				foreach (var t in Targets(uid, Events.Get(uid, c.Id()), r.Str("scope"))) Reminders(t).Add(r.DeepClone());
				return r;
			});
			app.Put("/api/calendar/events/{id}/reminders/{rid}", c =>
			{
				int uid = c.Uid(), rid = c.Id("rid");
				Events.Get(uid, c.Id());
				var found = Events.Of(uid).SelectMany(e => Reminders(e).OfType<JsonObject>()).Where(r => r.Int("id") == rid).ToList();
				if (found.Count == 0) throw Api.NotFound("reminder");
				foreach (var r in found) r.Merge(c.Body(), "offset_minutes", "scope");
				return found[0];
			});
			app.Delete("/api/calendar/events/{id}/reminders/{rid}", c =>
			{
				int uid = c.Uid(), rid = c.Id("rid");
				var ev = Events.Get(uid, c.Id());
				var from = c.Q("scope") == null ? Events.Of(uid) : Targets(uid, ev, c.Q("scope"));
				int n = 0;
				foreach (var e in from) n += Reminders(e).RemoveAll(r => Api.ToInt(r?["id"]) == rid);
				return n == 0 ? throw Api.NotFound("reminder") : null;
			});
			app.Get("/api/calendar/events/{id}/todo-lists", c =>
			{
				int uid = c.Uid(), id = Events.Get(uid, c.Id()).Int("id");
				return Api.List(TodoEndpoints.ListsOf(uid, id, c.Q("include_items") == "true"));
			});
		}

		// ---- sources ----

		static JsonObject NewSource(string provider, string name, string url, string color) => new JsonObject
		{
			["provider"] = provider, ["display_name"] = name, ["url"] = url, ["enabled"] = true, ["color"] = color,
			["last_synced_at"] = null, ["next_sync_at"] = null, ["last_effective_url"] = url, ["disabled_reason"] = null,
			["first_failed_at"] = null, ["last_error"] = null,
		};

		/// <summary>Stores a one-off event on the user's internal source (fields: start, end, title, …).</summary>
		public static JsonObject AddInternal(int uid, JsonObject fields) => Events.Add(uid, new JsonObject
		{
			["source_id"] = Internal(uid).Int("id"), ["external_id"] = null, ["recurrence_id"] = null, ["series_id"] = null,
			["title"] = null, ["description"] = "", ["location"] = "", ["all_day"] = false, ["annotation"] = Norm(null),
			["recurrence"] = null, ["reminders"] = new JsonArray(), ["_tzid"] = "Europe/Paris",
		}.Merge(fields));

		/// <summary>The user's internal source (created on first use).</summary>
		static JsonObject Internal(int uid) => Sources.Of(uid).FirstOrDefault(s => s.Str("provider") == "internal")
			?? Sources.Add(uid, NewSource("internal", "Mon agenda", null, "#4A90E2"));

		static JsonObject Feed(HttpContext c, JsonObject u, bool rotate)
		{
			if (rotate || u.Str("_feed_token") == null) u["_feed_token"] = Api.Token(16);
			string url = $"{c.Request.Scheme}://{c.Request.Host}/api/calendar/feed/{u.Str("_feed_token")}.ics";
			return new JsonObject { ["token"] = u.Str("_feed_token"), ["url"] = url, ["webcal_url"] = "webcal://" + url.Substring(url.IndexOf("://") + 3) };
		}

		// ---- events ----

		static DateTime Start(JsonObject e) => Api.Date(e.Str("start")) ?? DateTime.MinValue;
		static DateTime End(JsonObject e) => Api.Date(e.Str("end")) ?? Start(e);

		/// <summary>The occurrences a scope covers: the event alone, the whole series, or this and the following ones.</summary>
		static List<JsonObject> Targets(int uid, JsonObject ev, string scope)
		{
			if (ev["series_id"] == null || scope == null || scope == "single") return new List<JsonObject> { ev };
			return Events.Of(uid).Where(e => e.Int("series_id") == ev.Int("series_id") && (scope == "all" || Start(e) >= Start(ev))).ToList();
		}

		/// <summary>Cuts a series before ev: ev and the following ones get a new series id; the earlier ones end before ev.</summary>
		static void Split(int uid, JsonObject ev, List<JsonObject> following)
		{
			var earlier = Events.Of(uid).Where(e => e.Int("series_id") == ev.Int("series_id") && !following.Contains(e)).ToList();
			if (earlier.Count == 0) return;
			int sid = Db.NextId();
			foreach (var e in following) e["series_id"] = sid;
			foreach (var r in earlier.Select(e => e.Obj("recurrence")).Where(r => r != null))
			{
				r.Remove("count");
				r["until"] = Api.Iso(Start(ev).AddSeconds(-1));
			}
		}

		/// <summary>Makes ev the first occurrence of a new series following rule and stores the other occurrences.</summary>
		static void Expand(int uid, JsonObject ev, JsonObject rule)
		{
			if (rule == null) return;
			ev["series_id"] = Db.NextId();
			ev["recurrence"] = rule.DeepClone();
			ev["recurrence_id"] = ev.Str("start");
			var length = End(ev) - Start(ev);
			foreach (var s in Occurrences(Start(ev), rule, ev.Str("_tzid")).Skip(1))
			{
				var o = ev.DeepClone().AsObject();
				o.Remove("created_at");
				o["start"] = Api.Iso(s);
				o["recurrence_id"] = Api.Iso(s);
				o["end"] = Api.Iso(s + length);
				o["reminders"] = Api.List(Reminders(ev).OfType<JsonObject>().Where(r => r.Str("scope") != "single"));
				if (o.Obj("annotation")?.Obj("extra") is JsonObject x) x.Remove("override");
				Events.Add(uid, o);
			}
		}

		/// <summary>Starts of a recurrence (the first is start itself), computed in the event's time zone; open-ended series stop after a year.</summary>
		static List<DateTime> Occurrences(DateTime start, JsonObject rule, string tzid)
		{
			var tz = Zone(tzid);
			var local = TimeZoneInfo.ConvertTimeFromUtc(start, tz);
			int interval = Math.Max(1, rule.Int("interval", 1)), count = rule.Int("count");
			var until = Api.Date(rule.Str("until")) ?? start.AddYears(count > 0 ? 10 : 1);
			if (until.TimeOfDay == TimeSpan.Zero) until = until.AddDays(1).AddTicks(-1);
			int dow = ((int)local.DayOfWeek + 6) % 7;
			var days = (rule.Arr("by_week_day") ?? new JsonArray()).Select(d => d?.ToString() ?? "").Select(d => Array.IndexOf(WeekDays, d.Substring(Math.Max(0, d.Length - 2))))
				.Where(i => i >= 0).Distinct().OrderBy(i => i).ToList();
			if (days.Count == 0) days.Add(dow);
			var list = new List<DateTime> { start };
			for (int k = 0; k < 4000; k++)
			{
				IEnumerable<DateTime> next = rule.Str("frequency") switch
				{
					"DAILY" => new[] { local.AddDays(k * interval) },
					"WEEKLY" => days.Select(d => local.AddDays(k * 7 * interval - dow + d)),
					"MONTHLY" => new[] { local.AddMonths(k * interval) },
					"YEARLY" => new[] { local.AddYears(k * interval) },
					_ => null,
				};
				if (next == null) return list;
				foreach (var l in next.Where(l => l > local))
				{
					var utc = TimeZoneInfo.ConvertTimeToUtc(tz.IsInvalidTime(l) ? l.AddHours(1) : l, tz);
					if (utc > until || (count > 0 && list.Count >= count) || list.Count >= 1000) return list;
					list.Add(utc);
				}
			}
			return list;
		}

		static TimeZoneInfo Zone(string tzid) => tzid != null && TimeZoneInfo.TryFindSystemTimeZoneById(tzid, out var tz) ? tz : Api.Paris;

		static JsonArray Reminders(JsonObject e) => e.Arr("reminders") ?? (JsonArray)(e["reminders"] = new JsonArray());

		/// <summary>An event as the app reads it: ICS annotation merged with its annotation_source flags, has_todo_lists.</summary>
		static JsonObject Render(int uid, JsonObject ev)
		{
			var o = ev.DeepClone().AsObject();
			if (!IsInternal(ev))
			{
				var (occ, range, series) = NotesFor(uid, ev);
				// Without a note, the default the app makes itself (source colour, no energy, no tags): a null would leave
				// the app's cached annotation in place after a reset (CalendarItem.UpdateAnnotation).
				o["annotation"] = (occ ?? range ?? series)?["annotation"]?.DeepClone() ?? new JsonObject
				{
					["color"] = Sources.Find(ev.Int("source_id"))?.Str("color"), ["energy_planned_points"] = 0, ["energy_points"] = null, ["extra"] = null, ["tags"] = new JsonArray(),
				};
				o["annotation_source"] = new JsonObject
				{
					["has_series_base"] = series != null, ["has_range_override"] = range != null,
					["has_occurrence_override"] = occ != null, ["range_effective_from_utc"] = range?.Str("from_utc"),
				};
			}
			o["has_todo_lists"] = TodoEndpoints.ListsOf(uid, ev.Int("id"), false).Any();
			return o;
		}

		static bool IsInternal(JsonObject ev) => Sources.Find(ev.Int("source_id"))?.Str("provider") == "internal";

		// ---- annotations ----

		/// <summary>The annotation as stored: color, energies, tags as strings, extra (without its override when series-wide).</summary>
		static JsonObject Norm(JsonObject a, bool seriesWide = false)
		{
			var n = (a ?? new JsonObject()).Pick("color", "energy_planned_points", "energy_points", "extra");
			n["tags"] = Api.List(Tags(a));
			if (seriesWide) n.Obj("extra")?.Remove("override");
			return n;
		}

		static List<string> Tags(JsonObject a) => (a?.Arr("tags") ?? new JsonArray()).Where(t => t != null).Select(t => t.ToString()).ToList();

		static void Replace(JsonObject a, JsonObject value)
		{
			a.Clear();
			a.Merge(value);
		}

		static bool SameEvent(JsonObject note, JsonObject ev) => note.Int("source_id") == ev.Int("source_id") && note.Str("external_id") == ev.Str("external_id");

		/// <summary>The ICS notes that apply to an occurrence: its own, the latest range started at or before it, the series base.</summary>
		static (JsonObject, JsonObject, JsonObject) NotesFor(int uid, JsonObject ev)
		{
			var mine = Notes.Of(uid).Where(n => SameEvent(n, ev)).ToList();
			return (mine.LastOrDefault(n => n.Str("kind") == "occurrence" && n.Str("recurrence_id") == ev.Str("recurrence_id")),
				mine.Where(n => n.Str("kind") == "range" && Api.Date(n.Str("from_utc")) <= Start(ev)).OrderBy(n => Api.Date(n.Str("from_utc"))).LastOrDefault(),
				mine.LastOrDefault(n => n.Str("kind") == "series"));
		}

		/// <summary>The ICS note a scope writes (occurrence, range from this start, series); created from the current annotation when asked.</summary>
		static JsonObject Note(int uid, JsonObject ev, string scope, bool create)
		{
			var (occ, range, series) = NotesFor(uid, ev);
			var found = scope == "all" ? series : scope == "this_and_following" ? range : occ;
			if (found != null || !create) return found;
			var current = (occ ?? range ?? series)?.Obj("annotation");
			return Notes.Add(uid, new JsonObject
			{
				["kind"] = scope == "all" ? "series" : scope == "this_and_following" ? "range" : "occurrence",
				["source_id"] = ev.Int("source_id"), ["external_id"] = ev.Str("external_id"), ["recurrence_id"] = ev.Str("recurrence_id"),
				["from_utc"] = ev.Str("start"), ["annotation"] = Norm(current, scope != "single"),
			});
		}

		/// <summary>The annotation objects a change with this scope must edit (event rows for internal events, notes for ICS ones).</summary>
		static IEnumerable<JsonObject> ToEdit(int uid, JsonObject ev, string scope)
		{
			if (!IsInternal(ev)) return new[] { Note(uid, ev, ev["series_id"] == null ? "single" : scope, true).Obj("annotation") };
			return Targets(uid, ev, scope).Select(e => e.Obj("annotation") ?? (JsonObject)(e["annotation"] = Norm(null)));
		}

		/// <summary>Removes a deleted tag from every annotation of the user.</summary>
		public static void StripTag(int uid, string tagId)
		{
			foreach (var a in Events.Of(uid).Concat(Notes.Of(uid)).Select(r => r.Obj("annotation")).Where(a => a?.Arr("tags") != null))
				a["tags"] = Api.List(Tags(a).Where(t => t != tagId));
		}

		// ---- ICS import ----

		/// <summary>Fetches an ICS source and upserts its occurrences (ids kept per UID + recurrence id); errors go on the source.</summary>
		static async Task Sync(int uid, int sourceId)
		{
			string url, text = null, error = null;
			lock (Db.Lock) url = Sources.Find(sourceId)?.Str("url");
			if (url == null || Sources.Find(sourceId).Str("provider") == "internal") return;
			if (url.StartsWith("webcal://")) url = "https://" + url.Substring(9);
			try { text = await Api.Http.GetStringAsync(url); }
			catch (Exception e) { error = e.Message; }
			if (text != null && !text.Contains("BEGIN:VCALENDAR")) error = "not an ICS calendar";
			lock (Db.Lock)
			{
				var src = Sources.Find(sourceId);
				if (src == null) return;
				src["last_synced_at"] = Api.Now();
				src["last_effective_url"] = url;
				src["next_sync_at"] = Api.Iso(DateTime.UtcNow.AddHours(6));
				src["last_error"] = error;
				src["first_failed_at"] = error == null ? null : src.Str("first_failed_at") ?? Api.Now();
				if (error == null) Import(uid, sourceId, Parse(text));
			}
		}

		static void Import(int uid, int sourceId, List<JsonObject> vevents)
		{
			var old = Events.Of(uid).Where(e => e.Int("source_id") == sourceId).ToList();
			var wanted = new List<JsonObject>();
			foreach (var v in vevents.Where(v => v["recurrence_id"] == null))
			{
				var rule = v.Obj("_rule");
				v.Remove("_rule");
				var length = End(v) - Start(v);
				int? sid = rule == null ? null : old.FirstOrDefault(e => e.Str("external_id") == v.Str("external_id") && e["series_id"] != null)?.Int("series_id") ?? Db.NextId();
				var exdates = v.Arr("_exdates")?.Select(x => x.ToString()).ToHashSet() ?? new HashSet<string>();
				foreach (var s in rule == null ? new List<DateTime> { Start(v) } : Occurrences(Start(v), rule, v.Str("_tzid")))
				{
					if (exdates.Contains(Api.Iso(s))) continue;
					var o = v.DeepClone().AsObject();
					o["start"] = Api.Iso(s);
					o["end"] = Api.Iso(s + length);
					o["series_id"] = sid;
					o["recurrence_id"] = rule == null ? null : Api.Iso(s);
					o["recurrence"] = rule?.DeepClone();
					wanted.Add(o);
				}
			}
			foreach (var x in vevents.Where(v => v["recurrence_id"] != null))
			{
				var master = wanted.FirstOrDefault(w => w.Str("external_id") == x.Str("external_id") && w.Str("recurrence_id") == x.Str("recurrence_id"));
				wanted.Remove(master);
				x["series_id"] = master?["series_id"]?.DeepClone();
				x["recurrence"] = master?["recurrence"]?.DeepClone();
				wanted.Add(x);
			}
			foreach (var w in wanted)
			{
				w.Remove("_exdates");
				w.Remove("_rule");
				w["source_id"] = sourceId;
				var e = old.FirstOrDefault(e => e.Str("external_id") == w.Str("external_id") && e.Str("recurrence_id") == w.Str("recurrence_id"));
				if (e == null) Events.Add(uid, w);
				else { old.Remove(e); e.Merge(w)["updated_at"] = Api.Now(); }
			}
			foreach (var e in old) Events.Rows.Remove(e);
		}

		/// <summary>VEVENTs of an ICS text: UID, SUMMARY, DTSTART/DTEND (UTC, TZID or all-day), LOCATION, DESCRIPTION, RRULE, EXDATE, RECURRENCE-ID.</summary>
		static List<JsonObject> Parse(string ics)
		{
			var list = new List<JsonObject>();
			JsonObject v = null;
			int nested = 0;
			foreach (string line in ics.Replace("\r\n", "\n").Replace("\n ", "").Replace("\n\t", "").Split('\n'))
			{
				int colon = line.IndexOf(':');
				if (colon < 0) continue;
				string[] head = line.Substring(0, colon).Split(';');
				string name = head[0].ToUpperInvariant(), value = line.Substring(colon + 1).Trim();
				string tzid = head.FirstOrDefault(p => p.StartsWith("TZID="))?.Substring(5).Trim('"');
				if (name == "BEGIN" && value == "VEVENT") v = new JsonObject { ["recurrence_id"] = null, ["reminders"] = new JsonArray(), ["all_day"] = false, ["_tzid"] = tzid ?? "Europe/Paris" };
				else if (v == null) continue;
				else if (name == "BEGIN") nested++;
				else if (nested > 0) { if (name == "END") nested--; }
				else if (name == "END" && value == "VEVENT") { if (v.Has("start")) { if (!v.Has("end")) v["end"] = v.Str("start"); list.Add(v); } v = null; }
				else if (name == "UID") v["external_id"] = value;
				else if (name == "SUMMARY") v["title"] = Unescape(value);
				else if (name == "LOCATION") v["location"] = Unescape(value);
				else if (name == "DESCRIPTION") v["description"] = Unescape(value);
				else if (name == "DTSTART" || name == "DTEND" || name == "RECURRENCE-ID")
				{
					var d = IcsParse(value, tzid);
					if (d == null) continue;
					v[name == "DTSTART" ? "start" : name == "DTEND" ? "end" : "recurrence_id"] = Api.Iso(d.Value);
					if (name == "DTSTART") { v["all_day"] = value.Length == 8; if (tzid != null) v["_tzid"] = tzid; }
				}
				else if (name == "EXDATE")
				{
					var ex = v.Arr("_exdates") ?? (JsonArray)(v["_exdates"] = new JsonArray());
					foreach (var d in value.Split(',').Select(x => IcsParse(x, tzid)).Where(d => d != null)) ex.Add(Api.Iso(d.Value));
				}
				else if (name == "RRULE")
				{
					var p = value.Split(';').Select(x => x.Split('=')).Where(x => x.Length == 2).ToDictionary(x => x[0].ToUpperInvariant(), x => x[1]);
					var rule = new JsonObject { ["frequency"] = p.GetValueOrDefault("FREQ") };
					if (p.TryGetValue("INTERVAL", out var i)) rule["interval"] = int.Parse(i);
					if (p.TryGetValue("COUNT", out var n)) rule["count"] = int.Parse(n);
					if (p.TryGetValue("UNTIL", out var u) && IcsParse(u, tzid) is DateTime ud) rule["until"] = Api.Iso(ud);
					if (p.TryGetValue("BYDAY", out var days)) rule["by_week_day"] = Api.List(days.Split(',').Select(d => d.Substring(Math.Max(0, d.Length - 2))));
					v["_rule"] = rule;
				}
			}
			return list;
		}

		/// <summary>20250101T090000Z (UTC), 20250101T090000 (in TZID, else Paris), 20250101 (local midnight) → UTC.</summary>
		static DateTime? IcsParse(string s, string tzid)
		{
			s = s.Trim();
			if (!DateTime.TryParseExact(s.TrimEnd('Z'), new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return null;
			if (s.EndsWith("Z")) return DateTime.SpecifyKind(d, DateTimeKind.Utc);
			var tz = Zone(tzid);
			return TimeZoneInfo.ConvertTimeToUtc(tz.IsInvalidTime(d) ? d.AddHours(1) : d, tz);
		}

		static string IcsDate(DateTime d) => d.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'");
		static string IcsText(string s) => (s ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\n", "\\n");
		static string Unescape(string s) => s.Replace("\\n", "\n").Replace("\\N", "\n").Replace("\\,", ",").Replace("\\;", ";").Replace("\\\\", "\\");
	}
}
