/*
 * Drives the reflective-time screens end to end through the engine host. Every test reaches the
 * widget through Sessions, clicks the screens' own buttons, and then reads two things: the bubbles
 * on screen and the rows in the server's tables. The helpers chain together: Sessions goes Home
 * and lands on the widget, StartSession clicks start and takes the chat screen, and Send types and
 * clicks, then waits for two new bubbles and the input footer. Server rows are copied under
 * Db.Lock, so each assertion works on one consistent snapshot.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using App.Menus;
using App.Menus.Widgets.Reflective;
using App.Popups;
using App.UI;
using ExternalTools.App.Menus;
using Server;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Host.Program;

namespace App.Tests
{
	/// <summary>
	/// The reflective-time jobs (J50–J53) from the start: the Widgets tab's tile, then the screens' own buttons, the
	/// results read on screen and on the server.
	/// </summary>
	public class ReflectiveJobTests : JobTest
	{
		/// <summary>Clicks the tab of a strip whose id is given.</summary>
		internal static void Tab(Component screen, string strip, string id)
			=> Click(Field<ScrollBase>(screen, strip).GetComponentsInChildren<ScrollBaseElem>().First(t => t.id == id), "_button");

		/// <summary>
		/// Leaves a screen through the back button of its MenuWidget_Top child, the way a user
		/// would.
		/// </summary>
		internal static void Back(Menu screen) => Click(screen.GetComponentInChildren<MenuWidget_Top>(), "_backButton");

		/// <summary>Copies of the rows the server holds in a table.</summary>
		internal static JsonObject[] Rows(string table) { lock (Db.Lock) return Db.T(table).Rows.Select(r => (JsonObject)r.DeepClone()).ToArray(); }

		static MenuWidgetReflexiveTime Sessions()
		{
			Home();
			return Widget<MenuWidgetReflexiveTime>(MenuHomeViewAssets.EViewType.ReflexiveTime);
		}

		static MenuReflectiveChat StartSession(MenuWidgetReflexiveTime sessions)
		{
			Click(sessions, "_startButton");
			return Shown<MenuReflectiveChat>(sessions);
		}

		/// <summary>
		/// Bubble texts in hierarchy order; the tests take the last entry as the newest bubble.
		/// </summary>
		static string[] Bubbles(MenuReflectiveChat chat)
			=> Field<Transform>(chat, "_messagesContent").GetComponentsInChildren<ReflectiveMessageBubble>().Select(b => Text(b, "_content")).ToArray();

		static string[] Send(MenuReflectiveChat chat, string text)
		{
			// Counting first lets the wait below look for exactly two new bubbles, the user's
			// message and the reply.
			int before = Bubbles(chat).Length;
			Type(chat, "_inputField", text);
			Click(chat, "_sendButton");
			// Waiting for the footer as well as the bubbles means the next Send starts only once
			// the chat takes input again; a missing reply fails here on timeout.
			Assert.True(EngineHost.RunUntil(() => Bubbles(chat).Length == before + 2 && Field<GameObject>(chat, "_footerInputGroup").activeSelf, 10));
			return Bubbles(chat);
		}

		[Fact]
		public void Session_StartsForThePickedWindow_NeverPastToday_AndBothAreListedOnReturn()
		{
			MenuWidgetReflexiveTime sessions = Sessions();
			// With the default window the next arrow is hidden, since the window can't move past
			// today.
			Assert.False(Field<Button>(sessions, "_anchorNextButton").gameObject.activeSelf);
			Tab(sessions, "_periodScrollBase", "day");
			MenuReflectiveChat chat = StartSession(sessions);
			// The greeting quotes the window's start as dd/MM/yyyy, which for a day window is
			// today.
			string today = DateTime.Today.ToString("dd/MM/yyyy");
			Assert.Contains("le " + today, Assert.Single(Bubbles(chat)));

			Back(chat);
			sessions = Shown<MenuWidgetReflexiveTime>(chat);
			Tab(sessions, "_periodScrollBase", "month");
			// One step back from the current month; the next arrow then shows because the window
			// is no longer the latest.
			Click(sessions, "_anchorPrevButton");
			Assert.True(Field<Button>(sessions, "_anchorNextButton").gameObject.activeSelf);
			Back(StartSession(sessions));
			sessions = Shown<MenuWidgetReflexiveTime>();
			// The session list fills after the screen opens, so the wait is for two rows: the day
			// session and last month's.
			Assert.True(EngineHost.RunUntil(() => sessions.GetComponentsInChildren<ReflectiveSessionRow>().Length == 2, 10));

			// Day 1 of the previous month: for a current month M this is the first of M-1, and the
			// expected end, one month on minus a day, is the last day of M-1.
			DateTime lastMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
			// Rows come in creation order: the day session first, the month session second.
			JsonObject[] created = Rows("reflective_sessions");
			// period_start is parsed and re-printed so only the date part is compared.
			Assert.Equal(new[] { today, lastMonth.ToString("dd/MM/yyyy") }, created.Select(s => DateTime.Parse(s.Str("period_start")).ToString("dd/MM/yyyy")));
			// period_end is stored as yyyy-MM-dd; created[1] is the month session.
			Assert.Equal(lastMonth.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd"), created[1].Str("period_end"));
		}

		[Fact]
		public void Chat_IgnoresABlankMessage_AnswersInOrder_AddsTheConfirmedEvent_AndCloses()
		{
			MenuReflectiveChat chat = StartSession(Sessions());
			// A whitespace-only message must be dropped: after five frames the greeting is still
			// the only bubble and the only stored message.
			Type(chat, "_inputField", "   ");
			Click(chat, "_sendButton");
			EngineHost.RunFrames(5);
			Assert.Single(Bubbles(chat));
			Assert.Single(Rows("reflective_messages"));

			// The reply quotes the user's words between guillemets, and Send's last bubble is that
			// reply.
			Assert.Contains("« J'ai raté mon partiel »", Send(chat, "J'ai raté mon partiel").Last());
			Send(chat, "Ajoute réviser les maths");
			// The answer to an add request is a proposal whose bubble shows an action row with a
			// confirm button.
			ReflectiveMessageBubble proposal = Field<Transform>(chat, "_messagesContent").GetComponentsInChildren<ReflectiveMessageBubble>().Last();
			Assert.True(Field<GameObject>(proposal, "_actionRow").activeSelf);
			Click(proposal, "_confirmButton");
			// Confirming adds a sixth bubble: greeting, two messages, two replies, then the
			// confirmation.
			Assert.True(EngineHost.RunUntil(() => Bubbles(chat).Length == 6, 10));
			Assert.Contains("réviser les maths", Bubbles(chat).Last());
			// The confirmation must also have written the event on the server.
			Assert.Contains(Rows("calendar_events"), e => e.Str("title") == "réviser les maths");
			Send(chat, "Je me sens mieux");
			string[] ten = Send(chat, "Merci");
			// Of the ten bubbles, 6 and 8 are the last two user messages and 9 is the reply
			// quoting the last one.
			Assert.Equal(("Je me sens mieux", "Merci", true), (ten[6], ten[8], ten[9].Contains("« Merci »")));

			// Closing goes through a PopupConfirm; once it is validated, the footer hides, the
			// session row reads closed and the close button is hidden.
			Click(chat, "_closeSessionButton");
			Click(Popup<PopupConfirm>(), "_validButton");
			Assert.True(EngineHost.RunUntil(() => !Field<GameObject>(chat, "_footerInputGroup").activeSelf, 10));
			Assert.Equal("closed", Rows("reflective_sessions")[0].Str("status"));
			Assert.False(Field<Button>(chat, "_closeSessionButton").gameObject.activeSelf);
		}

		[Fact]
		public void Synthesis_IsDraftedFromTheChat_SavedTwice_RefusedBlank_AndListedWithAll()
		{
			MenuReflectiveChat chat = StartSession(Sessions());
			Send(chat, "Je dors mieux");
			Send(chat, "Le sport m'aide");
			Click(chat, "_writeSynthesisButton");
			var editor = Shown<MenuReflectiveSynthesisEditor>(chat);
			var body = Field<TMPro.TMP_InputField>(editor, "_bodyField");
			// The draft is filled after the editor opens: one "- " line per user message, in
			// sending order.
			Assert.True(EngineHost.RunUntil(() => body.text == "- Je dors mieux\n- Le sport m'aide", 10));

			Type(editor, "_titleField", "Ma semaine");
			// The first save creates one row; after the body changes, the second save adds another
			// row rather than replacing it, as the two history rows confirm.
			Click(editor, "_saveButton");
			Assert.True(EngineHost.RunUntil(() => Rows("reflective_syntheses").Length == 1, 10));
			body.text = "Je dors mieux grâce au sport.";
			Click(editor, "_saveButton");
			Assert.True(EngineHost.RunUntil(() => editor.GetComponentsInChildren<ReflectiveSynthesisHistoryRow>().Length == 2, 10));
			// Erase empties the editor and disables save, so the click on save must add nothing
			// and two rows remain.
			Click(editor, "_eraseButton");
			Assert.False(Field<Button>(editor, "_saveButton").interactable);
			Click(editor, "_saveButton");
			EngineHost.RunFrames(5);
			Assert.Equal(new[] { "Ma semaine", "Ma semaine" }, Rows("reflective_syntheses").Select(s => s.Str("title")));
			Assert.Equal("Je dors mieux grâce au sport.", Rows("reflective_syntheses")[1].Str("body"));

			// The history button opens the list of all syntheses, which fills after opening, hence
			// the wait for both cards.
			Click(editor, "_historyButton");
			var all = Shown<MenuReflectiveSynthesesAll>(editor);
			Assert.True(EngineHost.RunUntil(() => all.GetComponentsInChildren<ReflectiveSynthesisCard>().Length == 2, 10));
		}

		[Fact]
		public void Prefs_OpenFromTheirButton_SaveTheChoices_AndTheNextSessionFollowsThem()
		{
			MenuWidgetReflexiveTime sessions = Sessions();
			Click(sessions.GetComponentInChildren<OpenReflectivePrefsButton>(), "_button");
			var prefs = Shown<MenuReflectivePrefs>(sessions);
			// Frames are run before the toggles are read; tu is on by default.
			EngineHost.RunFrames(10);
			Assert.True(Field<Toggle>(prefs, "_addressTuToggle").isOn);
			Field<Toggle>(prefs, "_addressVousToggle").isOn = true;
			Field<Toggle>(prefs, "_addressTuToggle").isOn = false; // turning Tu off keeps Vous
			Field<Toggle>(prefs, "_shareIndicatorsToggle").isOn = true;
			// The month tab becomes the default period, which is read back as default_period.
			Tab(prefs, "_periodScrollBase", "month");
			Click(prefs, "_saveButton");
			// The save is asynchronous, so the stored prefs are polled until the address form
			// reads vous; the other two choices are then checked on that same object.
			Assert.True(EngineHost.RunUntil(() => Account("lea@campus.example").Obj("_reflective_prefs").Str("address_form") == "vous", 10));
			JsonObject saved = Account("lea@campus.example").Obj("_reflective_prefs");
			Assert.Equal("month", saved.Str("default_period"));
			Assert.True(saved.Bool("send_indicator_summary"));

			Back(prefs);
			Shown<MenuWidgetReflexiveTime>(prefs);
			sessions = Widget<MenuWidgetReflexiveTime>(MenuHomeViewAssets.EViewType.ReflexiveTime);
			// The next session follows the saved prefs: its greeting uses vous and the user's
			// first name, and its window starts on the first of the current month.
			Assert.Contains("Bonjour Léa. Comment s'est passée votre période", Bubbles(StartSession(sessions)).Single());
			Assert.Equal(DateTime.Today.ToString("yyyy-MM-01"), Rows("reflective_sessions")[0].Str("period_start"));
		}
	}
}
