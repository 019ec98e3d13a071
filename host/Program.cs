using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using App.Managers;
using App.Menus;
using App.Popups;
using App.Tools;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
	/// <summary>The engine's host part: loads the scene, fills its prefab tables, runs the player loop until the program quits.</summary>
	public static class Program
	{
		/// <summary>Menus whose class is named otherwise than their id.</summary>
		static readonly Dictionary<MenuId, string> s_menuClasses = new Dictionary<MenuId, string>
		{
			{ MenuId.MenuWidgetCalmMeDown, "MenuWidgetWidgetCalmMeDown" },
			{ MenuId.MenuNoiseSettings, "MenuDetectionSettings" },
			{ MenuId.MenuLightSettings, "MenuDetectionSettings" },
		};
		/// <summary>Menus the scene marks as roots (they replace the stack) and menus shown without the navigation bar.</summary>
		static readonly MenuId[] s_rootMenus = { MenuId.MenuIntro, MenuId.MenuLogin, MenuId.MenuHome, MenuId.MenuAgenda, MenuId.MenuSocial, MenuId.MenuWidgets };
		static readonly MenuId[] s_menusWithoutNavBar = { MenuId.MenuIntro, MenuId.MenuLogin, MenuId.MenuRegister, MenuId.MenuActivation, MenuId.MenuQuestions };

		static void Main()
		{
			EngineHost.Activate(LoadScene());
			EngineHost.RunUntilQuit();
		}

		/// <summary>The scene's roots, loaded inactive: AppManager with its prefab tables filled, and CheatCodeManager.</summary>
		public static GameObject[] LoadScene()
		{
			GameObject root = EngineHost.LoadSceneObject("AppManager", typeof(AppManager));
			var app = root.GetComponent<AppManager>();
			var menuManager = Field<MenuManager>(app, "_menuManagerPrefab");
			var menus = Field<MenuManager.MenuArray>(menuManager, "_prefabMenus");
			foreach (MenuId id in Enum.GetValues(typeof(MenuId)))
			{
				Menu menu = menus[id] = (Menu)Prefab(s_menuClasses.TryGetValue(id, out string name) ? name : id.ToString());
				menu.IsRoot = s_rootMenus.Contains(id);
				menu.ShowNavBar = !s_menusWithoutNavBar.Contains(id);
			}
			Set(menus[MenuId.MenuLightSettings], "_kind", MenuDetectionSettings.Kind.Light);
			var popups = Field<PopupManager.PopupArray>(Field<PopupManager>(app, "_popupManagerPrefab"), "_popupPrefabs");
			foreach (PopupManager.PopupId id in Enum.GetValues(typeof(PopupManager.PopupId)))
			{
				Popup popup = popups[id] = (Popup)Prefab("Popup" + id);
				Field<Button>(popup, "_backgroundButton").gameObject.AddComponent<RawImage>();
			}
			// Each navigation bar lists its four tabs (NavBar.NavBarElemType).
			foreach (string bar in new[] { "_navBar", "_navBarLeft" })
			{
				NavBar navBar = Field<NavBar>(menuManager, bar);
				for (int i = 0; i < 4; i++)
				{
					var elem = (NavBarElem)EngineHost.LoadPrefab(typeof(NavBarElem));
					elem.transform.SetParent(navBar.transform, false);
					Field<List<NavBarElem>>(navBar, "_elems").Add(elem);
				}
			}
			return new[] { root, EngineHost.LoadSceneObject("CheatCodeManager", typeof(CheatCodeManager)) };
		}

		static Component Prefab(string className) => EngineHost.LoadPrefab(typeof(AppManager).Assembly.GetTypes().First(t => t.Name == className && typeof(Component).IsAssignableFrom(t)));

		/// <summary>A serialized field of a component (declared on its class or a base class), read by reflection.</summary>
		public static T Field<T>(object o, string name) => (T)Info(o, name).GetValue(o);
		static FieldInfo Info(object o, string name)
		{
			for (Type t = o.GetType(); ; t = t.BaseType)
				if (t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly) is FieldInfo f) return f;
		}
		static void Set(object o, string name, object value) => Info(o, name).SetValue(o, value);
	}
}
