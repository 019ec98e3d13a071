/*
 * Each test links Lea to other accounts on the server, opens a safety screen from Home through the
 * Social tab or its settings, and presses the screen's buttons, which it reaches through their
 * field names. It then checks the labels on screen and the rows the server holds, so every step is
 * checked on both sides. Account records are read under the database lock, because the server
 * keeps them in the same store the test reads.
 */
using System.Linq;
using System.Text.Json.Nodes;
using App.Menus;
using App.Popups;
using App.Social;
using App.WebServices;
using ExternalTools.LangManager;
using Server;
using UnityEngine;
using Xunit;
using static Host.Program;

namespace App.Tests
{
	/// <summary>
	/// The safety jobs (J79–J82): alerts, their reasons and default recipients, the alerts sent, the referents; each
	/// from the Social tab and the screens' own buttons, checked on screen and on the server.
	/// </summary>
	public class SafetyJobTests : SocialJobTest
	{
		/// <summary>
		/// Copies Lea's account node while holding the lock, so RunUntil can poll a snapshot that
		/// is never the server's live object.
		/// </summary>
		static JsonObject User(string email) { lock (Db.Lock) return Account(email).DeepClone().AsObject(); }

		/// <summary>
		/// Returns the rows of the referents screen and expects count of them; the count changes as
		/// referents are added or removed.
		/// </summary>
		static ReferentRow[] Referents(MenuReferents screen, int count) => Rows<ReferentRow>(screen, count);

		[Fact]
		public void J79_AnAlertToTwoReferents_NoneTickedIsRefused_ASecondPressCancelsTheCountdown()
		{
			// Both links are marked referent, so the recipients popup below must list exactly two
			// rows.
			Befriend(Lea, Tom, "referent");
			Befriend(Lea, Prof, "referent");
			Home();
			Click(Social(), "_contactsTile");
			// The alert button belongs to the ContactsOnBottom part of the contacts screen, not to
			// the screen itself.
			Click(Shown<MenuContacts>().GetComponentInChildren<ContactsOnBottom>(), "_alertButton");
			PopupAlert alert = Popup<PopupAlert>();
			// Four reason buttons are expected, and the one at index 1 carries the localized
			// crisis label.
			UnityEngine.UI.Button[] reasons = Rows<UnityEngine.UI.Button>(Field<Transform>(alert, "_buttonsParent"), 4);
			Assert.Equal(L.Get(AlertTypes.LocKey("crisis")), reasons[1].GetComponentInChildren<TMPro.TMP_Text>().text);
			reasons[1].onClick.Invoke();
			PopupAlertRecipients recipients = Popup<PopupAlertRecipients>();
			RecipientRow[] rows = Rows<RecipientRow>(recipients, 2);
			// Every referent starts ticked; clearing every box makes the send press fail with an
			// info popup.
			Assert.All(rows, r => Assert.True(r.IsSelected));
			foreach (RecipientRow r in rows) Field<UnityEngine.UI.Toggle>(r, "_toggle").isOn = false;
			Click(recipients, "_sendButton");
			Assert.Equal(L.Get("PopupAlert_NoRecipientSelected"), Text(Popup<PopupInfo>(), "_body"));
			// Closing the top popup brings the recipients popup back on top, with the same row
			// objects still reachable.
			App.popupManager.topPopup.ClosePopup();

			foreach (RecipientRow r in rows) Field<UnityEngine.UI.Toggle>(r, "_toggle").isOn = true;
			// The first press starts a countdown at 5 on the send label, and a second press
			// cancels it. Running ten frames with no alert row shows the cancelled countdown sent
			// nothing.
			Click(recipients, "_sendButton");
			TMPro.TMP_Text countdown = Field<UnityEngine.UI.Button>(recipients, "_sendButton").GetComponentInChildren<TMPro.TMP_Text>();
			Assert.Equal(string.Format(L.Get("PopupAlert_CancelIn"), 5), countdown.text);
			Click(recipients, "_sendButton");
			Assert.Equal(L.Get("PopupAlert_Send"), countdown.text);
			EngineHost.RunFrames(10);
			Assert.Empty(Rows("alerts", Lea));

			// After this press, the sent popup counts 2 recipients, one crisis alert row is
			// stored, and each referent gets an alert notification with the crisis text.
			Click(recipients, "_sendButton");
			Assert.Equal(string.Format(L.Get("PopupAlert_Sent"), 2), Text(Popup<PopupInfo>(), "_body"));
			Assert.Equal("crisis", Rows("alerts", Lea).Single().Str("type"));
			foreach (string referent in new[] { Tom, Prof })
				Assert.Equal("Je suis en crise", Rows("notifications", referent).Single(n => n.Str("kind") == "alert").Str("body"));
		}

