/*
 * Drives the app's Home screen, first-login questionnaire, profile popup, settings popups and
 * noise and light alerts end to end through xUnit facts. Each fact opens screens with clicks and
 * typed text, lets the engine run frames through EngineHost.RunUntil, and checks both what the UI
 * shows and what the in-process server holds for the test account. Seed and Held read and write
 * that account's stored values under Db.Lock. Profile, Tab, Setting and AlertAfterSwitchingOn
 * chain the clicks that several facts share. Environment variables and Time.timeScale are
 * process-wide, so facts that change them restore them in finally blocks.
 */
using System.Linq;
using System.Text.Json.Nodes;
using App.Managers;
using App.Menus;
using App.Popups;
using DanielLochner.Assets.SimpleScrollSnap;
using ExternalTools.LangManager;
using Server;
using App.UI;
using App.Views;
using ExternalTools.App.Menus;
using TMPro;
using Unity.Samples.Controls;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Host.Program;

namespace App.Tests
{
	/// <summary>
	/// The Home, onboarding, profile and settings jobs (J12–J25) and the noise and light alerts (J66, J67), run from the
	/// program as the host starts it against the in-process server: screens opened as a user opens them, fields typed,
	/// choices picked, results checked on screen and on the server.
	/// </summary>
	public class HomeJobTests : JobTest
	{
		/// <summary>
		/// The account every fact works with; the facts that log in themselves use the password
		/// "password123" with it.
		/// </summary>
		const string Lea = "lea@campus.example";

		/// <summary>
		/// Writes one key of the account's server record under the lock; facts call it before the
		/// app logs in, so the login reads the seeded value.
		/// </summary>
		static void Seed(string email, string key, JsonNode value) { lock (Db.Lock) Account(email)[key] = value; }
		/// <summary>
		/// Gives a deep copy of the stored value, or null when the key is absent because ?. stops
		/// before DeepClone. The copy lets a polling RunUntil compare it after the lock is
		/// released.
		/// </summary>
		static JsonNode Held(string email, string key) { lock (Db.Lock) return Account(email)[key]?.DeepClone(); }

		/// <summary>A finger's press on the object, held for the given time, then its release.</summary>
		static void Press(Component target, float seconds)
		{
			// A single event object is used for both the down and the up, so handlers see one
			// continuous touch.
			var press = new PointerEventData(EventSystem.current);
			ExecuteEvents.Execute<IPointerDownHandler>(target.gameObject, press, ExecuteEvents.pointerDownHandler);
			// The condition never holds, so this only runs frames for the given seconds of hold
			// time; the false it returns is ignored.
			EngineHost.RunUntil(() => false, seconds);
			// The release comes after the wait, so a long-press handler measures the full hold,
			// for example 0.7 s.
			ExecuteEvents.Execute<IPointerUpHandler>(target.gameObject, press, ExecuteEvents.pointerUpHandler);
		}

		/// <summary>A quick drag of the object onto another (within one frame): press, move, release.</summary>
		static void Drag(Component target, Component onto)
		{
			// World positions of both objects; the drag goes in a straight line from the first to
			// the second.
			Vector2 from = target.transform.position, to = onto.transform.position;
			// The first events carry only the direction of the coming move, as a vector of length
			// 1, with no distance covered yet.
			var e = new PointerEventData(EventSystem.current) { position = from, delta = (to - from).normalized };
			// Down, begin drag, drag, end drag, up: the order a real touch produces, all sent
			// within the same frame with no frames run between them.
			ExecuteEvents.Execute<IPointerDownHandler>(target.gameObject, e, ExecuteEvents.pointerDownHandler);
			ExecuteEvents.Execute<IBeginDragHandler>(target.gameObject, e, ExecuteEvents.beginDragHandler);
			// One drag event then covers the whole distance and ends exactly on the other object's
			// position.
			e.delta = to - from; e.position = to;
			ExecuteEvents.Execute<IDragHandler>(target.gameObject, e, ExecuteEvents.dragHandler);
			ExecuteEvents.Execute<IEndDragHandler>(target.gameObject, e, ExecuteEvents.endDragHandler);
			ExecuteEvents.Execute<IPointerUpHandler>(target.gameObject, e, ExecuteEvents.pointerUpHandler);
		}

