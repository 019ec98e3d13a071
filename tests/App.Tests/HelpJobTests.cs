/*
 * Runs the settings, tour, help, cheat-code and garden-debug screens of the started program
 * against the in-process server, feeding input the way a user would: slider values, typed keys and
 * clicks on named serialized fields. Most tests open a screen through DocumentJobTests.FromHome or
 * Home, act on it, then check what is shown, what PlayerPrefs holds and the fields of live
 * components such as the detectors. Row waits for a list popup's rows, and Body reads a tour
 * overlay's text.
 */
using System.Linq;
using App.Garden;
using App.Guides;
using App.Help;
using App.Menus;
using App.Popups;
using App.Tools;
using App.UI;
using ExternalTools.LangManager;
using IngameDebugConsole;
using Server;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;
using static App.Tests.DocumentJobTests;
using static Host.Program;
using static MenuHomeViewAssets;

namespace App.Tests
{
	/// <summary>
	/// The detection settings, the guided tours, the help screens and videos, the cheat codes and the garden's debug
	/// sliders, run from the program as the host starts it against the in-process server, entered as a user enters them.
	/// </summary>
	public class HelpJobTests : JobTest
	{
		/// <summary>
		/// Setting Slider.value fires the slider's onValueChanged when the value changes, so the
		/// screen reacts as it would to a drag.
		/// </summary>
		static void Slide(Component screen, string slider, float value) => Field<Slider>(screen, slider).value = value;

		[Fact]
		public void DetectionSettings_SaveAndApplyTheWindowAndDuration_CapTheDurationToTheWindow_AndReset()
		{
			MenuWidgetNoiseLevel noise = FromHome<MenuWidgetNoiseLevel>(EViewType.NoiseLevel);
			Click(noise, "_settingsButton");
			MenuDetectionSettings settings = Shown<MenuDetectionSettings>(noise);
			// The two sliders count in different units: the period counts minutes and the duration
			// counts ten-second steps. So 3 gives "3m" and 180 seconds, and 15 gives "2m30s" and
			// 150 seconds.
			Slide(settings, "_periodSlider", 3);
			Slide(settings, "_durationSlider", 15);
			Assert.Equal((L.Get("MenuDetectionSettings_Period") + " 3m", L.Get("MenuDetectionSettings_Duration") + " 2m30s"), (Text(settings, "_periodLabel"), Text(settings, "_durationLabel")));
			// PlayerPrefs keep the slider steps, while the detector receives seconds.
			Assert.Equal((3, 15), (PlayerPrefs.GetInt("noise_period", 0), PlayerPrefs.GetInt("noise_duration", 0)));
			Assert.Equal((180f, 150f), (Field<float>(App.noiseDetector, "_periodSec"), Field<float>(App.noiseDetector, "_durationSec")));
			Slide(settings, "_periodSlider", 1);
			// Lowering the window to 1 minute caps the duration slider at 6 steps, or 60 seconds,
			// pulling its value down from 15 to 6.
			Assert.Equal((6f, 6f), (Field<Slider>(settings, "_durationSlider").maxValue, Field<Slider>(settings, "_durationSlider").value));
			Assert.Equal(L.Get("MenuDetectionSettings_Duration") + " 1m", Text(settings, "_durationLabel"));
			Click(Field<MenuWidget_Top>(settings, "_top"), "_backButton");
			Shown<MenuWidgetNoiseLevel>(settings);

			// Light-level settings are stored under their own bright_light keys and applied to the
			// other detector.
			MenuWidgetLightLevel light = Widget<MenuWidgetLightLevel>(EViewType.LightLevel);
			Click(light, "_settingsButton");
			settings = Shown<MenuDetectionSettings>(light);
			Slide(settings, "_periodSlider", 5);
			Slide(settings, "_durationSlider", 9);
			Assert.Equal((5, 300f), (PlayerPrefs.GetInt("bright_light_period", 0), Field<float>(App.brightLightDetector, "_periodSec")));
			Click(settings, "_resetButton");
			// Reset restores only this detector's window of 2 and duration of 6, which is 120 and
			// 60 seconds, and leaves noise_period at the 1 set above.
			Assert.Equal((2, 6, 1), (PlayerPrefs.GetInt("bright_light_period", 0), PlayerPrefs.GetInt("bright_light_duration", 0), PlayerPrefs.GetInt("noise_period", 0)));
			Assert.Equal((120f, 60f), (Field<float>(App.brightLightDetector, "_periodSec"), Field<float>(App.brightLightDetector, "_durationSec")));
		}

