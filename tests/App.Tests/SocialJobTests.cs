/*
 * Tests of the app's social features that drive real screens and check the server's tables.
 * SocialJobTest holds the shared steps: it opens screens by tapping buttons and tabs named by
 * their private fields, and it waits for rows to appear. A second user acts through the app's
 * request classes under their own token. Server rows are read under Db.Lock and deep-cloned, so an
 * assertion works on a fixed copy. The push tests reach Firebase's private static event fields by
 * reflection to raise events. They also reset the dispatcher's ready flag, which must happen
 * before the scene or login starts.
 */
using System.Linq;
using System.Text.Json.Nodes;
using App.Menus;
using App.Popups;
using App.WebServices;
using ExternalTools.App.Menus;
using ExternalTools.LangManager;
using Server;
using Server.Endpoints;
using UnityEngine;
using Xunit;
using static Host.Program;

namespace App.Tests
{
	/// <summary>Steps the social and safety job tests share: the Social tab, tabs, rows, a second user acting through the app's request classes.</summary>
	public abstract class SocialJobTest : JobTest
	{
		/// <summary>
		/// The three accounts every test uses; Id and Token resolve these emails, so a test names a
		/// user only by one of these constants.
		/// </summary>
		protected const string Lea = "lea@campus.example", Tom = "tom@campus.example", Prof = "prof@campus.example";

		/// <summary>
		/// Reads the numeric "id" of the account row for the email; request classes take this id to
		/// address another user.
		/// </summary>
		protected static int Id(string email) => Account(email).Int("id");

		/// <summary>The link between two users as the server holds it (null when none).</summary>
		protected static JsonObject Link(string a, string b) { lock (Db.Lock) return ContactsEndpoints.Between(Id(a), Id(b))?.DeepClone().AsObject(); }

		/// <summary>a asks b for a link and b accepts, each through the app's request classes in a session of their own.</summary>
		protected static void Befriend(string a, string b, string type = "ami")
		{
			// The create request goes first, because it makes the pending link whose id the accept
			// call needs.
			Ok(new WebServiceApiRelationshipCreate(Token(a), Id(b), type));
			// Link is read after the create, so it returns the pending row; its id is accepted
			// under b's token, which makes b the accepting side.
			Ok(new WebServiceApiRelationshipAccept(Token(b), Link(a, b).Int("id")));
		}

		/// <summary>The id of one of the user's contact categories, by kind.</summary>
		protected static int Category(string email, string kind)
		{
			// First throws when the user has no category of that kind, so a missing default
			// category fails the test instead of yielding an id.
			lock (Db.Lock) return Db.T("contact_categories").Of(Id(email)).First(k => k.Str("kind") == kind).Int("id");
		}

		/// <summary>Taps the navigation bar's Social tab.</summary>
		protected static MenuSocial Social()
		{
			// Selects the tab through the navigation bar itself, so this works from any screen
			// that shows the bar.
			App.menuManager.visibleNavBar.SelectNavBarElem(NavBar.NavBarElemType.Social);
			return Shown<MenuSocial>();
		}

		/// <summary>Social tab, then the settings button.</summary>
		protected static MenuSocialSettings SocialSettings()
		{
			Click(Social(), "_settingsButton");
			return Shown<MenuSocialSettings>();
		}

		/// <summary>Taps the tab of a strip.</summary>
		protected static void Tab(Component screen, string strip, string id)
		{
			ScrollBase tabs = Field<ScrollBase>(screen, strip);
			// Tabs can be built only after their data arrives, so the loop runs until the element
			// with that id exists; on a timeout the message names the id.
			Assert.True(EngineHost.RunUntil(() => tabs.GetElem(id) != null, 5), "no tab " + id);
			// The click goes to the tab element's own "_button" field, not to the strip.
			Click(tabs.GetElem(id), "_button");
		}

		/// <summary>Runs the loop until the screen holds count rows of type T (active), and returns them.</summary>
		protected static T[] Rows<T>(Component screen, int count) where T : Component
		{
			// Waits for an exact count, so a count of 0 waits for a list to empty. The failure
			// message counts again at the moment of failure, to show how many rows were there.
			Assert.True(EngineHost.RunUntil(() => screen.GetComponentsInChildren<T>().Length == count, 10), typeof(T).Name + ": " + screen.GetComponentsInChildren<T>().Length + " rows, not " + count);
			// The rows are queried again after the wait, so the returned array matches the count
			// that was checked.
			return screen.GetComponentsInChildren<T>();
		}

		/// <summary>
		/// Reads "_nameLabel" unless another label field is given; notification and status rows
		/// pass their own field names.
		/// </summary>
		protected static string Label(Component row, string label = "_nameLabel") => Text(row, label);