		[Fact]
		public void Questionnaire_FirstLoginAnswersPageByPage_SavesTheAnswersAndPicksTheHomeWidgets()
		{
			// With this flag set, the login leads to the questionnaire instead of Home.
			Seed(Lea, "_first_login", true);
			LogIn(Start<MenuLogin>(), Lea, "password123");
			MenuQuestions questions = Shown<MenuQuestions>();
			var inputs = Field<InputQuestion[]>(questions, "_inputs");
			var scroll = Field<SimpleScrollSnap>(questions, "_scroll");
			// Validation stays hidden until the last page is reached.
			Assert.False(Field<Button>(questions, "_validateButton").gameObject.activeSelf);
			// The first question's slider at -1 is read back from the server below as
			// scales.autonomous_tasks.
			Field<Slider>(inputs[0], "_slider").value = -1;
			// Toggle index 1 is the wish expected back as the only entry, "campus_info".
			Field<Toggle[]>(questions, "_toggles")[1].isOn = true;
			// With n questions, n - 1 Next clicks go from the first page to the last; 4 questions
			// would take 3 clicks.
			for (int page = 1; page < inputs.Length; page++) ((Button)scroll.NextButton).onClick.Invoke();
			// On the last page the back button is hidden and validation is offered.
			Assert.False(Field<Button>(questions, "_backButton").gameObject.activeSelf);
			Assert.True(Field<Button>(questions, "_validateButton").gameObject.activeSelf);
			// The page-level buttons are checked in both directions: back from the last page hides
			// validation again, and next from the one before shows it again.
			var pages = Field<System.Collections.Generic.List<MenuPage>>(questions, "_pages");
			Click(pages[pages.Count - 1], "_prevButton");
			Assert.False(Field<Button>(questions, "_validateButton").gameObject.activeSelf);
			Click(pages[pages.Count - 2], "_nextButton");
			Assert.True(Field<Button>(questions, "_validateButton").gameObject.activeSelf);
			Click(questions, "_validateButton");
			// Validating first shows an info popup, with Home behind it.
			Assert.Equal(L.Get("PopupQuestionsDone_Title"), Text(Popup<PopupInfo>(), "_title"));
			MenuHome home = Shown<MenuHome>();
			// Home shows 4 tiles, and the favorites list on the server reaches 4 entries. It is
			// written asynchronously, so the check polls for up to 5 s.
			Assert.Equal(4, Tiles(home).Length);
			JsonNode answers = Held(Lea, "_onboarding");
			Assert.Equal(-1, (int)answers["scales"]["autonomous_tasks"]);
			Assert.Equal("[\"campus_info\"]", answers["wishes"].ToJsonString());
			Assert.True(EngineHost.RunUntil(() => Held(Lea, "_favorites")?.AsArray().Count == 4, 5));
		}

		[Fact]
		public void Questionnaire_RevisitedFromTheParameters_AndQuitAfterConfirming_TellsTheServerItWasSkipped()
		{
			// Without the first-login flag the questionnaire is reached only through the
			// parameters popup.
			MenuHome home = Home();
			Click(home, "_parametersButton");
			Click(Popup<PopupParameters>(), "_questionsButton");
			MenuQuestions questions = Shown<MenuQuestions>();
			// Leaving by the back button asks for a confirmation; confirming returns to Home.
			Click(questions, "_backButton");
			Click(Popup<PopupConfirm>(), "_validButton");
			Shown<MenuHome>(questions);
			// The skip is sent asynchronously, so the record is awaited before its exact JSON is
			// compared: a version of 1, skipped true, and no answers.
			Assert.True(EngineHost.RunUntil(() => Held(Lea, "_onboarding") != null, 5));
			Assert.Equal("{\"version\":1,\"skipped\":true}", Held(Lea, "_onboarding").ToJsonString());
		}

		[Fact]
		public void HomeWidgets_ChosenFromTheWidgetsTab_ThenRearrangedByDraggingAndSaved()
		{
			MenuHome home = Home();
			// A fresh account has no favorites, so Home shows its empty state.
			Assert.True(Field<GameObject>(home, "_noFavorites").activeSelf);
			Click(home, "_chooseWidgetsBtn");
			MenuWidgets widgets = Shown<MenuWidgets>();
			foreach (var (type, saved) in new[] { (MenuHomeViewAssets.EViewType.MyEnergy, "[\"MyEnergy\"]"), (MenuHomeViewAssets.EViewType.ToDoLists, "[\"MyEnergy\",\"ToDoLists\"]") })
			{
				Click(Field<Favorites>(Tiles(widgets).First(t => t.viewType == type), "_favorite"), "_button");
				Assert.True(EngineHost.RunUntil(() => Held(Lea, "_favorites")?.ToJsonString() == saved, 5));
			}
			// Home is reached again through the nav bar and rebuilds its tiles from the saved
			// favorites, two of them here.
			App.menuManager.visibleNavBar.SelectNavBarElem(NavBar.NavBarElemType.Home);
			home = Shown<MenuHome>(widgets);
			Assert.True(EngineHost.RunUntil(() => Tiles(home).Length == 2, 5));

			// A 0.7 s hold on the slideable button enters edit mode: the save controls appear and
			// the nav bar is taken away, so visibleNavBar is null.
			Press(Field<SlideableButton>(home, "_slideableBtn"), 0.7f);
			Assert.True(Field<GameObject>(home, "_saveWidgetsRoot").activeSelf);
			// Sorting by order makes the pair predictable before dragging the second tile onto the
			// first.
			MenuHomeView[] tiles = Tiles(home).OrderBy(t => t.order).ToArray();
			Assert.Null(App.menuManager.visibleNavBar);
			Drag(tiles[1], tiles[0]);
			// Saving leaves edit mode. The layout goes to local PlayerPrefs under
			// VIEW_USER_PREFS_, with each tile's id, its size and its order value.
			Click(home, "_saveWidgetsBtn");
			Assert.False(Field<GameObject>(home, "_saveWidgetsRoot").activeSelf);
			Assert.Equal("[{\"id\":\"ToDoLists\",\"size\":\"Size_2x1\",\"order\":1},{\"id\":\"MyEnergy\",\"size\":\"Size_2x1\",\"order\":0}]", PlayerPrefs.GetString("VIEW_USER_PREFS_", ""));
		}