		[Fact]
		public void CheatCodes_TypedOnTheKeyboard_ToggleOverlays_SlowTime_SwitchLanguage_AskTheDaysMood_AndSetTheFrameRate_TheConsoleForDevelopersOnly()
		{
			// A course that ended today, for the day's mood question to ask about.
			lock (Db.Lock) Server.Endpoints.CalendarEndpoints.AddInternal(Account("lea@campus.example").Int("id"), new System.Text.Json.Nodes.JsonObject { ["title"] = "Cours", ["start"] = Api.Iso(System.DateTime.Today), ["end"] = Api.Iso(System.DateTime.Today) });
			MenuHome home = Home();
			var codes = (CheatCodeManager)Object.FindObjectOfType(typeof(CheatCodeManager));
			// Each code ends with a newline; the malformed "frameratexx" is typed before the valid
			// "framerate30", and the wait checks that the rate reaches 30.
			EngineHost.Type("console\nversion\nfps\nsize\ngcmem\nslow\nlangen\nframeratexx\nframerate30\n");
			Assert.True(EngineHost.RunUntil(() => Application.targetFrameRate == 30, 5));
			Assert.NotNull(codes.GetComponent<ExternalTools.Common.Version.ShowVersion>());
			Assert.NotNull(codes.GetComponent<ExternalTools.Common.Tools.FPS>());
			Assert.NotNull(codes.GetComponent<ShowSize>());
			Assert.NotNull(codes.GetComponent<ExternalTools.Common.Tools.GCMemory>());
			// "slow" sets the time scale to 0.1 and "langen" switches to English; "console"
			// created no debug console for this non-developer user.
			Assert.Equal((0.1f, SystemLanguage.English), (Time.timeScale, L.CurrentLanguage.m_eLang));
			Assert.Null(Object.FindObjectOfType(typeof(DebugLogManager)));
			EngineHost.Type("langfr\n");
			Assert.True(EngineHost.RunUntil(() => L.CurrentLanguage.m_eLang == SystemLanguage.French, 5));

			// Typing a code again toggles it back: "version" removes its component and "slow"
			// restores a time scale of 1, while "daymoodcheck" lists the course that ended today.
			EngineHost.Type("version\nslow\nlangru\ndaymoodcheck\n");
			Assert.Single(Field<Transform>(Popup<PopupDayMoodCheck>(), "_rowContainer").GetComponentsInChildren<App.Views.AgendaEventThumbRow>());
			Assert.Null(codes.GetComponent<ExternalTools.Common.Version.ShowVersion>());
			Assert.Equal((1f, SystemLanguage.Russian), (Time.timeScale, L.CurrentLanguage.m_eLang));
			App.popupManager.topPopup.ClosePopup();

			// After logging out and back in with the developer account, the same console code
			// opens a visible debug console.
			Click(home, "_parametersButton");
			Click(Popup<PopupParameters>(), "_disconnectButton");
			LogIn(Shown<MenuLogin>(), "dev@campus.example", "password123");
			Shown<MenuHome>();
			EngineHost.Type("console\n");
			Assert.True(EngineHost.RunUntil(() => Object.FindObjectOfType(typeof(DebugLogManager)) is DebugLogManager console && console.PopupManager.IsVisible, 5));
		}