		/// <summary>Clicks the back button of the screen's top bar.</summary>
		protected static void Back(Menu screen) => Click(Field<MenuWidget_Top>(screen, "_top"), "_backButton");

		/// <summary>Runs the loop until the top popup is a PopupConfirm, and clicks its valid button.</summary>
		protected static void Confirm() => Click(Popup<PopupConfirm>(), "_validButton");

		/// <summary>Social tab, contacts tile, and the card of the contact named so (on the All tab).</summary>
		protected static PopupContactDetail Card(string name)
		{
			Click(Social(), "_contactsTile");
			MenuContacts contacts = Shown<MenuContacts>();
			Assert.True(EngineHost.RunUntil(() => contacts.GetComponentsInChildren<ContactRow>().Any(r => Label(r) == name), 5), name + " not listed");
			Click(contacts.GetComponentsInChildren<ContactRow>().First(r => Label(r) == name), "_rowButton");
			return Popup<PopupContactDetail>();
		}

		/// <summary>Picks the reason at that index in the top PopupChoice (a tap on its radio).</summary>
		protected static void Choose(int index) => Popup<PopupChoice>().GetComponentsInChildren<SkinnedToggleRadio>()[index].toggle.isOn = true;

		/// <summary>
		/// Returns the table's rows for that user as deep copies taken inside the lock, so later
		/// writes on the server do not change what a test has read.
		/// </summary>
		protected static JsonObject[] Rows(string table, string email) { lock (Db.Lock) return Db.T(table).Of(Id(email)).Select(r => r.DeepClone().AsObject()).ToArray(); }
	}

	/// <summary>
	/// The social jobs (J69–J78), each from the Social tab of the navigation bar and then the screens' own buttons,
	/// checked on screen and on the server; a second user acts through the app's own request classes.
	/// </summary>
	public class SocialJobTests : SocialJobTest
	{
		/// <summary>
		/// Searches with an empty box, then for one account, then for a second account whose
		/// request crosses the add.
		/// </summary>
		[Fact]
		public void J69_FindSomeone_SendsARequest_AndAnAnswerCrossingItSaysAlreadyLinked()
		{
			Home();
			Click(Social(), "_contactsTile");
			MenuContacts contacts = Shown<MenuContacts>();
			Click(contacts, "_addButton");
			MenuRelationshipRequest search = Shown<MenuRelationshipRequest>();
			Click(search, "_searchButton");
			// Gives an empty search ten frames to answer; with no input, no result row may appear.
			EngineHost.RunFrames(10);
			Assert.Empty(search.GetComponentsInChildren<UserSearchRow>());

			Type(search, "_searchInput", "tom");
			Click(search, "_searchButton");
			// Rows waits for exactly one match, and its name label is the searched account's short
			// name.
			Assert.Equal("tom", Label(Rows<UserSearchRow>(search, 1)[0]));
			Click(search.GetComponentInChildren<UserSearchRow>(), "_addButton");
			Assert.Equal(L.Get("MenuAddFriend_Success"), Answer(search, "_statusLabel"));
			// Assert.Same checks that the add returns to the very contacts screen instance that
			// opened the search, not to a new one.
			Assert.Same(contacts, Shown<MenuContacts>());
			// The new link is pending and records Lea as its sender.
			Assert.Equal(("pending", Id(Lea)), (Link(Lea, Tom).Str("status"), Link(Lea, Tom).Int("from_user_id")));

			// Prof is found; before lea adds her, prof asks lea: the add meets prof's request.
			Click(contacts, "_addButton");
			search = Shown<MenuRelationshipRequest>();
			Type(search, "_searchInput", "claire");
			Click(search, "_searchButton");
			UserSearchRow prof = Rows<UserSearchRow>(search, 1)[0];
			// Prof's request is made after the search row is shown but before the click, so Lea's
			// add meets a link that already exists in the other direction.
			Ok(new WebServiceApiRelationshipCreate(Token(Prof), Id(Lea)));
			Click(prof, "_addButton");
			Assert.Equal(L.Get("MenuAddFriend_AlreadyLinked"), Answer(search, "_statusLabel"));
			// The link still has Prof as sender, so Lea's add neither made a second link nor
			// turned this one around.
			Assert.Equal(Id(Prof), Link(Lea, Prof).Int("from_user_id"));
		}

