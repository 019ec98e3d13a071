using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using App.Guides;
using App.Managers;
using App.Menus;
using App.Popups;
using App.Tools;
using App.UI;
using App.Views;
using ExternalTools.Common.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static MenuHomeViewAssets;
using Skin = ExternalTools.Common.UI.UISkinDefinition.SkinColorDefinitions;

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

		/// <summary>The component that a field of a type holds in the app's scenes: labels and images are skinned.</summary>
		static readonly Dictionary<Type, Type> s_sceneComponents = new Dictionary<Type, Type>
		{
			{ typeof(TextMeshProUGUI), typeof(SkinnedTMProUGUI) }, { typeof(Image), typeof(SkinnedImage) },
		};
		/// <summary>
		/// Children that the app's screens hold and that the code finds by looking rather than by a field (the components of
		/// each): a button's label, the contacts screen's alert button, the badges. Each menu that looks up its top bar has one.
		/// </summary>
		static readonly Dictionary<Type, Type[][]> s_sceneChildren = new Dictionary<Type, Type[][]>
		{
			{ typeof(Button), new[] { new[] { typeof(SkinnedTMProUGUI), typeof(TextLocalisation) } } },
			{ typeof(MenuContacts), new[] { new[] { typeof(ContactsOnBottom) } } },
			{ typeof(MenuSocial), new[] { new[] { typeof(SocialPendingBadge) } } },
			{ typeof(NavBar), new[] { new[] { typeof(NavBarUnreadBadge) } } },
		};
		/// <summary>The widgets of each category of the Home and Widgets screens, and the category's skin.</summary>
		static readonly (EViewCategory category, Skin skin, EViewType[] widgets)[] s_widgetCategories =
		{
			(EViewCategory.Infos, Skin.Palette1_500, new[] { EViewType.MyInfos, EViewType.CampusInfos, EViewType.UsefullAppsInfos }),
			(EViewCategory.Orga, Skin.Palette2_500, new[] { EViewType.ToDoLists, EViewType.TimeTimer, EViewType.MyEnergy, EViewType.UsefullAppsOrga }),
			(EViewCategory.Understand, Skin.Palette3_500, new[] { EViewType.ActivityReport, EViewType.NoiseLevel, EViewType.LightLevel, EViewType.MyGarden, EViewType.UsefullAppsUnderstand }),
			(EViewCategory.Care, Skin.Palette4_500, new[] { EViewType.CalmMeDown, EViewType.PreRecordedMessages, EViewType.MySounds, EViewType.ReflexiveTime, EViewType.MyAmbiances, EViewType.UsefullAppsCare }),
		};

		static void Main()
		{
			EngineHost.Activate(LoadScene());
			EngineHost.RunUntilQuit();
		}

		/// <summary>The scene's roots, loaded inactive: AppManager with its prefab tables filled, and CheatCodeManager.</summary>
		public static GameObject[] LoadScene()
		{
			SceneRules();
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
					var elem = EngineHost.LoadPrefab<NavBarElem>();
					elem.transform.SetParent(navBar.transform, false);
					Field<List<NavBarElem>>(navBar, "_elems").Add(elem);
				}
			}
			AgendaWeek((MenuAgenda)menus[MenuId.MenuAgenda]);
			var categories = Field<MenuWidgets.CategoriesVisualPrefab>(menus[MenuId.MenuWidgets], "_categoryPrefabs");
			foreach (var c in s_widgetCategories) categories[c.category] = EngineHost.LoadPrefab<MenuHomeCategories>(name: c.category.ToString());
			// The guide overlay's four dims, around the hole.
			var overlay = Resources.Load<GuideOverlay>("Guides/GuideOverlay");
			Set(overlay, "_dims", Enumerable.Range(0, 4).Select(i => (RectTransform)new GameObject("Dim", typeof(RectTransform), typeof(SkinnedImage)).transform).ToArray());
			foreach (RectTransform dim in Field<RectTransform[]>(overlay, "_dims")) dim.SetParent(overlay.transform, false);
			return new[] { root, EngineHost.LoadSceneObject("CheatCodeManager", typeof(CheatCodeManager)) };
		}

		/// <summary>What the app's scenes hold beyond blank data (the tables above), and the one widget table they share.</summary>
		static void SceneRules()
		{
			foreach (var kv in s_sceneComponents) EngineHost.SceneComponents[kv.Key] = kv.Value;
			foreach (var kv in s_sceneChildren) EngineHost.SceneChildren[kv.Key] = kv.Value;
			foreach (Type menu in typeof(AppManager).Assembly.GetTypes().Where(t => typeof(Menu).IsAssignableFrom(t)))
				if (menu.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Any(f => f.FieldType == typeof(MenuWidget_Top) && !f.IsDefined(typeof(SerializeField))))
					EngineHost.SceneChildren[menu] = (s_sceneChildren.TryGetValue(menu, out Type[][] others) ? others : new Type[0][]).Append(new[] { typeof(MenuWidget_Top) }).ToArray();
			var views = EngineHost.LoadPrefab<MenuHomeViewAssets>();
			foreach (var c in s_widgetCategories)
			{
				Field<CategorySkin>(views, "_categorySkin")[c.category] = c.skin;
				foreach (EViewType type in c.widgets)
				{
					var tile = EngineHost.LoadPrefab<MenuHomeView>(name: type.ToString());
					tile.gameObject.AddComponent<SlideableButton>();
					Field<ViewTypes>(views, "_viewsPrefab")[type] = new ViewSizes { [EViewSize.Size_2x1] = tile };
					Field<ViewCategories>(views, "_viewsCategories")[type] = c.category;
				}
			}
			EngineHost.SceneAssets[typeof(MenuHomeViewAssets)] = views;
		}

		/// <summary>The agenda's week, one entry per day it shows: each page's all-day column, the header's day button with its label and today marker.</summary>
		static void AgendaWeek(MenuAgenda agenda)
		{
			foreach (AgendaContainer page in agenda.GetComponentsInChildren<AgendaContainer>(true))
				Field<List<Transform>>(page, "_allDayRootList").AddRange(Enumerable.Range(0, 7).Select(i => Child<RectTransform>(Field<RectTransform>(page, "_allDayRT"))));
			var days = Field<List<Button>>(agenda, "_weekDayButtons");
			days.AddRange(Enumerable.Range(0, 7).Select(i => Child<Button>(Field<GameObject>(agenda, "_weekDaysRoot").transform)));
			Field<List<TextMeshProUGUI>>(agenda, "_weekDayList").AddRange(days.Select(b => b.GetComponentInChildren<TextMeshProUGUI>()));
			Field<List<GameObject>>(agenda, "_weekDayTodayMarkers").AddRange(days.Select(b => Child<RectTransform>(b.transform).gameObject));
		}

		static T Child<T>(Transform parent) where T : Component
		{
			var c = EngineHost.LoadPrefab<T>();
			c.transform.SetParent(parent, false);
			return c;
		}

		static Component Prefab(string className) => EngineHost.LoadPrefab<Component>(typeof(AppManager).Assembly.GetTypes().First(t => t.Name == className && typeof(Component).IsAssignableFrom(t)));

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