		[Fact]
		public void GardenDebugSliders_ForADeveloper_PreviewTheStages_Animals_Fish_Birds_AndFountain()
		{
			MenuWidgetMyGarden garden = FromHome<MenuWidgetMyGarden>(EViewType.MyGarden, "dev@campus.example");
			// The four stage roots, with index 0 for stage 1 through index 3 for stage 4.
			GameObject[] stages = Enumerable.Range(1, 4).Select(i => Field<GameObject>(garden, "_stage" + i + "Root")).ToArray();
			Assert.True(Field<Button>(garden, "_debugToggleButton").gameObject.activeSelf);
			Click(garden, "_debugToggleButton");
			Assert.True(Field<GameObject>(garden, "_debugPanel").activeSelf);
			// Slider maxima: 5 animals, 5 fish, 3 birds.
			Assert.Equal((5f, 5f, 3f), (Field<Slider>(garden, "_debugAnimalsSlider").maxValue, Field<Slider>(garden, "_debugFishSlider").maxValue, Field<Slider>(garden, "_debugBirdSlider").maxValue));

			// Counts a part's direct children that are active.
			static int Shown(Component part) => part.transform.Cast<Transform>().Count(t => t.gameObject.activeSelf);
			Slide(garden, "_debugScoreSlider", 80);
			Slide(garden, "_debugAnimalsSlider", 3);
			Slide(garden, "_debugBirdSlider", 2);
			Slide(garden, "_debugFountainSlider", 4);
			// A debug score of 80 shows stage 4 alone, and the label echoes the score.
			Assert.Equal(new[] { false, false, false, true }, stages.Select(s => s.activeSelf));
			Assert.Equal("DEBUG — score : 80", Text(garden, "_debugScoreLabel"));
			GameObject stage4 = stages[3];
			Assert.Equal((3, 4), (Shown(stage4.GetComponentInChildren<GardenAnimals>()), Shown(stage4.GetComponentInChildren<GardenFountain>())));
			// A bird value of 2 leaves only the second of the three birds active, while 3 animals
			// and 4 fountain children are shown.
			Assert.Equal(new[] { false, true, false }, stage4.GetComponentsInChildren<BirdFlight>(true).Select(b => b.gameObject.activeSelf));
			Slide(garden, "_debugAnimalsSlider", 1);
			Slide(garden, "_debugFishSlider", 3);
			// A fish value of 3 gives the pattern true, false, true, false, false over the five
			// pond children.
			Assert.Equal(new[] { true, false, true, false, false }, stage4.GetComponentInChildren<GardenFishPond>().transform.Cast<Transform>().Select(f => f.gameObject.activeSelf));

			// Animals only show in a stage 4 preview.
			Slide(garden, "_debugScoreSlider", 60);
			// A score of 60 switches to stage 3 alone.
			Assert.Equal(new[] { false, false, true, false }, stages.Select(s => s.activeSelf));
			// Passing true also searches the stage 4 root, which is now inactive.
			Assert.Equal(0, Shown(stage4.GetComponentInChildren<GardenAnimals>(true)));
			// The account the test used is flagged as a developer on the server.
			lock (Db.Lock) Assert.True(Account("dev@campus.example").Bool("is_developer"));
		}

		/// <summary>
		/// Text of the overlay's _body label, which holds the current tour step.
		/// </summary>
		static string Body(GuideOverlay overlay) => Text(overlay, "_body");

		/// <summary>The row of a list popup whose label holds the text, once the frame that built the list has ended.</summary>
		static Button Row(Component popup, string parent, string label)
		{
			// Steps one frame so the frame that built the list ends, then waits for a button whose
			// text contains the label; FirstOrDefault takes the first match.
			EngineHost.Step();
			Button row = null;
			Assert.True(EngineHost.RunUntil(() => (row = Field<Transform>(popup, parent).GetComponentsInChildren<Button>().FirstOrDefault(b => b.GetComponentInChildren<TextMeshProUGUI>().text.Contains(label))) != null, 10), "no row " + label);
			return row;
		}

