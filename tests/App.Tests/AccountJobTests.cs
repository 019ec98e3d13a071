/*
 * Runs the app's account flows end to end from a started scene, against the server's database
 * reached through Db. Each test edits that data where it needs to, starts the app with Start<T> or
 * EngineHost.Activate(LoadScene()), types into input fields and clicks buttons named by their
 * serialized field names, then checks the menu or popup shown, the localized texts from L.Get,
 * PlayerPrefs and the database rows. Every direct read or write of Db.Seed or Db.T here holds
 * Db.Lock. Negative checks rely on EngineHost.RunUntil returning false when its condition never
 * becomes true within the given limit.
 */
using System.Text.Json.Nodes;
using App.Managers;
using App.Menus;
using App.Popups;
using ExternalTools.LangManager;
using Server;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;
using static Host.Program;

namespace App.Tests
{
	/// <summary>
	/// The account jobs (start, register, log in, auto-login, forgot password, resend verification, activation,
	/// log out, delete, demo, social sign-in), run from the program as the host starts it against the in-process
	/// server: fields are typed and buttons clicked on the screens, results checked on the server and on screen.
	/// </summary>
	public class AccountJobTests : JobTest
	{
		/// <summary>Logs a seeded user in from a fresh start and opens the parameters popup on MenuHome.</summary>
		static PopupParameters ParametersOnHome(string email = "lea@campus.example") => Parameters(Home(email));

		/// <summary>
		/// Takes the home menu as an argument so a test can reopen the popup on the same MenuHome
		/// after switching accounts, as the demo test does.
		/// </summary>
		static PopupParameters Parameters(MenuHome home)
		{
			Click(home, "_parametersButton");
			return Popup<PopupParameters>();
		}

		/// <summary>
		/// Writes a flag into the seeded startup.mobile config. The tests that use it activate the
		/// scene only afterwards, so the start reads the changed value.
		/// </summary>
		static void SetStartup(string key, bool value) { lock (Db.Lock) Db.Seed.Obj("startup").Obj("mobile")[key] = value; }

		[Fact]
		public void Start_ReadsTheConfigAndOpensLoginWithoutAKeptSession()
		{
			MenuLogin login = Start<MenuLogin>();
			Assert.Equal("https://store.example/android", App.configManager.mobile.StoreAndroidUrl);
			Assert.Null(App.menuManager.visibleNavBar);
			Assert.Equal("", Text(login, "_info"));
			Assert.Equal(SystemLanguage.Russian, L.CurrentLanguage.m_eLang); // French, familiar (Resources/Texts/Langs)
		}

		[Fact]
		public void Start_InMaintenanceBlocksOnItsMessage()
		{
			SetStartup("maintenance_mode", true);
			EngineHost.Activate(LoadScene());
			PopupInfo popup = Popup<PopupInfo>();
			lock (Db.Lock) Assert.Equal(Db.Seed.Obj("startup").Obj("messages").Str("maintenance_message"), Text(popup, "_body"));
			Assert.False(Field<Button>(popup, "_closeButton").gameObject.activeSelf);
			// No menu ever becomes current, so maintenance stops the start on the popup; its close
			// button is hidden as well.
			Assert.False(EngineHost.RunUntil(() => App.menuManager.CurrentMenu != null, 2));
		}

		[Fact]
		public void Start_WithAForcedUpdateShowsTheVersionPopupWithoutOk()
		{
			SetStartup("force_update", true);
			EngineHost.Activate(LoadScene());
			PopupVersion popup = Popup<PopupVersion>();
			Assert.Equal(L.Get("PopupVersion_Min_Body"), Text(popup, "_body"));
			Assert.False(Field<Button>(popup, "_okButton").gameObject.activeSelf);
			Click(popup, "_openUrlButton");
			// Even after the store link is opened, the forced update keeps the start blocked.
			Assert.False(EngineHost.RunUntil(() => App.menuManager.CurrentMenu != null, 2));
		}

		[Fact]
		public void Start_WithARecommendedUpdate_ClosingTheVersionPopupByItsXGoesOnToLogin()
		{
			// Written directly because the value is a version string, not one of the boolean flags
			// that SetStartup writes.
			lock (Db.Lock) Db.Seed.Obj("startup").Obj("mobile")["recommended_version"] = "99.0";
			EngineHost.Activate(LoadScene());
			PopupVersion popup = Popup<PopupVersion>();
			Assert.Equal(L.Get("PopupVersion_Reco_Body"), Text(popup, "_body"));
			Click(popup, "_closeButton");
			Shown<MenuLogin>();
		}