		[Fact]
		public void J70_Contacts_AcceptARequest_FileAContactInACategory_AndRemoveAnEmergencyContact()
		{
			// Tom's request stays pending so the pending tab has a row to accept; Prof is linked
			// as "referent", which puts Prof on the emergency tab.
			Ok(new WebServiceApiRelationshipCreate(Token(Tom), Id(Lea)));
			Befriend(Lea, Prof, "referent");
			Home();
			Click(Social(), "_contactsTile");
			MenuContacts contacts = Shown<MenuContacts>();
			Tab(contacts, "_tabScrollBase", "pending");
			Click(Rows<ContactRow>(contacts, 1)[0], "_acceptButton");
			Assert.True(EngineHost.RunUntil(() => Link(Lea, Tom).Str("status") == "accepted", 5));
			// A count of 0 waits for the accepted request to leave the pending tab.
			Rows<ContactRow>(contacts, 0);
			Tab(contacts, "_tabScrollBase", "all");
			// The names are sorted, so the order in which rows appear does not matter.
			Assert.Equal(new[] { "Claire Dubois", "Tom Bernard" }, Rows<ContactRow>(contacts, 2).Select(r => Label(r)).OrderBy(n => n));

			// On the teachers' tab the add screen offers the contacts not filed there (prof is, as a teacher); a name that matches none says so.
			string teachers = Category(Lea, "default:teachers").ToString();
			// A category's tab id is its numeric id as a string.
			Tab(contacts, "_tabScrollBase", teachers);
			// Only waits for the one row filed under teachers (Prof); the label read only confirms
			// that the row exists.
			Label(Rows<ContactRow>(contacts, 1)[0]);
			Click(contacts, "_addButton");
			MenuRelationshipRequest add = Shown<MenuRelationshipRequest>();
			// The add screen lists only the contact not yet filed under this category.
			Assert.Equal("Tom Bernard", Label(Rows<UserSearchRow>(add, 1)[0]));
			Type(add, "_searchInput", "zoé");
			// A search that matches no contact shows the directory message and no rows.
			Assert.Equal(L.Get("MenuAddFriend_NoContactMatch_Directory"), Answer(add, "_emptyLabel"));
			Rows<UserSearchRow>(add, 0);
			// The partial name "to" narrows the list to Tom; adding him files him under the
			// current category.
			Type(add, "_searchInput", "to");
			Click(Rows<UserSearchRow>(add, 1)[0], "_addButton");
			Assert.Same(contacts, Shown<MenuContacts>());
			// After the return, the teachers tab holds both contacts.
			Assert.Equal(2, Rows<ContactRow>(contacts, 2).Length);
			// The server's view of the Lea–Tom link must list the teachers category id among its
			// category_ids.
			lock (Db.Lock) Assert.Contains(int.Parse(teachers), ContactsEndpoints.View(Id(Lea), ContactsEndpoints.Between(Id(Lea), Id(Tom))).Arr("category_ids").Select(x => (int)x));

			// Prof's card, from the emergency tab: "remove from emergency contacts" asks, then prof is a plain contact.
			Tab(contacts, "_tabScrollBase", "emergency");
			// Prof's row is the only one on the emergency tab, since only that link has the
			// referent type.
			Click(Rows<ContactRow>(contacts, 1)[0], "_rowButton");
			PopupContactDetail card = Popup<PopupContactDetail>();
			Assert.Equal("Claire Dubois", Text(card, "_nameLabel"));
			// The referent button asks for confirmation first; after the confirmation the link's
			// type turns back to "ami".
			Click(card, "_referentButton");
			Confirm();
			Assert.True(EngineHost.RunUntil(() => Link(Lea, Prof).Str("type") == "ami", 5));
			// With its type changed, Prof leaves the emergency tab, so the tab empties.
			Rows<ContactRow>(contacts, 0);
		}
		/// <summary>The direct conversation of two contacts, opened by the first through the app's request class.</summary>
		static int Conversation(string a, string b)
		{
			// The response's "group" entry is cast with "as"; if it is not a dictionary, the index
			// on the next line throws and the test fails.
			var group = Ok(new WebServiceApiGroupDirect(Token(a), Id(b))).GetResultAsDic()["group"] as System.Collections.Generic.Dictionary<string, object>;
			// Convert.ToInt32 accepts whichever numeric type the parsed value has.
			return System.Convert.ToInt32(group["conversation_id"]);
		}