		[Fact]
		public void GuidedTours_RunOnTheirScreens_TapNextAndSkipEndThem_SeenOnesStayQuiet_AndTheHelpAndGuidesPopupsReplayThem()
		{
			MenuHome home = Home();
			GuideRunner guides = App.guideRunner;
			MenuWidgetMyInfos infos = Widget<MenuWidgetMyInfos>(EViewType.MyInfos);
			var overlay = (GuideOverlay)Object.FindObjectOfType(typeof(GuideOverlay));
			// The overlay may only appear after the widget opens, so the wait keeps looking it up
			// until it is found.
			Assert.True(EngineHost.RunUntil(() => guides.isRunning && (overlay ??= (GuideOverlay)Object.FindObjectOfType(typeof(GuideOverlay))) != null && Body(overlay) == "Ajoute un document, une note ou un lien.", 10));
			Click(infos, "_addDocButton");
			// Opening and closing the add-document popup ends the infos tour and marks it seen.
			Popup<PopupDocument>().ClosePopup();
			Assert.True(EngineHost.RunUntil(() => !guides.isRunning && AppGuideService.IsSeen("infos-intro"), 5));

			MenuWidgetToDoLists todo = Widget<MenuWidgetToDoLists>(EViewType.ToDoLists);
			Assert.True(EngineHost.RunUntil(() => guides.isRunning && Body(overlay) == "Crée une nouvelle liste ici.", 10));
			Click(overlay, "_skipButton");
			Assert.True(EngineHost.RunUntil(() => !guides.isRunning && AppGuideService.IsSeen("todo-intro"), 5));
			todo = Widget<MenuWidgetToDoLists>(EViewType.ToDoLists);
			// Reopening a screen whose tour is seen must start nothing within the limit of 2
			// passed to RunUntil.
			Assert.False(EngineHost.RunUntil(() => guides.isRunning, 2));

			Click(todo.GetComponentInChildren<MenuHelpButton>(), "_button");
			Row(Popup<PopupHelpTopics>(), "_rowsParent", "Revoir le guide de cet écran").onClick.Invoke();
			foreach (string step in new[] { "Crée une nouvelle liste ici.", "Passe d'un type de liste à l'autre avec ces onglets.", "Tu sais tout pour organiser tes tâches !" })
			{
				// The three steps must appear in this order; on failure the message names the
				// expected text and the text shown.
				Assert.True(EngineHost.RunUntil(() => guides.isRunning && Body(overlay) == step, 10), "step " + step + "; shown " + Body(overlay));
				// The first tap shows the whole text being typed out, the next goes on.
				Assert.True(EngineHost.RunUntil(() => { Click(overlay, "_nextButton"); return Body(overlay) != step || !guides.isRunning; }, 5));
			}
			// After the last step, tapping on ends the tour.
			Assert.True(EngineHost.RunUntil(() => !guides.isRunning, 5));

			App.menuManager.visibleNavBar.SelectNavBarElem(NavBar.NavBarElemType.Home);
			Click(Shown<MenuHome>(todo), "_parametersButton");
			Click(Popup<PopupParameters>(), "_guidesButton");
			PopupGuides list = Popup<PopupGuides>();
			SkinnedToggleIcon others = null;
			// The toggle row is awaited because it is not there at once; turning it on clears the
			// seen flags of both tours.
			Assert.True(EngineHost.RunUntil(() => (others = list.GetComponentsInChildren<SkinnedToggleIcon>().FirstOrDefault(r => r.label.text == "Autres guides")) != null, 10));
			Assert.False(others.toggle.isOn);
			others.toggle.isOn = true;
			Assert.False(AppGuideService.IsSeen("todo-intro") || AppGuideService.IsSeen("infos-intro"));
			list.ClosePopup();
			// Closes the parameters popup, which is still open under the guides list.
			App.popupManager.topPopup.ClosePopup();
			Widget<MenuWidgetMyInfos>(EViewType.MyInfos);
			// With its flag cleared, the infos tour runs again on the next visit.
			Assert.True(EngineHost.RunUntil(() => guides.isRunning && Body(overlay) == "Ajoute un document, une note ou un lien.", 10));
		}

