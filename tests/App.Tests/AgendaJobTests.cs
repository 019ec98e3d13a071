/*
 * Drives the agenda screen end to end against the in-process server. Each test first writes lea's
 * events, sources or tags straight into the server tables under Db.Lock. It then opens the agenda
 * through Agenda() and works the screen's named fields with Click, Type and the popup helpers.
 * Results are checked twice: on screen and in the stored rows, which Stored and Source read back
 * as deep clones. Screen updates after an action can land frames later, so checks on them go
 * through EngineHost.RunUntil with a limit rather than being read at once. Bloc, Open, Edit and
 * Choose chain together: find an event's block, tap it, then answer the repeat-choice prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using App.Managers;
using App.Menus;
using App.Popups;
using App.UI;
using ExternalTools.App.Menus;
using ExternalTools.LangManager;
using Server;
using Server.Endpoints;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Host.Program;
using Period = CalendarManager.Period;

namespace App.Tests
{
	/// <summary>
	/// The agenda jobs (J26–J37), each run from the Agenda tab of the navigation bar against the in-process server:
	/// the screen's own buttons, tabs and fields, results checked on screen and on the server.
	/// </summary>
	public class AgendaJobTests : JobTest
	{
		/// <summary>
		/// Goes back to the Monday of the current week, with weeks starting on Monday. Sunday has
		/// DayOfWeek 0, so (0+6)%7 = 6 days back; Wednesday has 3, so (3+6)%7 = 2 days back; Monday
		/// itself gives 0.
		/// </summary>
		static DateTime Monday => DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
		/// <summary>
		/// The agenda's titles are compared against dates formatted in this culture, e.g. the long
		/// date "D" in the day view.
		/// </summary>
		static readonly System.Globalization.CultureInfo French = new System.Globalization.CultureInfo("fr-FR");
		/// <summary>
		/// Looks the account up each time it is read, so every test resolves lea's id against its
		/// own seeded data.
		/// </summary>
		static int Lea => Account("lea@campus.example").Int("id");

		/// <summary>Stores an event of lea's agenda on the server (local start, length in hours; all day when hours is 0).</summary>
		static JsonObject Seed(string title, DateTime start, double hours = 1, JsonObject annotation = null)
		{
			// An all-day event (hours 0) ends exactly one day after its start. Otherwise the
			// length is added in hours, e.g. 1.5 gives a 90-minute event.
			DateTime end = hours == 0 ? start.AddDays(1) : start.AddHours(hours);
			// Writes through the endpoint's internal add under the database lock. When no
			// annotation is given, the event gets a neutral one: no color, zero planned energy, no
			// tags.
			lock (Db.Lock) return CalendarEndpoints.AddInternal(Lea, new JsonObject
			{
				["title"] = title, ["start"] = Api.Iso(start), ["end"] = Api.Iso(end), ["all_day"] = hours == 0,
				["annotation"] = annotation ?? new JsonObject { ["color"] = null, ["energy_planned_points"] = 0, ["energy_points"] = null, ["extra"] = null, ["tags"] = new JsonArray() },
			});
		}

		/// <summary>Stores a weekly series of count occurrences on the server, the first at start.</summary>
		static void SeedWeekly(string title, DateTime start, int count)
		{
			// One id is taken for the whole series, so every occurrence shares it.
			int series;
			lock (Db.Lock) series = Db.NextId();
			for (int i = 0; i < count; i++)
			{
				// Occurrences are seven days apart. With count 3 starting at start, they fall on
				// start, start+7 days and start+14 days.
				JsonObject e = Seed(title, start.AddDays(7 * i));
				// Each occurrence gets the shared series id, a WEEKLY rule with the same count,
				// and its own start as recurrence id. This is what lets the editor offer "all" or
				// "this and following" on it.
				lock (Db.Lock) { e["series_id"] = series; e["recurrence"] = new JsonObject { ["frequency"] = "WEEKLY", ["count"] = count }; e["recurrence_id"] = e.Str("start"); }
			}
		}

		/// <summary>lea's events of that title on the server, in start order.</summary>
		static List<JsonObject> Stored(string title)
		{
			// Clones under the lock so callers can read the rows after the lock is released. The
			// order comes from comparing the start strings.
			lock (Db.Lock) return Db.T("calendar_events").Of(Lea).Where(e => e.Str("title") == title).OrderBy(e => e.Str("start")).Select(e => (JsonObject)e.DeepClone()).ToList();
		}

		/// <summary>
		/// Parses the stored start and converts it to local time, so it compares directly with
		/// DateTime.Today-based values. Value throws when the start does not parse.
		/// </summary>
		static DateTime Start(JsonObject e) => Api.Date(e.Str("start")).Value.ToLocalTime();

		/// <summary>Taps the date field and picks the day in the calendar popup.</summary>
		static void PickDate(FieldLabeledDate field, DateTime day)
		{
			// Opens the calendar popup from the date field's picker button, selects the day in its
			// controller, and validates it. Without the final validation, the field keeps its old
			// date.
			Click(field.input, "m_datePickerButton");
			var calendar = Popup<App.Calendar.PopupCalendar>();
			Field<CustomDatePicker.CalendarController>(calendar, "_calendarCtrl").SelectDate(day);
			Click(calendar, "_validButton");
		}

		/// <summary>
		/// Sets the slider inside the named energy input, e.g. -3 for a draining event or 2 for a
		/// restoring one.
		/// </summary>
		static void Energy(Component popup, string field, int value) => Field<Slider>(Field<InputEnergy>(popup, field), "_slider").value = value;

		/// <summary>Logs lea in and taps the Agenda tab of the navigation bar.</summary>
		static MenuAgenda Agenda()
		{
			Home();
			// Selects the Agenda tab the way a tap on the navigation bar would, then waits for the
			// MenuAgenda to be shown.
			App.menuManager.visibleNavBar.SelectNavBarElem(NavBar.NavBarElemType.Agenda);
			MenuAgenda agenda = Shown<MenuAgenda>();
			// Gives the menu ten frames to build its page before tests start reading blocs.
			EngineHost.RunFrames(10);
			return agenda;
		}

		static AgendaContainer Page(MenuAgenda agenda) => Field<AgendaContainer>(agenda, "_agenda");

		/// <summary>
		/// The period tab elements are looked up by the enum's name, e.g. "Week" for Period.Week.
		/// </summary>
		static void Tab(MenuAgenda agenda, Period period) => Click(Field<ScrollBase>(agenda, "_periodTab").GetElem(period.ToString()), "_button");

		/// <summary>Titles of the blocs the agenda's page shows (all-day ones included).</summary>
		static string[] Blocs(MenuAgenda agenda) => Page(agenda).GetComponentsInChildren<AgendaBloc>().Select(b => Text(b, "_labelSummary")).OrderBy(t => t).ToArray();

		/// <summary>Runs the loop until the agenda's page shows a bloc of that title, and returns it.</summary>
		static AgendaBloc Bloc(MenuAgenda agenda, string title)
		{
			AgendaBloc found = null;
			// The lambda keeps the matching bloc in found as a side effect. On timeout, the
			// message lists every title that was shown, to show what the page held instead.
			Assert.True(EngineHost.RunUntil(() => (found = Page(agenda).GetComponentsInChildren<AgendaBloc>().FirstOrDefault(b => Text(b, "_labelSummary") == title)) != null, 10), title + " not shown; shown: " + string.Join(", ", Blocs(agenda)));
			return found;
		}

		/// <summary>A finger's press and release on the object.</summary>
		static void Tap(Component target)
		{
			// One pointer event is used for both down and up, so the press and the release land on
			// the same object, as a single tap would.
			var press = new PointerEventData(EventSystem.current);
			ExecuteEvents.Execute<IPointerDownHandler>(target.gameObject, press, ExecuteEvents.pointerDownHandler);
			ExecuteEvents.Execute<IPointerUpHandler>(target.gameObject, press, ExecuteEvents.pointerUpHandler);
		}

		/// <summary>Taps the event's bloc: its detail popup opens.</summary>
		static PopupAgendaShowEvent Open(MenuAgenda agenda, string title)
		{
			// The tap goes to the bloc's slideable button through pointer handlers rather than a
			// button click.
			Tap(Field<SlideableButton>(Bloc(agenda, title), "_slideableBtn"));
			return Popup<PopupAgendaShowEvent>();
		}

		/// <summary>Taps the event's bloc, then Edit: the editor opens.</summary>
		static PopupAgendaEvent Edit(MenuAgenda agenda, string title)
		{
			Click(Open(agenda, title), "_editButton");
			return Popup<PopupAgendaEvent>();
		}

		/// <summary>Picks the row of that label in the choice popup on top (and validates it when it asks).</summary>
		static void Choose(string label)
		{
			// Picks the row by its visible label text, so callers pass localized strings through
			// L.Get.
			PopupChoice choice = Popup<PopupChoice>();
			choice.GetComponentsInChildren<SkinnedToggleRadio>().First(r => r.label.text == label).toggle.isOn = true;
			// Some choice popups act as soon as a row is picked. Others show a validate button,
			// which is only clicked when it is active.
			if (choice != null && Field<Button>(choice, "_validButton").gameObject.activeSelf) Click(choice, "_validButton");
		}

		static void Confirm() => Click(Popup<PopupConfirm>(), "_validButton");

		/// <summary>Runs the loop until the popup is gone.</summary>
		static void Closed(Popup popup) => Assert.True(EngineHost.RunUntil(() => popup == null, 10), popup?.GetType().Name + " stays open");

		[Fact]
		public void J26_Browse_DayWeekMonthYear_FromTheTabsAndTheWeekHeader()
		{
			// Tuesday of this week at 10:00, timed, plus an all-day event on Thursday.
			Seed("Cours", Monday.AddDays(1).AddHours(10));
			Seed("Férié", Monday.AddDays(3), hours: 0);
			MenuAgenda agenda = Agenda();
			// The agenda opens on today in day view, titled with today's long French date.
			Assert.Equal(DateTime.Today.ToString("D", French), Text(agenda, "_title"));

			Tab(agenda, Period.Week);
			// The week view title spans Monday to Sunday, e.g. "05/02/2024 - 11/02/2024" for a
			// week starting 5 February.
			Assert.Equal($"{Monday:dd/MM/yyyy} - {Monday.AddDays(6):dd/MM/yyyy}", Text(agenda, "_title"));
			// Waits for the all-day bloc first, so the events have loaded before the full list is
			// compared.
			Bloc(agenda, "Férié");
			Assert.Equal(new[] { "Cours", "Férié" }, Blocs(agenda));
			var days = Field<List<TextMeshProUGUI>>(agenda, "_weekDayList");
			Assert.Equal(Enumerable.Range(0, 7).Select(i => Monday.AddDays(i).Day.ToString()), days.Select(d => d.text));
			// The today marker is indexed by days since Monday, e.g. index 2 on a Wednesday.
			Assert.True(Field<List<GameObject>>(agenda, "_weekDayTodayMarkers")[(DateTime.Today - Monday).Days].activeSelf);

			// Index 1 is Tuesday's header button. Tapping it switches to the day view of Tuesday,
			// where only the timed event shows.
			Field<List<Button>>(agenda, "_weekDayButtons")[1].onClick.Invoke();
			Assert.Equal(Monday.AddDays(1).ToString("D", French), Text(agenda, "_title"));
			Assert.Equal(new[] { "Cours" }, Blocs(agenda));
			// Two steps forward from Tuesday reach Thursday, the all-day event's day.
			Click(agenda, "_next");
			Click(agenda, "_next");
			Bloc(agenda, "Férié");
			Assert.Equal(new[] { "Férié" }, Blocs(agenda));

			DateTime thursday = Monday.AddDays(3);
			Tab(agenda, Period.Year);
			Assert.Equal(thursday.Year.ToString(), Text(agenda, "_title"));
			AgendaYearMonthMini mini = null;
			// Waits for the mini month of Thursday's month in the year grid and taps it to open
			// that month.
			Assert.True(EngineHost.RunUntil(() => (mini = Page(agenda).GetComponentsInChildren<AgendaYearMonthMini>().FirstOrDefault(m => Text(m, "_monthLabel") == thursday.ToString("MMMM"))) != null, 5));
			Click(mini, "_button");
			Assert.Equal(thursday.ToString("MMMM yyyy", French), Text(agenda, "_title"));
			AgendaMonthCell cell = null;
			Assert.True(EngineHost.RunUntil(() => (cell = Page(agenda).GetComponentsInChildren<AgendaMonthCell>().FirstOrDefault(c => c.GetComponentsInChildren<AgendaMonthEventLine>().Any(l => Text(l, "_label") == "Férié"))) != null, 5));
			// The day cell holding the all-day line ends with Thursday's day number.
			Assert.EndsWith(thursday.Day.ToString(), Text(cell, "_dayLabel"));
			// In month view, prev steps back one whole month.
			Click(agenda, "_prev");
			Assert.Equal(thursday.AddMonths(-1).ToString("MMMM yyyy", French), Text(agenda, "_title"));
			// Browsing neither added nor removed any stored event.
			lock (Db.Lock) Assert.Equal(2, Db.T("calendar_events").Of(Lea).Count());
		}

		[Fact]
		public void J26_MonthAndYearTabs_OnlyWithTheirFeatureFlags()
		{
			// Turning the year-view feature flag off in the startup payload removes the Year tab.
			// Only Day, Week and Month remain.
			lock (Db.Lock) Db.Seed.Obj("startup").Obj("features")["agenda_year_view"] = false;
			MenuAgenda agenda = Agenda();
			Assert.Equal(new[] { "Day", "Week", "Month" }, Field<ScrollBase>(agenda, "_periodTab").GetComponentsInChildren<ScrollBaseElem>().Select(e => e.id));
		}

		[Fact]
		public void J27_Create_AsksForATitle_ThenSavesTimedAndAllDayEvents()
		{
			MenuAgenda agenda = Agenda();
			Click(agenda, "_next");
			Click(agenda, "_add");
			PopupAgendaEvent popup = Popup<PopupAgendaEvent>();
			// Saving without a title keeps the popup open with the missing-name error.
			Click(popup, "_okButton");
			Assert.Equal(L.Get("PopupCalendarEvent_Error_MissingName"), Text(popup, "_errorLabel"));
			Type(popup, "_title", "Réunion");
			Type(popup, "_location", "Salle 3");
			Energy(popup, "_plannedEnergy", -3);
			Click(popup, "_okButton");
			Closed(popup);
			Assert.Equal("Salle 3", Text(Bloc(agenda, "Réunion"), "_labelLocation"));

			Click(agenda, "_add");
			popup = Popup<PopupAgendaEvent>();
			Type(popup, "_title", "Sortie");
			// With the all-day toggle on, the stored event has all_day true; the timed one has
			// false.
			Field<SkinnedToggleIcon>(popup, "_allDayToggle").toggle.isOn = true;
			Click(popup, "_okButton");
			Closed(popup);
			Bloc(agenda, "Sortie");
			JsonObject meeting = Stored("Réunion").Single(), outing = Stored("Sortie").Single();
			Assert.Equal(DateTime.Today.AddDays(1).AddHours(8), Start(meeting));
			Assert.Equal(-3, meeting.Obj("annotation").Int("energy_planned_points"));
			Assert.False(meeting.Bool("all_day"));
			Assert.True(outing.Bool("all_day"));
		}

		[Fact]
		public void J28_Edit_RenamesAndMovesAnEvent_ASeriesForAll_AndAnnotatesAnOutsideEvent_ButNotWithoutATitle()
		{
			// Three kinds of events: a one-off today at 10:00, a three-week series starting today
			// at 18:00, and an event of an ICS source at 14:00.
			Seed("Cours", DateTime.Today.AddHours(10));
			SeedWeekly("Yoga", DateTime.Today.AddHours(18), 3);
			int ics = SeedSource("Université", "https://127.0.0.1/univ.ics");
			// The outside event is added directly with its source id and external id, as a sync of
			// that source would store it.
			lock (Db.Lock) Db.T("calendar_events").Add(Lea, new JsonObject
			{
				["source_id"] = ics, ["external_id"] = "amphi@campus", ["recurrence_id"] = null, ["series_id"] = null, ["recurrence"] = null, ["title"] = "Amphi", ["description"] = "",
				["location"] = "", ["all_day"] = false, ["start"] = Api.Iso(DateTime.Today.AddHours(14)), ["end"] = Api.Iso(DateTime.Today.AddHours(16)), ["reminders"] = new JsonArray(),
			});
			MenuAgenda agenda = Agenda();
			PopupAgendaShowEvent show = Open(agenda, "Cours");
			Assert.Equal("10:00 - 11:00", Text(show, "_timesLabel"));
			Click(show, "_editButton");
			PopupAgendaEvent popup = Popup<PopupAgendaEvent>();
			// Clearing the title must block saving with the same error as on creation.
			Type(popup, "_title", "");
			Click(popup, "_okButton");
			Assert.Equal(L.Get("PopupCalendarEvent_Error_MissingName"), Text(popup, "_errorLabel"));
			Type(popup, "_title", "Cours de maths");
			// Moving the event to two days ahead keeps its 10:00 time. The next check therefore
			// expects today+2 at 10:00.
			PickDate(Field<FieldLabeledDate>(popup, "_fieldDate"), DateTime.Today.AddDays(2));
			Click(popup, "_okButton");
			Closed(popup);
			Assert.Equal(DateTime.Today.AddDays(2).AddHours(10), Start(Stored("Cours de maths").Single()));
			// Once moved away, the event leaves today's day view.
			Assert.True(EngineHost.RunUntil(() => !Blocs(agenda).Contains("Cours de maths"), 5));

			popup = Edit(agenda, "Yoga");
			Type(popup, "_title", "Yoga doux");
			Click(popup, "_okButton");
			// Choosing "all" for the series renames all three stored occurrences.
			Choose(L.Get("PopupCalendarEvent_RepeatChoice_All"));
			Closed(popup);
			Assert.Equal(3, Stored("Yoga doux").Count);
			Bloc(agenda, "Yoga doux");

			// An event of an outside calendar keeps its own data: the change is an annotation, which Reset drops.
			popup = Edit(agenda, "Amphi");
			Type(popup, "_title", "Amphi B");
			Click(popup, "_okButton");
			Closed(popup);
			Bloc(agenda, "Amphi B");
			// The new title is stored as an override inside the annotation's extra data, not on
			// the event itself.
			lock (Db.Lock) Assert.Equal("Amphi B", Db.T("calendar_annotations").Of(Lea).Single().Obj("annotation").Obj("extra").Obj("override").Str("title"));
			Assert.Equal("Amphi", Stored("Amphi").Single().Str("title"));
			// Waits until the agenda's items know of the override before editing again, so the
			// editor offers Reset.
			Assert.True(EngineHost.RunUntil(() => App.calendarManager.allItems.Any(i => i.annotationSource?.hasOccurrenceOverride == true), 5));
			popup = Edit(agenda, "Amphi B");
			// Reset removes lea's annotation row and the event shows its source title again.
			Click(popup, "_resetButton");
			Closed(popup);
			Bloc(agenda, "Amphi");
			lock (Db.Lock) Assert.Empty(Db.T("calendar_annotations").Of(Lea));
			// Two steps forward reach the day the renamed course was moved to.
			Click(agenda, "_next");
			Click(agenda, "_next");
			Bloc(agenda, "Cours de maths");
		}

		[Fact]
		public void J29_Delete_AfterConfirmOnly_AndAnOccurrenceWithTheFollowingOnes()
		{
			Seed("Cours", DateTime.Today.AddHours(10));
			// The series starts a week ago, so its occurrences fall last week, today and next
			// week.
			SeedWeekly("Yoga", DateTime.Today.AddDays(-7).AddHours(18), 3);
			MenuAgenda agenda = Agenda();
			PopupAgendaEvent popup = Edit(agenda, "Cours");
			Click(popup, "_deleteButton");
			// Cancelling the confirmation leaves the event stored.
			Click(Popup<PopupConfirm>(), "_cancelButton");
			Assert.Single(Stored("Cours"));
			Click(popup, "_deleteButton");
			Confirm();
			Closed(popup);
			Assert.Empty(Stored("Cours"));
			Assert.True(EngineHost.RunUntil(() => !Blocs(agenda).Contains("Cours"), 5));

			popup = Edit(agenda, "Yoga");
			Click(popup, "_deleteButton");
			Confirm();
			// Deleting today's occurrence "and following" removes today's and next week's. Only
			// last week's occurrence stays.
			Choose(L.Get("PopupCalendarEvent_RepeatChoice_ThisAndFollowing"));
			Closed(popup);
			Assert.Equal(DateTime.Today.AddDays(-7).AddHours(18), Start(Stored("Yoga").Single()));
			// Both of today's events are gone, so the day view shows no bloc.
			Assert.True(EngineHost.RunUntil(() => Blocs(agenda).Length == 0, 5));
		}

		/// <summary>Taps the editor's reminder choice and picks that row.</summary>
		static void Remind(PopupAgendaEvent popup, string label, string minutes = null)
		{
			var section = Field<ReminderSectionView>(popup, "_reminderSection");
			Click(Field<SkinnedInputChoice>(section, "_reminderChoice"), "_button");
			Choose(L.Get(label));
			// The custom minutes are typed into the reminder section's input after the custom row
			// is chosen.
			if (minutes != null) Field<SkinnedInputFieldLabel>(section, "_minutesInput").inputField.text = minutes;
		}

		/// <summary>
		/// Reads the offsets of the single stored event with that title, e.g. { 60 } for a one-hour
		/// reminder.
		/// </summary>
		static int[] Reminders(string title) => Stored(title).Single().Arr("reminders").Select(r => Api.ToInt(r["offset_minutes"])).ToArray();

		/// <summary>Runs the loop until the agenda's copy of the event has these reminders (the refresh after saving).</summary>
		static void Refreshed(string title, params int[] minutes) => Assert.True(EngineHost.RunUntil(() =>
			App.calendarManager.GetItemFromId(Stored(title).Single().Str("id"))?.reminders?.Select(r => r.offsetMinutes).SequenceEqual(minutes) == true, 10), title + ": reminders not refreshed");

		[Fact]
		public void J30_Reminders_SavedAsSet_OnCreateAndOnEachEditAtOnce()
		{
			MenuAgenda agenda = Agenda();
			Click(agenda, "_next");
			Click(agenda, "_add");
			PopupAgendaEvent popup = Popup<PopupAgendaEvent>();
			Type(popup, "_title", "Dentiste");
			Remind(popup, "PopupCalendarEvent_Reminder_1h");
			Click(popup, "_okButton");
			Closed(popup);
			Assert.Equal(new[] { 60 }, Reminders("Dentiste"));
			Refreshed("Dentiste", 60);

			PopupAgendaShowEvent show = Open(agenda, "Dentiste");
			// The detail popup shows the chosen reminder by its localized label.
			Assert.Equal(L.Get("PopupCalendarEvent_Reminder_1h"), Text(show, "_reminderLabel"));
			Click(show, "_editButton");
			popup = Popup<PopupAgendaEvent>();
			Remind(popup, "PopupCalendarEvent_Reminder_Custom", "45");
			Click(popup, "_okButton");
			Closed(popup);
			Assert.Equal(new[] { 45 }, Reminders("Dentiste"));
			Refreshed("Dentiste", 45);

			// A custom entry that is not a positive number keeps the minutes shown (45): nothing changes.
			popup = Edit(agenda, "Dentiste");
			Remind(popup, "PopupCalendarEvent_Reminder_Custom", "-5");
			Click(popup, "_okButton");
			Closed(popup);
			Assert.Equal(new[] { 45 }, Reminders("Dentiste"));

			popup = Edit(agenda, "Dentiste");
			// Choosing "none" stores an empty reminder list, and the detail popup then hides its
			// reminders section.
			Remind(popup, "PopupCalendarEvent_Reminder_None");
			Click(popup, "_okButton");
			Closed(popup);
			Assert.Empty(Reminders("Dentiste"));
			Refreshed("Dentiste");
			Assert.False(Field<GameObject>(Open(agenda, "Dentiste"), "_remindersSection").activeSelf);
		}

		/// <summary>An ICS calendar of one-hour events (title, local start; weekly when a count is given).</summary>
		static string Ics(params (string title, DateTime start, int weekly)[] events) => "BEGIN:VCALENDAR\r\nVERSION:2.0\r\n" + string.Concat(events.Select(e =>
			$"BEGIN:VEVENT\r\nUID:{e.title}@campus\r\nDTSTART:{e.start.ToUniversalTime():yyyyMMdd'T'HHmmss'Z'}\r\nDTEND:{e.start.AddHours(1).ToUniversalTime():yyyyMMdd'T'HHmmss'Z'}\r\n"
			+ (e.weekly > 0 ? $"RRULE:FREQ=WEEKLY;COUNT={e.weekly}\r\n" : "") + $"SUMMARY:{e.title}\r\nEND:VEVENT\r\n")) + "END:VCALENDAR\r\n";

		/// <summary>
		/// Returns a deep clone of lea's first source with that display name, or null when there is
		/// none.
		/// </summary>
		static JsonObject Source(string name) { lock (Db.Lock) return (JsonObject)Db.T("calendar_sources").Of(Lea).FirstOrDefault(s => s.Str("display_name") == name)?.DeepClone(); }

		/// <summary>Agenda → parameters → sources: the sources popup.</summary>
		static PopupAgendaSources Sources(MenuAgenda agenda)
		{
			Click(agenda, "_param");
			Click(Popup<PopupAgendaParam>(), "_sourcesButton");
			return Popup<PopupAgendaSources>();
		}

		[Fact]
		public void J31_AddCalendar_ByWebcalUrlAndByStudentNumber_NotHttpNorALetter()
		{
			// Serves two ICS files over HTTPS: one with a one-off "Amphi" and a three-week "TD"
			// series, the other with a one-off "Partiel".
			using var https = new HttpsFile("text/calendar", ("/univ.ics", Ics(("Amphi", DateTime.Today.AddHours(12), 0), ("TD", DateTime.Today.AddDays(1).AddHours(9), 3))),
				("/ade.ics", Ics(("Partiel", DateTime.Today.AddHours(15), 0))));
			lock (Db.Lock) Db.Seed.Obj("startup").Obj("mobile")["ade_project_id"] = https.Url + "/ade.ics?resources=<RESOURCE_ID>&firstDate=<YYYY-MM-DD>&lastDate=<YYYY-MM-DD>";
			MenuAgenda agenda = Agenda();
			Click(Sources(agenda), "_addButton");
			PopupAddAgendaSource add = Popup<PopupAddAgendaSource>();
			Type(add, "_inputName", "Université");
			// Substring(5) drops the leading "https" from the served address, so the same host and
			// path are tried under the http scheme. The add button stays disabled for that scheme.
			Type(add, "_inputUrl", "http" + https.Url.Substring(5) + "/univ.ics");
			Assert.False(Field<Button>(add, "_addButton").interactable);
			// Clicking the disabled button anyway stores no source.
			Click(add, "_addButton");
			Assert.Null(Source("Université"));
			// The same address under the webcal scheme is accepted.
			Type(add, "_inputUrl", "webcal" + https.Url.Substring(5) + "/univ.ics");
			Assert.True(Field<Button>(add, "_addButton").interactable);
			Click(add, "_addButton");
			Closed(add);
			Assert.Equal(L.Get("PopupAddCalendarSource_Body"), Text(Popup<PopupInfo>(), "_body"));
			Assert.Null(Source("Université").Str("last_error"));
			// The RRULE's count of 3 gives three stored TD events after the source is added.
			Assert.Equal(3, Stored("TD").Count);
			Bloc(agenda, "Amphi");

			Popup<PopupInfo>().ClosePopup();
			PopupAgendaSources sources = Popup<PopupAgendaSources>();
			Click(sources, "_addButton");
			add = Popup<PopupAddAgendaSource>();
			Field<Toggle>(add, "_modeAde").isOn = true;
			// ADE mode fills in a name by itself. It is read here to find the stored source later.
			string name = Field<TMP_InputField>(add, "_inputName").text;
			// A student number with a letter is refused with the format error; digits only pass.
			Type(add, "_inputStudentId", "12a45");
			Click(add, "_addButton");
			Assert.Equal(L.Get("PopupAddAgendaSource_AdeError_Format"), Text(add, "_adeErrorLabel"));
			Type(add, "_inputStudentId", "12345");
			Click(add, "_addButton");
			Closed(add);
			Popup<PopupInfo>();
			// The academic year starts in August. In March of year Y it is Y-1, so the range runs
			// from Y-1-08-01 to Y-09-01.
			int year = DateTime.Today.Month >= 8 ? DateTime.Today.Year : DateTime.Today.Year - 1;
			Assert.Equal($"{https.Url}/ade.ics?resources=12345&firstDate={year}-08-01&lastDate={year + 1}-09-01", Source(name).Str("url"));
			Bloc(agenda, "Partiel");
			// Both sources are listed, each name followed by its "(ics)" provider.
			Assert.Equal(new[] { "Université (ics)", name + " (ics)" }, sources.GetComponentsInChildren<CalendarSourceView>().Select(v => Text(v, "_nameLabel")));
		}

		/// <summary>Stores an ICS source of lea's on the server (failing since yesterday when an error is given).</summary>
		static int SeedSource(string name, string url, string error = null)
		{
			// A failing source gets its error and a first failure time one day back.
			lock (Db.Lock) return Db.T("calendar_sources").Add(Lea, new JsonObject
			{
				["provider"] = "ics", ["display_name"] = name, ["url"] = url, ["enabled"] = true, ["color"] = "#2E7D32", ["last_effective_url"] = url,
				["disabled_reason"] = null, ["last_error"] = error, ["first_failed_at"] = error == null ? null : Api.Iso(DateTime.UtcNow.AddDays(-1)),
			}).Int("id");
		}

		/// <summary>Runs the loop until the sources popup lists a row of that name, and returns it.</summary>
		static CalendarSourceView Row(PopupAgendaSources sources, string name)
		{
			CalendarSourceView row = null;
			// SingleOrDefault also makes the wait fail if the same name is listed twice.
			Assert.True(EngineHost.RunUntil(() => (row = sources.GetComponentsInChildren<CalendarSourceView>().SingleOrDefault(v => v.source.displayName == name)) != null, 5), name + " not listed");
			return row;
		}

		[Fact]
		public void J32_Sources_SyncRenameDisable_ArchiveOnlyAFailingOne_AndDelete()
		{
			using var https = new HttpsFile("text/calendar", ("/club.ics", Ics(("Match", DateTime.Today.AddHours(16), 0))));
			SeedSource("Club", https.Url + "/club.ics");
			SeedSource("Ancien", https.Url + "/gone.ics", "404 Not Found");
			MenuAgenda agenda = Agenda();
			PopupAgendaSources sources = Sources(agenda);
			// A source without an error shows no archive button.
			Assert.False(Field<Button>(Row(sources, "Club"), "_archiveButton").gameObject.activeSelf);
			// The failing source's label is formatted with the count 1.
			Assert.Equal(string.Format(L.Get("CalendarSourceView_Failing"), 1), Text(Row(sources, "Ancien"), "_enabledLabel"));

			Click(Row(sources, "Club"), "_syncButton");
			Assert.Equal(L.Get("PopupSyncCalendarSource_Body"), Text(Popup<PopupInfo>(), "_body"));
			Bloc(agenda, "Match");
			Popup<PopupInfo>().ClosePopup();

			// The sources popup is looked up again after the info popup closes.
			Click(Row(Popup<PopupAgendaSources>(), "Club"), "_editButton");
			PopupAddAgendaSource edit = Popup<PopupAddAgendaSource>();
			Type(edit, "_inputName", "Club de foot");
			// The edit popup reuses the add button to save. Disabling the source hides its events
			// from the agenda.
			Field<Toggle>(edit, "_enableToggle").isOn = false;
			Click(edit, "_addButton");
			Assert.Equal(L.Get("PopupUpdateCalendarSource_Body"), Text(Popup<PopupInfo>(), "_body"));
			// Reads enabled with true as the fallback, so a missing field would fail the check.
			Assert.False(Source("Club de foot").Bool("enabled", true));
			Assert.True(EngineHost.RunUntil(() => Blocs(agenda).Length == 0, 5));
			Popup<PopupInfo>().ClosePopup();

			Click(Row(Popup<PopupAgendaSources>(), "Ancien"), "_archiveButton");
			Confirm();
			// Once archived, the row hides its archive button, and the server marks the source
			// with the user_archived reason.
			Assert.True(EngineHost.RunUntil(() => !Field<Button>(Row(sources, "Ancien"), "_archiveButton").gameObject.activeSelf, 5));
			Assert.Equal("user_archived", Source("Ancien").Str("disabled_reason"));

			Click(Row(sources, "Club de foot"), "_deleteButton");
			Confirm();
			// Deleting a source also removes its events.
			Assert.True(EngineHost.RunUntil(() => Source("Club de foot") == null, 5));
			Assert.Empty(Stored("Match"));
			// Two frames let the list drop the deleted row before it is read.
			EngineHost.RunFrames(2);
			Assert.Equal(new[] { "Ancien" }, sources.GetComponentsInChildren<CalendarSourceView>().Select(v => v.source.displayName));
		}

		[Fact]
		public void J33_Feed_ShowsTheAddress_CopiesIt_AndANewOneOnlyAfterConfirm()
		{
			MenuAgenda agenda = Agenda();
			Click(agenda, "_param");
			Click(Popup<PopupAgendaParam>(), "_subscriptionButton");
			PopupAgendaSubscription feed = Popup<PopupAgendaSubscription>();
			string first = Answer(feed, "_urlLabel");
			// The feed address is the server URL, the feed path and the account's feed token,
			// ending in .ics.
			Assert.Equal(Url + "/api/calendar/feed/" + Account("lea@campus.example").Str("_feed_token") + ".ics", first);
			Click(feed, "_copyButton");
			Assert.Equal(first, GUIUtility.systemCopyBuffer);

			// Cancelling the regenerate confirmation keeps the same address. Confirming replaces
			// it with one built from the new token.
			Click(feed, "_regenerateButton");
			Click(Popup<PopupConfirm>(), "_cancelButton");
			Assert.Equal(first, Text(feed, "_urlLabel"));
			Click(feed, "_regenerateButton");
			Confirm();
			Assert.True(EngineHost.RunUntil(() => Text(feed, "_urlLabel") != first, 5));
			Assert.EndsWith("/" + Account("lea@campus.example").Str("_feed_token") + ".ics", Text(feed, "_urlLabel"));
		}

		/// <summary>Stores a tag category of lea's with its tags (label, energy) on the server; returns the tag ids.</summary>
		static string[] SeedTags(string category, params (string label, int energy)[] tags)
		{
			lock (Db.Lock)
			{
				// The category's slug is its name in lower case, e.g. "études" for "Études".
				int cat = Db.T("tag_categories").Add(Lea, new JsonObject { ["name"] = category, ["slug"] = category.ToLowerInvariant(), ["description"] = "" }).Int("id");
				// Tag ids come back in the order the tags are given, so index 0 is the first tag.
				return tags.Select(t => Db.T("tags").Add(Lea, new JsonObject { ["category_id"] = cat, ["label"] = t.label, ["color"] = "#FFB300", ["energy_points"] = t.energy }).Str("id")).ToArray();
			}
		}

		/// <summary>
		/// An annotation holding just these tag ids, with zero planned energy.
		/// </summary>
		static JsonObject Tagged(params string[] tags) => new JsonObject { ["color"] = "#1E88E5", ["energy_planned_points"] = 0, ["energy_points"] = null, ["extra"] = null, ["tags"] = Api.List(tags) };

		static string[] Tags(JsonObject e) => e.Obj("annotation").Arr("tags").Select(t => t.ToString()).ToArray();

		/// <summary>Agenda → parameters → search: types the keyword and searches; the results popup.</summary>
		static PopupAgendaEventGroup Search(PopupAgendaEventSearch search, string keyword)
		{
			Type(search, "_keyword", keyword);
			Click(search, "_searchButton");
			Closed(search);
			return Popup<PopupAgendaEventGroup>();
		}

		[Fact]
		public void J34_Search_FindsByKeyword_ThenTagsAndDeletesTheSelection()
		{
			string[] tags = SeedTags("Études", ("Exam", 0), ("Projet", 0));
			Seed("Cours de maths", DateTime.Today.AddDays(1).AddHours(10), annotation: Tagged(tags[0]));
			Seed("Cours d'anglais", DateTime.Today.AddDays(2).AddHours(10));
			Seed("Sport", DateTime.Today.AddDays(3).AddHours(10));
			MenuAgenda agenda = Agenda();
			Click(agenda, "_param");
			Click(Popup<PopupAgendaParam>(), "_searchButton");
			// A keyword with no match shows the empty feedback and leaves removal disabled.
			PopupAgendaEventGroup group = Search(Popup<PopupAgendaEventSearch>(), "piscine");
			Assert.True(Field<GameObject>(group, "_noEventFoundFeedback").activeSelf);
			Assert.False(Field<Button>(group, "_removeActionButton").interactable);

			Click(group, "_searchButton");
			// "cours" finds both course titles; the sport event is not among the results.
			group = Search(Popup<PopupAgendaEventSearch>(), "cours");
			AgendaEventSelectable[] found = group.GetComponentsInChildren<AgendaEventSelectable>();
			Assert.Equal(new[] { "Cours d'anglais", "Cours de maths" }, found.Select(f => Text(f, "_labelSummary")).OrderBy(t => t));
			Field<Toggle>(group, "_selectAllToggle").isOn = true;
			Click(group, "_tagActionButton");
			PopupGroupedTags grouped = Popup<PopupGroupedTags>();
			// Tag rows are labelled "category / tag". Selecting Projet adds it to every selected
			// event.
			Field<Toggle>(grouped.GetComponentsInChildren<TagViewTogglePartial>().Single(v => Text(v, "_label") == "Études / Projet"), "_toggle").isOn = true;
			Click(grouped, "_validButton");
			// The English course gains only Projet. The maths course keeps Exam and gains Projet,
			// so its tags equal both seeded ids in order.
			Assert.True(EngineHost.RunUntil(() => Tags(Stored("Cours d'anglais").Single()).SequenceEqual(new[] { tags[1] }), 5));
			Assert.Equal(tags, Tags(Stored("Cours de maths").Single()));

			// Removing the selection after confirmation deletes both found events; the unmatched
			// one stays.
			Click(group, "_removeActionButton");
			Confirm();
			Assert.True(EngineHost.RunUntil(() => Field<GameObject>(group, "_noEventFoundFeedback").activeSelf, 5));
			Assert.Empty(Stored("Cours de maths").Concat(Stored("Cours d'anglais")));
			Assert.Single(Stored("Sport"));
		}

		[Fact]
		public void J35_Tags_NewCategoryAndTagShowAtOnce_NoNamelessCategoryNorTwinTag_AndADeletedTagLeavesEvents()
		{
			string exam = SeedTags("Études", ("Exam", -2))[0];
			Seed("Partiel", DateTime.Today.AddDays(1).AddHours(9), annotation: Tagged(exam));
			MenuAgenda agenda = Agenda();
			Click(agenda, "_param");
			Click(Popup<PopupAgendaParam>(), "_tagsButton");
			PopupTagCategories categories = Popup<PopupTagCategories>();
			Click(categories, "_addCatButton");
			PopupEditTagCategory newCategory = Popup<PopupEditTagCategory>();
			// A category without a name is refused with the empty-name error.
			Click(newCategory, "_okButton");
			Assert.Equal(L.Get("PopupEditTagCategory_Error_Empty"), Text(newCategory, "_errorLabel"));
			Type(newCategory, "_inputName", "Loisirs");
			Click(newCategory, "_okButton");
			Closed(newCategory);
			lock (Db.Lock) Assert.Equal(new[] { "Études", "Loisirs" }, Db.T("tag_categories").Of(Lea).Select(c => c.Str("name")));
			TagCategoryView[] views = Field<List<TagCategoryView>>(categories, "_views").ToArray();
			Assert.Equal(2, views.Length);

			// views[1] is the new category, since categories are listed in creation order.
			Click(views[1], "_addTagButton");
			PopupEditTag newTag = Popup<PopupEditTag>();
			Type(newTag, "_label", "Sport");
			Energy(newTag, "_energy", 2);
			Click(newTag, "_okButton");
			Closed(newTag);
			Assert.True(EngineHost.RunUntil(() => views[1].GetComponentsInChildren<TagView>().Any(v => Text(v, "_label") == "Sport"), 5));
			// The new tag stores the energy set on its slider, 2.
			lock (Db.Lock) Assert.Equal(2, Db.T("tags").Of(Lea).Single(t => t.Str("label") == "Sport").Int("energy_points"));

			Click(views[0], "_addTagButton");
			newTag = Popup<PopupEditTag>();
			Type(newTag, "_label", "Exam");
			// A label that already exists in the category is refused with the duplicate error.
			Click(newTag, "_okButton");
			Assert.Equal(L.Get("PopupEditTag_Error_Already"), Text(newTag, "_errorLabel"));
			newTag.ClosePopup();

			Click(views[0].GetComponentsInChildren<TagView>().Single(v => Text(v, "_label") == "Exam"), "_editButton");
			PopupEditTag edit = Popup<PopupEditTag>();
			Click(edit, "_deleteButton");
			Confirm();
			Closed(edit);
			// Deleting the tag removes it from the event's annotation while the event itself stays
			// stored.
			Assert.Empty(Tags(Stored("Partiel").Single()));
			Assert.Empty(views[0].GetComponentsInChildren<TagView>());
		}

		/// <summary>
		/// An annotation with a planned energy and, when given, a thumb kept in its extra data.
		/// </summary>
		static JsonObject Planned(int energy, string thumb = null) => new JsonObject { ["color"] = "#1E88E5", ["energy_planned_points"] = energy, ["energy_points"] = null,
			["extra"] = thumb == null ? null : new JsonObject { ["thumb"] = thumb }, ["tags"] = new JsonArray() };

		[Fact]
		public void J36_EveningMoodCheck_FromItsCode_ThumbsTheDaysFinishedEvents_KeepingTheirAnnotation()
		{
			string exam = SeedTags("Études", ("Exam", -1))[0];
			JsonObject annotation = Planned(-2);
			annotation["tags"] = new JsonArray(exam);
			Seed("Cours", DateTime.Today.AddDays(-1).AddHours(10), annotation: annotation);
			Seed("TD", DateTime.Today.AddDays(-1).AddHours(14));
			// Déjeuner already has an "up" thumb, so the check leaves it out.
			Seed("Déjeuner", DateTime.Today.AddDays(-1).AddHours(12), annotation: Planned(0, "up"));
			MenuAgenda agenda = Agenda();
			// Steps back to yesterday, the day of the seeded events, before typing the popup's
			// code.
			Click(agenda, "_prev");
			EngineHost.Type("daymoodcheck\n");
			PopupDayMoodCheck check = Popup<PopupDayMoodCheck>();
			var rows = check.GetComponentsInChildren<App.Views.AgendaEventThumbRow>();
			// Only yesterday's events without a thumb are listed: Cours and TD.
			Assert.Equal(new[] { "Cours", "TD" }, rows.Select(r => Text(r, "_titleLabel")));
			Click(rows[0].thumbsDisplay, "_thumbUpButton");
			Click(rows[1].thumbsDisplay, "_thumbDownButton");
			// Each thumb is saved into the event's annotation extra as "up" or "down".
			Assert.True(EngineHost.RunUntil(() => Stored("TD").Single().Obj("annotation").Obj("extra")?.Str("thumb") == "down", 5));
			Assert.True(EngineHost.RunUntil(() => Stored("Cours").Single().Obj("annotation").Obj("extra")?.Str("thumb") == "up", 5));
			JsonObject course = Stored("Cours").Single().Obj("annotation");
			// Thumbing keeps the rest of the annotation: its color, planned energy and tags.
			Assert.Equal(("#1E88E5", -2), (course.Str("color"), course.Int("energy_planned_points")));
			Assert.Equal(new[] { exam }, Tags(Stored("Cours").Single()));
			// With both rows thumbed, the subtitle's count reads 0.
			Assert.Equal(L.Get("PopupDayMoodCheck_Subtitle").Replace("%COUNT%", "0"), Text(check, "_subtitle"));
		}

		[Fact]
		public void J37_EnergyGraph_DayAndWeek_StepAtEachEventEnd_SkippingEventsWithoutEnergy()
		{
			// Cours 9:00–10:00 costs 3, Pause has zero energy and is skipped, and Sport
			// 16:01–17:01 gives 2.
			Seed("Cours", DateTime.Today.AddHours(9), annotation: Planned(-3));
			Seed("Pause", DateTime.Today.AddHours(12), annotation: Planned(0));
			Seed("Sport", DateTime.Today.AddHours(16).AddMinutes(1), annotation: Planned(2));
			MenuAgenda agenda = Agenda();
			// Waits for the last event's bloc, so the graph is built from all three.
			Bloc(agenda, "Sport");
			Click(agenda, "_energyBtn");
			PopupGraphEnergy graph = Popup<PopupGraphEnergy>();
			List<Vector2> day = Field<List<Vector2>>(Field<EnergyGraphView>(graph, "_graph"), "_values");
			// The day curve starts at 20 and steps at each event's end. At 10:00 it is 20-3 = 17,
			// and it stays 17 at 17:00 because Sport ends at 17:01. At 18:00 it is 17+2 = 19,
			// which holds until 24:00. The day gives 25 hourly points, 0 through 24.
			Assert.Equal(new[] { 20f, 17f, 17f, 19f, 19f }, new[] { 9, 10, 17, 18, 24 }.Select(h => day.Single(p => p.x == h).y));
			Assert.Equal(25, day.Count);
			// Tapping the graph's own button closes the popup.
			Click(Field<EnergyGraphView>(graph, "_graph"), "_button");
			Closed(graph);

			Tab(agenda, Period.Week);
			Click(agenda, "_energyBtn");
			graph = Popup<PopupGraphEnergy>();
			List<Vector2> week = Field<List<Vector2>>(Field<EnergyGraphView>(graph, "_graph"), "_values");
			// The week curve starts at x 0 with the value 140 and falls to 137 after the course.
			Assert.Equal((0f, 140f), (week[0].x, week[0].y));
			Assert.Equal(137f, week.Min(p => p.y));
			// Hours from Monday 00:00 to today at 18:00. On a Wednesday this is 2×24+18 = 66, so
			// sportStep-6 is today at noon.
			double sportStep = (DateTime.Today.AddHours(18) - DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7))).TotalHours;
			// The value is still 137 at noon today and 139 at 18:00, after Sport's +2.
			Assert.Equal((137f, 139f), (week.Single(p => p.x == sportStep - 6).y, week.Single(p => p.x == sportStep).y));
			Assert.Equal(139f, week.Last().y);
			// The week's last point is at 168 hours (seven days) and keeps the value 139.
			Assert.Equal(168f, week.Last().x);
			graph.ClosePopup();
			Tab(agenda, Period.Month);
			Click(agenda, "_energyBtn");
			// The month tab also opens the energy graph popup.
			Popup<PopupGraphEnergy>();
		}
	}
}