		/// <summary>
		/// Reads one field of the profile object stored for the test account.
		/// </summary>
		static JsonNode Saved(string key) => Held(Lea, "profile")[key];
		/// <summary>
		/// Gives the data of every usage_events row with the given type as JSON text, or null where
		/// a row has no data.
		/// </summary>
		static string[] Events(string type) { lock (Db.Lock) return Db.T("usage_events").Rows.Where(r => r.Str("event_type") == type).Select(r => r["data"]?.ToJsonString()).ToArray(); }

		[Fact]
		public void Mood_TheDaysQuestionWantsAChoice_OnePerRow_ThenSavesItAndHomeShowsIt()
		{
			// A plain login shows Home with the mood popup on top of it.
			LogIn(Start<MenuLogin>(), Lea, "password123");
			MenuHome home = Shown<MenuHome>();
			PopupEmotion mood = Popup<PopupEmotion>();
			// Validation is disabled until a mood is picked.
			Assert.False(Field<Button>(mood, "_validButton").interactable);
			SkinnedToggleIcon Mood(string id) => mood.GetComponentsInChildren<SkinnedToggleIcon>().Single(t => t.id == id);
			// The expected result keeps only Joy and Tired, joined by ';', so the earlier picks,
			// Happy and the none entry, must be replaced by the later ones.
			foreach (string id in new[] { "Happy", PopupEmotion.EMOTION_NONE, "Happy", "Joy", "Tired" }) Mood(id).toggle.isOn = true;
			Click(mood, "_validButton");
			// Unity's == on a destroyed object is true, so this waits for the popup to close.
			Assert.True(EngineHost.RunUntil(() => mood == null, 5));
			Assert.Equal("Joy;Tired", (string)Saved("emotion"));
			// Exactly one EMOTION event is logged, and it holds the same joined value.
			Assert.Equal(new[] { "{\"value\":\"Joy;Tired\"}" }, Events("EMOTION"));
			// Home shows one label per saved emotion, in saved order.
			Assert.Equal(new[] { L.Get("Emotion_Joy"), L.Get("Emotion_Tired") }, home.GetComponentsInChildren<EmotionElem>().Select(e => Text(e, "_label")));
		}

		[Fact]
		public void CanITalk_AnUnchangedChoiceSendsNothing_AnotherIsSavedAndShownOnHome()
		{
			MenuHome home = Home();
			Click(home, "_talkButton");
			PopupTalk talk = Popup<PopupTalk>();
			// Validating without a change closes the popup. The single TALK event found later
			// shows that this first validation sent nothing.
			Click(talk, "_validButton");
			Assert.True(EngineHost.RunUntil(() => talk == null, 5));
			Click(home, "_talkButton");
			talk = Popup<PopupTalk>();
			SkinnedToggleRadioIcon[] choices = talk.GetComponentsInChildren<SkinnedToggleRadioIcon>();
			// Three radio choices in this order, with Open selected on opening.
			Assert.Equal(new[] { "None", "Open", "WrittenOnly" }, choices.Select(c => c.id));
			Assert.True(choices.Single(c => c.id == "Open").toggle.isOn);
			choices.Single(c => c.id == "WrittenOnly").toggle.isOn = true;
			Click(talk, "_validButton");
			Assert.True(EngineHost.RunUntil(() => talk == null, 5));
			Assert.Equal("WrittenOnly", (string)Saved("can_talk"));
			Assert.Equal(new[] { "{\"value\":\"WrittenOnly\"}" }, Events("TALK"));
			// Home's label follows the new choice.
			Assert.Equal(L.Get("Talk_WrittenOnly"), Text(home, "_TalkLabel"));
		}

