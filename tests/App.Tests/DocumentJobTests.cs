/*
 * Drives the document widgets and the useful-apps screens end to end. Each test seeds the
 * in-process server's database under Db.Lock, opens a widget through FromHome, then clicks and
 * types into its popups. It then checks both the cards on screen and the rows the server kept.
 * FromHome is internal so HelpJobTests can open widgets the same way. Waits go through
 * EngineHost.RunUntil, so requests and lists built over several frames can finish before anything
 * is asserted.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using App.Guides;
using App.Menus;
using App.Popups;
using App.UI;
using ExternalTools.LangManager;
using Server;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Host.Program;
using static MenuHomeViewAssets;

namespace App.Tests
{
	/// <summary>
	/// The documents jobs (keep my documents, open / edit / delete one, my campus's documents) and the useful apps, run
	/// from the program as the host starts it against the in-process server: widgets opened from the Widgets tab, fields
	/// typed and buttons clicked, results checked on screen and on the server.
	/// </summary>
	public class DocumentJobTests : JobTest
	{
		/// <summary>
		/// Clears the picked-image variable that the first test sets, so no later test picks that
		/// picture, then runs the base disposal.
		/// </summary>
		public override void Dispose()
		{
			Environment.SetEnvironmentVariable("APP_PICK_IMAGE", null);
			base.Dispose();
		}

		/// <summary>Logs the user in (tours already seen), then opens the widget from the Widgets tab.</summary>
		internal static T FromHome<T>(EViewType type, string email = "lea@campus.example") where T : Menu
		{
			// Marking both tours seen first keeps their overlays from starting over the widget the
			// test is about to drive.
			foreach (string guide in new[] { "todo-intro", "infos-intro" }) AppGuideService.SetSeen(guide, true);
			Home(email);
			return Widget<T>(type);
		}

		/// <summary>lea's documents as the server holds them.</summary>
		static JsonObject[] Docs()
		{
			// Each row is deep-cloned inside the lock, so assertions read a snapshot that later
			// server writes cannot change.
			lock (Db.Lock) return Db.T("documents").Of(Account("lea@campus.example").Int("id")).Select(d => (JsonObject)d.DeepClone()).ToArray();
		}

		/// <summary>The titles of the document cards under a parent, in order, once the card count is reached.</summary>
		static string[] Cards(Component screen, string parent, int count)
		{
			Transform under = Field<Transform>(screen, parent);
			// Waits for the exact count first, because cards appear only after the list request
			// returns; on timeout the message reports how many were found.
			Assert.True(EngineHost.RunUntil(() => under.GetComponentsInChildren<DocumentView>().Length == count, 10), "cards: " + under.GetComponentsInChildren<DocumentView>().Length);
			return under.GetComponentsInChildren<DocumentView>().Select(v => Text(v, "_title")).ToArray();
		}

		/// <summary>Seeds a text note of lea's on the server.</summary>
		static void Note(string name, string text)
		{
			// Written straight into the server's documents table as a personal text note, so the
			// widget has to fetch it when opened.
			lock (Db.Lock) Db.T("documents").Add(Account("lea@campus.example").Int("id"), new JsonObject { ["name"] = name, ["type"] = "text", ["context"] = "personal", ["text_content"] = text });
		}

		[Fact]
		public void MyInfos_AddsALinkWithItsPreview_AndAPictureNamedWithASpace_AndAsksForAName()
		{
			// A web page whose og:title holds an apostrophe, served where the server's preview can fetch it.
			lock (Db.Lock) Db.Files["/uploads/pages/bourses.html"] = (Encoding.UTF8.GetBytes("<html><head><meta property=\"og:title\" content=\"Bourses d'études\"></head></html>"), "text/html");
			// An 8 by 8 PNG is written to disk, and APP_PICK_IMAGE points at it before the gallery
			// import is clicked below.
			string picture = Path.Combine(Application.persistentDataPath, "campus.png");
			File.WriteAllBytes(picture, new Texture2D(8, 8).EncodeToPNG());
			Environment.SetEnvironmentVariable("APP_PICK_IMAGE", picture);

			MenuWidgetMyInfos infos = FromHome<MenuWidgetMyInfos>(EViewType.MyInfos);
			Click(infos, "_addDocButton");
			PopupDocument popup = Popup<PopupDocument>();
			// Pressing OK on an empty form must not close the popup; it shows the missing-name
			// error instead.
			Click(popup, "_okButton");
			Assert.Equal(L.Get("PopupDocument_Error_MissingName"), Text(popup, "_errorLabel"));
			Assert.True(Field<Component>(popup, "_errorLabel").gameObject.activeSelf);

			Click(popup, "_typeUrlButton");
			Type(popup, "_urlInput", Url + "/uploads/pages/bourses.html");
			// The preview fetched through the server fills both the preview title and the empty
			// name field, with the apostrophe intact.
			Assert.Equal("Bourses d'études", Answer(popup, "_previewTitleLabel"));
			Assert.Equal("Bourses d'études", Field<TMPro.TMP_InputField>(popup, "_nameInput").text);
			Click(popup, "_okButton");
			Assert.True(EngineHost.RunUntil(() => popup == null, 10));
			Assert.Equal(new[] { "Bourses d'études" }, Cards(infos, "_docsParent", 1));

			Click(infos, "_addDocButton");
			popup = Popup<PopupDocument>();
			Type(popup, "_nameInput", "Carte campus");
			Click(popup, "_importGalleryButton");
			Click(popup, "_okButton");
			Assert.True(EngineHost.RunUntil(() => popup == null, 10));
			Assert.Equal(new[] { "Bourses d'études", "Carte campus" }, Cards(infos, "_docsParent", 2));
			RawImage shown = Field<RawImage>(infos.GetComponentsInChildren<DocumentView>()[1], "_picture");
			// The second card is the picture; its RawImage must end up enabled with a texture,
			// which means the upload was downloaded back.
			Assert.True(EngineHost.RunUntil(() => shown.enabled && shown.texture != null, 10), "the uploaded picture is not read back");

			JsonObject[] docs = Docs();
			// Server order follows creation order: the link first as type url, then the picture as
			// type file.
			Assert.Equal(new[] { "url", "file" }, docs.Select(d => d.Str("type")));
			Assert.Equal("Bourses d'études", docs[0].Str("preview_title"));
			// The PNG is stored as a JPEG named after the document, with the space percent-encoded
			// as %20.
			Assert.EndsWith("/Carte%20campus.jpg", docs[1].Str("media_url"));
			Assert.Equal("image/jpeg", docs[1].Str("media_mime"));
		}

		[Fact]
		public void MyInfos_OpensANote_RenamesItClearOfATakenName_AndDeletesAnother()
		{
			Note("Code casier", "4521");
			Note("Horaires sport", "Mardi 18h");
			MenuWidgetMyInfos infos = FromHome<MenuWidgetMyInfos>(EViewType.MyInfos);
			Assert.Equal(new[] { "Code casier", "Horaires sport" }, Cards(infos, "_docsParent", 2));
			DocumentView[] cards = infos.GetComponentsInChildren<DocumentView>();

			// Tapping the card body opens the text note in PopupImage, showing its name and text.
			Click(cards[0], "_button");
			PopupImage open = Popup<PopupImage>();
			Assert.Equal(("Code casier", "4521"), (Text(open, "_title"), Text(open, "_body")));
			open.ClosePopup();

			Click(cards[0], "_editButton");
			PopupDocument edit = Popup<PopupDocument>();
			Assert.Equal("4521", Field<TMPro.TMP_InputField>(edit, "_textContentInput").text);
			// Renaming to a name another note already has saves it as "Horaires sport (2)", and
			// the edited card keeps its first place.
			Type(edit, "_nameInput", "Horaires sport");
			Type(edit, "_textContentInput", "4522");
			Click(edit, "_okButton");
			Assert.True(EngineHost.RunUntil(() => edit == null, 10));
			Assert.True(EngineHost.RunUntil(() => Text(cards[0], "_title") == "Horaires sport (2)", 5));

			// cards[1] is the original "Horaires sport"; deleting it goes through a confirmation
			// popup before the server row is removed.
			Click(cards[1], "_deleteButton");
			Click(Popup<PopupConfirm>(), "_validButton");
			Assert.Equal(new[] { "Horaires sport (2)" }, Cards(infos, "_docsParent", 1));
			JsonObject kept = Assert.Single(Docs());
			Assert.Equal(("Horaires sport (2)", "4522"), (kept.Str("name"), kept.Str("text_content")));
		}

		[Fact]
		public void CampusInfos_ShowsTheCampusAndShippedDocuments_HidesAndRestoresThem_AndAddsMine()
		{
			// Gives lea the first seeded establishment, whose documents fill the two campus lists.
			lock (Db.Lock) Account("lea@campus.example")["establishment"] = Db.Seed.Arr("establishments")[0].DeepClone();
			MenuWidgetCampusInfos campus = FromHome<MenuWidgetCampusInfos>(EViewType.CampusInfos);
			Assert.Equal(new[] { "Service handicap", "Bibliothèque" }, Cards(campus, "_webAdminDocsParent", 2));
			Assert.Equal(new[] { "Numéros d'urgence", "Écoute étudiante" }, Cards(campus, "_mineDocsParent", 2));

			// Deleting a campus or shipped document opens no confirmation here; the card
			// disappears and a restore row shows.
			Click(Field<Transform>(campus, "_webAdminDocsParent").GetComponentInChildren<DocumentView>(), "_deleteButton");
			Click(Field<Transform>(campus, "_mineDocsParent").GetComponentsInChildren<DocumentView>()[1], "_deleteButton");
			Assert.Equal(new[] { "Bibliothèque" }, Cards(campus, "_webAdminDocsParent", 1));
			Assert.Equal(new[] { "Numéros d'urgence" }, Cards(campus, "_mineDocsParent", 1));
			Assert.True(Field<GameObject>(campus, "_mineRestoreRow").activeSelf);
			// Restoring the one hidden campus document puts it back in first place and hides that
			// list's restore row.
			Click(campus, "_webAdminRestoreButton");
			PopupRestoreCampusDocs restore = Popup<PopupRestoreCampusDocs>();
			Click(restore.GetComponentInChildren<PopupRestoreCampusDocsRow>(), "_restoreButton");
			Assert.Equal(new[] { "Service handicap", "Bibliothèque" }, Cards(campus, "_webAdminDocsParent", 2));
			Assert.False(Field<GameObject>(campus, "_webAdminRestoreRow").activeSelf);

			Click(campus, "_addDocButton");
			PopupDocument add = Popup<PopupDocument>();
			Click(add, "_typeTextButton");
			Type(add, "_nameInput", "Casier vélo");
			Click(add, "_okButton");
			// A text document needs text as well as a name.
			Assert.Equal(L.Get("PopupDocument_Error_MissingText"), Text(add, "_errorLabel"));
			Type(add, "_textContentInput", "Local B, code 1234");
			Click(add, "_okButton");
			Assert.True(EngineHost.RunUntil(() => add == null, 10));
			Assert.Equal(new[] { "Numéros d'urgence", "Casier vélo" }, Cards(campus, "_mineDocsParent", 2));
			// Only the added note is a server row of lea's, stored with context campus_info; the
			// campus and shipped documents are not among her documents.
			Assert.Equal("campus_info", Assert.Single(Docs()).Str("context"));
		}

		[Fact]
		public void UsefulApps_ListTheServersAppsOfEachCategory_LeavingOutOneWithoutALink()
		{
			// An app with an empty url is added to the care category, so the list can be checked
			// to leave it out.
			lock (Db.Lock) Db.Seed.Obj("useful_apps").Arr("care").Add(new JsonObject { ["name"] = "Sans lien", ["description_fr"] = "Pas d'adresse.", ["url"] = "" });
			// Flattens each shown app into "title | url | description" so a whole row can be
			// compared in one assertion.
			static string[] Apps(Menu screen) => Field<Transform>(screen, "_viewsParent").GetComponentsInChildren<UsefulAppView>()
				.Select(v => Text(v, "_title") + " | " + Text(v, "_url") + " | " + Text(v, "_description")).ToArray();

			MenuWidgetUsefullAppsOrga orga = FromHome<MenuWidgetUsefullAppsOrga>(EViewType.UsefullAppsOrga);
			Assert.True(EngineHost.RunUntil(() => Apps(orga).Length == 1, 10));
			Assert.Equal("Minuteur | https://apps.example/timer | Découpe ton travail en sessions.", Apps(orga)[0]);

			// The care screen is opened from the Widgets tab within the same session, without
			// logging in again.
			MenuWidgetUsefullAppsCare care = Widget<MenuWidgetUsefullAppsCare>(EViewType.UsefullAppsCare);
			Assert.True(EngineHost.RunUntil(() => Apps(care).Length > 0, 10));
			Assert.Equal(new[] { "Respiration | https://apps.example/breathe | Exercices de respiration guidée." }, Apps(care));
		}

		/// <summary>
		/// The server's link preview (through the app's request class): og tags in either attribute order and either quote,
		/// relative images made absolute, the page title when there is no og:title, and a URL that is not http(s) refused.
		/// </summary>
		[Fact]
		public void UrlPreview_ReadsEitherAttributeOrderAndQuote_FallsBackOnTheTitle_AndRefusesOtherSchemes()
		{
			string token = Token("lea@campus.example");
			// Serves the given page at one fixed path, replacing any earlier page, and runs the
			// app's preview request against it.
			App.WebServices.WebServiceApiDocumentGetUrlPreview Preview(string page)
			{
				lock (Db.Lock) Db.Files["/uploads/p/page.html"] = (Encoding.UTF8.GetBytes(page), "text/html");
				var ws = new App.WebServices.WebServiceApiDocumentGetUrlPreview(token, Url + "/uploads/p/page.html");
				Loop.Run(ws);
				return ws;
			}

			// The first page mixes the cases: content before property, both quote styles, an HTML
			// entity, og:image given through name, a relative image URL and a plain description
			// meta.
			var ws = Preview("<meta content='Le \"Guide\" d&#39;accueil' property=\"og:title\"><meta name='og:image' content='/img/a.png'><meta content=\"Tout savoir\" name=\"description\">");
			Assert.Equal(("Le \"Guide\" d'accueil", "Tout savoir", Url + "/img/a.png"), (ws.GetTitle(), ws.GetDescription(), ws.GetImageUrl()));
			// With no og tags, the title element's text comes back trimmed, and the missing
			// description and image come back as empty strings.
			ws = Preview("<html><title> Aides au logement </title></html>");
			Assert.Equal(("Aides au logement", "", ""), (ws.GetTitle(), ws.GetDescription(), ws.GetImageUrl()));
			// An ftp URL is refused by the server with status 400, and the request is marked
			// failed.
			var refused = new App.WebServices.WebServiceApiDocumentGetUrlPreview(token, "ftp://files.example/a");
			Loop.Run(refused);
			Assert.Equal((true, 400), (refused.hasFailed, refused.errorCode));
		}
	}
}
