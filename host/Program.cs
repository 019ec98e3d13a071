using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using App.Garden;
using App.Guides;
using App.Managers;
using App.Menus;
using App.Popups;
using App.Tools;
using App.UI;
using App.Views;
using DanielLochner.Assets.SimpleScrollSnap;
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

		/// <summary>The component that a field of a type holds in the app's scenes: labels and images are skinned, a pager's arrows are buttons.</summary>
		static readonly Dictionary<Type, Type> s_sceneComponents = new Dictionary<Type, Type>
		{
			{ typeof(TextMeshProUGUI), typeof(SkinnedTMProUGUI) }, { typeof(Image), typeof(SkinnedImage) }, { typeof(Selectable), typeof(Button) },
		};
		/// <summary>
		/// Children that the app's screens hold and that the code finds by looking rather than by a field (the components of
		/// each): a button's label, the contacts screen's alert button, the badges, each screen's help button, the invite's
		/// help bubble, the reflective-time prefs button, the calm screen's breathing animation, the report's button that
		/// opens the wellness consent (it wires itself). Each menu that looks up its top bar has one.
		/// </summary>
		static readonly Dictionary<Type, Type[][]> s_sceneChildren = new Dictionary<Type, Type[][]>
		{
			{ typeof(Button), new[] { new[] { typeof(SkinnedTMProUGUI), typeof(TextLocalisation) } } },
			{ typeof(MenuContacts), new[] { new[] { typeof(ContactsOnBottom) } } },
			{ typeof(MenuSocial), new[] { new[] { typeof(SocialPendingBadge) } } },
			{ typeof(NavBar), new[] { new[] { typeof(NavBarUnreadBadge) } } },
			{ typeof(Menu), new[] { new[] { typeof(MenuHelpButton) } } },
			{ typeof(PopupInviteReferent), new[] { new[] { typeof(HelpBubble) } } },
			{ typeof(MenuWidgetReflexiveTime), new[] { new[] { typeof(OpenReflectivePrefsButton) } } },
			{ typeof(MenuWidgetWidgetCalmMeDown), new[] { new[] { typeof(BreathingAnimator) } } },
			{ typeof(MenuWidgetActivityReport), new[] { new[] { typeof(Button), typeof(OpenWellnessConsentButton) } } },
		};
		/// <summary>The widgets of each category of the Home and Widgets screens, and the category's skin.</summary>
		static readonly (EViewCategory category, Skin skin, EViewType[] widgets)[] s_widgetCategories =
		{
			(EViewCategory.Infos, Skin.Palette1_500, new[] { EViewType.MyInfos, EViewType.CampusInfos, EViewType.UsefullAppsInfos }),
			(EViewCategory.Orga, Skin.Palette2_500, new[] { EViewType.ToDoLists, EViewType.TimeTimer, EViewType.MyEnergy, EViewType.UsefullAppsOrga }),
			(EViewCategory.Understand, Skin.Palette3_500, new[] { EViewType.ActivityReport, EViewType.NoiseLevel, EViewType.LightLevel, EViewType.MyGarden, EViewType.UsefullAppsUnderstand }),
			(EViewCategory.Care, Skin.Palette4_500, new[] { EViewType.CalmMeDown, EViewType.PreRecordedMessages, EViewType.MySounds, EViewType.ReflexiveTime, EViewType.MyAmbiances, EViewType.UsefullAppsCare }),
		};

		/// <summary>The choices that the fields of a name list (mood, talk status): one per value of the enum, labelled by key.</summary>
		static readonly (string field, Type values, string labelPrefix)[] s_choiceLists =
		{
			("_emotionAssets", typeof(EmotionType), "Emotion_"), ("_talkAssets", typeof(CanTalkType), "Talk_"),
		};
		/// <summary>The questionnaire's scale range: its centre is the neutral answer.</summary>
		const int QuestionMin = -1, QuestionMax = 1;
		/// <summary>The campus documents shipped in the build (name, text).</summary>
		static readonly (string name, string text)[] s_shippedCampusDocs =
		{
			("Numéros d'urgence", "SAMU 15 · Police 17 · Pompiers 18 · Urgences 112"),
			("Écoute étudiante", "Une ligne d'écoute anonyme, tenue par des étudiants, chaque soir de 21h à 2h30."),
		};
		/// <summary>
		/// The parts that the garden's stages (1–4) hold and that the code finds by looking, with their art lists of blank
		/// placeholders: one bird more on each stage above the first (their song grows stage by stage), the fountain's jets
		/// (flow 0–4), and on stage 4 a slot for each animal and fish the server counts (0–5).
		/// </summary>
		static readonly (Type part, int[] stages, string art, int count)[] s_gardenParts =
		{
			(typeof(BirdFlight), new[] { 2, 3, 3, 4, 4, 4 }, null, 0), (typeof(GardenFountain), new[] { 1, 2, 3, 4 }, "_jets", 4),
			(typeof(GardenAnimals), new[] { 4 }, "_animals", 5), (typeof(GardenFishPond), new[] { 4 }, "_variants", 5),
		};
		/// <summary>
		/// What a blank component holds in the app's prefabs beyond blank data: a row handle's row is the row it sits in,
		/// a reorder list's container is where its owner puts the rows; the timer screen's are in TimerScreen.
		/// </summary>
		static readonly Dictionary<Type, Action<Component>> s_sceneSettings = new Dictionary<Type, Action<Component>>
		{
			{ typeof(ReorderableRowHandle), h => Set(h, "_rowRoot", h.transform.parent) },
			{ typeof(TodoListView), v => Set(Field<ReorderableList>(v, "_reorderList"), "_container", Field<RectTransform>(v, "_viewsRT")) },
			{ typeof(MenuWidgetToDoLists), m => Set(Field<ReorderableList>(m, "_viewsReorder"), "_container", Field<Transform>(m, "_viewsRoot")) },
			{ typeof(PopupAgendaEvent), p => Set(Field<ReorderableList>(p, "_todoListReorder"), "_container", Field<Transform>(p, "_todoListViewsRoot")) },
			{ typeof(MenuWidgetTimeTimer), TimerScreen },
			// The mood rows start with no mood picked (PopupEmotion.ClearSelection).
			{ typeof(PopupEmotion), p => Field<ToggleGroup>(p, "_toggleGroupPrefab").allowSwitchOff = true },
			// The typing indicator stays at the bottom of the conversation's content, each new bubble inserted above it.
			{ typeof(App.Menus.Widgets.Reflective.MenuReflectiveChat), m => Field<GameObject>(m, "_typingIndicator").transform.SetParent(Field<Transform>(m, "_messagesContent"), false) },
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
			// The conversation's bubbles fill its scroll view's content, a vertical layout; a bubble's height is its layout element's.
			Menu chat = menus[MenuId.MenuConversationDetail];
			RectTransform messages = Field<ScrollRect>(chat, "_scrollRect").content;
			Set(chat, "_messagesParent", messages);
			messages.gameObject.AddComponent<VerticalLayoutGroup>();
			Field<MessageBubble>(chat, "_bubblePrefab").gameObject.AddComponent<LayoutElement>();
			Set(menus[MenuId.MenuWidgetCampusInfos], "_localDocs", s_shippedCampusDocs.Select(d => new UserDocument(new Dictionary<string, object> { ["name"] = d.name, ["type"] = UserDocument.TYPE_TEXT, ["text_content"] = d.text })).ToList());
			foreach (var p in s_gardenParts)
				foreach (int stage in p.stages)
				{
					var part = (Component)Child(Field<GameObject>(menus[MenuId.MenuWidgetMyGarden], "_stage" + stage + "Root"), p.part);
					if (p.art == null) continue;
					Type art = Info(part, p.art).FieldType.GetElementType();
					var slots = Array.CreateInstance(art, p.count);
					for (int i = 0; i < p.count; i++) slots.SetValue(Child(part.gameObject, art), i);
					Set(part, p.art, slots);
				}
			// The built-in sounds: a silent second under each sound name the code gives (BuiltinAmbiances' *_SND_ID).
			Field<List<AudioClip>>(menus[MenuId.MenuWidgetMySounds], "_predefinedSounds").AddRange(BuiltinIds("_SND_ID").Select(id => AudioClip.Create(id, 44100, 1, 44100, false)));
			// The calm screen's breathing animation scales the image it fades.
			var breathing = menus[MenuId.MenuWidgetCalmMeDown].GetComponentInChildren<BreathingAnimator>(true);
			Set(breathing, "_scaleTarget", Field<Image>(breathing, "_target").transform);
			var popups = Field<PopupManager.PopupArray>(Field<PopupManager>(app, "_popupManagerPrefab"), "_popupPrefabs");
			foreach (PopupManager.PopupId id in Enum.GetValues(typeof(PopupManager.PopupId)))
			{
				Popup popup = popups[id] = (Popup)Prefab("Popup" + id);
				Field<Button>(popup, "_backgroundButton").gameObject.AddComponent<RawImage>();
			}
			// The ambiance popup's GIF player draws on the popup's animated image.
			Set(Field<GifPlayer>(popups[PopupManager.PopupId.PlayAmbiance], "_gifPlayer"), "_target", Field<RawImage>(popups[PopupManager.PopupId.PlayAmbiance], "_imageAnimated"));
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
			// The menus lie on the main canvas; a category's widgets lie in its grid, placed in their order.
			menuManager.MenuList.SetParent(menuManager.MainCanvas.transform, false);
			foreach (MenuHomeCategories category in s_widgetCategories.Select(c => categories[c.category]).Append(Field<MenuHomeCategories>(menus[MenuId.MenuHome], "_categoriesPrefab")))
			{
				category.boxSizing.ElementSortMode = ExternalTools.Common.UI.BoxSizing.BoxSizingGrid.BoxSizingGridSortMode.SortOrder;
				Set(category, "_content", category.boxSizing.transform);
			}
			// The guide overlay's four dims, around the hole.
			var overlay = Resources.Load<GuideOverlay>("Guides/GuideOverlay");
			Set(overlay, "_dims", Enumerable.Range(0, 4).Select(i => Child<SkinnedImage>(overlay, "Dim").rectTransform).ToArray());
			SettingsRows(popups);
			QuestionnairePages((MenuQuestions)menus[MenuId.MenuQuestions]);
			return new[] { root, EngineHost.LoadSceneObject("CheatCodeManager", typeof(CheatCodeManager)) };
		}

		/// <summary>What the app's scenes hold beyond blank data (the tables above), and the one widget table they share.</summary>
		static void SceneRules()
		{
			EngineHost.SceneAssets.Clear();
			EngineHost.SceneFieldAssets.Clear();
			foreach (var kv in s_sceneComponents) EngineHost.SceneComponents[kv.Key] = kv.Value;
			foreach (var kv in s_sceneChildren) EngineHost.SceneChildren[kv.Key] = kv.Value;
			foreach (var kv in s_sceneSettings) EngineHost.SceneSettings[kv.Key] = kv.Value;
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
			foreach (var (field, values, prefix) in s_choiceLists)
			{
				var choices = ScriptableObject.CreateInstance<SpriteLabelAssets>();
				Set(choices, "_spriteLabelList", Enum.GetNames(values).Select(v => new SpriteLabelAssets.SpriteLabel { name = v, label = prefix + v }).ToList());
				EngineHost.SceneFieldAssets[field] = choices;
			}
			// The default skin (AppManager's) and its dark variant.
			var skins = ScriptableObject.CreateInstance<SkinListAssets>();
			UISkinModel light = EngineHost.LoadPrefab<UISkinModel>(name: "default"), dark = EngineHost.LoadPrefab<UISkinModel>(name: "dark");
			skins.skins.Add(new SkinListAssets.SkinEntry { id = light.name, model = light, darkVariantId = dark.name });
			skins.skins.Add(new SkinListAssets.SkinEntry { id = dark.name, model = dark });
			EngineHost.SceneAssets[typeof(SkinListAssets)] = skins;
			EngineHost.SceneAssets[typeof(UISkinModel)] = light;
			EngineHost.SceneAssets[typeof(AmbianceCatalog)] = BuiltinCatalog();
			// The timer's sound bank, shared by its screen and its settings: blank clips in each of its two lists.
			var bank = EngineHost.LoadPrefab<TimerSoundBank>();
			bank.endSounds = Enumerable.Range(1, 2).Select(i => AudioClip.Create("endSounds " + i, 1, 1, 44100, false)).ToArray();
			bank.checkpointSounds = Enumerable.Range(1, 2).Select(i => AudioClip.Create("checkpointSounds " + i, 1, 1, 44100, false)).ToArray();
			EngineHost.SceneAssets[typeof(TimerSoundBank)] = bank;
		}

		/// <summary>
		/// The settings popups' rows and pages: a volume slider per audio channel, a page per profile tab (the phone code's row
		/// hidden), a row per notification type (its time and days-ahead controls where the type has them).
		/// </summary>
		static void SettingsRows(PopupManager.PopupArray popups)
		{
			foreach (AudioVolumes.Channel channel in Enum.GetValues(typeof(AudioVolumes.Channel)))
				Set(Child<VolumeSliderRow>(popups[PopupManager.PopupId.AudioSettings], channel.ToString()), "_channel", channel);
			Popup profile = popups[PopupManager.PopupId.Profile];
			Set(profile, "_pages", Enum.GetNames(typeof(PopupProfile.ProfileTab)).Select(tab => Child<RectTransform>(profile, tab).gameObject).ToArray());
			Field<GameObject>(profile, "_codeRoot").SetActive(false); // shown once a code is sent
			Popup notifications = popups[PopupManager.PopupId.NotificationSettings];
			var rows = Field<List<PopupNotificationSettings.Row>>(notifications, "_rows");
			foreach (NotificationsManager.Type type in Enum.GetValues(typeof(NotificationsManager.Type)))
			{
				bool days = NotificationsManager.HasConfigurableDaysAhead(type);
				rows.Add(new PopupNotificationSettings.Row
				{
					type = type, skinnedToggle = Child<SkinnedToggleIcon>(notifications, type.ToString()), mechanismHint = Child<TextMeshProUGUI>(notifications, "Hint"),
					timeField = NotificationsManager.HasConfigurableTime(type) ? Child<FieldLabeledTime>(notifications, "Time") : null,
					daysAheadSlider = days ? Child<Slider>(notifications, "DaysAhead") : null, daysAheadLabel = days ? Child<TextMeshProUGUI>(notifications, "DaysAheadLabel") : null,
				});
			}
		}

		/// <summary>The questionnaire's pages in its scroll, one per question key (a slider each), the wishes' toggles on the last page.</summary>
		static void QuestionnairePages(MenuQuestions questions)
		{
			string[] Keys(string name) => (string[])typeof(MenuQuestions).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
			Transform content = Field<SimpleScrollSnap>(questions, "_scroll").Content;
			var pages = Keys("QUESTION_KEYS").Select(key => Child<MenuPage>(content, key)).ToList();
			Set(questions, "_pages", pages);
			Set(questions, "_inputs", pages.Select(p => Field<InputQuestion>(p, "_inputQuestion")).ToArray());
			foreach (InputQuestion input in Field<InputQuestion[]>(questions, "_inputs"))
			{
				Field<Slider>(input, "_slider").wholeNumbers = true;
				input.SetRange(QuestionMin, QuestionMax);
			}
			Set(questions, "_toggles", Keys("WISH_KEYS").Select(key => Child<Toggle>(pages.Last(), key)).ToArray());
		}

		/// <summary>A blank child (its component's blank data) that a prefab holds.</summary>
		static T Child<T>(Component parent, string name) where T : Component => (T)Child(parent.gameObject, typeof(T), name);

		/// <summary>A blank object of the type (a GameObject or one holding the component) placed under parent.</summary>
		static UnityEngine.Object Child(GameObject parent, Type type, string name = null)
		{
			var o = EngineHost.LoadPrefab<UnityEngine.Object>(type, name);
			(o as GameObject ?? ((Component)o).gameObject).transform.SetParent(parent.transform, false);
			return o;
		}

		/// <summary>The values of BuiltinAmbiances' constants whose name ends so (the built-in ids the code names).</summary>
		static IEnumerable<string> BuiltinIds(string suffix) => typeof(BuiltinAmbiances).GetFields().Where(f => f.IsLiteral && f.Name.EndsWith(suffix)).Select(f => (string)f.GetValue(null));

		/// <summary>
		/// The built-in ambiances under the ids the code names: a composition for each image and sound pair (id + "_gif",
		/// id + "_audio"), a library asset for each other id; their bytes a blank GIF and a silent MP3.
		/// </summary>
		static AmbianceCatalog BuiltinCatalog()
		{
			var catalog = EngineHost.LoadPrefab<AmbianceCatalog>();
			TextAsset gif = Resources.Load<TextAsset>("Ambiances/blank_gif"), mp3 = Resources.Load<TextAsset>("Ambiances/silence");
			string[] images = BuiltinIds("_IMG_ID").ToArray(), sounds = BuiltinIds("_SND_ID").ToArray();
			string[] pairs = images.Select(id => id.Substring(0, id.Length - "_gif".Length)).Where(id => sounds.Contains(id + "_audio")).ToArray();
			Set(catalog, "_compositions", pairs.Select(id => new AmbianceCatalog.Composition { id = id, title = id, gifBytes = gif, audioBytes = mp3 }).ToArray());
			Set(catalog, "_libraryAssets", images.Concat(sounds).Where(id => !pairs.Any(p => id.StartsWith(p + "_"))).Select(id => new AmbianceCatalog.Asset
				{ id = id, title = id, kind = sounds.Contains(id) ? AmbianceAsset.Kind.Sound : AmbianceAsset.Kind.ImageAnimated, bytes = sounds.Contains(id) ? mp3 : gif }).ToArray());
			return catalog;
		}

		/// <summary>
		/// The timer screen's dial waits for Start (autoStart off), and it has one quick pick per recent duration it keeps
		/// (LAST_DURATIONS_MAX), each with its label.
		/// </summary>
		static void TimerScreen(Component timer)
		{
			Field<VisualTimer>(timer, "_visualTimer").autoStart = false;
			int kept = (int)typeof(MenuWidgetTimeTimer).GetField("LAST_DURATIONS_MAX", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			Button[] picks = Enumerable.Range(0, kept).Select(i => Child<Button>(Field<GameObject>(timer, "_quickPicksRoot").transform, "QuickPick")).ToArray();
			Set(timer, "_quickPickButtons", picks);
			Set(timer, "_quickPickLabels", picks.Select(b => b.GetComponentInChildren<TextMeshProUGUI>()).ToArray());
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