		[Fact]
		public void EnergyGauge_CountsTodaysSpentEnergy_AndATapOpensTheAgenda()
		{
			// Puts a calendar event for the account straight into the server. It runs from
			// midnight today to one second ago and carries -6 planned energy points.
			lock (Db.Lock) Server.Endpoints.CalendarEndpoints.AddInternal(Account(Lea).Int("id"), new JsonObject
			{
				["title"] = "Cours", ["start"] = Api.Iso(System.DateTime.Today), ["end"] = Api.Iso(System.DateTime.Now.AddSeconds(-1)),
				["annotation"] = new JsonObject { ["energy_planned_points"] = -6, ["tags"] = new JsonArray() },
			});
			MenuHome home = Home();
			HomeEnergyGauge gauge = Field<HomeEnergyGauge>(home, "_energyGauge");
			// 20 - 6 = 14: the single event of today takes its 6 points from a gauge of 20.
			Assert.Equal("14/20", Answer(gauge, "_value"));
			Click(gauge, "_button");
			Shown<MenuAgenda>();
		}

		[Fact]
		public void Feedback_OpensTheFormInTheBrowser()
		{
			MenuHome home = Home();
			// Opening a URL is expected to print a tagged line to Console.Out here; the output is
			// captured, and Console.Out is restored in finally even if the click throws.
			var console = new System.IO.StringWriter();
			System.IO.TextWriter before = System.Console.Out;
			System.Console.SetOut(console);
			try { Click(home, "_feedbackButton"); }
			finally { System.Console.SetOut(before); }
			// The whole captured output must be this single line: the tag followed by the form's
			// address.
			Assert.Equal("[Application.OpenURL] https://docs.google.com/forms/d/e/FEEDBACK_FORM_ID/viewform", console.ToString().Trim());
		}

		static PopupProfile Profile(MenuHome home)
		{
			Click(home, "_profileButton");
			PopupProfile profile = Popup<PopupProfile>();
			Assert.True(EngineHost.RunUntil(() => Field<TMP_InputField>(profile, "_pseudoInput").text != "", 5));
			return profile;
		}

		static void Tab(PopupProfile profile, PopupProfile.ProfileTab tab)
		{
			// Each tab is a ScrollBaseElem whose id is the enum name; clicking it must activate
			// the page at the enum's integer index.
			Click(Field<ScrollBase>(profile, "_scrollTab").GetComponentsInChildren<ScrollBaseElem>().Single(e => e.id == tab.ToString()), "_button");
			Assert.True(Field<GameObject[]>(profile, "_pages")[(int)tab].activeSelf);
		}

		[Fact]
		public void Profile_ShowsTheSavedDataAndVerifiedPhone_AnEmptyPseudoIsRefused_AChangeWithAGalleryPhotoKeepsTheOtherFields()
		{
			// An 8x6 PNG in persistent storage, named by APP_PICK_IMAGE as the image the gallery
			// picker returns.
			string image = System.IO.Path.Combine(Application.persistentDataPath, "photo.png");
			var pixels = new Texture2D(8, 6);
			System.IO.File.WriteAllBytes(image, pixels.EncodeToPNG());
			System.Environment.SetEnvironmentVariable("APP_PICK_IMAGE", image);
			// The phone is seeded as already verified, so the profile shows the verified status
			// without a code round trip.
			Seed(Lea, "phone", "+33698765432");
			Seed(Lea, "phone_verified", true);
			try
			{
				MenuHome home = Home();
				PopupProfile profile = Profile(home);
				Assert.Equal("lea", Field<TMP_InputField>(profile, "_pseudoInput").text);
				Assert.Equal("Moreau", Field<TMP_InputField>(profile, "_lastnameInput").text);
				Assert.Equal("+33698765432", Field<TMP_InputField>(profile, "_phoneInput").text);
				Assert.Equal(L.Get("PopupProfil_Phone_Verified"), Text(profile, "_phoneStatusLabel"));
				// An empty pseudo is refused when validating: an error appears in _info and the
				// popup stays open.
				Type(profile, "_pseudoInput", "");
				Click(profile, "_validButton");
				Assert.Equal(L.Get("PopupProfil_Error_NoPseudo"), Text(profile, "_info"));
				Type(profile, "_pseudoInput", "lea.m");
				Type(profile, "_hobbiesInput", "piano");
				Click(profile, "_galleryButton");
				// The picked image, 8 pixels wide, is shown at a width of 1024.
				Assert.Equal(1024, Field<RawImage>(profile, "_picture").texture.width);
				Click(profile, "_validButton");
				// Closing can include an upload, so the wait is 10 s; on timeout the failure
				// message is the popup's info text.
				Assert.True(EngineHost.RunUntil(() => profile == null, 10), Text(profile, "_info"));
			}
			finally { System.Environment.SetEnvironmentVariable("APP_PICK_IMAGE", null); }
			// The new pseudo and hobbies are saved, and the first name and last name are kept
			// unchanged.
			Assert.Equal(new[] { "lea.m", "Léa", "Moreau", "piano" }, new[] { "pseudo", "firstname", "lastname", "hobbies" }.Select(k => (string)Saved(k)));
			string avatar = (string)Saved("avatar_url");
			// The saved avatar URL is a key in the server's file store, and the user manager's
			// avatar uses that same URL.
			lock (Db.Lock) Assert.True(Db.Files.ContainsKey(avatar), avatar);
			Assert.Equal(avatar, App.userManager.avatar.AvatarUrl);
		}