		[Fact]
		public void J76_TwoUsersChat_ABlankMessageIsNotSent_ReadIsMarked_AndScrollingUpLoadsOlderMessages()
		{
			Befriend(Lea, Tom);
			string tom = Token(Tom);
			int conversation = Conversation(Tom, Lea);
			// Tom posts 52 messages, two more than the first page the chat shows, so scrolling up
			// has older messages to load.
			for (int i = 1; i <= 52; i++) Ok(new WebServiceApiMessagePost(tom, conversation, "message " + i));
			Home();
			Click(Card("Tom Bernard"), "_chatButton");
			MenuConversationDetail chat = Shown<MenuConversationDetail>();
			// The screen shows 50 bubbles, and the last one is message 52, so the first page holds
			// the 50 newest messages.
			Assert.Equal("message 52", Text(Rows<App.UI.MessageBubble>(chat, 50).Last(), "_otherContent"));
			Assert.Equal("Tom Bernard", Text(chat, "_titleLabel"));
			JsonObject Conv() { lock (Db.Lock) return Db.T("conversations").Find(conversation).DeepClone().AsObject(); }
			// Opening the chat sets Lea's entry in the conversation's unread map to zero.
			Assert.True(EngineHost.RunUntil(() => Conv().Obj("_unread").Int(Id(Lea).ToString()) == 0, 5));

			// A blank input is not sent: no popup opens, and the bubble count below moves from 50
			// only to 51 once real text is sent.
			Type(chat, "_input", "   ");
			Click(chat, "_sendButton");
			EngineHost.RunFrames(10);
			Assert.Null(App.popupManager.topPopup);
			Type(chat, "_input", "Salut Tom");
			Click(chat, "_sendButton");
			Assert.Equal("Salut Tom", Text(Rows<App.UI.MessageBubble>(chat, 51).Last(), "_selfContent"));
			// Tom answers from his side; it reaches lea's screen through the realtime socket.
			Ok(new WebServiceApiMessagePost(tom, conversation, "Salut Léa"));
			// Tom's reply, posted on the server, must appear as the 52nd bubble without any action
			// on Lea's side.
			Assert.Equal("Salut Léa", Text(Rows<App.UI.MessageBubble>(chat, 52).Last(), "_otherContent"));
			lock (Db.Lock) Assert.Equal(new[] { "Salut Tom", "Salut Léa" }, Db.T("messages").Rows.Where(m => m.Int("conversation_id") == conversation).TakeLast(2).Select(m => m.Str("content")));

			// A wheel turn up to the oldest bubble loads the two messages before it.
			var wheel = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { scrollDelta = new Vector2(0, 10000) };
			// The wheel event goes straight to the scroll rect's object; the large delta scrolls
			// it to the top, which is what loads older messages.
			UnityEngine.EventSystems.ExecuteEvents.Execute<UnityEngine.EventSystems.IScrollHandler>(Field<UnityEngine.UI.ScrollRect>(chat, "_scrollRect").gameObject, wheel, UnityEngine.EventSystems.ExecuteEvents.scrollHandler);
			// 52 bubbles plus 2 loaded make 54, and the first of them is now message 1.
			Assert.Equal("message 1", Text(Rows<App.UI.MessageBubble>(chat, 54)[0], "_otherContent"));
		}

		[Fact]
		public void J71_ReportAUserFromTheirCard_AndAMessageByALongPress_AClosedReasonListSendsNothing()
		{
			Befriend(Lea, Tom);
			int conversation = Conversation(Tom, Lea);
			Ok(new WebServiceApiMessagePost(Token(Tom), conversation, "Achète mes cours"));
			Home();
			PopupContactDetail card = Card("Tom Bernard");
			Click(card, "_reportButton");
			// Closing the reason list without a choice must leave the reports table empty.
			Popup<PopupChoice>().ClosePopup();
			EngineHost.RunFrames(10);
			Assert.Empty(Rows("reports", Lea));

			Click(Card("Tom Bernard"), "_reportButton");
			// Reason index 0 is stored as "harassment".
			Choose(0);
			// The confirm popup is cancelled, yet the report is already stored and the link stays
			// accepted.
			Click(Popup<PopupConfirm>(), "_cancelButton");
			Assert.Equal(("harassment", Id(Tom)), (Rows("reports", Lea).Single().Str("reason"), Rows("reports", Lea).Single().Int("user_id")));
			Assert.Equal("accepted", Link(Lea, Tom).Str("status"));

			Click(Card("Tom Bernard"), "_chatButton");
			App.UI.MessageBubble bubble = Rows<App.UI.MessageBubble>(Shown<MenuConversationDetail>(), 1)[0];
			// A pointer-down on the bubble is the long press that opens the reason list for that
			// message.
			UnityEngine.EventSystems.ExecuteEvents.Execute<UnityEngine.EventSystems.IPointerDownHandler>(bubble.gameObject, new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current), UnityEngine.EventSystems.ExecuteEvents.pointerDownHandler);
			// Reason index 3 is stored as "spam"; the report then points at Tom's message through
			// its message_id.
			Choose(3);
			// Waits for the information popup that follows a sent report.
			Popup<PopupInfo>();
			JsonObject report = Rows("reports", Lea).Last();
			Assert.Equal("spam", report.Str("reason"));
			lock (Db.Lock) Assert.Equal("Achète mes cours", Db.T("messages").Find(report.Int("message_id")).Str("content"));
		}

