/*
 * Drives the wellbeing widgets (timer, energy, garden, activity report and consent) end to end,
 * each test starting from a fresh login on Home, opening its tile on the Widgets tab and acting
 * through the screen's own controls. Server data is seeded or read under Db.Lock through Lea,
 * Energy, CostlyEvent and GardenDays, and results are checked on screen, in the server's stored
 * account or in PlayerPrefs. The helpers Duration, Input, Shows and GardenStage wrap the repeated
 * timer wheel turns and visibility checks.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using App.Menus;
using App.Popups;
using App.UI;
using App.Wellness;
using ExternalTools.App.Menus;
using ExternalTools.LangManager;
using Server;
using Server.Endpoints;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Host.Program;

namespace App.Tests
{
	/// <summary>
	/// The timer, energy, garden, activity report and consent jobs (J42–J49), each from its tile of the Widgets tab
	/// against the in-process server, driven through the screens' own buttons, sliders and wheels; each change seen on
	/// screen at once and where it is kept (the server, or the device's PlayerPrefs for the timer).
	/// </summary>
	public class WellbeingJobTests : JobTest
	{
		/// <summary>
		/// Home also closes the day's mood popup, so the Widgets tab can be reached with no popup
		/// in the way.
		/// </summary>
		static T FromHome<T>(MenuHomeViewAssets.EViewType type) where T : Menu { Home(); return Widget<T>(type); }

		/// <summary>
		/// The seeded account every test here works on, looked up under the store's lock.
		/// </summary>
		static JsonObject Lea() { lock (Db.Lock) return Accounts.Find("lea@campus.example"); }
		/// <summary>
		/// Returns a deep clone, so assertions read a snapshot the server cannot change while the
		/// test reads it.
		/// </summary>
		static JsonObject Energy() { lock (Db.Lock) return (JsonObject)Lea().Obj("energy_settings").DeepClone(); }

		/// <summary>An event of lea's that started a minute ago and costs energy points.</summary>
		static void CostlyEvent(int points)
		{
			// Starting a minute ago keeps the event on today and already under way, so its cost
			// counts as spent today.
			DateTime start = DateTime.UtcNow.AddMinutes(-1);
			// The cost is stored as negative planned points, so CostlyEvent(12) writes -12; the
			// tags array is given empty.
			lock (Db.Lock) CalendarEndpoints.AddInternal(Lea().Int("id"), new JsonObject { ["title"] = "TD", ["start"] = Api.Iso(start), ["end"] = Api.Iso(start.AddHours(1)), ["annotation"] = new JsonObject { ["energy_planned_points"] = -points, ["tags"] = new JsonArray() } });
		}

		/// <summary>Lea's energy spent today (an event) and an event's list with two tasks, one done: energy 100, tasks 50.</summary>
		static void GardenDays()
		{
			// The 12 points spent give the energy criterion its score; the expected garden score
			// further down depends on it.
			CostlyEvent(12);
			int uid = Lea().Int("id");
			lock (Db.Lock)
			{
				// A second event, also under way today, which the to-do list below is tied to
				// through calendar_event_id.
				DateTime start = DateTime.UtcNow.AddMinutes(-1);
				int ev = CalendarEndpoints.AddInternal(uid, new JsonObject { ["title"] = "Partiel", ["start"] = Api.Iso(start), ["end"] = Api.Iso(start.AddHours(1)) }).Int("id");
				// One of the list's two items is done, so the task completion ratio is 1 / 2 = 50
				// %; each item takes a new id from Db.NextId.
				Db.T("todo_lists").Add(uid, new JsonObject
				{
					["title"] = "Révisions", ["calendar_event_id"] = ev, ["position"] = 0, ["is_important"] = false,
					["items"] = new JsonArray(new JsonObject { ["id"] = Db.NextId(), ["title"] = "Fiches", ["is_done"] = true, ["position"] = 0 }, new JsonObject { ["id"] = Db.NextId(), ["title"] = "Annales", ["is_done"] = false, ["position"] = 1 }),
				});
			}
		}

		/// <summary>
		/// Exactly one of the four stage roots is expected to be active; Single throws if none or
		/// several are.
		/// </summary>
		static int GardenStage(MenuWidgetMyGarden garden) => Enumerable.Range(1, 4).Single(i => Shows(garden, "_stage" + i + "Root"));

		/// <summary>Opens the duration's wheels, turns them to the minutes and seconds (hours at 0) and validates.</summary>
		static void Duration(MenuWidgetTimeTimer timer, int minutes, int seconds)
		{
			// Opens the rolling-wheel popup from the timer's duration field.
			Click(Field<FieldLabeledTime>(timer, "_timeInput"), "_openButton");
			var wheels = Popup<PopupRollingTimer>();
			// Lets the popup's wheels lay out before their positions are set.
			EngineHost.RunFrames(2);
			// Until a wheel's own scroll event, it still eases toward its opening value by a share that
			// grows with the frame time, as under a finger's first drag frame: the turn is held a frame.
			for (int frame = 0; frame < 2; frame++)
			{
				// A normalized position of 1 is the top of a wheel, read as 0, so the hours stay
				// at 0.
				Field<ScrollRect>(wheels, "_hourScroll").verticalNormalizedPosition = 1;
				// Position 1 - minutes / 59 maps 0..59 onto 1..0; for 30 seconds the seconds wheel
				// gets 1 - 30/59 ≈ 0.49.
				Field<ScrollRect>(wheels, "_minuteScroll").verticalNormalizedPosition = 1 - minutes / 59f;
				Field<ScrollRect>(wheels, "_secondScroll").verticalNormalizedPosition = 1 - seconds / 59f;
				EngineHost.RunFrames(1);
			}
			// Lets the wheels settle on their values before validating.
			EngineHost.RunFrames(2);
			Click(wheels, "_validButton");
			// The duration is only applied once the picker has closed, so the caller's next step
			// waits for it.
			Assert.True(EngineHost.RunUntil(() => App.popupManager.topPopup == null, 5));
		}

		/// <summary>
		/// The field's current duration, in seconds.
		/// </summary>
		static float Input(MenuWidgetTimeTimer timer) => Field<FieldLabeledTime>(timer, "_timeInput").timeInSecond;
		/// <summary>
		/// Tests the GameObject's own active flag, not whether its parents are active too.
		/// </summary>
		static bool Shows(Component screen, string go) => Field<GameObject>(screen, go).activeSelf;

		[Fact]
		public void Timer_RunsTheDurationPicked_PausesEnds_AndOffersItAgain()
		{
			var timer = FromHome<MenuWidgetTimeTimer>(MenuHomeViewAssets.EViewType.TimeTimer);
			VisualTimer dial = Field<VisualTimer>(timer, "_visualTimer");
			Assert.False(dial.isRunning);
			Duration(timer, 0, 3);
			Assert.Equal(3, Input(timer));
			Assert.Equal("<mspace=0.7em>00:00:03</mspace>", dial.timerLabel.text);

			// Start stores the end time in PlayerPrefs, so a running timer can be found again from
			// the device.
			Click(timer, "_startButton");
			Assert.True(dial.isRunning);
			Assert.True(PlayerPrefs.HasKey("timer_end_utc"));
			// A first click pauses and keeps the remaining seconds; the second click resumes, and
			// the 3 s run ends within the 5 s wait.
			Click(timer, "_pauseButton");
			Assert.True(Shows(timer, "_visualPause"));
			Assert.True(PlayerPrefs.HasKey("timer_paused_s"));
			Click(timer, "_pauseButton");
			Assert.True(EngineHost.RunUntil(() => Shows(timer, "_visualFinish"), 5));
			Assert.False(PlayerPrefs.HasKey("timer_end_utc"));
			Click(timer, "_finishDismissButton");
			// After dismissing the end screen, the last duration stays offered in the field.
			Assert.Equal(3, Input(timer));

			Duration(timer, 1, 30);
			Click(timer, "_startButton");
			var picks = Field<Button[]>(timer, "_quickPickButtons");
			// The quick picks list the last durations newest first; with only two used, the third
			// button stays hidden.
			Assert.Equal(new[] { "1:30", "3 s" }, Field<TMPro.TextMeshProUGUI[]>(timer, "_quickPickLabels").Take(2).Select(l => l.text));
			Assert.False(picks[2].gameObject.activeSelf);
			picks[1].onClick.Invoke(); // while it runs: ignored
			Assert.True(dial.isRunning);
			Click(timer, "_stopButton");
			// Stop restores the field to the duration that was running, 90 s for 1:30.
			Assert.Equal(90, Input(timer));
			picks[1].onClick.Invoke();
			Assert.Equal(3, Input(timer));
			// The stored list matches the labels: 90 s from the last run, then 3 s.
			Assert.Equal(new[] { 90f, 3f }, MenuWidgetTimeTimer.ParseLastDurations(PlayerPrefs.GetString("timer_last_durs")));
		}

		[Fact]
		public void TimerSettings_SoundsColourAndDirection_ShowOnTheTimerOnReturn()
		{
			PlayerPrefs.SetInt("timer_end_sound_idx", 7); // out of the bank: read as its last sound
			var timer = FromHome<MenuWidgetTimeTimer>(MenuHomeViewAssets.EViewType.TimeTimer);
			Click(timer, "_settingsButton");
			var settings = Shown<MenuTimeTimerSettings>(timer);
			SkinnedToggleRadio[] end = Field<Transform>(settings, "_soundRadiosParent").GetComponentsInChildren<SkinnedToggleRadio>();
			SkinnedToggleRadio[] checkpoint = Field<Transform>(settings, "_checkpointRadiosParent").GetComponentsInChildren<SkinnedToggleRadio>();
			// The end sound radios are offered as none, then the bank's sounds; index 7 is shown
			// on the third radio and saved back as index 1.
			Assert.Equal(new[] { false, false, true }, end.Select(r => r.toggle.isOn));
			// The default 9 lies outside the radios' stored values, so a missing key would fail
			// the assertion.
			Assert.Equal(1, PlayerPrefs.GetInt("timer_end_sound_idx", 9));
			Assert.Equal(3, checkpoint.Length);
			end[1].toggle.isOn = true;
			checkpoint[0].toggle.isOn = true;
			// Radio i stores index i - 1, so the second end radio gives 0 and the first checkpoint
			// radio (none) gives -1.
			Assert.Equal(0, PlayerPrefs.GetInt("timer_end_sound_idx", 9));
			Assert.Equal(-1, PlayerPrefs.GetInt("timer_ckpt_sound_idx", 9));

			Click(settings, "_colorButton");
			var picker = Popup<PopupColorPicker>();
			// The picker opens on white, which it refuses as a timer colour until the brightness
			// is lowered.
			Assert.False(Field<Button>(picker, "_okButton").interactable); // white: too light
			Field<Slider>(picker, "_colorBrightness").value = 0;
			Click(picker, "_okButton");
			Assert.Equal("#404040", PlayerPrefs.GetString("timer_color"));
			Field<Toggle>(settings, "_directionToggle").isOn = false;
			// The direction is saved as a string, "0" for counterclockwise.
			Assert.Equal("0", PlayerPrefs.GetString("timer_fill_cw"));

			Click(Field<MenuWidget_Top>(settings, "_top"), "_backButton");
			// Back returns to the same timer screen, which must reread the settings to show them.
			Assert.Same(timer, Shown<MenuWidgetTimeTimer>(settings));
			VisualTimer dial = Field<VisualTimer>(timer, "_visualTimer");
			Assert.False(dial.fillClockwise);
			Assert.True(Field<Button>(timer, "_directionCcwButton").gameObject.activeSelf);
			Assert.Equal("404040", ColorUtility.ToHtmlStringRGB(dial.colorGradient.Evaluate(0)));
		}

		[Fact]
		public void EnergyBudget_Edited_RaisesTooLowABudget_ShowsItsGauge_AndIsSaved()
		{
			CostlyEvent(12);
			// Starts the reminder count at 0, so the saved 3 below can only come from the slider.
			lock (Db.Lock) Lea().Obj("energy_settings")["pause_reminders_per_day"] = 0;
			var energy = FromHome<MenuWidgetMyEnergy>(MenuHomeViewAssets.EViewType.MyEnergy);
			Image gauge = Field<Image>(energy, "_energyGauge");
			// The gauge shows energy left over the daily budget: 20 - 12 = 8 of 20.
			Assert.Equal(8 / 20f, gauge.fillAmount, 3);
			Assert.False(Shows(energy, "_saveContainer"));

			TMPro.TMP_InputField budget = Field<SkinnedInputFieldLabel>(energy, "_maxPerDayInput").inputField;
			budget.text = "4";
			budget.onEndEdit.Invoke(budget.text);
			Assert.Equal("10", budget.text); // below the least budget
			budget.text = "30";
			budget.onEndEdit.Invoke(budget.text);
			// With the budget raised to 30, the same 12 points leave 18 of 30; the loop is run
			// until the gauge reaches it.
			Assert.True(EngineHost.RunUntil(() => Math.Abs(gauge.fillAmount - 18 / 30f) < 0.001f, 5));
			Field<Slider>(energy, "_maxPerEventSlider").value = 12;
			Field<Slider>(energy, "_alertThresholdPerDaySlider").value = 9;
			Field<Slider>(energy, "_pauseRemindersSlider").value = 3;
			Field<Toggle>(energy, "_displayToggle").isOn = false;
			Assert.EndsWith(" 12", Text(energy, "_maxPerEventLabel"));
			// Any unsaved edit shows the save bar; it hides again once the server has saved.
			Assert.True(Shows(energy, "_saveContainer"));
			Click(energy, "_saveButton");
			Assert.True(EngineHost.RunUntil(() => !Shows(energy, "_saveContainer"), 5));
			JsonObject saved = Energy();
			Assert.Equal((30, 12, 9, 3, false), (saved.Int("max_per_day"), saved.Int("max_per_event"), saved.Int("threshold_per_day"), saved.Int("pause_reminders_per_day"), saved.Bool("display_in_agenda")));
		}

		[Fact]
		public void PauseSuggestion_ShowsWhenTheDaysEnergyPassesAStep_ThenWaitsHalfAnHour()
		{
			// The steps are 20/3 ≈ 6.7 and 40/3 ≈ 13.3 points.
			CostlyEvent(14); // 14 of 20 spent: past both steps (20 × k/3), one suggestion at a time
			Home();
			PopupInfo pause = Popup<PopupInfo>();
			Assert.Equal(L.Get("Notification_PauseSuggestion_Title"), Text(pause, "_title"));
			pause.ClosePopup();
			Assert.True(EngineHost.RunUntil(() => App.popupManager.topPopup == null, 5));
			// The count of suggestions shown is kept per local day, under a key holding today's
			// date.
			string fired = "Notif_Pause_Triggered_" + DateTime.Now.ToString("yyyyMMdd");
			Assert.Equal(1, PlayerPrefs.GetInt(fired, 0));

			EngineHost.SendApplicationFocus(false);
			EngineHost.SendApplicationFocus(true);
			// A return to the app within half an hour of the last suggestion shows nothing.
			Assert.False(EngineHost.RunUntil(() => App.popupManager.topPopup != null, 1));
			// Backdating the last suggestion by 31 minutes puts it past the half-hour wait, so the
			// next refocus suggests a pause again.
			PlayerPrefs.SetString("Notif_Pause_LastTs", DateTime.UtcNow.AddMinutes(-31).ToString("o"));
			EngineHost.SendApplicationFocus(false);
			EngineHost.SendApplicationFocus(true);
			Assert.Equal(L.Get("Notification_PauseSuggestion_Title"), Text(Popup<PopupInfo>(), "_title"));
			Assert.Equal(2, PlayerPrefs.GetInt(fired, 0));
		}

		[Fact]
		public void Garden_GrowsWithTheScoreOfTheDays_AndExplainsHow()
		{
			GardenDays();
			var garden = FromHome<MenuWidgetMyGarden>(MenuHomeViewAssets.EViewType.MyGarden);
			// Energy scores 100 (12 spent under the budget) and tasks 50, so the mean is 75, which
			// gives the top stage, 4.
			Assert.True(EngineHost.RunUntil(() => PlayerPrefs.GetInt("garden_last_score_percent", 0) == 75, 5)); // (100 + 50) / 2
			Assert.Equal(4, GardenStage(garden));
			Assert.Equal(L.Get("MenuGarden_State_Lush"), Text(garden, "_stateLabel"));
			Click(garden, "_infoButton");
			Assert.Equal(L.Get("MenuGarden_ImproveTitle"), Text(Popup<PopupInfo>(), "_title"));
		}

		[Fact]
		public void GardenSettings_CriteriaAndWindowSaved_AsksBeforeLosingThem_AndTheGardenFollows()
		{
			GardenDays();
			var garden = FromHome<MenuWidgetMyGarden>(MenuHomeViewAssets.EViewType.MyGarden);
			Click(garden, "_settingsButton");
			var settings = Shown<MenuGardenSettings>(garden);
			// The criterion rows come from the server, so their count is waited for.
			Assert.True(EngineHost.RunUntil(() => settings.GetComponentsInChildren<CriterionWeightRow>().Length == 3, 5));
			CriterionWeightRow[] rows = settings.GetComponentsInChildren<CriterionWeightRow>();
			foreach (CriterionWeightRow row in rows) Field<Toggle>(row, "_enabledToggle").isOn = false;
			// With every criterion off, the screen shows an error and save is disabled.
			Assert.Equal(L.Get("MenuGardenSettings_NoneEnabledError"), Text(settings, "_statusLabel"));
			Assert.False(Field<Button>(settings, "_saveButton").interactable);
			Field<Toggle>(rows.Single(r => r.Key == "tasks.completion_ratio"), "_enabledToggle").isOn = true;
			Assert.True(Shows(settings, "_saveContainer"));

			Click(Field<MenuWidget_Top>(settings, "_top"), "_backButton");
			// Back with unsaved changes asks for confirmation; closing the popup cancels leaving
			// the screen.
			Popup<PopupConfirm>().ClosePopup(); // stays, to save
			Click(settings, "_saveButton");
			Assert.True(EngineHost.RunUntil(() => Text(settings, "_statusLabel") == L.Get("MenuWellnessConsent_Saved"), 5));
			Field<Slider>(settings, "_windowSlider").value = 3;
			// Changing the scoring window shows the recalculation bar, separate from saving.
			Assert.True(Shows(settings, "_recalcContainer"));
			Click(settings, "_recalcButton");
			Assert.True(EngineHost.RunUntil(() => Text(settings, "_statusLabel") == L.Get("MenuGardenSettings_Recalculated"), 5));
			lock (Db.Lock)
			{
				JsonObject saved = Lea().Obj("_garden");
				// Only tasks is enabled, so it holds the whole weight, 100, and energy 0.
				Assert.Equal((3, 100, 0), (saved.Int("scoring_window_days"), saved.Obj("criteria_weights").Int("tasks.completion_ratio"), saved.Obj("criteria_weights").Int("energy.time_above_threshold")));
			}
			Click(Field<MenuWidget_Top>(settings, "_top"), "_backButton");
			Assert.Same(garden, Shown<MenuWidgetMyGarden>(settings));
			// The garden now scores tasks alone, 50 %, which gives stage 3.
			Assert.True(EngineHost.RunUntil(() => GardenStage(garden) == 3, 5)); // tasks alone: 50
		}

		[Fact]
		public void Report_ShowsTheDaysEnergy_ByPeriodAndDay_NeverPastToday()
		{
			CostlyEvent(12);
			var report = FromHome<MenuWidgetActivityReport>(MenuHomeViewAssets.EViewType.ActivityReport);
			var indicators = Field<ScrollBase>(report, "_indicatorScrollBase");
			Assert.True(EngineHost.RunUntil(() => report.GetComponentInChildren<BilanIndicatorCard>() != null, 5));
			Click(indicators.GetElem("energy"), "_button");
			// The energy card opens on a period with seven bars.
			Assert.Equal(7, report.GetComponentInChildren<BilanIndicatorCard>().GetComponentsInChildren<BilanBar>().Length);

			Click(Field<ScrollBase>(report, "_periodScrollBase").GetElem("day"), "_button");
			Assert.Equal(MenuWidgetActivityReport.FormatPeriodRange(WellnessPeriod.Day, DateTime.Today), Text(report, "_anchorLabel"));
			// The day period has a single bar.
			Assert.True(EngineHost.RunUntil(() => report.GetComponentInChildren<BilanIndicatorCard>()?.GetComponentsInChildren<BilanBar>().Length == 1, 5));
			// The next button hides on today, so the report never moves past it.
			Assert.False(Field<Button>(report, "_anchorNextButton").gameObject.activeSelf); // no future
			Click(report, "_anchorPrevButton");
			Assert.Equal(MenuWidgetActivityReport.FormatPeriodRange(WellnessPeriod.Day, DateTime.Today.AddDays(-1)), Text(report, "_anchorLabel"));
			// The costly event is today only, so yesterday shows the empty label.
			Assert.True(EngineHost.RunUntil(() => Field<TMPro.TextMeshProUGUI>(report, "_emptyLabel").gameObject.activeSelf, 5)); // nothing spent yesterday
			Click(report, "_anchorNextButton");
			Assert.True(EngineHost.RunUntil(() => report.GetComponentInChildren<BilanIndicatorCard>() != null, 5));
			Assert.False(Field<Button>(report, "_anchorNextButton").gameObject.activeSelf);
		}

		[Fact]
		public void Consent_FromTheReport_RefusesTwoIndicators_AsksBeforeLosingThem_AndTheReportDropsThem()
		{
			var report = FromHome<MenuWidgetActivityReport>(MenuHomeViewAssets.EViewType.ActivityReport);
			var indicators = Field<ScrollBase>(report, "_indicatorScrollBase");
			report.GetComponentInChildren<OpenWellnessConsentButton>().GetComponent<Button>().onClick.Invoke();
			var consent = Shown<MenuWellnessConsent>(report);
			// Consent is loaded from the server; energy starts granted.
			Assert.True(EngineHost.RunUntil(() => Field<Toggle>(consent, "_energyToggle").isOn, 5));
			Field<Toggle>(consent, "_energyToggle").isOn = false;
			Field<Toggle>(consent, "_usageToggle").isOn = false;
			Assert.True(Field<Button>(consent, "_saveButton").gameObject.activeSelf);

			Click(Field<MenuWidget_Top>(consent, "_top"), "_backButton");
			Popup<PopupConfirm>().ClosePopup(); // stays, to save
			Click(consent, "_saveButton");
			Assert.Equal(L.Get("MenuWellnessConsent_Saved"), Answer(consent, "_statusLabel"));
			// Only the two refused indicators turn false; feelings keeps its consent.
			lock (Db.Lock) Assert.Equal((false, false, true), (Lea().Obj("_wellness_consent").Bool("energy"), Lea().Obj("_wellness_consent").Bool("usage"), Lea().Obj("_wellness_consent").Bool("feelings")));
			// The report's indicator list drops refused indicators as soon as the consent is
			// saved, before returning to it.
			Assert.Null(indicators.GetElem("energy"));
			Assert.Null(indicators.GetElem("usage"));
			Assert.NotNull(indicators.GetElem("feelings"));

			Click(Field<MenuWidget_Top>(consent, "_top"), "_backButton");
			Assert.Same(report, Shown<MenuWidgetActivityReport>(consent));
		}
	}
}