		[Fact]
		public void ProfileErrors_ATakenPseudoIsAnsweredWithoutClosing_AnInvalidPhoneIsRefusedBeforeSending()
		{
			PopupProfile profile = Profile(Home());
			// A pseudo held by another account is refused by the server: the error appears without
			// closing, and the stored pseudo is unchanged.
			Type(profile, "_pseudoInput", "tom");
			Click(profile, "_validButton");
			Assert.Equal(L.Get("PopupProfil_Error_PseudoTaken"), Answer(profile, "_info"));
			Assert.Equal("lea", (string)Saved("pseudo"));
			// Invalid text is refused in the app, before any request, so no code is stored on the
			// server.
			Type(profile, "_phoneInput", "abc");
			Click(profile, "_sendCodeButton");
			Assert.Equal(L.Get("PopupProfil_Phone_Error_Invalid"), Text(profile, "_phoneStatusLabel"));
			Assert.Null(Held(Lea, "_phone_code"));
		}

		[Fact]
		public void Establishment_ListIsFetched_TheChosenOneAndCampusAreSaved_AndShownAgain()
		{
			MenuHome home = Home();
			PopupProfile profile = Profile(home);
			Tab(profile, PopupProfile.ProfileTab.Etablissement);
			var establishments = Field<MultiSelectDropdown>(profile, "_establishmentDropdown");
			// The list is fetched asynchronously; wait for its 3 options.
			Assert.True(EngineHost.RunUntil(() => establishments.options.Count == 3, 5));
			// Picking option 1 fills the campus list. Its first option is skipped in the check and
			// the two named campuses follow.
			establishments.value = 1;
			var campuses = Field<MultiSelectDropdown>(profile, "_campusDropdown");
			Assert.Equal(new[] { "Campus Centre", "Campus des Sciences" }, campuses.options.Skip(1).Select(o => o.text));
			// Value 2 is the second named campus, which the server stores with id 12.
			campuses.value = 2;
			Click(profile, "_validButton");
			Assert.True(EngineHost.RunUntil(() => profile == null, 10));
			JsonNode saved = Held(Lea, "establishment");
			Assert.Equal(1, (int)saved["id"]);
			Assert.Equal(12, (int)saved["campuses_selected"][0]["id"]);

			profile = Profile(home);
			// Reopening shows the same establishment and campus again, loaded back from the
			// server.
			Assert.True(EngineHost.RunUntil(() => Field<MultiSelectDropdown>(profile, "_establishmentDropdown").value == 1, 5));
			Assert.Equal(new[] { 2 }, Field<MultiSelectDropdown>(profile, "_campusDropdown").values);
		}

