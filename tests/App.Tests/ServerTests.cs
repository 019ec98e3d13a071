/*
 * Exercises the backend stub through the app's own request classes and parses the replies with the
 * same models and managers the app uses. Each test therefore checks two things: what the server
 * does and how the client reads it. The constructor loads an app and signs in, keeping the
 * AppManager and the token; other seeded users act through Token(pseudo). Requests expected to
 * succeed go through Ok, while those expected to fail are run with Loop.Run and their errorCode
 * and apiError read directly. Being in the Engine collection, these tests run one at a time
 * alongside the player-loop tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Garden;
using App.Guides;
using App.Help;
using App.Managers;
using App.Messaging;
using App.Notifications;
using App.Reflective;
using App.Social;
using App.Wellness;
using App.WebServices;
using ExternalTools.Common.Tools;
using UnityEngine;
using Xunit;

namespace App.Tests
{
	/// <summary>
	/// The replacement backend (stubs/Server) driven through the app's own request classes and, where the app
	/// has one, the caller that parses the reply. Each test starts signed in as the seeded user "lea".
	/// </summary>
	[Collection("Engine")]
	public class ServerTests : BackendFixture
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own app and sign-in.
		/// </summary>
		readonly AppManager _app;
		/// <summary>
		/// The signed-in user's token, passed to every request made on that user's behalf.
		/// </summary>
		readonly string _token;
		UserManager Users => _app.userManager;

		public ServerTests()
		{
			_app = LoadApp();
			_token = SignIn(_app.authManager);
		}

		/// <summary>
		/// Casts a value from a parsed reply to the dictionary the model constructors take; a value
		/// of another shape throws InvalidCastException.
		/// </summary>
		static Dictionary<string, object> Dic(object o) => (Dictionary<string, object>)o;

		/// <summary>Startup config and the public content services (texts, help, guides, useful apps, criteria; establishments in Me_…).</summary>
		[Fact]
		public void Startup_AndPublicContent()
		{
			// The startup reply is handed to the config manager, and a non-empty minimum version
			// shows it was parsed.
			_app.configManager.UpdateData(Ok(new WebServiceGetStartupInfo()).GetResultAsDic());
			Assert.False(string.IsNullOrEmpty(_app.configManager.mobile.MinSupportedVersion));

			// The text sync counts as done once it has stored texts_updated_at in PlayerPrefs.
			Loop.Run(TextsSync.SyncEnum(_token));
			Assert.False(string.IsNullOrEmpty(PlayerPrefs.GetString("texts_updated_at", null)));
			HelpTopic topic = null;
			List<HelpTopic> articles = null;
			// The help services return through callbacks, so results are captured into locals; the
			// null-conditional turns a missing topic into a failed assertion rather than an
			// exception.
			Loop.Run(HelpTopicService.FetchEnum("InviteReferent", t => topic = t));
			Loop.Run(HelpTopicService.FetchListEnum("MenuAgenda", l => articles = l));
			Assert.False(string.IsNullOrEmpty(topic?.stepsMd));
			// Two help articles are expected for the agenda screen.
			Assert.Equal(2, articles.Count);
			Loop.Run(AppGuideService.RefreshEnum());
			Assert.Contains(AppGuideService.guides, g => g.steps.Count > 0);
			Loop.Run(UsefulAppService.RefreshEnum(null));
			Assert.True(UsefulAppService.TryGet("orga", out var orga) && orga.Count > 0);

			// The criteria catalog is a list reply; emotions.average is a key the garden scoring
			// reads later in Wellness_ConsentSummaryGarden.
			var catalog = new CriterionCatalog(Ok(new WebServiceApiCriteriaCatalog(_token)).GetResultAsList());
			Assert.Contains(catalog.Criteria, c => c.Key == "emotions.average");
		}

		/// <summary>Register with a pseudo in use: 409 pseudo_taken as MenuRegister reads it (the taken email is in AccountJobTests).</summary>
		[Fact]
		public void Register_PseudoTaken()
		{
			// The pseudo differs from the seeded one only in case, so the 409 shows the pseudo
			// check ignores case.
			var ws = new WebServiceRegister("LEA", "lea2@campus.example", "password123");
			Loop.Run(ws);
			// Compared as a tuple so one failure shows both the status and the error key.
			Assert.Equal((409, "pseudo_taken"), (ws.errorCode, ws.apiError));
		}

		/// <summary>/me as UserManager reads it, reflecting the profile, avatar, establishment, phone and SMS consent writes; another user's public profile.</summary>
		[Fact]
		public void Me_ProfileAvatarEstablishment()
		{
			// Loads /me first so userId is known for the account lookup further down.
			Loop.Run(Users.FetchUserDataEnum());
			Assert.True(Users.userId > 0);
			Assert.Equal("lea", Users.profile.Pseudo);

			// The avatar upload returns a server-relative URL, which is then stored in the
			// profile.
			string avatar = DicTools.GetValueString(Ok(new WebServiceApiMediaAvatar(_token, new Texture2D(4, 4))).GetResultAsDic(), "url");
			Assert.StartsWith("/", avatar);
			// CAN_TALK_OPEN is read back as the string Open.
			Ok(new WebServiceApiProfile(_token, "lea", "2004-05-06", "Léa", "Moreau", avatar, emotion: "joy;calm", canTalk: UserProfile.CAN_TALK_OPEN));
			// Picks the first public establishment and the first of its campuses for the patch.
			var est = new UserEstablishment(Dic(DicTools.GetValueList(Ok(new WebServiceApiPublicGetEstablishments()).GetResultAsDic(), "items")[0]));
			Ok(new WebServiceApiUserPatchMe(_token, est.id, new List<int> { est.campuses[0].id }));
			Assert.True(Ok(new WebServiceApiUserPostPhone(_token, "+33612345678")).GetSent());
			// 000000 must not verify; the real code is then read from the account's _phone_code.
			Assert.False(Ok(new WebServiceApiUserVerifyPhone(_token, "000000")).GetVerified());
			string code = Server.Accounts.User(Users.userId)["_phone_code"].ToString(); // the SMS the server logs
			Assert.True(Ok(new WebServiceApiUserVerifyPhone(_token, code)).GetVerified());
			Ok(new WebServiceApiUserPutSmsConsent(_token, true));
			Ok(new WebServiceApiUserPutOnboarding(_token));
			// A second /me fetch reads every write above back through UserManager: avatar,
			// emotions, talk status, birth year, phone, verification, SMS consent and the selected
			// campus.
			Loop.Run(Users.FetchUserDataEnum());
			Assert.Equal((avatar, "joy;calm", "Open", 2004), (Users.avatar.AvatarUrl, Users.profile.Emotions, Users.profile.CanTalk, Users.profile.BirthDate.Year));
			Assert.Equal(("+33612345678", true, true), (Users.phone, Users.phoneVerified, Users.smsConsent));
			Assert.Equal(est.campuses[0].id, Users.establishment.campusesSelected.Single().id);
			Loop.Run(Users.FetchEstablishmentDocumentsEnum());
			Assert.Contains(Users.establishmentDocs.docList, d => d.title == "Service handicap");

			// Another user's public profile is fetched by the id that Search finds.
			var tom = new UserPublicProfile(Ok(new WebServiceApiUserPublicProfile(_token, Search("tom").Id)).GetResultAsDic());
			Assert.Equal(("Tom", "Bernard"), (tom.FirstName, tom.LastName));
		}

		/// <summary>Favorites as FavoritesManager reads them (strings); energy settings reflected in /me; push device.</summary>
		[Fact]
		public void Favorites_EnergyAndDevice()
		{
			Loop.Run(Users.FetchUserDataEnum());
			// Favorites are sent as EViewType names, and FavoritesManager maps them back to a
			// visibility per view type.
			Ok(new WebServiceApiSetFavorites(_token, new List<string> { "ToDoLists", "TimeTimer" }));
			Loop.Run(_app.favoritesManager.FetchFavoritesEnum());
			Assert.True(_app.favoritesManager.GetVisibility(MenuHomeViewAssets.EViewType.TimeTimer));
			Assert.False(_app.favoritesManager.GetVisibility(MenuHomeViewAssets.EViewType.MyInfos));

			// Only the first three values are read back: 12, 4 and 9 as maxPerDay, maxPerEvent and
			// thresholdPerDay.
			Ok(new WebServiceApiEnergySettingsSet(_token, 12, 4, 9, 40, true, 3));
			Loop.Run(Users.FetchUserDataEnum());
			Assert.Equal((12, 4, 9), (Users.energySettings.maxPerDay, Users.energySettings.maxPerEvent, Users.energySettings.thresholdPerDay));
			// The push registration has no read-back; only the call itself is checked.
			Ok(new WebServiceApiPushRegister(_token, "1.0.0", "device-1", "fcm-1", "fr-FR", "android", "Europe/Paris"));
		}

		/// <summary>A friend request notifies: the list and its unread total as MenuNotifications / the badge read them; read; preferences.</summary>
		[Fact]
		public void Notifications_ListReadAndPreferences()
		{
			Loop.Run(Users.FetchUserDataEnum());
			// The other user's friend request creates the single notification listed below.
			Ok(new WebServiceApiRelationshipCreate(Token("tom"), Users.userId));
			var list = new AppNotificationListResponse(Ok(new WebServiceApiNotificationsList(_token)).GetResultAsDic());
			AppNotification n = list.Items.Single();
			Assert.Equal((AppNotification.KIND_RELATIONSHIP_REQUEST, true), (n.Kind, n.IsUnread));
			Ok(new WebServiceApiNotificationRead(_token, n.Id));
			// The list fetched with the arguments true and 1 must total zero once the notification
			// is read.
			Assert.Equal(0, new AppNotificationListResponse(Ok(new WebServiceApiNotificationsList(_token, true, 1)).GetResultAsDic()).Total);
			Ok(new WebServiceApiNotificationsReadAll(_token));

			// Turns the Messages category off and sets WeeklyRecap to 600; NotificationsManager
			// must then report Messages as disabled.
			Ok(new WebServiceApiNotificationPreferencesPatch(_token, new Dictionary<string, bool> { { "Messages", false } }, new Dictionary<string, int> { { "WeeklyRecap", 600 } }));
			Loop.Run(NotificationsManager.FetchFromBackend(_token));
			Assert.False(NotificationsManager.IsEnabled(NotificationsManager.Type.Messages));
			// The ticket from WebServiceApiWSTicket must come back non-empty.
			Assert.NotEmpty(DicTools.GetValueString(Ok(new WebServiceApiWSTicket(_token)).GetResultAsDic(), WebServiceApiWSTicket.KEY_TICKET));
		}

		/// <summary>Tag categories and tags created, changed and listed as UserTags reads them; deleting a category takes its tags.</summary>
		[Fact]
		public void Tags_CrudAndCascade()
		{
			// Creates a category, then a tag in it with colour #FF0000 and energy 3.
			var cat = new UserTags.Category(Ok(new WebServiceApiTagsCategoriesCreate(_token, "Cours", "")).GetResultAsDic());
			var tag = new UserTags.Tag(Ok(new WebServiceApiTagsCreate(_token, cat.id, "Maths", "#FF0000", 3)).GetResultAsDic());
			Assert.Equal((cat.id, "Maths", 3), (tag.categoryId, tag.label, tag.energy));
			// Both are then changed; the tag's new colour #00FF00 reads back as Color.green.
			Ok(new WebServiceApiTagsUpdate(_token, tag.id, cat.id, "Physique", "#00FF00", 5));
			Ok(new WebServiceApiTagsCategoriesUpdate(_token, cat.id, "Études", "desc"));
			Loop.Run(Users.FetchTagsEnum());
			Assert.Equal(("Physique", 5, Color.green), (Users.tags.GetTagFromId(tag.id).label, Users.tags.GetTagFromId(tag.id).energy, Users.tags.GetTagFromId(tag.id).color));
			Assert.Equal("Études", Users.tags.GetCategoryFromId(cat.id).name);

			// Deleting the category must delete its tags too, so the tag is gone after the
			// refetch.
			Ok(new WebServiceApiTagsCategoriesDelete(_token, cat.id));
			Loop.Run(Users.FetchTagsEnum());
			Assert.Null(Users.tags.GetTagFromId(tag.id));
		}

		/// <summary>To-do lists, items (description kept as notes), reorder, list to template and back, as UserTodoLists/Templates read them.</summary>
		[Fact]
		public void Todo_ListsItemsTemplates()
		{
			// isImportant is checked later on the fetched list.
			var list = new UserTodoLists.TodoList(Ok(new WebServiceApiTodoCreateList(_token, "Révisions", "", isImportant: true)).GetResultAsDic());
			// The description is sent as the second text and must come back as notes.
			var a = new UserTodoLists.TodoItem(Ok(new WebServiceApiTodoCreateListItem(_token, list.id, "Chapitre 1", "relire")).GetResultAsDic());
			var b = new UserTodoLists.TodoItem(Ok(new WebServiceApiTodoCreateListItem(_token, list.id, "Chapitre 2", "")).GetResultAsDic());
			Assert.Equal("relire", a.notes);
			// Marks the first item done; the reorder then puts the second item first.
			Ok(new WebServiceApiTodoUpdateListItem(_token, list.id, a.id, "Chapitre 1", "relire", true));
			Ok(new WebServiceApiTodoReorderItems(_token, list.id, new List<string> { b.id, a.id }));
			// Converting copies the list into a template with both items; applying the template
			// makes a new list named Copie with both items.
			var template = new UserTodoTemplates.TodoTemplate(Ok(new WebServiceApiTodoConvertListToTemplate(_token, list.id)).GetResultAsDic());
			Assert.Equal(2, template.items.Count);
			Ok(new WebServiceApiTodoApplyTemplate(_token, template.id, "Copie"));

			Loop.Run(Users.FetchTodoListsEnum());
			UserTodoLists.TodoList got = Users.todoLists.GetTodoListFromId(list.id);
			Assert.True(got.isImportant);
			// Positions are zero-based after the reorder: the second item at 0, the first at 1 and
			// done.
			Assert.Equal(new[] { (b.id, 0, false), (a.id, 1, true) }, got.items.OrderBy(i => i.position).Select(i => (i.id, i.position, i.isDone)));
			Assert.Equal(2, Users.todoLists.GetTodoListFromName("Copie").items.Count);
			Assert.NotNull(Users.todoTemplates.GetTodoTemplateFromId(template.id));
		}

		/// <summary>
		/// Calendar: the internal source, a 3-day series created as PopupAgendaEvent sends it (one id per occurrence, shared
		/// series id, tags as strings), a reminder and a to-do list on it, a single-occurrence change and a
		/// this-and-following delete, as CalendarManager reads the range; the feed; a recurring ICS source annotated through
		/// CalendarManager.PatchEventEnum (whole series, then one occurrence) and the series annotation reset.
		/// </summary>
		[Fact]
		public void Calendar_SeriesScopesAndSources()
		{
			CalendarManager cal = _app.calendarManager;
			Loop.Run(cal.FetchSourcesEnum());
			Assert.NotNull(cal.GetSourceFromProvider(CalendarSource.PROVIDER_INTERNAL));
			// Tomorrow at 10:00 UTC, so every occurrence falls inside the five-day range fetched
			// below.
			DateTime start = DateTime.UtcNow.Date.AddDays(1).AddHours(10);
			// The created event comes back under KEY_EVENT_RESULT, and Dic casts it for the
			// CalendarItem constructor.
			var created = new CalendarItem(Dic(DicTools.GetValueDictionary(Ok(new WebServiceApiCalendarCreateEvent(_token, new Dictionary<string, object>
			{
				["all_day"] = false, ["title"] = "Cours", ["description"] = "", ["location"] = "B12",
				["start"] = start.ToString("o"), ["end"] = start.AddHours(2).ToString("o"), ["mode"] = "internal", ["tzid"] = "Europe/Paris",
				["annotation"] = new Dictionary<string, object> { ["color"] = "#FF0000", ["energy_planned_points"] = 3, ["energy_points"] = 2, ["tags"] = new List<object> { "7" } },
				["recurrence"] = new Dictionary<string, object> { ["frequency"] = "DAILY", ["count"] = 3 },
			})).GetResultAsDic(), CalendarItem.KEY_EVENT_RESULT)));
			// The reminder and the to-do list are attached to the created id, which shows up as
			// the earliest occurrence.
			Ok(new WebServiceApiCalendarCreateReminder(_token, created.id, 15));
			Ok(new WebServiceApiTodoCreateList(_token, "Sac", "", created.id));
			Assert.Single(Ok(new WebServiceApiCalendarGetEventTodoLists(_token, created.id)).GetResultAsList());

			// Refetches five days from the series start and sorts by start time, so index 0 is the
			// earliest occurrence.
			List<CalendarItem> Range()
			{
				Loop.Run(cal.FetchEventsEnum(start.Date, start.Date.AddDays(5)));
				return cal.allItems.OrderBy(e => e.startTimestamp).ToList();
			}
			List<CalendarItem> items = Range();
			// Each of the three occurrences has its own id, but all share the series id, the
			// recurrence and planned energy 3.
			Assert.Equal(3, items.Select(e => e.id).Distinct().Count());
			Assert.All(items, e => Assert.Equal((created.seriesId, "DAILY", 3), (e.seriesId, e.recurrence.frequency, e.plannedEnergy)));
			Assert.Equal(new List<string> { "7" }, items[0].tags);
			Assert.Equal(15, items[0].firstReminder.offsetMinutes);
			Assert.True(items[0].hasTodoLists);

			// scope single changes only the middle occurrence's title.
			Ok(new WebServiceApiCalendarUpdateEvent(_token, items[1].id, new Dictionary<string, object> { ["title"] = "TD", ["scope"] = "single" }));
			Assert.Equal(new[] { "Cours", "TD", "Cours" }, Range().Select(e => e.title));
			// Deleting this_and_following from the middle occurrence leaves only the first one.
			Ok(new WebServiceApiCalendarDeleteEvent(_token, items[1].id, "this_and_following"));
			Assert.Equal(new[] { items[0].id }, Range().Select(e => e.id));

			// The feed is also offered as a webcal link, and rotating it must give a different
			// URL.
			var feed = Ok(new WebServiceApiCalendarGetFeed(_token));
			Assert.StartsWith("webcal://", feed.GetWebcalUrl());
			Assert.NotEqual(feed.GetUrl(), Ok(new WebServiceApiCalendarRotateFeed(_token)).GetUrl());

			// A recurring ICS calendar the server can reach (uploaded as a document), annotated through CalendarManager.
			string day = start.ToString("yyyyMMdd");
			// Uploaded as a document so the server can fetch it by URL: one daily event at 14:00
			// UTC for three days, starting on the same day as the series above.
			byte[] ics = System.Text.Encoding.UTF8.GetBytes("BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:td@school\r\nDTSTART:" + day + "T140000Z\r\nDTEND:" + day
				+ "T150000Z\r\nRRULE:FREQ=DAILY;COUNT=3\r\nSUMMARY:TD\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
			string icsUrl = Url + new UserDocument(Ok(new WebServiceApiDocumentAdd(_token, "td", "", ics, "td.ics", "text/calendar")).GetResultAsDic()).url;
			// AddSource takes the reply's source object; a provider of ics and a null lastError
			// are expected.
			CalendarSource source = cal.AddSource(DicTools.GetValueDictionary(Ok(new WebServiceApiCalendarAddSourceIcs(_token, "TD", icsUrl)).GetResultAsDic(), "source"));
			Assert.Equal((CalendarSource.PROVIDER_ICS, (string)null), (source.provider, source.lastError));
			// Only this source's occurrences, in start order, so td[0] is the first day.
			List<CalendarItem> Td() => Range().Where(e => e.sourceId == source.id).ToList();
			List<CalendarItem> td = Td();
			Assert.Equal(3, td.Select(e => e.id).Distinct().Count());
			// PatchEventEnum reports success through its callback; done stays false if that
			// callback has not run when Loop.Run returns.
			void Annotate(CalendarItem e, int energy, string scope)
			{
				bool done = false;
				Loop.Run(cal.PatchEventEnum(e, null, new Dictionary<string, object> { ["color"] = "#00FF00", ["energy_planned_points"] = energy, ["tags"] = new List<object> { "9" } }, scope, () => done = true));
				Assert.True(done);
			}
			// The second occurrence is annotated with scope all, which sets the series base to
			// energy 5; the first is then annotated with no scope, which overrides only that
			// occurrence, giving 1, 5, 5.
			Annotate(td[1], 5, "all");
			Annotate(td[0], 1, null);
			td = Td();
			Assert.Equal(new[] { 1, 5, 5 }, td.Select(e => e.plannedEnergy));
			// The first occurrence carries its own override, while the last has only the series
			// base.
			Assert.Equal(("9", true, true), (td[2].tags.Single(), td[0].annotationSource.hasOccurrenceOverride, td[2].annotationSource.hasSeriesBase));
			// Resetting the series scope clears the series annotation but keeps the first
			// occurrence's override, hence 1, 0, 0.
			Ok(new WebServiceApiCalendarResetAnnotationScope(_token, td[2].id, "all"));
			Assert.Equal(new[] { 1, 0, 0 }, Td().Select(e => e.plannedEnergy));
		}

		/// <summary>Documents of the three kinds as UserDocuments reads them, 409 on a duplicate name, a text change, a delete; the URL preview of an uploaded page.</summary>
		[Fact]
		public void Documents_KindsPreviewAndConflict()
		{
			// An HTML page with og:title and a relative og:image, so the preview must resolve the
			// image against the page's URL.
			byte[] page = System.Text.Encoding.UTF8.GetBytes("<html><head><meta property=\"og:title\" content=\"Planning\"><meta property=\"og:image\" content=\"/img.png\"></head></html>");
			var file = new UserDocument(Ok(new WebServiceApiDocumentAdd(_token, "Page", "", page, "page.html", "text/html")).GetResultAsDic());
			var text = new UserDocument(Ok(new WebServiceApiDocumentAddText(_token, "Note", "", "brouillon")).GetResultAsDic());
			var url = new UserDocument(Ok(new WebServiceApiDocumentAddUrl(_token, "Lien", "", "https://site.example", null, "Site", null)).GetResultAsDic());
			// This name differs from Note only in case; the 409 shows names clash regardless of
			// case.
			var duplicate = new WebServiceApiDocumentAddText(_token, "note", "", "x");
			Loop.Run(duplicate);
			Assert.Equal(409, duplicate.errorCode);
			Assert.Equal((UserDocument.DocType.File, "text/html"), (file.type, file.mime));
			Assert.StartsWith("/uploads/", file.url);

			// The preview reads the server's own copy of the page, so Url is prefixed to the
			// relative upload path.
			var preview = Ok(new WebServiceApiDocumentGetUrlPreview(_token, Url + file.url));
			Assert.Equal(("Planning", Url + "/img.png"), (preview.GetTitle(), preview.GetImageUrl()));
			Ok(new WebServiceApiDocumentUpdateText(_token, text.id, "Note", "", "final"));
			// After the URL document is removed and the text is changed, the refetch lists Page
			// then Note, with Note's content reading final.
			Ok(new WebServiceApiDocumentRemove(_token, url.id));
			Loop.Run(Users.FetchDocumentsEnum());
			Assert.Equal(new[] { "Page", "Note" }, Users.docs.docList.Select(d => d.name));
			Assert.Equal((UserDocument.DocType.Text, "final"), (Users.docs.GetDocumentFromId(text.id).type, Users.docs.GetDocumentFromId(text.id).textContent));
		}

		/// <summary>Ambiance assets (numeric ids) and an ambiance made of them, as UserManager reads them; an asset in use can't be deleted (409).</summary>
		[Fact]
		public void Ambiances_AssetsInUse()
		{
			// Two assets of 64 zero bytes where only the declared kinds and titles matter; their
			// ids come back as strings and are parsed to long for the ambiance.
			var sound = Ok(new WebServiceApiAmbianceAssetCreate(_token, new byte[64], "rain.mp3", "audio/mpeg", "sound", "Pluie"));
			var image = Ok(new WebServiceApiAmbianceAssetCreate(_token, new byte[64], "sea.png", "image/png", "image_static", null));
			Ok(new WebServiceApiAmbianceCreate(_token, "Calme", long.Parse(image.GetCreatedAssetId()), long.Parse(sound.GetCreatedAssetId())));
			Loop.Run(Users.FetchAmbianceAssetsEnum());
			Loop.Run(Users.FetchAmbiancesEnum());
			Assert.Equal(AmbianceAsset.Kind.Sound, Users.ambianceAssets.GetAssetFromId(sound.GetCreatedAssetId()).kind);
			Ambiance calm = Users.ambiances.ambianceList.Single();
			Assert.Equal(("Calme", "Pluie", AmbianceAsset.Kind.ImageStatic), (calm.title, calm.sound.title, calm.image.kind));

			// Deleting the sound while the ambiance uses it gives 409; once the ambiance is
			// deleted, the same delete succeeds.
			var inUse = new WebServiceApiAmbianceAssetDelete(_token, sound.GetCreatedAssetId());
			Loop.Run(inUse);
			Assert.Equal(409, inUse.errorCode);
			Ok(new WebServiceApiAmbianceDelete(_token, calm.id));
			Ok(new WebServiceApiAmbianceAssetDelete(_token, sound.GetCreatedAssetId()));
		}

		/// <summary>
		/// Throws unless exactly one result has exactly this pseudo.
		/// </summary>
		UserSearchResult Search(string pseudo) => new UserSearchResponse(Ok(new WebServiceApiUsersSearch(_token, pseudo)).GetResultAsDic()).Items.Single(u => u.Pseudo == pseudo);
		List<ContactCategory> ContactCategories() => new ContactCategoryListResponse(Ok(new WebServiceApiContactCategoriesList(_token)).GetResultAsDic()).Items;

		/// <summary>Lea asks a seeded user, who accepts from their incoming requests; returns that user's token.</summary>
		string Befriend(string pseudo)
		{
			// The request goes out under the signed-in token and is accepted under the other
			// user's, from their first page of incoming requests, which must hold only this one.
			Ok(new WebServiceApiRelationshipCreate(_token, Search(pseudo).Id));
			string other = Token(pseudo);
			var incoming = new RelationshipListResponse(Ok(new WebServiceApiMyFriendRequestsList(other, "incoming", 1)).GetResultAsDic());
			Assert.Equal(1, incoming.Total);
			Ok(new WebServiceApiRelationshipAccept(other, incoming.Items[0].Id));
			return other;
		}

		/// <summary>Search with the caller-relative status, a request accepted, a contact category assigned and counted, block and unblock; 400 on self.</summary>
		[Fact]
		public void Contacts_RequestsCategoriesBlock()
		{
			Loop.Run(Users.FetchUserDataEnum());
			// Sending a relationship request to oneself is refused with 400.
			var self = new WebServiceApiRelationshipCreate(_token, Users.userId);
			Loop.Run(self);
			Assert.Equal(400, self.errorCode);
			// RelationshipStatus is null with no link, accepted after Befriend, blocked after the
			// block, and null again once the link is deleted.
			Assert.Null(Search("tom").RelationshipStatus);
			Befriend("tom");
			Assert.Equal(UserSearchResult.LINK_ACCEPTED, Search("tom").RelationshipStatus);

			Assert.Contains(ContactCategories(), c => c.Kind == ContactCategory.KIND_DEFAULT_FRIENDS);
			Ok(new WebServiceApiContactCategoryCreate(_token, "Sport", "#00FF00"));
			ContactCategory sport = ContactCategories().Single(c => c.Name == "Sport");
			List<Relationship> all = null;
			// PagedFetch.All gets a request factory taking limit and offset plus a reply parser,
			// and its callback receives the gathered relationships.
			Loop.Run(PagedFetch.All((limit, offset) => new WebServiceApiRelationshipsList(_token, null, null, limit, offset), d => new RelationshipListResponse(d).Items, (r, failed) => all = r));
			Relationship link = all.Single();
			// Assigning the new category raises its count to 1.
			Ok(new WebServiceApiRelationshipSetCategories(_token, link.Id, new List<int> { sport.Id }));
			Assert.Equal((Relationship.STATUS_ACCEPTED, "Tom Bernard"), (link.Status, link.ToUserDisplayName));
			Assert.Equal(1, ContactCategories().Single(c => c.Id == sport.Id).Count);

			Ok(new WebServiceApiRelationshipBlock(_token, link.Id));
			Assert.Equal(UserSearchResult.LINK_BLOCKED, Search("tom").RelationshipStatus);
			Ok(new WebServiceApiRelationshipDelete(_token, link.Id));
			Assert.Null(Search("tom").RelationshipStatus);
		}

		/// <summary>A group with its chat, members (403 for a non-contact), the direct group get-or-create, group categories; 404 once deleted.</summary>
		[Fact]
		public void Groups_MembersDirectAndNotFound()
		{
			Befriend("tom");
			var group = new Group(Ok(new WebServiceApiGroupCreate(_token, "Projet", "friends")).GetResultAsDic());
			Ok(new WebServiceApiGroupMemberAdd(_token, group.Id, Search("tom").Id));
			// Adding a seeded user who is not a contact is refused with 403.
			var stranger = new WebServiceApiGroupMemberAdd(_token, group.Id, Search("prof").Id);
			Loop.Run(stranger);
			Assert.Equal(403, stranger.errorCode);
			Ok(new WebServiceApiGroupPatch(_token, group.Id, "Projet X"));
			Group got = new Group(Ok(new WebServiceApiGroupGet(_token, group.Id)).GetResultAsDic());
			// The owner and the added member make a count of 2, and the group has its own
			// conversation id.
			Assert.Equal(("Projet X", 2), (got.Name, got.MemberCount));
			Assert.True(got.ConversationId > 0);
			var members = new GroupMemberListResponse(Ok(new WebServiceApiGroupMembersList(_token, group.Id)).GetResultAsDic()).Items;
			// The member list gives the owner first, then the added member with role member, each
			// under a first-and-last-name display name.
			Assert.Equal(new[] { (GroupMember.ROLE_OWNER, "Léa Moreau"), ("member", "Tom Bernard") }, members.Select(m => (m.Role, m.DisplayName)));

			// Get-or-create: the first call reports created true, the second false, and both
			// return the same group id.
			var direct = Ok(new WebServiceApiGroupDirect(_token, Search("tom").Id)).GetResultAsDic();
			var again = Ok(new WebServiceApiGroupDirect(_token, Search("tom").Id)).GetResultAsDic();
			Assert.Equal((true, false), (DicTools.GetValueBool(direct, "created"), DicTools.GetValueBool(again, "created")));
			Assert.Equal(new Group(Dic(direct["group"])).Id, new Group(Dic(again["group"])).Id);
			Assert.Equal(1, new GroupListResponse(Ok(new WebServiceApiGroupsList(_token)).GetResultAsDic()).Total); // direct groups are not listed
			Ok(new WebServiceApiGroupCategoryCreate(_token, "Cours"));
			Assert.Contains(new GroupCategoryListResponse(Ok(new WebServiceApiGroupCategoriesList(_token)).GetResultAsDic()).Items, c => c.Name == "Cours");

			// Once the group is deleted, a get gives 404 with apiError not_found.
			Ok(new WebServiceApiGroupDelete(_token, group.Id));
			var gone = new WebServiceApiGroupGet(_token, group.Id);
			Loop.Run(gone);
			Assert.Equal((404, "not_found"), (gone.errorCode, gone.apiError));
		}

		/// <summary>
		/// Messages in a group chat: RealtimeManager subscribed gets message_new over the socket when tom posts; history
		/// pages ascending (before 0 = latest, after N); tom's unread count, preview, read mark and mute.
		/// </summary>
		[Fact]
		public void Messaging_HistoryUnreadAndSocket()
		{
			string tom = Befriend("tom");
			var group = new Group(Ok(new WebServiceApiGroupCreate(_token, "Projet", "friends")).GetResultAsDic());
			Ok(new WebServiceApiGroupMemberAdd(_token, group.Id, Search("tom").Id));
			// The conversation id comes from a fresh group get and is then subscribed to over the
			// realtime socket.
			int conv = new Group(Ok(new WebServiceApiGroupGet(_token, group.Id)).GetResultAsDic()).ConversationId.Value;
			(int conv, int msg) pushed = default;
			// Keeps the last message_new push; the waits below compare its ids.
			_app.realtimeManager.onMessageNew += (c, m) => pushed = (c, m);
			_app.realtimeManager.Subscribe(conv);
			Assert.True(EngineHost.RunUntil(() => _app.realtimeManager.isConnected, 10));
			EngineHost.RunUntil(() => false, 0.5f); // lets the subscribe frame reach the server (its "subscribed" reply names only others)

			var first = new Message(Ok(new WebServiceApiMessagePost(tom, conv, "Salut")).GetResultAsDic());
			// The other user's post must arrive over the socket with its message id and the
			// conversation id.
			Assert.True(EngineHost.RunUntil(() => pushed.msg == first.Id, 10));
			Assert.Equal(conv, pushed.conv);
			Ok(new WebServiceApiMessagePost(_token, conv, "Ça va ?"));
			// Before with 0 gives the latest page, oldest first; After with the first id gives
			// only the messages that follow it.
			var latest = new MessageListResponse(Ok(WebServiceApiMessagesList.Before(_token, conv, 0)).GetResultAsDic()).Items;
			Assert.Equal(new[] { ("Salut", "Tom Bernard"), ("Ça va ?", "Léa Moreau") }, latest.Select(m => (m.Content, m.SenderDisplayName)));
			Assert.Equal("Ça va ?", new MessageListResponse(Ok(WebServiceApiMessagesList.After(_token, conv, first.Id)).GetResultAsDic()).Items.Single().Content);

			Conversation Mine() => new ConversationListResponse(Ok(new WebServiceApiConversationsList(tom)).GetResultAsDic()).Items.Single(c => c.Id == conv);
			// On the other user's side the new message is unread and is the preview; marking it
			// read and muting give a count of 0 and Muted true.
			Assert.Equal((1, "Ça va ?"), (Mine().UnreadCount, Mine().LastMessagePreview));
			Ok(new WebServiceApiConversationMarkRead(tom, conv, latest[1].Id));
			Ok(new WebServiceApiConversationMute(tom, conv, true));
			Assert.Equal((0, true), (Mine().UnreadCount, Mine().Muted));
		}

		/// <summary>
		/// Alerts: 409 with no referent; referents by internal request (accepted) and external invite, self invite refused;
		/// alert types, per-type recipients, an alert delivered and listed with its recipients; a report.
		/// </summary>
		[Fact]
		public void Alerts_ReferentsRecipientsDelivery()
		{
			// With no referent yet, an alert can't be created: 409.
			var none = new WebServiceApiAlertCreate(_token, "crisis");
			Loop.Run(none);
			Assert.Equal(409, none.errorCode);
			// Inviting the signed-in user's own address is refused with ERROR_SELF_INVITE.
			var self = new WebServiceApiReferentInviteCreate(_token, "Moi", "lea@campus.example");
			Loop.Run(self);
			Assert.Equal(ReferentInviteResult.ERROR_SELF_INVITE, self.apiError);
			// An address of a registered user becomes an internal relationship request, accepted
			// under that user's token; an unknown address becomes an external invite.
			var request = new ReferentInviteResult(Ok(new WebServiceApiReferentInviteCreate(_token, "Claire", "prof@campus.example")).GetResultAsDic());
			Assert.True(request.IsInternalRequest);
			Ok(new WebServiceApiRelationshipAccept(Token("prof"), request.RelationshipId));
			var external = new ReferentInviteResult(Ok(new WebServiceApiReferentInviteCreate(_token, "Maman", "maman@mail.example")).GetResultAsDic());
			Assert.Equal(ReferentInviteResult.MODE_EXTERNAL_INVITE, external.Mode);
			ReferentInvite invite = new ReferentInviteListResponse(Ok(new WebServiceApiReferentInvitesList(_token)).GetResultAsDic()).Items.Single();
			Assert.Equal((external.InviteId, true), (invite.Id, invite.IsPending));
			// The invite list masks the address, so its local part must not appear.
			Assert.DoesNotContain("maman@", invite.EmailMasked);
			// Only the accepted internal referent is listed, reachable and not external; the
			// pending invite is not a referent yet.
			Referent claire = new ReferentListResponse(Ok(new WebServiceApiReferentsList(_token)).GetResultAsDic()).Items.Single();
			Assert.Equal(("Claire Dubois", false, true), (claire.Name, claire.IsExternal, claire.Reachable));

			Assert.Contains(new AlertTypeListResponse(Ok(new WebServiceApiAlertTypesList(_token)).GetResultAsDic()).Items, t => t.Key == "crisis" && t.Builtin);
			Ok(new WebServiceApiAlertTypeCreate(_token, "Réveil raté"));
			AlertType custom = new AlertTypeListResponse(Ok(new WebServiceApiAlertTypesList(_token)).GetResultAsDic()).Items.Single(t => !t.Builtin);
			// Recipients are set per alert type by referent id, so the new type delivers to that
			// one referent, 1 of 1.
			Ok(new WebServiceApiAlertRecipientsSet(_token, custom.Key, new List<string> { claire.Id }));
			Assert.Equal(new[] { claire.Id }, new AlertRecipientDefaults(Ok(new WebServiceApiAlertRecipientsList(_token)).GetResultAsDic()).ForType(custom.Key));
			var sent = Ok(new WebServiceApiAlertCreate(_token, custom.Key)).GetResultAsDic();
			Assert.Equal((1, 1), (DicTools.GetValueInt32(sent, WebServiceApiAlertCreate.KEY_DELIVERED_COUNT), DicTools.GetValueInt32(sent, WebServiceApiAlertCreate.KEY_TOTAL_COUNT)));
			Alert alert = new AlertListResponse(Ok(new WebServiceApiAlertsList(_token)).GetResultAsDic()).Items.Single();
			Assert.Equal((custom.Key, "Claire Dubois", 1), (alert.Type, alert.Recipients.Single().Name, alert.DeliveredCount));
			// Deleting the custom type and filing a report are not read back.
			Ok(new WebServiceApiAlertTypeDelete(_token, custom.Id));
			Ok(new WebServiceApiReportCreate(_token, 0, Search("tom").Id, "spam"));
		}

		/// <summary>
		/// Wellness from the user's own data (an annotated event with a done task, emotion events as PopupEmotion sends them):
		/// consent (a refused indicator is left out of the summary), summary bars, garden settings and the garden state they give,
		/// its emotions score following the moods declared.
		/// </summary>
		[Fact]
		public void Wellness_ConsentSummaryGarden()
		{
			// Refuses consent for usage while feelings stays enabled; the summary below must then
			// leave usage out.
			Ok(new WebServiceApiWellnessConsentPatch(_token, new Dictionary<string, object> { ["usage"] = false }));
			Loop.Run(Users.FetchWellnessConsentEnum());
			Assert.Equal((false, true), (Users.wellnessConsent.IsEnabled("usage"), Users.wellnessConsent.IsEnabled("feelings")));
			// Starts a minute before now, so the event has already begun when the summary is read.
			DateTime start = DateTime.UtcNow.AddMinutes(-1);
			string eventId = new CalendarItem(Dic(DicTools.GetValueDictionary(Ok(new WebServiceApiCalendarCreateEvent(_token, new Dictionary<string, object>
			{
				["title"] = "Sport", ["start"] = start.ToString("o"), ["end"] = start.AddHours(1).ToString("o"), ["mode"] = "internal",
				["annotation"] = new Dictionary<string, object> { ["energy_planned_points"] = 4, ["tags"] = new List<object> { "5" } },
			})).GetResultAsDic(), CalendarItem.KEY_EVENT_RESULT))).id;
			// A to-do list linked to the event, with its one item marked done, gives one due task
			// and one done in time.
			var list = new UserTodoLists.TodoList(Ok(new WebServiceApiTodoCreateList(_token, "Sac", "", eventId)).GetResultAsDic());
			var item = new UserTodoLists.TodoItem(Ok(new WebServiceApiTodoCreateListItem(_token, list.id, "Gourde", "")).GetResultAsDic());
			Ok(new WebServiceApiTodoUpdateListItem(_token, list.id, item.id, "Gourde", "", true));
			// Moods are joined with ';', as PopupEmotion sends them.
			Ok(new WebServiceApiEventsCreate(_token, "EMOTION", new Dictionary<string, object> { ["value"] = "Joy;Calm" }));

			var summary = new WellnessSummary(Ok(new WebServiceApiWellnessSummary(_token, DateTime.Now, "year")).GetResultAsDic());
			// Totals one series across all bars of an indicator, counting 0 for bars that lack it.
			float Sum(string name, string series) => summary.indicators[name].bars.Sum(b => b.values.TryGetValue(series, out float v) ? v : 0);
			Assert.False(summary.indicators.ContainsKey("usage"));
			Assert.Equal((1f, 1f, 1f, 1f), (Sum("feelings", "Joy"), Sum("activity_type", "5"), Sum("tasks_completion", "due_total"), Sum("tasks_completion", "done_in_time")));

			// Only tasks.completion_ratio is weighted, at 100, so the completed task gives a full
			// score and a lush garden.
			Ok(new WebServiceApiGardenSettingsPut(_token, new Dictionary<string, object> { ["enabled"] = true, ["scoring_window_days"] = 7, ["criteria_weights"] = new Dictionary<string, object> { ["tasks.completion_ratio"] = 100 } }));
			var settings = new GardenSettings(Ok(new WebServiceApiGardenSettingsGet(_token)).GetResultAsDic());
			Assert.Equal(new Dictionary<string, int> { ["tasks.completion_ratio"] = 100 }, settings.CriteriaWeights);
			var state = new GardenState(Ok(new WebServiceApiGardenState(_token)).GetResultAsDic());
			Assert.Equal(("lush", 100), (state.VisualState, state.ScorePercent));
			// emotions.average still has a ratio although unweighted; one Sad mood lowers it from
			// 0.9 to 0.6.
			Assert.Equal((1f, 0.9f), (state.GetCriterionScoreRatio("tasks.completion_ratio"), state.GetCriterionScoreRatio("emotions.average")));
			Ok(new WebServiceApiEventsCreate(_token, "EMOTION", new Dictionary<string, object> { ["value"] = "Sad" }));
			state = new GardenState(Ok(new WebServiceApiGardenState(_token)).GetResultAsDic());
			Assert.Equal(0.6f, state.GetCriterionScoreRatio("emotions.average").Value, 3);
		}

		/// <summary>
		/// Reflective companion: prefs, a session with its greeting, an answer in the chosen address form, a proposed event
		/// confirmed once (409 the second time), a synthesis drafted and saved, 409 on a closed session.
		/// </summary>
		[Fact]
		public void Reflective_SessionActionsSynthesis()
		{
			// The address form is set to vous and read back, so the first reply must say Vous
			// dites.
			Ok(new WebServiceApiReflectivePrefsPatch(_token, new Dictionary<string, object> { [ReflectivePrefs.KEY_ADDRESS_FORM] = "vous" }));
			Assert.Equal(ReflectiveAddressForm.Vous, new ReflectivePrefs(Ok(new WebServiceApiReflectivePrefsGet(_token)).GetResultAsDic()).addressForm);
			// Creating a week session returns the open session together with its greeting.
			var created = new ReflectiveSessionCreated(Ok(new WebServiceApiReflectiveSessionCreate(_token, "week")).GetResultAsDic());
			int sid = created.session.id;
			Assert.Equal(ReflectiveStatus.Open, created.session.status);
			Assert.NotNull(created.greeting);

			var pair = new ReflectiveMessagePair(Ok(new WebServiceApiReflectiveMessagePost(_token, sid, "Semaine chargée, mais j'ai tenu.")).GetResultAsDic());
			Assert.Contains("Vous dites", pair.assistantMessage.content);
			// A message asking to add something gets a proposal with the pending action
			// create_event.
			ReflectiveMessage proposal = new ReflectiveMessagePair(Ok(new WebServiceApiReflectiveMessagePost(_token, sid, "Ajoute révision de maths")).GetResultAsDic()).assistantMessage;
			Assert.Equal("create_event", proposal.PendingActionName);
			// A second confirm gives 409; the message is then marked confirmed, and the event
			// appears within the next three days.
			Ok(new WebServiceApiReflectiveMessageConfirmAction(_token, sid, proposal.id));
			var twice = new WebServiceApiReflectiveMessageConfirmAction(_token, sid, proposal.id);
			Loop.Run(twice);
			Assert.Equal(409, twice.errorCode);
			Assert.True(new ReflectiveMessageList(Ok(new WebServiceApiReflectiveMessageList(_token, sid)).GetResultAsDic()).items.Single(m => m.id == proposal.id).IsConfirmed);
			Loop.Run(_app.calendarManager.FetchEventsEnum(DateTime.UtcNow.Date, DateTime.UtcNow.Date.AddDays(3)));
			Assert.Contains(_app.calendarManager.allItems, e => e.title == "révision de maths");

			// Generate returns a non-empty draft, which Create saves, so the session then lists
			// one synthesis.
			var draft = new ReflectiveSynthesis(Ok(new WebServiceApiReflectiveSynthesisGenerate(_token, sid)).GetResultAsDic());
			Assert.False(string.IsNullOrEmpty(draft.body));
			Ok(new WebServiceApiReflectiveSynthesisCreate(_token, sid, draft));
			Assert.Single(new ReflectiveSynthesisList(Ok(new WebServiceApiReflectiveSynthesisListForSession(_token, sid)).GetResultAsDic()).items);
			// Once the session is closed, posting to it gives 409.
			Ok(new WebServiceApiReflectiveSessionClose(_token, sid));
			var closed = new WebServiceApiReflectiveMessagePost(_token, sid, "encore");
			Loop.Run(closed);
			Assert.Equal(409, closed.errorCode);
		}

		/// <summary>The voice manifest as VoiceCatalog reads it; an edge voice's render URL gives audio bytes.</summary>
		[Fact]
		public void Tts_ManifestAndRender()
		{
			// RefreshAsync returns a task; the engine host is stepped until it completes, and a
			// fault or a timeout fails the assertion.
			var catalog = new VoiceCatalog("https://api.voices.example/api/public/tts/voices/manifest.json");
			var refresh = catalog.RefreshAsync();
			Assert.True(EngineHost.RunUntil(() => refresh.IsCompletedSuccessfully, 10));
			Assert.NotNull(catalog.manifest);
			// Takes the first voice whose resolved engine is the edge engine and requests its
			// render URL with the signed-in token.
			VoiceCatalog.ManifestVoice edge = catalog.manifest.voices.First(v => VoiceCatalog.ResolveEngine(v) == VoiceCatalog.EngineEdge);
			var render = new WebServiceApiTTSEdgeRender(_token, edge.renderUrl, "Bonjour");
			Loop.Run(render.Run());
			Assert.False(render.hasFailed);
			// A render that did not fail must still return audio bytes.
			Assert.NotEmpty(render.responseBytes);
		}
	}
}
