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
		static DateTime Monday => DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
		static readonly System.Globalization.CultureInfo French = new System.Globalization.CultureInfo("fr-FR");
		static int Lea => Account("lea@campus.example").Int("id");

		/// <summary>Stores an event of lea's agenda on the server (local start, length in hours; all day when hours is 0).</summary>
		static JsonObject Seed(string title, DateTime start, double hours = 1, JsonObject annotation = null)
		{
			DateTime end = hours == 0 ? start.AddDays(1) : start.AddHours(hours);
			lock (Db.Lock) return CalendarEndpoints.AddInternal(Account("lea@campus.example").Int("id"), new JsonObject
			{
				["title"] = title, ["start"] = Api.Iso(start), ["end"] = Api.Iso(end), ["all_day"] = hours == 0,
				["annotation"] = annotation ?? new JsonObject { ["color"] = null, ["energy_planned_points"] = 0, ["energy_points"] = null, ["extra"] = null, ["tags"] = new JsonArray() },
			});
		}

		/// <summary>Stores a weekly series of count occurrences on the server, the first at start.</summary>
		static void SeedWeekly(string title, DateTime start, int count)
		{
			int series;
			lock (Db.Lock) series = Db.NextId();
			for (int i = 0; i < count; i++)
			{
				JsonObject e = Seed(title, start.AddDays(7 * i));
				lock (Db.Lock) { e["series_id"] = series; e["recurrence"] = new JsonObject { ["frequency"] = "WEEKLY", ["count"] = count }; e["recurrence_id"] = e.Str("start"); }
			}
		}

		/// <summary>lea's events of that title on the server, in start order.</summary>
		static List<JsonObject> Stored(string title)
		{
			lock (Db.Lock) return Db.T("calendar_events").Of(Lea).Where(e => e.Str("title") == title).OrderBy(e => e.Str("start")).Select(e => (JsonObject)e.DeepClone()).ToList();
		}

		static DateTime Start(JsonObject e) => Api.Date(e.Str("start")).Value.ToLocalTime();

		/// <summary>Taps the date field and picks the day in the calendar popup.</summary>
		static void PickDate(FieldLabeledDate field, DateTime day)
		{
			Click(field.input, "m_datePickerButton");
			var calendar = Popup<App.Calendar.PopupCalendar>();
			Field<CustomDatePicker.CalendarController>(calendar, "_calendarCtrl").SelectDate(day);
			Click(calendar, "_validButton");
		}

		static void Energy(Component popup, string field, int value) => Field<Slider>(Field<InputEnergy>(popup, field), "_slider").value = value;

		/// <summary>Logs lea in, taps the Agenda tab and waits for its first fetch.</summary>
		static MenuAgenda Agenda()
		{
			Home();
			App.menuManager.visibleNavBar.SelectNavBarElem(NavBar.NavBarElemType.Agenda);
			MenuAgenda agenda = Shown<MenuAgenda>();
			EngineHost.RunFrames(10);
			return agenda;
		}

		static AgendaContainer Page(MenuAgenda agenda) => Field<AgendaContainer>(agenda, "_agenda");

		static void Tab(MenuAgenda agenda, Period period) => Click(Field<ScrollBase>(agenda, "_periodTab").GetElem(period.ToString()), "_button");

		/// <summary>Titles of the blocs the agenda's page shows (all-day ones included).</summary>
		static string[] Blocs(MenuAgenda agenda) => Page(agenda).GetComponentsInChildren<AgendaBloc>().Select(b => Text(b, "_labelSummary")).OrderBy(t => t).ToArray();

		/// <summary>Runs the loop until the agenda's page shows a bloc of that title, and returns it.</summary>
		static AgendaBloc Bloc(MenuAgenda agenda, string title)
		{
			AgendaBloc found = null;
			Assert.True(EngineHost.RunUntil(() => (found = Page(agenda).GetComponentsInChildren<AgendaBloc>().FirstOrDefault(b => Text(b, "_labelSummary") == title)) != null, 10), title + " not shown; shown: " + string.Join(", ", Blocs(agenda)));
			return found;
		}

		/// <summary>A finger's press and release on the object.</summary>
		static void Tap(Component target)
		{
			var press = new PointerEventData(EventSystem.current);
			ExecuteEvents.Execute<IPointerDownHandler>(target.gameObject, press, ExecuteEvents.pointerDownHandler);
			ExecuteEvents.Execute<IPointerUpHandler>(target.gameObject, press, ExecuteEvents.pointerUpHandler);
		}

		/// <summary>Taps the event's bloc: its detail popup opens.</summary>
		static PopupAgendaShowEvent Open(MenuAgenda agenda, string title)
		{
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
			PopupChoice choice = Popup<PopupChoice>();
			choice.GetComponentsInChildren<SkinnedToggleRadio>().First(r => r.label.text == label).toggle.isOn = true;
			if (choice != null && Field<Button>(choice, "_validButton").gameObject.activeSelf) Click(choice, "_validButton");
		}

		static void Confirm() => Click(Popup<PopupConfirm>(), "_validButton");

		/// <summary>Runs the loop until the popup is gone.</summary>
		static void Closed(Popup popup) => Assert.True(EngineHost.RunUntil(() => popup == null, 10), popup?.GetType().Name + " stays open");

		[Fact]
		public void J26_Browse_DayWeekMonthYear_FromTheTabsAndTheWeekHeader()
		{
			Seed("Cours", Monday.AddDays(1).AddHours(10));
			Seed("Férié", Monday.AddDays(3), hours: 0);
			MenuAgenda agenda = Agenda();
			Assert.Equal(DateTime.Today.ToString("D", French), Text(agenda, "_title"));

			Tab(agenda, Period.Week);
			Assert.Equal($"{Monday:dd/MM/yyyy} - {Monday.AddDays(6):dd/MM/yyyy}", Text(agenda, "_title"));
			Bloc(agenda, "Férié");
			Assert.Equal(new[] { "Cours", "Férié" }, Blocs(agenda));
			var days = Field<List<TextMeshProUGUI>>(agenda, "_weekDayList");
			Assert.Equal(Enumerable.Range(0, 7).Select(i => Monday.AddDays(i).Day.ToString()), days.Select(d => d.text));
			Assert.True(Field<List<GameObject>>(agenda, "_weekDayTodayMarkers")[(DateTime.Today - Monday).Days].activeSelf);

			Field<List<Button>>(agenda, "_weekDayButtons")[1].onClick.Invoke();
			Assert.Equal(Monday.AddDays(1).ToString("D", French), Text(agenda, "_title"));
			Assert.Equal(new[] { "Cours" }, Blocs(agenda));
			Click(agenda, "_next");
			Click(agenda, "_next");
			Bloc(agenda, "Férié");
			Assert.Equal(new[] { "Férié" }, Blocs(agenda));

			DateTime thursday = Monday.AddDays(3);
			Tab(agenda, Period.Year);
			Assert.Equal(thursday.Year.ToString(), Text(agenda, "_title"));
			AgendaYearMonthMini mini = null;
			Assert.True(EngineHost.RunUntil(() => (mini = Page(agenda).GetComponentsInChildren<AgendaYearMonthMini>().FirstOrDefault(m => Text(m, "_monthLabel") == thursday.ToString("MMMM"))) != null, 5));
			Click(mini, "_button");
			Assert.Equal(thursday.ToString("MMMM yyyy", French), Text(agenda, "_title"));
			AgendaMonthCell cell = null;
			Assert.True(EngineHost.RunUntil(() => (cell = Page(agenda).GetComponentsInChildren<AgendaMonthCell>().FirstOrDefault(c => c.GetComponentsInChildren<AgendaMonthEventLine>().Any(l => Text(l, "_label") == "Férié"))) != null, 5));
			Assert.EndsWith(thursday.Day.ToString(), Text(cell, "_dayLabel"));
			Click(agenda, "_prev");
			Assert.Equal(thursday.AddMonths(-1).ToString("MMMM yyyy", French), Text(agenda, "_title"));
			lock (Db.Lock) Assert.Equal(2, Db.T("calendar_events").Of(Lea).Count());
		}

		[Fact]
		public void J27_Create_AsksForATitle_ThenSavesTimedAndAllDayEvents()
		{
			MenuAgenda agenda = Agenda();
			Click(agenda, "_next");
			Click(agenda, "_add");
			PopupAgendaEvent popup = Popup<PopupAgendaEvent>();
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
		public void J28_Edit_RenamesAndMovesAnEvent_AndASeriesForAll_ButNotWithoutATitle()
		{
			Seed("Cours", DateTime.Today.AddHours(10));
			SeedWeekly("Yoga", DateTime.Today.AddHours(18), 3);
			MenuAgenda agenda = Agenda();
			PopupAgendaShowEvent show = Open(agenda, "Cours");
			Assert.Equal("10:00 - 11:00", Text(show, "_timesLabel"));
			Click(show, "_editButton");
			PopupAgendaEvent popup = Popup<PopupAgendaEvent>();
			Type(popup, "_title", "");
			Click(popup, "_okButton");
			Assert.Equal(L.Get("PopupCalendarEvent_Error_MissingName"), Text(popup, "_errorLabel"));
			Type(popup, "_title", "Cours de maths");
			PickDate(Field<FieldLabeledDate>(popup, "_fieldDate"), DateTime.Today.AddDays(2));
			Click(popup, "_okButton");
			Closed(popup);
			Assert.Equal(DateTime.Today.AddDays(2).AddHours(10), Start(Stored("Cours de maths").Single()));
			Assert.True(EngineHost.RunUntil(() => !Blocs(agenda).Contains("Cours de maths"), 5));

			popup = Edit(agenda, "Yoga");
			Type(popup, "_title", "Yoga doux");
			Click(popup, "_okButton");
			Choose(L.Get("PopupCalendarEvent_RepeatChoice_All"));
			Closed(popup);
			Assert.Equal(3, Stored("Yoga doux").Count);
			Bloc(agenda, "Yoga doux");
			Click(agenda, "_next");
			Click(agenda, "_next");
			Bloc(agenda, "Cours de maths");
		}

		[Fact]
		public void J29_Delete_AfterConfirmOnly_AndAnOccurrenceWithTheFollowingOnes()
		{
			Seed("Cours", DateTime.Today.AddHours(10));
			SeedWeekly("Yoga", DateTime.Today.AddDays(-7).AddHours(18), 3);
			MenuAgenda agenda = Agenda();
			PopupAgendaEvent popup = Edit(agenda, "Cours");
			Click(popup, "_deleteButton");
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
			Choose(L.Get("PopupCalendarEvent_RepeatChoice_ThisAndFollowing"));
			Closed(popup);
			Assert.Equal(DateTime.Today.AddDays(-7).AddHours(18), Start(Stored("Yoga").Single()));
			Assert.True(EngineHost.RunUntil(() => Blocs(agenda).Length == 0, 5));
		}

		/// <summary>Taps the editor's reminder choice and picks that row.</summary>
		static void Remind(PopupAgendaEvent popup, string label, string minutes = null)
		{
			var section = Field<ReminderSectionView>(popup, "_reminderSection");
			Click(Field<SkinnedInputChoice>(section, "_reminderChoice"), "_button");
			Choose(L.Get(label));
			if (minutes != null) Field<SkinnedInputFieldLabel>(section, "_minutesInput").inputField.text = minutes;
		}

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
			Remind(popup, "PopupCalendarEvent_Reminder_None");
			Click(popup, "_okButton");
			Closed(popup);
			Assert.Empty(Reminders("Dentiste"));
			Refreshed("Dentiste");
			Assert.False(Field<GameObject>(Open(agenda, "Dentiste"), "_remindersSection").activeSelf);
		}
	}
}