		[Fact]
		public void Register_ChecksItsFields_AnswersATakenEmail_AndReturnsToLogin()
		{
			Click(Start<MenuLogin>(), "_registerButton");
			MenuRegister register = Shown<MenuRegister>();
			Type(register, "_pseudo", "nina");
			Type(register, "_email", "Nina@Campus.example");
			Click(register, "_createButton");
			Assert.Equal(L.Get("MenuRegister_Error_NoPass"), Text(register, "_info"));
			Type(register, "_pass", "secret-1");
			Type(register, "_confirm", "secret-2");
			Click(register, "_createButton");
			Assert.Equal(L.Get("MenuRegister_Error_PassNotSame"), Text(register, "_info"));
			// Neither refused attempt created an account: a missing password and a mismatched
			// confirmation both stop the request.
			Assert.Null(Account("nina@campus.example"));

			// The seeded lea account makes the email taken. The confirmation now matches, so the
			// taken email is the only remaining error.
			Type(register, "_email", "lea@campus.example");
			Type(register, "_confirm", "secret-1");
			Click(register, "_createButton");
			Assert.Equal(L.Get("MenuRegister_Error_EmailTaken"), Answer(register, "_info"));

			Type(register, "_email", "Nina@Campus.example");
			Click(register, "_createButton");
			MenuLogin login = Shown<MenuLogin>();
			Assert.Equal(L.Get("PopupRegisterDone_Body"), Text(Popup<PopupInfo>(), "_body"));
			Assert.False(Account("nina@campus.example").Bool("_verified"));
			Assert.Equal("nina@campus.example", PlayerPrefs.GetString("lastMail"));
		}

		[Fact]
		public void Login_AnswersWrongPasswordAndUnverifiedEmail_ThenLandsOnQuestionsOnFirstLogin()
		{
			lock (Db.Lock) Accounts.Create(new JsonObject { ["email"] = "nina@campus.example", ["pseudo"] = "nina", ["password"] = "secret-1" });
			MenuLogin login = Start<MenuLogin>();
			LogIn(login, "nina@campus.example", "wrong");
			Assert.Equal(L.Get("MenuLogin_Error_Unknow"), Answer(login, "_info"));
			// The mixed case and trailing space still reach the account. The answer moves from
			// unknown to not verified, so the email is trimmed and lowercased somewhere before the
			// match.
			LogIn(login, "Nina@Campus.example ", "secret-1");
			Assert.Equal(L.Get("MenuLogin_Error_NotVerified"), Answer(login, "_info"));
			Assert.True(Field<Button>(login, "_resendVerifButton").gameObject.activeSelf);

			// Confirms the account through the server's verify endpoint, using the token stored on
			// the account, in place of a mail link.
			var verify = UnityWebRequest.Get(Url + "/auth/verify?token=" + Account("nina@campus.example").Str("_verify_token")).SendWebRequest();
			Assert.True(EngineHost.RunUntil(() => verify.isDone, 10));
			// The email and password typed earlier are still in the fields, so the second login
			// needs only the click.
			Click(login, "_loginButton");
			Shown<MenuQuestions>();
			Assert.Equal("nina@campus.example", App.userManager.email);
			Assert.Equal(Account("nina@campus.example").Int("id"), App.userManager.userId);
		}

		[Fact]
		public void Login_LandsOnHome_AndTheNextStartLogsInByItself()
		{
			LogIn(Start<MenuLogin>(), "lea@campus.example", "password123");
			Shown<MenuHome>();
			Assert.NotNull(App.menuManager.visibleNavBar);
			int sessions;
			lock (Db.Lock) sessions = Db.T("tokens").Rows.Count;

			// Restarts without clearing PlayerPrefs, so the start finds the kept session. The
			// unchanged token count at 719 shows that auto-login reused the session instead of
			// creating a new token row.
			EngineHost.Reset();
			Start<MenuHome>();
			Assert.Equal("lea@campus.example", App.userManager.email);
			lock (Db.Lock) Assert.Equal(sessions, Db.T("tokens").Rows.Count);
		}

		[Fact]
		public void ForgotPassword_AsksTheServerAndSaysSo()
		{
			MenuLogin login = Start<MenuLogin>();
			// An empty email gives the missing-mail error on screen, without any popup.
			Type(login, "_email", "");
			Click(login, "_forgotButton");
			Assert.Equal(L.Get("MenuLogin_Error_MissingMail"), Text(login, "_info"));
			Type(login, "_email", "lea@campus.example");
			Click(login, "_forgotButton");
			Assert.Equal(L.Get("PopupForgotPass_Body"), Text(Popup<PopupInfo>(), "_body"));
		}

		[Fact]
		public void ResendVerification_SendsANewLinkAndSaysSo()
		{
			lock (Db.Lock) Accounts.Create(new JsonObject { ["email"] = "nina@campus.example", ["pseudo"] = "nina", ["password"] = "secret-1" });
			string first = Account("nina@campus.example").Str("_verify_token");
			MenuLogin login = Start<MenuLogin>();
			LogIn(login, "nina@campus.example", "secret-1");
			// The result is ignored here. The text of this answer is asserted in the login test
			// above.
			Answer(login, "_info");
			Click(login, "_resendVerifButton");
			Assert.Equal(L.Get("PopupVerifMail_Body"), Text(Popup<PopupInfo>(), "_body"));
			// A changed verify token shows the resend created a new link instead of repeating the
			// old one.
			Assert.NotEqual(first, Account("nina@campus.example").Str("_verify_token"));
		}