		[Fact]
		public void J80_AddTwoReasons_DeleteOne_AndPickAReasonsRecipients_AnEmptyReasonIsNotAdded()
		{
			Befriend(Lea, Tom, "referent");
			Befriend(Lea, Prof, "referent");
			Home();
			Click(SocialSettings(), "_alertDefaultsButton");
			MenuAlertDefaults defaults = Shown<MenuAlertDefaults>();
			Rows<AlertTypeRow>(defaults, 4);
			// A reason of only spaces is refused: after ten frames Lea still has just the four
			// built-in reason rows.
			Type(defaults, "_newAlertInput", "  ");
			Click(defaults, "_addButton");
			EngineHost.RunFrames(10);
			Assert.Equal(4, Rows("alert_types", Lea).Length);
			// count follows the number of rows on screen, and each added reason becomes the last
			// row.
			int count = 4;
			foreach (string reason in new[] { "Crise d'angoisse", "Examen" })
			{
				Type(defaults, "_newAlertInput", reason);
				Click(defaults, "_addButton");
				Assert.Equal(reason, Text(Rows<AlertTypeRow>(defaults, ++count).Last(), "_label"));
			}
			// Deleting the last row ("Examen") after the confirmation leaves five rows, and only
			// one non-built-in reason on the server.
			Click(defaults.GetComponentsInChildren<AlertTypeRow>().Last(), "_deleteButton");
			Confirm();
			Assert.Equal("Crise d'angoisse", Text(Rows<AlertTypeRow>(defaults, 5).Last(), "_label"));
			Assert.Equal(new[] { "Crise d'angoisse" }, Rows("alert_types", Lea).Where(t => !t.Bool("builtin")).Select(t => t.Str("label")));

			// The row at index 1 opens the recipient choice for that reason. With Claire Dubois
			// unticked, saving stores only Lea's link to Tom under crisis in _alert_recipients.
			Click(defaults.GetComponentsInChildren<AlertTypeRow>()[1], "_mainButton");
			PopupAlertDefaults pick = Popup<PopupAlertDefaults>();
			RecipientRow prof = Rows<RecipientRow>(pick, 2).First(r => Text(r, "_nameLabel") == "Claire Dubois");
			Field<UnityEngine.UI.Toggle>(prof, "_toggle").isOn = false;
			Click(pick, "_saveButton");
			Assert.True(EngineHost.RunUntil(() => User(Lea).Obj("_alert_recipients")?.Ints("crisis").SequenceEqual(new[] { Link(Lea, Tom).Int("id") }) == true, 5));
		}