		[Fact]
		public void J72_BlockTwoContactsFromTheirCards_UnblockOne_AndOneAlreadyGoneIsNoError()
		{
			Befriend(Lea, Tom);
			// The argument order makes Prof the sender of this link, while Tom's link was sent by
			// Lea; blocking works in both cases.
			Befriend(Prof, Lea);
			Home();
			foreach (string name in new[] { "Tom Bernard", "Claire Dubois" })
			{
				Click(Card(name), "_blockButton");
				Confirm();
				// The blocked name disappears from whatever menu is current, which shows that the
				// card returned to the contacts list.
				Assert.True(EngineHost.RunUntil(() => App.menuManager.CurrentMenu.GetComponentsInChildren<ContactRow>().All(r => Label(r) != name), 5));
			}
			Assert.Equal(("blocked", "blocked"), (Link(Lea, Tom).Str("status"), Link(Lea, Prof).Str("status")));

			Click(SocialSettings(), "_blockedButton");
			MenuBlockedContacts blocked = Shown<MenuBlockedContacts>();
			// Both blocked contacts are listed; unblocking Tom after the confirmation deletes the
			// link entirely (Link returns null).
			Click(Rows<ContactRow>(blocked, 2).First(r => Label(r) == "Tom Bernard"), "_unblockButton");
			Confirm();
			Rows<ContactRow>(blocked, 1);
			Assert.Null(Link(Lea, Tom));

			// Prof's side removes the link before lea unblocks: the 404 is what unblocking aims at, no error.
			Ok(new WebServiceApiRelationshipDelete(Token(Prof), Link(Lea, Prof).Int("id")));
			// Prof has already deleted the link, so the server answers 404. The tail of the test
			// checks that the row still goes away, the empty label shows, and no information popup
			// is raised.
			Click(blocked.GetComponentInChildren<ContactRow>(), "_unblockButton");
			Confirm();
			Rows<ContactRow>(blocked, 0);
			// GetOr supplies the French fallback text when the key has no translation.
			Assert.Equal(LocText.GetOr("MenuBlockedContacts_Empty", "Tu n'as bloqué personne."), Answer(blocked, "_emptyLabel"));
			Assert.IsNotType<PopupInfo>(App.popupManager.topPopup);
		}

		[Fact]
		public void J73_CreateAContactAndAGroupCategory_InAPickedColour_RenameOne_AndAnEmptyNameIsRefused()
		{
			Home();
			Click(SocialSettings(), "_categoriesButton");
			MenuContactCategories categories = Shown<MenuContactCategories>();
			// Waits for the 7 system categories and keeps that count, so later indexes are
			// relative to it.
			int system = Rows<CategoryRow>(categories, 7).Length;
			Click(categories, "_createButton");
			PopupEditContactCategory edit = Popup<PopupEditContactCategory>();
			Click(edit, "_okButton");
			// OK with an empty name shows the error label instead of creating a category.
			Assert.Equal(L.Get("PopupEditContactCategory_Error_Empty"), Text(edit, "_errorLabel"));
			Type(edit, "_inputName", "Sport");
			Click(Field<App.UI.FieldLabeledColor>(edit, "_fieldColor"), "_button");
			PopupColorPicker picker = Popup<PopupColorPicker>();
			// With the brightness at 0, the colour is read back from the picker, so the test
			// compares with whatever it computes rather than with a fixed value.
			Field<UnityEngine.UI.Slider>(picker, "_colorBrightness").value = 0;
			// ToHtmlStringRGB gives six hex digits without "#", so "#" is added to match the
			// server's format.
			string picked = "#" + ColorUtility.ToHtmlStringRGB(Field<Color>(picker, "_selectedColor"));
			Click(picker, "_okButton");
			Click(edit, "_okButton");
			// With 7 system rows the list grows to 8, and "Sport" appears at index 6, before the
			// last system row.
			Assert.Equal("Sport", Label(Rows<CategoryRow>(categories, system + 1)[system - 1]));
			Assert.Equal(picked, Rows("contact_categories", Lea).Single(k => k.Str("name") == "Sport").Str("color"));

			// The rename uses the same index 6, which is the new category's row.
			Click(categories.GetComponentsInChildren<CategoryRow>()[system - 1], "_renameButton");
			edit = Popup<PopupEditContactCategory>();
			Type(edit, "_inputName", "Sport du jeudi");
			Click(edit, "_okButton");
			Assert.True(EngineHost.RunUntil(() => Rows("contact_categories", Lea).Any(k => k.Str("name") == "Sport du jeudi"), 5));

			Tab(categories, "_tabScrollBase", "groups");
			// The groups tab starts with one default category, "Tous"; the new one is appended
			// after it at index 1.
			Rows<CategoryRow>(categories, 1);
			Click(categories, "_createButton");
			edit = Popup<PopupEditContactCategory>();
			Type(edit, "_inputName", "Projets");
			Click(edit, "_okButton");
			Assert.Equal("Projets", Label(Rows<CategoryRow>(categories, 2)[1]));
			Assert.Equal(new[] { "Tous", "Projets" }, Rows("group_categories", Lea).Select(k => k.Str("name")));
		}
		/// <summary>
		/// Returns a copy of the first group with that name, or null once the group is deleted.
		/// </summary>
		static JsonObject Group(string name) { lock (Db.Lock) return Db.T("groups").Rows.FirstOrDefault(g => g.Str("name") == name)?.DeepClone().AsObject(); }