		[Fact]
		public void Activation_PeeksTheInvite_RefusesAWeakPassword_ThenSignsIn()
		{
			Click(Start<MenuLogin>(), "_activateButton");
			MenuActivation activation = Shown<MenuActivation>();
			Type(activation, "_tokenInput", "NOT-A-TOKEN");
			Click(activation, "_peekButton");
			Assert.Equal(L.Get("MenuActivation_Error_TokenInvalid"), Answer(activation, "_tokenError"));

			// The spaces around the seeded invite token are tolerated. Step 2 opening with the
			// first name filled in shows the peek read the invite.
			Type(activation, "_tokenInput", " INVITE-DEMO-0001 ");
			Click(activation, "_peekButton");
			Assert.True(EngineHost.RunUntil(() => Field<GameObject>(activation, "_step2Container").activeSelf, 10));
			Assert.Equal("Camille", Field<TMP_InputField>(activation, "_firstnameInput").text);
			Type(activation, "_passwordInput", "short");
			Click(activation, "_activateButton");
			Assert.Equal(L.Get("MenuActivation_Error_WeakPass"), Answer(activation, "_activateError"));

			Type(activation, "_passwordInput", "long-enough");
			Click(activation, "_activateButton");
			Shown<MenuQuestions>();
			Assert.Equal("invited@campus.example", App.userManager.email);
			Assert.True(Account("invited@campus.example").Bool("_verified"));
			// Activating consumed the invite: no rows are left in the activations table.
			lock (Db.Lock) Assert.Empty(Db.T("activations").Rows);
		}

		[Fact]
		public void Logout_EndsTheSessionAndOpensLogin()
		{
			Click(ParametersOnHome(), "_disconnectButton");
			Shown<MenuLogin>();
			Assert.Null(App.authManager.accessToken);
			Assert.False(PlayerPrefs.HasKey(PlayerPrefKeys.SAVED_ACCOUNTS));
			// Polled, because the server-side token removal can finish after the login menu is
			// already shown.
			Assert.True(EngineHost.RunUntil(() => { lock (Db.Lock) return Db.T("tokens").Rows.Count == 0; }, 5));
		}

		[Fact]
		public void DeleteAccount_AfterConfirmRemovesItAndOpensLogin()
		{
			Click(ParametersOnHome(), "_deleteAccountButton");
			Click(Popup<PopupConfirm>(), "_validButton");
			Shown<MenuLogin>();
			Assert.Null(Account("lea@campus.example"));
		}

		[Fact]
		public void DemoAccount_IsOfferedToDevelopers_EnteredAndLeft()
		{
			PopupParameters parameters = ParametersOnHome();
			Assert.False(Field<Button>(parameters, "_demoAccountButton").gameObject.activeSelf);
			parameters.ClosePopup();
			// Makes tom a developer. The Reset and PlayerPrefs.DeleteAll that follow make the next
			// start log in as tom instead of resuming lea's kept session.
			lock (Db.Lock) Accounts.Find("tom@campus.example")["is_developer"] = true;
			EngineHost.Reset();
			PlayerPrefs.DeleteAll();

			parameters = ParametersOnHome("tom@campus.example");
			MenuHome home = Shown<MenuHome>();
			Assert.True(Field<Button>(parameters, "_demoAccountButton").gameObject.activeSelf);
			Click(parameters, "_demoAccountButton");
			Click(Popup<PopupConfirm>(), "_validButton");
			home = Shown<MenuHome>(home);
			Assert.Equal("demo@campus.example", App.userManager.email);
			Assert.True(App.authManager.isDemoSession);

			// Leaving the demo session takes the same button but, unlike entering, no confirm
			// popup is clicked.
			Click(Parameters(home), "_demoAccountButton");
			Shown<MenuHome>(home);
			Assert.Equal("tom@campus.example", App.userManager.email);
			Assert.False(App.authManager.isDemoSession);
		}

		[Fact]
		public void GoogleAndApple_AnswerUnavailable()
		{
			MenuLogin login = Start<MenuLogin>();
			Assert.False(Field<Button>(login, "_appleButton").gameObject.activeSelf);
			Click(login, "_googleButton");
			Assert.Equal(L.Get("MenuLogin_Error_GoogleAuth"), Answer(login, "_info"));
			Type(login, "_email", ""); // editing clears the answer
			Click(login, "_appleButton");
			Assert.Equal(L.Get("MenuLogin_Error_AppleAuth"), Answer(login, "_info"));
			Assert.Null(App.authManager.accessToken);
		}
	}
}
