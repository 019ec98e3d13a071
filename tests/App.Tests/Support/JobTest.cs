using System.Linq;
using System.Text.Json.Nodes;
using App.Managers;
using App.Menus;
using App.Popups;
using App.UI;
using Server;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Host.Program;

namespace App.Tests
{
	/// <summary>
	/// Base of the job tests: the program started as the host starts it (its scene loading) against the in-process
	/// server, its screens driven by typing in fields and clicking buttons, results read on screen and on the server.
	/// </summary>
	[Collection("Engine")]
	public abstract class JobTest : BackendFixture
	{
		protected static AppManager App => AppManager.instance;

		/// <summary>Starts the program as the host does (the intro waits 3 s) and waits for the menu T.</summary>
		protected static T Start<T>() where T : Menu
		{
			EngineHost.Activate(LoadScene());
			return Shown<T>();
		}

		/// <summary>Runs the loop until a T other than the given one is the current menu, opened and out of its transition.</summary>
		protected static T Shown<T>(Menu other = null) where T : Menu
		{
			MenuManager menus = App.menuManager;
			Assert.True(EngineHost.RunUntil(() => menus.CurrentMenu is T m && m != other && !m.Opening && !menus.isInTransition, 20), typeof(T).Name + " not shown; current: " + menus.CurrentMenu?.name);
			return (T)menus.CurrentMenu;
		}

		/// <summary>Runs the loop until the top popup is a T.</summary>
		protected static T Popup<T>() where T : Popup
		{
			Assert.True(EngineHost.RunUntil(() => App.popupManager.topPopup is T, 10), typeof(T).Name + " not shown");
			return (T)App.popupManager.topPopup;
		}

		/// <summary>The Home or Widgets tiles a screen shows.</summary>
		protected static MenuHomeView[] Tiles(Menu screen) => screen.GetComponentsInChildren<MenuHomeView>().Where(t => t.GetComponent<SlideableButton>() != null).ToArray();

		/// <summary>Taps a Home or Widgets tile, as a finger's press and release on it.</summary>
		protected static void Tap(MenuHomeView tile)
		{
			var press = new PointerEventData(EventSystem.current);
			ExecuteEvents.Execute<IPointerDownHandler>(tile.gameObject, press, ExecuteEvents.pointerDownHandler);
			ExecuteEvents.Execute<IPointerUpHandler>(tile.gameObject, press, ExecuteEvents.pointerUpHandler);
		}

		/// <summary>Taps the Widgets tab, then the widget's tile there, and waits for its screen.</summary>
		protected static T Widget<T>(MenuHomeViewAssets.EViewType type) where T : Menu
		{
			App.menuManager.visibleNavBar.SelectNavBarElem(NavBar.NavBarElemType.Widgets);
			MenuWidgets widgets = Shown<MenuWidgets>();
			Tap(Tiles(widgets).First(t => t.viewType == type));
			return Shown<T>(widgets);
		}

		protected static void Type(Component screen, string field, string text) => Field<TMP_InputField>(screen, field).text = text;
		protected static void Click(Component screen, string button) => Field<Button>(screen, button).onClick.Invoke();
		protected static string Text(Component screen, string label) => Field<TMP_Text>(screen, label).text;

		/// <summary>Runs the loop until the label shows something, and returns it.</summary>
		protected static string Answer(Component screen, string label)
		{
			Assert.True(EngineHost.RunUntil(() => Text(screen, label) != "", 10), label + " stays empty");
			return Text(screen, label);
		}

		protected static JsonObject Account(string email) { lock (Db.Lock) return Accounts.Find(email); }

		/// <summary>Types the identifier and password in MenuLogin and clicks its login button.</summary>
		protected static void LogIn(MenuLogin login, string email, string password)
		{
			Type(login, "_email", email);
			Type(login, "_pass", password);
			Click(login, "_loginButton");
		}

		/// <summary>Logs a seeded user in from a fresh start, waits for MenuHome and closes the day's mood question.</summary>
		protected static MenuHome Home(string email = "lea@campus.example")
		{
			LogIn(Start<MenuLogin>(), email, "password123");
			MenuHome home = Shown<MenuHome>();
			Popup<PopupEmotion>().ClosePopup();
			return home;
		}
	}
}
