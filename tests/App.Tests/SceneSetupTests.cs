/*
 * Each test starts from Home() and reaches a screen through the nav bar or the screens' own
 * buttons. Screens that fill after opening are waited on with EngineHost.RunUntil. Tab strips only
 * have to show two or more tabs, counted by Tabs, so these tests check that a strip was built, not
 * which tabs it holds.
 */
using System.Linq;
using App.Guides;
using App.Managers;
using App.Menus;
using App.Popups;
using App.Tools;
using App.UI;
using App.Views;
using ExternalTools.App.Menus;
using ExternalTools.Common.Version;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Host.Program;

namespace App.Tests
{
	/// <summary>
	/// What the host's scene set-up gives the screens beyond blank data: skinned labels (tab strips), the Home tiles and
	/// the Widgets tab, the console as keyboard, the guide overlay, and the children found by looking (top bars, the
	/// alert button), each seen from the start as a user reaches it.
	/// </summary>
	public class SceneSetupTests : JobTest
	{
		/// <summary>
		/// Passing true also counts inactive tabs, so a tab the screen hides still counts as built.
		/// </summary>
		static int Tabs(Component screen, string strip) => Field<ScrollBase>(screen, strip).GetComponentsInChildren<ScrollBaseElem>(true).Length;

		[Fact]
		public void TabStrips_BuildTheirTabs_AndTheProfileShowsTheSavedNames()
		{
			MenuHome home = Home();
			App.menuManager.visibleNavBar.SelectNavBarElem(NavBar.NavBarElemType.Agenda);
			// The check is two or more rather than an exact count, so it only asks whether the
			// strip built its tabs.
			Assert.True(Tabs(Shown<MenuAgenda>(), "_periodTab") >= 2);

			App.menuManager.visibleNavBar.SelectNavBarElem(NavBar.NavBarElemType.Home);
			Click(Shown<MenuHome>(), "_profileButton");
			PopupProfile profile = Popup<PopupProfile>();
			// The profile fields fill after the popup opens, so the test waits for the first name
			// from the saved profile.
			Assert.True(EngineHost.RunUntil(() => Field<TMPro.TMP_InputField>(profile, "_firstnameInput").text == "Léa", 5));
			Assert.True(Tabs(profile, "_scrollTab") >= 2);
		}

		[Fact]
		public void Home_ShowsTheFavouriteTiles_TheWidgetsTabListsEveryWidget_AndATapOpensIt()
		{
			Home();
			App.menuManager.visibleNavBar.SelectNavBarElem(NavBar.NavBarElemType.Widgets);
			MenuWidgets widgets = Shown<MenuWidgets>();
			MenuHomeView[] all = Tiles(widgets);
			// The Widgets tab has one tile for every EViewType value.
			Assert.Equal(System.Enum.GetValues(typeof(MenuHomeViewAssets.EViewType)).Length, all.Length);
			// Marks the activity report as a favourite through its Favorites button.
			Click(Field<Favorites>(all.First(t => t.viewType == MenuHomeViewAssets.EViewType.ActivityReport), "_favorite"), "_button");

			App.menuManager.visibleNavBar.SelectNavBarElem(NavBar.NavBarElemType.Home);
			MenuHome home = Shown<MenuHome>();
			// Home lists only favourites, so the newly marked widget must show as its single tile.
			Assert.True(EngineHost.RunUntil(() => Tiles(home).Length == 1, 5));
			Tap(Tiles(home)[0]);
			MenuWidgetActivityReport report = Shown<MenuWidgetActivityReport>();
			Assert.True(Tabs(report, "_periodScrollBase") >= 2);
			Assert.True(Tabs(report, "_indicatorScrollBase") >= 2);
		}

		[Fact]
		public void Keyboard_ACodeTypedRuns_AndEscapeClosesTheTopPopup()
		{
			MenuHome home = Home();
			// Console input acts as the keyboard; the newline ends the code, and the version code
			// must add a ShowVersion component to the CheatCodeManager's object.
			EngineHost.Type("version\n");
			Assert.True(EngineHost.RunUntil(() => ((CheatCodeManager)Object.FindObjectOfType(typeof(CheatCodeManager))).GetComponent<ShowVersion>() != null, 5));

			Click(home, "_parametersButton");
			PopupParameters parameters = Popup<PopupParameters>();
			EngineHost.Type("\u001b");
			Assert.True(EngineHost.RunUntil(() => parameters == null, 5));
			Assert.Same(home, App.menuManager.CurrentMenu);
		}

		[Fact]
		public void ScreensThatLookUpTheirTopBar_HaveABackButton_AndContactsItsAlertButton()
		{
			MenuHome home = Home();
			// Each of these screens finds its top bar among its children; opening one and pressing
			// that bar's back button must return to Home.
			foreach (Menu screen in new Menu[] { App.menuManager.GetMenu<MenuDetectionSettings>(MenuId.MenuNoiseSettings),
				App.menuManager.GetMenu<MenuGardenSettings>(MenuId.MenuGardenSettings), App.menuManager.GetMenu<MenuWellnessConsent>(MenuId.MenuWellnessConsent) })
			{
				screen.Open();
				Assert.Same(screen, Shown<Menu>(home));
				Click(Field<MenuWidget_Top>(screen, "_top"), "_backButton");
				Assert.Same(home, Shown<MenuHome>(screen));
			}
			App.menuManager.visibleNavBar.SelectNavBarElem(NavBar.NavBarElemType.Social);
			Click(Shown<MenuSocial>(), "_contactsTile");
			// The contacts screen's bottom bar holds the alert button, which must bring up the
			// alert popup.
			Click(Shown<MenuContacts>().GetComponentInChildren<ContactsOnBottom>(), "_alertButton");
			Popup<PopupAlert>();
		}

		[Fact]
		public void TheToDoScreensFirstTour_ShowsItsSteps_AndIsMarkedSeenAtItsEnd()
		{
			Home();
			App.menuManager.GetMenu<MenuWidgetBase>(MenuId.MenuWidgetToDoLists).Open();
			Shown<MenuWidgetToDoLists>();
			GuideRunner guides = App.guideRunner;
			// The tour starts by itself the first time the screen opens.
			Assert.True(EngineHost.RunUntil(() => guides.isRunning, 10));
			var overlay = (GuideOverlay)Object.FindObjectOfType(typeof(GuideOverlay));
			var shown = new System.Collections.Generic.List<string>();
			// At most ten clicks, stopping once the tour ends; 30 frames are run before each
			// step's text is read.
			for (int click = 0; click < 10 && guides.isRunning; click++)
			{
				EngineHost.RunFrames(30);
				shown.Add(Field<TMPro.TextMeshProUGUI>(overlay, "_body").text);
				Click(overlay, "_nextButton");
			}
			Assert.False(guides.isRunning);
			Assert.Contains("Crée une nouvelle liste ici.", shown);
			Assert.Contains("Passe d'un type de liste à l'autre avec ces onglets.", shown);
			// Reaching the end marks the tour as seen.
			Assert.True(AppGuideService.IsSeen("todo-intro"));
		}
	}
}