		[Fact]
		public void Phone_AWrongCodeIsRefused_TheRightOneVerifies_ConsentIsSaved_AndAReopenedProfileShowsItVerified()
		{
			MenuHome home = Home();
			PopupProfile profile = Profile(home);
			Tab(profile, PopupProfile.ProfileTab.Joignabilite);
			var consent = Field<Toggle>(profile, "_smsConsentToggle");
			// Consent stays locked until the phone is verified.
			Assert.False(consent.interactable);
			// The number is typed with spaces and a leading 0, and is later expected on the server
			// in the +33 form.
			Type(profile, "_phoneInput", "06 12 34 56 78");
			Click(profile, "_sendCodeButton");
			Assert.True(EngineHost.RunUntil(() => Field<GameObject>(profile, "_codeRoot").activeSelf, 5));
			string code = (string)Held(Lea, "_phone_code");
			// The code the server stored is read first, so that a different six-digit code can be
			// typed: "111111" if the real one is "000000", otherwise "000000".
			Type(profile, "_codeInput", code == "000000" ? "111111" : "000000");
			Click(profile, "_verifyButton");
			Assert.True(EngineHost.RunUntil(() => Text(profile, "_phoneStatusLabel") == L.Get("PopupProfil_Phone_Error_BadCode"), 5));
			Type(profile, "_codeInput", code);
			Click(profile, "_verifyButton");
			// The right code verifies the phone and unlocks consent.
			Assert.True(EngineHost.RunUntil(() => consent.interactable, 5));
			Assert.Equal(L.Get("PopupProfil_Phone_Verified"), Text(profile, "_phoneStatusLabel"));
			consent.isOn = true;
			// Switching consent on is saved at once, without any validate click, and the status
			// label shows it.
			Assert.True(EngineHost.RunUntil(() => Text(profile, "_phoneStatusLabel") == L.Get("PopupProfil_Phone_ConsentOn"), 5));
			// The server holds the normalized number, and both flags true as text.
			Assert.Equal(new[] { "+33612345678", "true", "true" }, new[] { "phone", "phone_verified", "sms_consent" }.Select(k => Held(Lea, k)?.ToString()));

			// The popup is closed without validating; reopening shows verified, the code entry
			// hidden and consent on, all read back from the server.
			Click(profile, "_closeButton");
			Assert.True(EngineHost.RunUntil(() => profile == null, 5));
			profile = Profile(home);
			Assert.Equal(L.Get("PopupProfil_Phone_Verified"), Text(profile, "_phoneStatusLabel"));
			Assert.False(Field<GameObject>(profile, "_codeRoot").activeSelf);
			Assert.True(Field<Toggle>(profile, "_smsConsentToggle").isOn);
		}

		static T Setting<T>(MenuHome home, string button) where T : Popup
		{
			Click(home, "_parametersButton");
			Click(Popup<PopupParameters>(), button);
			return Popup<T>();
		}

		[Fact]
		public void Language_APreviewClosedWithoutOkIsUndone_OkKeepsTheChoice()
		{
			MenuHome home = Home();
			PopupLangs langs = Setting<PopupLangs>(home, "_langsButton");
			// Clicking a language previews it at once: the current language and the texts switch.
			Click(langs, "_englishButton");
			Assert.Equal(SystemLanguage.English, L.CurrentLanguage.m_eLang);
			Assert.Equal("Done", L.Get("Guide_Done"));
			// Closing without OK undoes the preview.
			Click(langs, "_closeButton");
			Assert.Equal(SystemLanguage.Russian, L.CurrentLanguage.m_eLang);

			langs = Setting<PopupLangs>(home, "_langsButton");
			// With familiarity off, OK keeps the choice and stores "1" and "0" under language and
			// familiar in PlayerPrefs.
			Field<Toggle>(langs, "_toggleFamiliarity").isOn = false;
			Click(langs, "_okButton");
			Assert.Equal(SystemLanguage.French, L.CurrentLanguage.m_eLang);
			Assert.Equal(("1", "0"), (PlayerPrefs.GetString("language"), PlayerPrefs.GetString("familiar")));
		}

		[Fact]
		public void Skins_ThePreviewIsUndoneOnClose_ManualDarkIsKeptOnValidate()
		{
			MenuHome home = Home();
			// The app's skin list: entry 0 is expected to be the light model and entry 1 the dark
			// one.
			SkinListAssets skins = Field<SkinListAssets>(App, "_skinList");
			ExternalTools.Common.UI.UISkinModel light = skins.skins[0].model, dark = skins.skins[1].model;
			Assert.Same(light, ExternalTools.Common.UI.UISkinManager.currentModel);
			PopupSkins popup = Setting<PopupSkins>(home, "_visualButton");
			// Tiles are built after the popup opens, so wait for them; there is exactly one, and
			// it is selected.
			Assert.True(EngineHost.RunUntil(() => popup.GetComponentsInChildren<SkinTileView>().Length > 0, 5));
			SkinTileView tile = Assert.Single(popup.GetComponentsInChildren<SkinTileView>());
			Assert.True(tile.toggle.isOn);
			Assert.False(Field<GameObject>(popup, "_darkModeToggleRoot").activeSelf);
			// Manual mode reveals the dark-mode toggle, and switching dark on previews at once.
			Field<Toggle>(popup, "_toggleManual").isOn = true;
			Assert.True(Field<GameObject>(popup, "_darkModeToggleRoot").activeSelf);
			Field<Toggle>(popup, "_toggleDarkMode").isOn = true;
			Assert.Same(dark, ExternalTools.Common.UI.UISkinManager.currentModel);
			// Closing without validating undoes the preview and leaves the automatic mode as
			// "system".
			Click(popup, "_closeButton");
			Assert.Same(light, ExternalTools.Common.UI.UISkinManager.currentModel);
			Assert.Equal("system", PlayerPrefs.GetString("auto_skin_mode"));

			popup = Setting<PopupSkins>(home, "_visualButton");
			EngineHost.Step();
			Field<Toggle>(popup, "_toggleManual").isOn = true;
			Field<Toggle>(popup, "_toggleDarkMode").isOn = true;
			// Validating keeps dark: the skin is "default", the automatic mode is "none" and the
			// manual dark flag is set.
			Click(popup, "_validateButton");
			Assert.Same(dark, ExternalTools.Common.UI.UISkinManager.currentModel);
			Assert.Equal(("default", "none"), (PlayerPrefs.GetString("ui_skin"), PlayerPrefs.GetString("auto_skin_mode")));
			Assert.True(SkinAutoManager.GetManualDarkMode());
		}