		/// <summary>
		/// The members' user ids are sorted, so comparisons ignore the order in which members were
		/// added.
		/// </summary>
		static int[] Members(string name) => Group(name).Arr("_members").Select(m => m["user_id"].GetValue<int>()).OrderBy(x => x).ToArray();

		[Fact]
		public void J74_CreateAGroupWithAFriend_AddAMember_RenameMuteAndDeleteIt_ANamelessGroupIsRefused()
		{
			Befriend(Lea, Tom);
			Befriend(Lea, Prof);
			Home();
			Click(Social(), "_groupsTile");
			MenuGroups groups = Shown<MenuGroups>();
			Click(groups, "_createButton");
			MenuGroupCreate create = Shown<MenuGroupCreate>();
			// Both accepted contacts are offered as selectable friends.
			SelectableFriendRow[] friends = Rows<SelectableFriendRow>(create, 2);
			Click(create, "_submitButton");
			// Submitting without a name shows the generic error and disables the submit button.
			Assert.Equal(L.Get("Social_Error_Generic"), Text(create, "_statusLabel"));
			Assert.False(Field<UnityEngine.UI.Button>(create, "_submitButton").interactable);
			Type(create, "_nameInput", "Révisions");
			friends.First(r => Label(r) == "Tom Bernard").Toggle.isOn = true;
			Click(create, "_submitButton");
			MenuGroupDetail detail = Shown<MenuGroupDetail>();
			Rows<GroupMemberRow>(detail, 2);
			Assert.Equal(new[] { Id(Lea), Id(Tom) }.OrderBy(x => x), Members("Révisions"));

			Click(detail, "_addMemberButton");
			MenuRelationshipRequest add = Shown<MenuRelationshipRequest>();
			// The add-member screen offers one user, the only friend who is not yet a member.
			Click(Rows<UserSearchRow>(add, 1)[0], "_addButton");
			Assert.Same(detail, Shown<MenuGroupDetail>());
			Rows<GroupMemberRow>(detail, 3);
			Assert.Equal(3, Members("Révisions").Length);

			Click(detail, "_editButton");
			MenuGroupCreate edit = Shown<MenuGroupCreate>();
			Type(edit, "_nameInput", "Révisions du bac");
			Click(edit, "_submitButton");
			Assert.Same(detail, Shown<MenuGroupDetail>());
			Assert.True(EngineHost.RunUntil(() => Text(detail, "_nameLabel") == "Révisions du bac", 5));
			int conversation = Group("Révisions du bac").Int("conversation_id");
			// Turning the mute toggle off is what makes the server record Lea as muted on the
			// group's conversation.
			Field<SkinnedToggleIcon>(detail, "_muteToggle").toggle.isOn = false;
			Assert.True(EngineHost.RunUntil(() => { lock (Db.Lock) return Db.T("conversations").Find(conversation).Obj("_muted").Bool(Id(Lea).ToString()); }, 5));

			Click(detail, "_deleteButton");
			Confirm();
			// Deleting returns to the groups list instance that opened the group, which now shows
			// its empty message.
			Assert.Same(groups, Shown<MenuGroups>());
			Assert.Null(Group("Révisions du bac"));
			Assert.Equal(L.Get("MenuGroups_Empty"), Answer(groups, "_emptyLabel"));
		}