		[Fact]
		public void J81_TheAlertsSent_ListedWithTheirDelivery_NoneYetSaysSo()
		{
			Befriend(Lea, Tom, "referent");
			Befriend(Lea, Prof, "referent");
			Home();
			Click(SocialSettings(), "_alertHistoryButton");
			MenuAlertHistory history = Shown<MenuAlertHistory>();
			Assert.Equal(L.Get("MenuAlertHistory_Empty"), Answer(history, "_emptyLabel"));
			Back(history);
			string lea = Token(Lea);
			// One alert goes to Tom's link only, and one goes with no list, which the expected
			// counts treat as both referents. The expected order puts the later crisis alert
			// first.
			Ok(new WebServiceApiAlertCreate(lea, "lost", new System.Collections.Generic.List<string> { Link(Lea, Tom).Int("id").ToString() }));
			Ok(new WebServiceApiAlertCreate(lea, "crisis", null));

			Click(Shown<MenuSocialSettings>(history), "_alertHistoryButton");
			history = Shown<MenuAlertHistory>();
			ReferentRow[] rows = Rows<ReferentRow>(history, 2);
			Assert.StartsWith(L.Get(AlertTypes.LocKey("crisis")) + " · ", Text(rows[0], "_nameLabel"));
			Assert.Equal(string.Format(L.Get("MenuAlertHistory_RowSummary"), 2, 2), Text(rows[0], "_roleLabel"));
			Assert.Equal(string.Format(L.Get("MenuAlertHistory_RowSummary"), 1, 1), Text(rows[1], "_roleLabel"));

			Back(history); // a failed request is told as an error, not as an empty history
			System.Environment.SetEnvironmentVariable("BACKEND_URL", "http://localhost:9");
			Click(Shown<MenuSocialSettings>(history), "_alertHistoryButton");
			Assert.Equal(L.Get("Social_Error_Generic"), Answer(Shown<MenuAlertHistory>(), "_emptyLabel"));
		}

		[Fact]
		public void J82_AddAContactAsReferent_InviteOneByEmail_AndRemoveOne_ABadEmailIsRefused()
		{
			// Tom is a plain contact, so at first only Claire Dubois appears as a referent.
			Befriend(Lea, Tom);
			Befriend(Lea, Prof, "referent");
			Home();
			Click(SocialSettings(), "_referentsButton");
			MenuReferents referents = Shown<MenuReferents>();
			Assert.Equal("Claire Dubois", Text(Referents(referents, 1)[0], "_nameLabel"));

			Click(referents, "_inviteButton");
			// The first invite choice opens the contact search. Adding Tom from there marks the
			// link pending and referent, brings the same referents screen back, and shows Tom as
			// pending.
			Choose(0);
			MenuRelationshipRequest add = Shown<MenuRelationshipRequest>();
			Click(Rows<UserSearchRow>(add, 1)[0], "_addButton");
			Assert.Equal(L.Get("MenuAddFriend_Success"), Answer(add, "_statusLabel"));
			Assert.Same(referents, Shown<MenuReferents>(add));
			Assert.Equal(("pending", "referent"), (Link(Lea, Tom).Str("status"), Link(Lea, Tom).Str("type")));
			Assert.Equal(MenuReferents.PendingLabel(), Text(Referents(referents, 2)[1], "_roleLabel"));

			Click(referents, "_inviteButton");
			// The second invite choice invites someone by email. An address with no "@" is
			// refused; a valid one adds a third row and a referent_invites row with status sent.
			Choose(1);
			PopupInviteReferent invite = Popup<PopupInviteReferent>();
			Type(invite, "_inputName", "Maman");
			Type(invite, "_inputEmail", "maman.famille.example");
			Click(invite, "_sendButton");
			Assert.Equal(L.Get("PopupInviteReferent_Error_BadEmail"), Text(invite, "_errorLabel"));
			Type(invite, "_inputEmail", "maman@famille.example");
			Click(invite, "_sendButton");
			Popup<PopupInfo>().ClosePopup();
			Assert.Equal("Maman", Text(Referents(referents, 3)[2], "_nameLabel"));
			Assert.Equal(("Maman", "sent"), (Rows("referent_invites", Lea).Single().Str("name"), Rows("referent_invites", Lea).Single().Str("status")));

			// Removing Claire Dubois keeps the link accepted but changes its type to "ami", so the
			// referent stops being one without being unfriended.
			Click(Referents(referents, 3)[0], "_deleteButton");
			Confirm();
			Referents(referents, 2);
			Assert.Equal(("accepted", "ami"), (Link(Lea, Prof).Str("status"), Link(Lea, Prof).Str("type")));
		}
	}
}