		[Fact]
		public void Help_ListsTheScreensArticles_PlaysTheirVideoWithItsControls_AndTheInviteBubbleExplains_NoButtonWhereNothingIsWritten()
		{
			MenuHome home = Home();
			MenuHelpButton help = home.GetComponentInChildren<MenuHelpButton>();
			// On the home screen the help button reaches full opacity, and tapping it lists that
			// screen's articles.
			Assert.True(EngineHost.RunUntil(() => help.GetComponent<CanvasGroup>().alpha == 1f, 10));
			Click(help, "_button");
			Row(Popup<PopupHelpTopics>(), "_rowsParent", "Découvrir l'application en vidéo").onClick.Invoke();
			PopupHelpVideo video = Popup<PopupHelpVideo>();
			Assert.Equal("Découvrir l'application en vidéo", Text(video, "_title"));
			Assert.True(EngineHost.RunUntil(() => Field<GameObject>(video, "_controls").activeSelf, 5));
			VideoPlayer player = video.GetComponent<VideoPlayer>();
			Assert.Equal("https://api.app-backend.example/help/videos/visite.mp4", player.url);
			// The video comes from the backend URL and must actually advance past 0.2 before it is
			// paused.
			Assert.True(EngineHost.RunUntil(() => player.isPlaying && player.time > 0.2, 5));
			Click(video, "_playPauseButton");
			double paused = player.time;
			EngineHost.RunFrames(10);
			// While paused, the position holds across ten frames and the icon switches to the play
			// sprite.
			Assert.Equal((false, paused), (player.isPlaying, player.time));
			Assert.Same(Field<Sprite>(video, "_playSprite"), Field<Image>(video, "_playPauseIcon").sprite);
			Click(video, "_restartButton");
			// Restart plays again from before the paused position and shows the pause sprite.
			Assert.True(player.isPlaying && player.time < paused);
			Assert.Same(Field<Sprite>(video, "_pauseSprite"), Field<Image>(video, "_playPauseIcon").sprite);
			video.ClosePopup();

			App.menuManager.visibleNavBar.SelectNavBarElem(NavBar.NavBarElemType.Widgets);
			MenuHelpButton none = Shown<MenuWidgets>().GetComponentInChildren<MenuHelpButton>();
			// Once the Widgets screen's cached article list is known to be empty, its help button
			// stays at zero opacity.
			Assert.True(EngineHost.RunUntil(() => HelpTopicService.TryGetCachedList("MenuWidgets", out var articles) && articles.Count == 0, 10));
			Assert.Equal(0f, none.GetComponent<CanvasGroup>().alpha);

			App.menuManager.visibleNavBar.SelectNavBarElem(NavBar.NavBarElemType.Social);
			Click(Shown<MenuSocial>(), "_settingsButton");
			Click(Shown<MenuSocialSettings>(), "_referentsButton");
			Click(Shown<MenuReferents>(), "_inviteButton");
			// The second choice in the popup leads to PopupInviteReferent, whose help bubble opens
			// an info popup.
			Popup<PopupChoice>().GetComponentsInChildren<SkinnedToggleRadio>()[1].toggle.isOn = true;
			Click(Popup<PopupInviteReferent>().GetComponentInChildren<HelpBubble>(), "_button");
			PopupInfo bubble = Popup<PopupInfo>();
			Assert.Equal("Ce que reçoit la personne", Text(bubble, "_title"));
			Assert.StartsWith("La personne reçoit un email avec un lien", Text(bubble, "_body"));
		}
	}
}