		[Fact]
		public void J75_BrowseGroupsByType_AnEmptyFilterSaysSo_AndAGroupOpensItsChat()
		{
			Befriend(Tom, Lea);
			Befriend(Prof, Lea);
			// Each owner creates a group of one type and adds Lea, so each filter has zero or one
			// group of hers.
			foreach (var (owner, name, type) in new[] { (Tom, "Foot du jeudi", "friends"), (Prof, "L2 Psycho", "class") })
			{
				string token = Token(owner);
				// The create response's "id" is the new group's id, which the member-add call
				// needs.
				int group = System.Convert.ToInt32(Ok(new WebServiceApiGroupCreate(token, name, type)).GetResultAsDic()["id"]);
				Ok(new WebServiceApiGroupMemberAdd(token, group, Id(Lea)));
			}
			Home();
			Click(Social(), "_groupsTile");
			MenuGroups groups = Shown<MenuGroups>();
			Assert.Equal(new[] { "Foot du jeudi", "L2 Psycho" }, Rows<GroupRow>(groups, 2).Select(r => Label(r)).OrderBy(n => n));
			Tab(groups, "_filterScrollBase", "thematic");
			// The "thematic" filter matches none of her groups, so the list empties and the empty
			// message shows.
			Rows<GroupRow>(groups, 0);
			Assert.Equal(L.Get("MenuGroups_Empty"), Answer(groups, "_emptyLabel"));
			Tab(groups, "_filterScrollBase", "class");
			Click(Rows<GroupRow>(groups, 1)[0], "_rowButton");
			MenuConversationDetail chat = Shown<MenuConversationDetail>();
			Assert.True(EngineHost.RunUntil(() => Text(chat, "_titleLabel") == "L2 Psycho", 5));
			Type(chat, "_input", "Bonjour la promo");
			Click(chat, "_sendButton");
			Rows<App.UI.MessageBubble>(chat, 1);
			// Lea's only message on the server belongs to the class group's conversation.
			lock (Db.Lock) Assert.Equal(Group("L2 Psycho").Int("conversation_id"), Db.T("messages").Of(Id(Lea)).Single().Int("conversation_id"));
		}
		[Fact]
		public void J77_Notifications_AnEmptyListSaysSo_ATapMarksOneAndOpensTheRequests_MarkAllReadsTheRest()
		{
			Home();
			Click(Social(), "_notificationsTile");
			MenuNotifications notes = Shown<MenuNotifications>();
			Assert.Equal(L.Get("MenuNotifications_Empty"), Answer(notes, "_emptyLabel"));
			// With no notifications, the mark-all button's object is inactive.
			Assert.False(Field<UnityEngine.UI.Button>(notes, "_markAllReadButton").gameObject.activeSelf);
			Back(notes);
			// These two requests are what create Lea's two notifications.
			Ok(new WebServiceApiRelationshipCreate(Token(Tom), Id(Lea)));
			Ok(new WebServiceApiRelationshipCreate(Token(Prof), Id(Lea)));

			Click(Shown<MenuSocial>(notes), "_notificationsTile");
			notes = Shown<MenuNotifications>();
			// Tapping Tom's notification opens the contacts screen that lists both requesters.
			Click(Rows<NotificationRow>(notes, 2).First(r => Text(r, "_bodyText").StartsWith("Tom")), "_rowButton");
			MenuContacts contacts = Shown<MenuContacts>();
			Assert.Equal(new[] { "Claire Dubois", "Tom Bernard" }, Rows<ContactRow>(contacts, 2).Select(r => Label(r)).OrderBy(n => n));
			// The tap marks exactly one notification as read, Tom's; the badge then counts the one
			// that is left.
			Assert.True(EngineHost.RunUntil(() => Rows("notifications", Lea).Count(n => n["read_at"] != null) == 1, 5));
			Assert.StartsWith("Tom", Rows("notifications", Lea).Single(n => n["read_at"] != null).Str("body"));
			var badge = App.menuManager.visibleNavBar.GetComponentInChildren<App.UI.NavBarUnreadBadge>();
			Assert.Equal("1", Answer(badge, "_countLabel"));

			Back(contacts);
			Click(Shown<MenuNotifications>(contacts), "_markAllReadButton");
			Assert.True(EngineHost.RunUntil(() => Rows("notifications", Lea).All(n => n["read_at"] != null), 5));
			// Once every notification is read, the badge's container is hidden.
			Assert.True(EngineHost.RunUntil(() => !Field<GameObject>(badge, "_badgeContainer").activeSelf, 5));
		}

		/// <summary>
		/// Gets a private static field by name; events like MessageReceived keep their subscribers
		/// in such a field.
		/// </summary>
		static System.Reflection.FieldInfo Static(System.Type type, string name) => type.GetField(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);

		/// <summary>
		/// A push as Firebase hands it to the app: the stand-in has no push service, so the test raises
		/// FirebaseMessaging.MessageReceived, its only way in (once FirebaseManager has subscribed).
		/// </summary>
		static void Push(bool tapped, params (string, string)[] data)
		{
			// The event's backing field stays null until a handler subscribes, so the loop waits
			// for that before raising.
			var received = Static(typeof(Firebase.Messaging.FirebaseMessaging), "MessageReceived");
			Assert.True(EngineHost.RunUntil(() => received.GetValue(null) != null, 5), "nobody listens to pushes");
			// NotificationOpened tells a tapped push from one received in the foreground; a
			// repeated data key would make ToDictionary throw.
			var message = new Firebase.Messaging.FirebaseMessage { NotificationOpened = tapped, Data = data.ToDictionary(d => d.Item1, d => d.Item2) };
			((System.Delegate)received.GetValue(null)).DynamicInvoke(null, new Firebase.Messaging.MessageReceivedEventArgs(message));
		}

		/// <summary>The app launched by a tap on a push: a new process, where the dispatcher has not seen the app ready yet.</summary>
		static void LaunchedByATap() => Static(typeof(App.Notifications.PushDispatcher), "_appReady").SetValue(null, false);