		[Fact]
		public void AudioVolumes_EachChannelHasItsSlider_AMoveIsStoredAndShownAgain()
		{
			MenuHome home = Home();
			PopupAudioSettings popup = Setting<PopupAudioSettings>(home, "_audioButton");
			VolumeSliderRow[] rows = popup.GetComponentsInChildren<VolumeSliderRow>();
			// One row per audio channel, in the enum's order.
			Assert.Equal(System.Enum.GetValues(typeof(AudioVolumes.Channel)).Cast<AudioVolumes.Channel>(), rows.Select(r => r.channel));
			// A slider value of 40 is stored at once as 0.4, before OK; the default of 1 would
			// fail the check if nothing were written.
			Field<Slider>(rows.Single(r => r.channel == AudioVolumes.Channel.Alerts), "_slider").value = 40;
			Assert.Equal(0.4f, PlayerPrefs.GetFloat("audio_volume_alerts", 1));
			Click(popup, "_okButton");
			Assert.True(EngineHost.RunUntil(() => popup == null, 5));

			popup = Setting<PopupAudioSettings>(home, "_audioButton");
			// The reopened popup reads 0.4 back as 40.
			Assert.Equal(40, Field<Slider>(popup.GetComponentsInChildren<VolumeSliderRow>().Single(r => r.channel == AudioVolumes.Channel.Alerts), "_slider").value);
		}

		/// <summary>
		/// Finds the popup's single row for a notification type.
		/// </summary>
		static PopupNotificationSettings.Row Row(PopupNotificationSettings popup, NotificationsManager.Type type) => Field<System.Collections.Generic.List<PopupNotificationSettings.Row>>(popup, "_rows").Single(r => r.type == type);

		[Fact]
		public void Notifications_PushTogglesGoToTheServer_LocalOnesStayOnTheDevice_DaysAheadIsKept()
		{
			MenuHome home = Home();
			PopupNotificationSettings popup = Setting<PopupNotificationSettings>(home, "_notificationsButton");
			Toggle messages = Row(popup, NotificationsManager.Type.Messages).skinnedToggle.toggle;
			// Push toggles become interactable once the server's preferences are loaded; Messages
			// starts on.
			Assert.True(EngineHost.RunUntil(() => messages.interactable, 5));
			Assert.True(messages.isOn);
			messages.isOn = false;
			// Turning Messages off is sent to the server right away.
			Assert.True(EngineHost.RunUntil(() => Held(Lea, "_notification_prefs")?["preferences"]["Messages"]?.GetValue<bool>() == false, 5));
			// The evening mood check is local: it never appears in the server's preferences
			// checked at the end.
			Row(popup, NotificationsManager.Type.EveningMoodCheck).skinnedToggle.toggle.isOn = false;
			PopupNotificationSettings.Row deadlines = Row(popup, NotificationsManager.Type.TaskDeadlineApproaching);
			deadlines.daysAheadSlider.value = 4;
			Assert.Equal(L.Get("NotificationSettings_TaskDeadlineApproaching_DaysAhead"), deadlines.daysAheadLabel.text);
			Click(popup, "_okButton");
			Assert.True(EngineHost.RunUntil(() => popup == null, 5));
			// The defaults given to PlayerPrefs differ from the expected values, so the match
			// proves all three were written.
			Assert.Equal((0, 0, 4), (PlayerPrefs.GetInt("Notif_Messages", 1), PlayerPrefs.GetInt("Notif_EveningMoodCheck", 1), PlayerPrefs.GetInt("Notif_DaysAhead_TaskDeadlineApproaching", 0)));
			// Only Messages reaches the server.
			Assert.Equal("{\"Messages\":false}", Held(Lea, "_notification_prefs")["preferences"].ToJsonString());
		}

