/*
 * End-to-end tests of the to-do screens. Each test seeds data straight into the in-process
 * server's tables under Db.Lock, then opens the screen, so the seeded rows are there before the
 * screen first reads them. Screens are then driven through the UI: buttons, typed fields and
 * simulated pointer presses and drags. Cards and rows are found by the text of their labels. Each
 * check is made twice, on screen and on the server, whose rows are read back as deep clones. The
 * base constructor gives each test a fresh engine, an empty PlayerPrefs and a reloaded server
 * store, so tests share no state.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using App.Menus;
using App.Popups;
using App.UI;
using App.Views;
using ExternalTools.App.Menus;
using ExternalTools.LangManager;
using Server;
using Server.Endpoints;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static Host.Program;

namespace App.Tests
{
	/// <summary>
	/// The to-do jobs (J38–J41), from the ToDoLists tile of the Widgets tab against the in-process server: lists and
	/// tasks created, edited, ticked, dragged and deleted through the screens' own buttons, each change seen on screen
	/// at once and on the server.
	/// </summary>
	public class TodoJobTests : JobTest
	{
		/// <summary>
		/// Looks up the seeded account on every use and reads its id; the lookup takes Db.Lock
		/// itself.
		/// </summary>
		static int Lea => Account("lea@campus.example").Int("id");

		/// <summary>An event of lea's agenda (internal source) starting in an hour.</summary>
		static int Event(string title)
		{
			// Both times are taken from UtcNow, one and two hours ahead, so the event is always
			// upcoming. The returned id is what the tests compare against a list's
			// calendar_event_id.
			lock (Db.Lock) return CalendarEndpoints.AddInternal(Lea, new JsonObject { ["title"] = title, ["start"] = Api.Iso(DateTime.UtcNow.AddHours(1)), ["end"] = Api.Iso(DateTime.UtcNow.AddHours(2)) }).Int("id");
		}

		/// <summary>A list of lea's on the server, with its tasks.</summary>
		static void List(string title, params string[] tasks)
		{
			lock (Db.Lock)
				Db.T("todo_lists").Add(Lea, new JsonObject
				{
					["title"] = title, ["description"] = null, ["calendar_event_id"] = null, ["color"] = null, ["position"] = Db.T("todo_lists").Rows.Count,
					["scope"] = null, ["is_important"] = false,
					["items"] = new JsonArray(tasks.Select((t, i) => (JsonNode)new JsonObject { ["id"] = Db.NextId(), ["title"] = t, ["notes"] = null, ["is_done"] = false, ["position"] = i, ["is_important"] = false }).ToArray()),
				});
		}

		/// <summary>
		/// Each row is deep-cloned while the lock is held, so later LINQ over the result runs
		/// outside the lock without touching rows the server may still be changing.
		/// </summary>
		static JsonObject[] ServerLists() { lock (Db.Lock) return Db.T("todo_lists").Of(Lea).Select(r => (JsonObject)r.DeepClone()).ToArray(); }
		/// <summary>
		/// Returns null when no list has the title, which lets RunUntil polls wait for a list to
		/// appear. ServerTasks on a missing list throws instead.
		/// </summary>
		static JsonObject ServerList(string title) => ServerLists().FirstOrDefault(l => l.Str("title") == title);
		/// <summary>
		/// Items are sorted by position rather than by array order, so a drag shows up as a new
		/// order: after "Lait" is dragged above "Pain", the result is ["Lait", "Pain"].
		/// </summary>
		static string[] ServerTasks(string list) => ServerList(list).Arr("items").OfType<JsonObject>().OrderBy(i => i.Int("position")).Select(i => i.Str("title")).ToArray();

		static MenuWidgetToDoLists ToDo() { Home(); return Widget<MenuWidgetToDoLists>(MenuHomeViewAssets.EViewType.ToDoLists); }

		/// <summary>
		/// Finds the tab element by the enum's name and clicks its inner _button. Two frames are
		/// then run before the caller reads the cards.
		/// </summary>
		static void Tab(MenuWidgetToDoLists todo, MenuWidgetToDoLists.Tab tab) { Click(Field<ScrollBase>(todo, "_tabs").GetElem(tab.ToString()), "_button"); EngineHost.RunFrames(2); }

		/// <summary>The cards on screen, by their label.</summary>
		static TodoListView Card(Component screen, string title) => screen.GetComponentsInChildren<TodoListView>().FirstOrDefault(c => Text(c, "_label") == title);
		/// <summary>
		/// Cards whose label is still empty are dropped, so the result holds only cards that show a
		/// title.
		/// </summary>
		static string[] Cards(Component screen) => screen.GetComponentsInChildren<TodoListView>().Select(c => Text(c, "_label")).Where(t => t != "").ToArray();
		static string[] Rows(TodoListView card) => card.GetComponentsInChildren<TodoItemView>().Select(r => Text(r, "_label")).ToArray();
		/// <summary>
		/// Uses First, so a missing row throws at once. Card uses FirstOrDefault so that tests can
		/// poll until a card exists.
		/// </summary>
		static TodoItemView Row(Component screen, string title) => screen.GetComponentsInChildren<TodoItemView>().First(r => Text(r, "_label") == title);

		/// <summary>Types the list's name in PopupEditTodoList and clicks OK.</summary>
		static void NameList(PopupEditTodoList popup, string name) { Type(popup, "_inputName", name); Click(popup, "_okButton"); }

		/// <summary>Picks the event in the event field of an edit popup: search, then the event's row.</summary>
		static void PickEvent(Popup popup, string title)
		{
			// The event button opens the search popup, and its search button lists the events in a
			// group popup. The row is then picked by its summary label.
			Click(popup, "_eventButton");
			Click(Popup<PopupAgendaEventSearch>(), "_searchButton");
			Click(Popup<PopupAgendaEventGroup>().GetComponentsInChildren<AgendaEventSelectable>().First(r => Text(r, "_labelSummary") == title), "_selectButton");
			// Waits until the calling edit popup is back on top, so that the next clicks reach it
			// and not a closing picker.
			Assert.True(EngineHost.RunUntil(() => App.popupManager.topPopup == popup, 5));
		}


		/// <summary>A finger pressed on the object, held for the given seconds (0.7: past the long-press delay), then lifted.</summary>
		static void Press(Component target, float seconds = 0.7f)
		{
			// The same PointerEventData is used for down and up, as one touch.
			var press = new PointerEventData(EventSystem.current);
			ExecuteEvents.Execute<IPointerDownHandler>(target.gameObject, press, ExecuteEvents.pointerDownHandler);
			// The condition is never true, so this just runs the loop for the given time and
			// ignores the false result. With 0 seconds the press acts as a tap.
			EngineHost.RunUntil(() => false, seconds);
			ExecuteEvents.Execute<IPointerUpHandler>(target.gameObject, press, ExecuteEvents.pointerUpHandler);
		}

		/// <summary>Reorder mode (a long press on the row), the row's handle dragged to the top, then a long press again to end.</summary>
		static void DragToTop(ReorderModeTrigger trigger, ReorderableRowHandle handle)
		{
			// The first long press enters reorder mode, which must make the drag handle active.
			Press(trigger);
			Assert.True(handle.gameObject.activeSelf);
			// A y of 10000 lies above every row, so the drop lands in first place.
			var drag = new PointerEventData(EventSystem.current) { position = new Vector2(0, 10000) };
			ExecuteEvents.Execute<IBeginDragHandler>(handle.gameObject, drag, ExecuteEvents.beginDragHandler);
			ExecuteEvents.Execute<IDragHandler>(handle.gameObject, drag, ExecuteEvents.dragHandler);
			ExecuteEvents.Execute<IEndDragHandler>(handle.gameObject, drag, ExecuteEvents.endDragHandler);
			// A second long press leaves reorder mode.
			Press(trigger);
		}

		[Fact]
		public void CreateList_AloneOrForAnEvent_RefusesAnEmptyOrTakenName()
		{
			int exam = Event("Partiel");
			MenuWidgetToDoLists todo = ToDo();
			Tab(todo, MenuWidgetToDoLists.Tab.Standalone);
			Click(todo, "_createListButton");
			var popup = Popup<PopupEditTodoList>();
			// An empty name is refused and the popup stays open with the error, so the same popup
			// is reused for the next name.
			NameList(popup, "");
			Assert.Equal(L.Get("PopupEditTodoList_Error_Empty"), Text(popup, "_errorLabel"));
			NameList(popup, "Courses");
			Assert.True(EngineHost.RunUntil(() => Card(todo, "Courses") != null, 5));
			Assert.Null(ServerList("Courses")["calendar_event_id"]);

			Click(todo, "_createListButton");
			// "Courses" is refused this time because the first list already uses that name in the
			// standalone scope.
			NameList(popup = Popup<PopupEditTodoList>(), "Courses");
			Assert.Equal(L.Get("PopupEditTodoList_Error_TitleInScope"), Text(popup, "_errorLabel"));
			Type(popup, "_inputName", "Révisions");
			PickEvent(popup, "Partiel");
			Click(popup, "_okButton");
			Assert.True(EngineHost.RunUntil(() => ServerList("Révisions") != null, 5));
			Assert.Equal(exam, ServerList("Révisions").Int("calendar_event_id"));
			// A list linked to an event shows only under the EventLinked tab.
			Tab(todo, MenuWidgetToDoLists.Tab.EventLinked);
			Assert.Equal(new[] { "Révisions" }, Cards(todo));
		}

		[Fact]
		public void Tasks_AddedTickedDraggedAndDeleted_RefusesAnEmptyOrRepeatedName()
		{
			List("Courses");
			MenuWidgetToDoLists todo = ToDo();
			TodoListView card = Card(todo, "Courses");
			// Four attempts: "" is refused as empty, "Pain" and "Lait" are added, and the second
			// "Pain" is refused as already present.
			foreach (string task in new[] { "", "Pain", "Lait", "Pain" })
			{
				Click(card, "_addItemButton");
				var popup = Popup<PopupEditTodoItem>();
				Type(popup, "_label", task);
				Click(popup, "_okButton");
				// Refused names keep the popup open with an error, so the test closes it by hand.
				// Either way the next step waits until no popup is left.
				if (task == "" || Rows(card).Contains(task))
				{
					Assert.Equal(L.Get(task == "" ? "PopupEditTodoItem_Error_Empty" : "PopupEditTodoItem_Error_Already"), Text(popup, "_errorLabel"));
					popup.ClosePopup();
				}
				Assert.True(EngineHost.RunUntil(() => App.popupManager.topPopup == null, 5));
			}
			Assert.Equal(new[] { "Pain", "Lait" }, Rows(card));
			Assert.Equal(new[] { "Pain", "Lait" }, ServerTasks("Courses"));

			// Setting isOn fires the toggle's change event, as a tap would. The server flag is
			// then polled.
			Field<UnityEngine.UI.Toggle>(Row(card, "Pain"), "_toggle").isOn = true;
			Assert.True(EngineHost.RunUntil(() => ServerList("Courses").Arr("items").OfType<JsonObject>().Single(i => i.Str("title") == "Pain").Bool("is_done"), 5));

			TodoItemView milk = Row(card, "Lait");
			DragToTop(milk.modeTrigger, milk.dragHandle);
			Assert.Equal(new[] { "Lait", "Pain" }, Rows(card));
			Assert.True(EngineHost.RunUntil(() => ServerTasks("Courses")[0] == "Lait", 5));

			Click(Row(card, "Pain"), "_editButton");
			Click(Popup<PopupEditTodoItem>(), "_deleteButton");
			// Deleting asks for confirmation in a PopupConfirm before the row goes away.
			Click(Popup<PopupConfirm>(), "_validButton");
			Assert.True(EngineHost.RunUntil(() => Rows(card).Length == 1, 5));
			Assert.Equal(new[] { "Lait" }, ServerTasks("Courses"));
		}

		[Fact]
		public void Task_ForAnEvent_ShowsUnderIt_AndClearingTheEventMovesIt()
		{
			Event("Partiel");
			MenuWidgetToDoLists todo = ToDo();
			// A standalone task linked to an event is stored in a list titled with
			// GLOBAL_TODOLIST_TITLE, and that list carries the event id.
			Click(todo, "_addStandaloneTaskButton");
			var popup = Popup<PopupEditTodoItem>();
			Type(popup, "_label", "Fiches");
			PickEvent(popup, "Partiel");
			Click(popup, "_okButton");
			Assert.True(EngineHost.RunUntil(() => todo.GetComponentsInChildren<TodoItemView>().Length == 1, 5));
			Assert.NotNull(ServerLists().Single(l => l.Str("title") == UserTodoLists.GLOBAL_TODOLIST_TITLE)["calendar_event_id"]);

			Click(Row(todo, "Fiches"), "_editButton");
			Click(popup = Popup<PopupEditTodoItem>(), "_eventClearButton");
			Click(popup, "_okButton");
			Assert.True(EngineHost.RunUntil(() => todo.GetComponentsInChildren<TodoItemView>().Length == 0, 5));
			// After the event is cleared, the lists titled with the global title include the
			// event-linked one, which is now empty. The task is found under the Standalone tab.
			var hidden = ServerLists().Where(l => l.Str("title") == UserTodoLists.GLOBAL_TODOLIST_TITLE).ToArray();
			Assert.Empty(hidden.Single(l => l["calendar_event_id"] != null).Arr("items"));
			Tab(todo, MenuWidgetToDoLists.Tab.Standalone);
			Assert.Equal("Fiches", Text(todo.GetComponentInChildren<TodoItemView>(), "_label"));
		}

		[Fact]
		public void Lists_DraggedLinkedToAnEventConvertedAndDeleted_ShowAtOnce()
		{
			int exam = Event("Partiel");
			List("Courses", "Pain");
			List("Sport", "Piscine");
			MenuWidgetToDoLists todo = ToDo();
			Assert.Equal(new[] { "Courses", "Sport" }, Cards(todo));
			TodoListView sport = Card(todo, "Sport");
			// Lists use their own mode trigger and handle (listModeTrigger, listDragHandle),
			// separate from those of the rows.
			DragToTop(sport.listModeTrigger, sport.listDragHandle);
			Assert.Equal(new[] { "Sport", "Courses" }, Cards(todo));
			Assert.True(EngineHost.RunUntil(() => ServerList("Sport").Int("position") < ServerList("Courses").Int("position"), 5));

			Click(Card(todo, "Courses"), "_editButton");
			var popup = Popup<PopupEditTodoList>();
			NameList(popup, "Sport");
			Assert.Equal(L.Get("PopupEditTodoList_Error_TitleInScope"), Text(popup, "_errorLabel"));
			Type(popup, "_inputName", "Courses");
			Field<SkinnedToggleIcon>(popup, "_importantToggle").toggle.isOn = true;
			PickEvent(popup, "Partiel");
			Click(popup, "_okButton");
			// Once linked to the event, "Courses" leaves the standalone tab, so only "Sport"
			// remains there.
			Assert.True(EngineHost.RunUntil(() => Cards(todo).SequenceEqual(new[] { "Sport" }), 5));
			Assert.Equal(exam, ServerList("Courses").Int("calendar_event_id"));
			Assert.True(ServerList("Courses").Bool("is_important"));

			Click(Card(todo, "Sport"), "_editButton");
			Click(popup = Popup<PopupEditTodoList>(), "_toTemplateButton");
			Click(Popup<PopupConfirm>(), "_validButton");
			// Turning the list into a template ends with an info popup. Closing it returns to the
			// still-open edit popup, whose delete button is used next.
			Popup<PopupInfo>().ClosePopup();
			lock (Db.Lock) Assert.Equal("Piscine", Db.T("todo_templates").Of(Lea).Single(t => t.Str("title") == "Sport").Arr("items")[0]["title"].ToString());
			Click(popup, "_deleteButton");
			Click(Popup<PopupConfirm>(), "_validButton");
			Assert.True(EngineHost.RunUntil(() => Cards(todo).Length == 0, 5));
			Assert.Null(ServerList("Sport"));
		}

		[Fact]
		public void ListsInAnEventsEditor_AddedTickedTemplatedDraggedAndDeleted_ShowAtOnce()
		{
			Event("Partiel");
			Home();
			App.menuManager.visibleNavBar.SelectNavBarElem(NavBar.NavBarElemType.Agenda);
			MenuAgenda agenda = Shown<MenuAgenda>();
			Assert.True(EngineHost.RunUntil(() => agenda.GetComponentsInChildren<AgendaBloc>().Any(), 5));
			var bloc = agenda.GetComponentsInChildren<AgendaBloc>().First();
			// A zero-second press on the agenda block acts as a tap and opens the event's show
			// popup.
			Press(Field<SlideableButton>(bloc, "_slideableBtn"), 0);
			Click(Popup<PopupAgendaShowEvent>(), "_editButton");
			PopupAgendaEvent editor = Popup<PopupAgendaEvent>();
			Click(editor, "_addTodoListButton");
			NameList(Popup<PopupEditTodoList>(), "Révisions");
			Assert.True(EngineHost.RunUntil(() => Card(editor, "Révisions") != null, 5));
			Click(Card(editor, "Révisions"), "_addItemButton");
			var task = Popup<PopupEditTodoItem>();
			Type(task, "_label", "Fiches");
			Click(task, "_okButton");
			Assert.True(EngineHost.RunUntil(() => editor.GetComponentsInChildren<TodoItemView>().Length == 1, 5));
			Field<UnityEngine.UI.Toggle>(Row(editor, "Fiches"), "_toggle").isOn = true;
			// Ticking the only task completes the list, which opens the completion info popup. The
			// server already shows the item as done at that point.
			Assert.Equal(L.Get("Popup_TodoListCompleted_Title"), Text(Popup<PopupInfo>(), "_title"));
			Assert.True(ServerList("Révisions").Arr("items")[0]["is_done"].GetValue<bool>());
			App.popupManager.topPopup.ClosePopup();

			Assert.True(EngineHost.RunUntil(() => Card(editor, "Révisions") != null, 5));
			Click(Card(editor, "Révisions"), "_editButton");
			var edit = Popup<PopupEditTodoList>();
			Click(edit, "_toTemplateButton");
			Click(Popup<PopupConfirm>(), "_validButton");
			Popup<PopupInfo>().ClosePopup();
			edit.ClosePopup();
			Click(editor, "_useTemplateButton");
			Click(Popup<PopupChooseTodoTemplate>().GetComponentInChildren<TodoTemplatePickerItemView>(), "_button");
			// The copy made from the template is named "Révisions (2)" because "Révisions" is
			// taken. Its tasks start undone, although the template was made from a ticked list.
			Assert.True(EngineHost.RunUntil(() => Cards(editor).SequenceEqual(new[] { "Révisions", "Révisions (2)" }), 5));
			Assert.False(ServerList("Révisions (2)").Arr("items")[0]["is_done"].GetValue<bool>());
			TodoListView copy = Card(editor, "Révisions (2)");
			DragToTop(copy.listModeTrigger, copy.listDragHandle);
			Assert.True(EngineHost.RunUntil(() => ServerList("Révisions (2)").Int("position") < ServerList("Révisions").Int("position"), 5));
			Field<UnityEngine.UI.Toggle>(copy.GetComponentInChildren<TodoItemView>(), "_toggle").isOn = true;
			Popup<PopupInfo>().ClosePopup();
			// After the copy's task is ticked and the info popup is closed, the cards are expected
			// in the order "Révisions (2)", "Révisions".
			Assert.True(EngineHost.RunUntil(() => Cards(editor).SequenceEqual(new[] { "Révisions (2)", "Révisions" }), 5));
			Click(Card(editor, "Révisions (2)").GetComponentInChildren<TodoItemView>(), "_editButton");
			Click(Popup<PopupEditTodoItem>(), "_deleteButton");
			Click(Popup<PopupConfirm>(), "_validButton");
			Assert.True(EngineHost.RunUntil(() => ServerTasks("Révisions (2)").Length == 0, 5));

			Click(Card(editor, "Révisions"), "_editButton");
			Click(Popup<PopupEditTodoList>(), "_deleteButton");
			Click(Popup<PopupConfirm>(), "_validButton");
			Assert.True(EngineHost.RunUntil(() => Card(editor, "Révisions") == null, 5));
			Assert.Null(ServerList("Révisions"));
			Click(editor, "_okButton");
			// The list that survives the editor shows in the widget's EventLinked tab without any
			// task rows, since its only task was deleted.
			MenuWidgetToDoLists todo = Widget<MenuWidgetToDoLists>(MenuHomeViewAssets.EViewType.ToDoLists);
			Tab(todo, MenuWidgetToDoLists.Tab.EventLinked);
			Assert.Equal(new[] { "Révisions (2)" }, Cards(todo));
			Assert.Empty(todo.GetComponentsInChildren<TodoItemView>());
		}

		[Fact]
		public void Template_MadeWithItsTasks_ThenUsedForANewList()
		{
			MenuWidgetToDoLists todo = ToDo();
			Tab(todo, MenuWidgetToDoLists.Tab.Templates);
			Click(todo, "_createListButton");
			var popup = Popup<PopupEditTodoTemplate>();
			Type(popup, "_inputName", "Semaine");
			Click(popup, "_okButton");
			// A template's tasks are added one at a time through its card's add button, and each
			// popup must be gone before the next add.
			Assert.True(EngineHost.RunUntil(() => todo.GetComponentInChildren<TodoTemplateView>() != null, 5));
			foreach (string task in new[] { "Lessive", "Menus" })
			{
				Click(todo.GetComponentInChildren<TodoTemplateView>(), "_addItemButton");
				var item = Popup<PopupEditTodoTemplateItem>();
				Type(item, "_label", task);
				Click(item, "_okButton");
				Assert.True(EngineHost.RunUntil(() => App.popupManager.topPopup == null, 5));
			}
			Assert.Equal(2, todo.GetComponentsInChildren<TodoTemplateItemView>().Length);

			Tab(todo, MenuWidgetToDoLists.Tab.Standalone);
			Click(todo, "_useTemplateButton");
			// Using the template creates a standalone list named after it. Its server tasks come
			// in template order.
			Click(Popup<PopupChooseTodoTemplate>().GetComponentInChildren<TodoTemplatePickerItemView>(), "_button");
			Assert.True(EngineHost.RunUntil(() => Card(todo, "Semaine") != null, 5));
			Assert.Equal(new[] { "Lessive", "Menus" }, ServerTasks("Semaine"));
		}
	}
}