		/// <summary>
		/// Copies the menu manager's private stack; index 0 is the bottom menu.
		/// </summary>
		static Menu[] Stack() => Field<System.Collections.Generic.List<Menu>>(App.menuManager, "currentMenus").ToArray();


		[Fact]
		public void J78_ATappedPushWaitsForTheLoginToLandOnHome_AnUntappedOneRefreshesTheBadge_ABadIdOpensNothing()
		{
			Ok(new WebServiceApiRelationshipCreate(Token(Tom), Id(Lea)));
			Befriend(Lea, Prof);
			int conversation = Conversation(Prof, Lea);
			// The ready flag is cleared before the login screen starts, so the tapped push that
			// follows is held until login.
			LaunchedByATap();
			MenuLogin login = Start<MenuLogin>();
			Push(true, ("kind", "relationship_request"));
			LogIn(login, Lea, "password123");
			// After login, the held push opens the contacts screen with Tom's pending request, and
			// Home sits at the bottom of the stack.
			MenuContacts contacts = Shown<MenuContacts>();
			Assert.Equal("Tom Bernard", Label(Rows<ContactRow>(contacts, 1)[0]));
			Assert.IsType<MenuHome>(Stack()[0]);
			Back(contacts);
			Shown<MenuHome>(contacts);
			// The device's token, when Firebase hands one over, reaches the server.
			((System.Delegate)Static(typeof(Firebase.Messaging.FirebaseMessaging), "TokenReceived").GetValue(null)).DynamicInvoke(null, new Firebase.Messaging.TokenReceivedEventArgs("fcm-lea-1"));
			// The token from Firebase must end up in Lea's push_devices rows.
			Assert.True(EngineHost.RunUntil(() => Rows("push_devices", Lea).Any(d => d.Str("fcm_token") == "fcm-lea-1"), 5));

			var badge = App.menuManager.visibleNavBar.GetComponentInChildren<App.UI.NavBarUnreadBadge>();
			// The badge counts 1, Tom's pending request; Prof's link is already accepted.
			Assert.Equal("1", Answer(badge, "_countLabel"));
			Ok(new WebServiceApiRelationshipCreate(Token("demo@campus.example", "demo-password"), Id(Lea)));
			// An untapped push only refreshes the badge to 2 and leaves Home as the current menu.
			Push(false, ("kind", "relationship_request"));
			Assert.True(EngineHost.RunUntil(() => Text(badge, "_countLabel") == "2", 5));
			Assert.IsType<MenuHome>(App.menuManager.CurrentMenu);

			// A conversation_id that is not a number opens nothing, and Home stays current.
			Push(true, ("kind", "broadcast"), ("conversation_id", "zero"));
			EngineHost.RunFrames(10);
			Assert.IsType<MenuHome>(App.menuManager.CurrentMenu);
			// A numeric id opens that conversation, titled with Prof's name.
			Push(true, ("kind", "broadcast"), ("conversation_id", conversation.ToString()));
			MenuConversationDetail chat = Shown<MenuConversationDetail>();
			Assert.True(EngineHost.RunUntil(() => Text(chat, "_titleLabel") == "Claire Dubois", 5));
		}

		[Fact]
		public void ColdStartByAPush_WithAKeptSession_OpensOverHome_AndHomeTappedAboveTheSocialRootBecomesCurrent()
		{
			Befriend(Lea, Tom);
			Ok(new WebServiceApiRelationshipCreate(Token(Prof), Id(Lea)));
			Home();
			// Resetting the engine and loading the scene again simulates a new launch; the session
			// from Home is kept, so no login screen comes between.
			EngineHost.Reset();
			LaunchedByATap();
			EngineHost.Activate(LoadScene());
			Push(true, ("kind", "relationship_request"));
			MenuContacts contacts = Shown<MenuContacts>();
			// The push opens contacts with Prof's pending request as the only row, above Home.
			Assert.Equal("Claire Dubois", Label(Rows<ContactRow>(contacts, 1)[0]));
			Assert.IsType<MenuHome>(Stack()[0]);

			// Home, tapped from two menus above the Social root, is the current menu.
			Click(Card("Tom Bernard"), "_chatButton");
			Shown<MenuConversationDetail>();
			// Three menus are stacked at this point, so Home is tapped two menus above the Social
			// root.
			Assert.Equal(3, Stack().Length);
			App.menuManager.visibleNavBar.SelectNavBarElem(NavBar.NavBarElemType.Home);
			MenuHome home = Shown<MenuHome>();
			// Selecting Home pops the stack down to one menu, and that Home is the current menu.
			Assert.True(EngineHost.RunUntil(() => Stack().Length == 1, 5));
			Assert.Same(home, App.menuManager.CurrentMenu);
		}
	}
}