		/// <summary>
		/// Runs the game clock fast (the detectors count game time) to see no alert while the type is off (its default),
		/// switches it on from the parameters (the popup's row), closes the settings, then runs the clock fast until an in-app
		/// alert shows, or the time runs out; gives the alert's title.
		/// </summary>
		static string AlertAfterSwitchingOn(NotificationsManager.Type type)
		{
			MenuHome home = Home();
			// A time scale of 20 makes game time run twenty times faster than normal, so the
			// detectors' durations pass within short waits.
			Time.timeScale = 20;
			// No popup may appear while the alert type is off.
			try { Assert.False(EngineHost.RunUntil(() => App.popupManager.topPopup != null, 1.5f), "an alert fired while switched off"); }
			finally { Time.timeScale = 1; }
			PopupNotificationSettings popup = Setting<PopupNotificationSettings>(home, "_notificationsButton");
			Toggle toggle = Row(popup, type).skinnedToggle.toggle;
			Assert.True(EngineHost.RunUntil(() => toggle.interactable, 5));
			// The alert type is off by default.
			Assert.False(toggle.isOn);
			toggle.isOn = true;
			Click(popup, "_okButton");
			// OK closes the notification settings; the popup left on top is closed with its close
			// button.
			Click(App.popupManager.topPopup, "_closeButton");
			Assert.True(EngineHost.RunUntil(() => App.popupManager.topPopup == null, 5));
			Time.timeScale = 20;
			// Success is an info popup on top within 10 s.
			try { Assert.True(EngineHost.RunUntil(() => App.popupManager.topPopup is PopupInfo, 10), type + " alert not shown"); }
			finally { Time.timeScale = 1; }
			return Text(App.popupManager.topPopup, "_title");
		}

		/// <summary>A loud microphone: a WAV of a square wave at half the full scale.</summary>
		static string LoudWav()
		{
			string path = System.IO.Path.Combine(Application.persistentDataPath, "loud.wav");
			const int rate = 8000;
			// One second of 16-bit mono samples at 8000 Hz, which is 16000 bytes.
			var data = new byte[rate * 2];
			// The sign flips every 20 samples, giving a square wave with a period of 40 samples
			// (200 Hz at 8000 Hz) at amplitude 16000, about half of the 16-bit maximum of 32767.
			for (int i = 0; i < rate; i++) System.BitConverter.GetBytes((short)(i / 20 % 2 == 0 ? 16000 : -16000)).CopyTo(data, i * 2);
			using (var w = new System.IO.BinaryWriter(System.IO.File.Create(path)))
			{
				// The RIFF size is 36 + data length: 4 bytes of "WAVE", 24 bytes for the fmt chunk
				// and 8 bytes for the data header.
				w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data.Length); w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
				// The fmt chunk: size 16, format 1 (PCM), 1 channel, the sample rate, a byte rate
				// of rate * 2, a block align of 2 and 16 bits per sample.
				w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
				w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(data.Length); w.Write(data);
			}
			return path;
		}

		[Fact]
		public void NoiseAlert_SwitchedOnInTheNotifications_FiresWithTheWidgetClosed()
		{
			// The microphone reads the loud file, and noise_duration is lowered to 1 so the alert
			// can fire within the helper's wait.
			System.Environment.SetEnvironmentVariable("APP_MICROPHONE_WAV", LoudWav());
			PlayerPrefs.SetInt("noise_duration", 1);
			try { Assert.Equal(L.Get("Notification_NoiseAlert_Title"), AlertAfterSwitchingOn(NotificationsManager.Type.NoiseAlert)); }
			finally { System.Environment.SetEnvironmentVariable("APP_MICROPHONE_WAV", null); }
		}

		[Fact]
		public void BrightLightAlert_SwitchedOnInTheNotifications_StartsTheCameraAndFiresWithTheWidgetClosed()
		{
			string image = System.IO.Path.Combine(Application.persistentDataPath, "white.png");
			// A 4x4 all-white PNG that the camera returns, named by APP_CAMERA_IMAGE.
			var white = new Texture2D(4, 4);
			white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
			System.IO.File.WriteAllBytes(image, white.EncodeToPNG());
			System.Environment.SetEnvironmentVariable("APP_CAMERA_IMAGE", image);
			// Lowered to 1 so the alert can fire within the helper's wait.
			PlayerPrefs.SetInt("bright_light_duration", 1);
			try { Assert.Equal(L.Get("Notification_BrightLightAlert_Title"), AlertAfterSwitchingOn(NotificationsManager.Type.BrightLightAlert)); }
			finally { System.Environment.SetEnvironmentVariable("APP_CAMERA_IMAGE", null); }
		}
	}
}
