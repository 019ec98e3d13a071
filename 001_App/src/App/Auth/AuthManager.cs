using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using App.Managers;
using App.WebServices;
using ExternalTools.Common.Tools;
using Google;
using UnityEngine;

namespace App.Auth {
/// <summary>
/// The session: access and refresh tokens, kept across runs as one JSON in PlayerPrefs
/// (<see cref="PlayerPrefKeys.SAVED_ACCOUNTS"/>). Every sign-in (email, Google, Apple, invitation,
/// demo) reads the same session payload { access_token, refresh_token, first_login, new_account,
/// account_recovered }. During a demo session the personal tokens are kept aside in the same JSON.
/// </summary>
public class AuthManager : MonoBehaviour {
	const string KEY_ACCESS_TOKEN = "access_token";
	const string KEY_REFRESH_TOKEN = "refresh_token";
	const string KEY_PERSONAL_ACCESS_TOKEN = "personal_access_token";
	const string KEY_PERSONAL_REFRESH_TOKEN = "personal_refresh_token";
	const string KEY_FIRST_LOGIN = "first_login";
	const string KEY_NEW_ACCOUNT = "new_account";
	const string KEY_ACCOUNT_RECOVERED = "account_recovered";

	string _accessToken;
	string _refreshToken;
	string _personalAccessToken;
	string _personalRefreshToken;
	bool _refreshing;
	bool _refreshOk;
	AppleSignInClient _apple;

	/// <summary>Bearer token of every /api call; null when signed out.</summary>
	public string accessToken => _accessToken;

	/// <summary>True while the personal session is kept aside for the demo account.</summary>
	public bool isDemoSession => !string.IsNullOrEmpty(_personalRefreshToken);

	public bool isAppleSignInAvailable => AppleSignInClient.IsAvailable;

	/// <summary>Raised when a social sign-in recovers an existing account (reinstall).</summary>
	public event Action onAccountRecovered;

	void Awake() {
		string json = PlayerPrefs.GetString(PlayerPrefKeys.SAVED_ACCOUNTS, string.Empty);
		Dictionary<string, object> dic = string.IsNullOrEmpty(json) ? null : JSON.Deserialize(json) as Dictionary<string, object>;
		if (dic == null) return;
		_accessToken = DicTools.GetValueString(dic, KEY_ACCESS_TOKEN);
		_refreshToken = DicTools.GetValueString(dic, KEY_REFRESH_TOKEN);
		_personalAccessToken = DicTools.GetValueString(dic, KEY_PERSONAL_ACCESS_TOKEN);
		_personalRefreshToken = DicTools.GetValueString(dic, KEY_PERSONAL_REFRESH_TOKEN);
	}

	/// <summary>
	/// Resumes the kept session: GET /api/me with the kept access token (a 401 there refreshes it
	/// and replays, see WebServiceBase.Run). Reports true once the user data is loaded.
	/// </summary>
	public IEnumerator TryAutoLoginEnum(Action<bool> onResult) {
		if (string.IsNullOrEmpty(_accessToken)) {
			onResult?.Invoke(false);
			yield break;
		}
		UserManager users = AppManager.instance.userManager;
		yield return users.FetchUserDataEnum();
		onResult?.Invoke(users.userId > 0);
	}

	public IEnumerator LoginWithEmailEnum(string identifier, string password, Action<AuthResult> onResult) {
		return SessionEnum(new WebServiceLogin(identifier, password), onResult);
	}

	/// <summary>
	/// Google ID token from the GoogleSignIn SDK, then POST /auth/google. SDK failures come back as
	/// "google_cancelled" or "google_&lt;status&gt;".
	/// </summary>
	public IEnumerator LoginWithGoogleEnum(Action<AuthResult> onResult) {
		GoogleSignIn.Configuration = new GoogleSignInConfiguration { WebClientId = AppGoogleSignInConfig.WEB_CLIENT_ID, RequestIdToken = true };
		Task<GoogleSignInUser> signIn = GoogleSignIn.DefaultInstance.SignIn();
		while (!signIn.IsCompleted) yield return null;
		if (signIn.IsFaulted || signIn.IsCanceled) {
			GoogleSignInStatusCode status = signIn.IsCanceled ? GoogleSignInStatusCode.Canceled
				: (signIn.Exception?.InnerException as GoogleSignIn.SignInException)?.Status ?? GoogleSignInStatusCode.Error;
			onResult?.Invoke(new AuthResult { errorCode = status == GoogleSignInStatusCode.Canceled ? "google_cancelled" : "google_" + status.ToString().ToLowerInvariant() });
			yield break;
		}
		yield return SessionEnum(new WebServiceApiAuthGoogle(signIn.Result.IdToken), onResult);
	}

	/// <summary>
	/// Apple identity token from <see cref="AppleSignInClient"/>, then POST /auth/apple. Its
	/// errors come back prefixed "apple_" (e.g. "apple_plugin_not_installed").
	/// </summary>
	public IEnumerator LoginWithAppleEnum(Action<AuthResult> onResult) {
		if (_apple == null) _apple = gameObject.AddComponent<AppleSignInClient>();
		AppleSignInResult apple = default;
		yield return _apple.SignInEnum(r => apple = r);
		if (!apple.ok) {
			onResult?.Invoke(new AuthResult { errorCode = "apple_" + apple.errorCode });
			yield break;
		}
		yield return SessionEnum(new WebServiceApiAuthApple(apple.idToken, apple.nonceRaw, apple.authorizationCode, apple.name, apple.email), onResult);
	}

	/// <summary>Activates an invited account (POST /api/activate) and opens its session.</summary>
	public IEnumerator ActivateEnum(string token, string password, string firstname, string lastname, string pseudo, Action<AuthResult> onResult) {
		return SessionEnum(new WebServiceApiActivate(token, password, firstname, lastname, pseudo), onResult);
	}

	/// <summary>
	/// POST /api/demo/session with the current token; on success the personal tokens are kept
	/// aside and the demo ones take their place.
	/// </summary>
	public IEnumerator EnterDemoSessionEnum(Action<AuthResult> onResult) {
		WebServiceDemoSession ws = new WebServiceDemoSession(_accessToken);
		yield return ws.Run();
		// Read after Run: a 401 there may have refreshed the personal tokens.
		string access = _accessToken, refresh = _refreshToken;
		AuthResult result = ApplySession(ws);
		if (result.ok && !isDemoSession) {
			_personalAccessToken = access;
			_personalRefreshToken = refresh;
			Save();
		}
		onResult?.Invoke(result);
	}

	/// <summary>
	/// Puts the personal tokens back, revokes the demo refresh token, then refreshes the personal
	/// access token: false when the personal session is no longer valid.
	/// </summary>
	public IEnumerator LeaveDemoSessionEnum(Action<bool> onResult) {
		if (!isDemoSession) {
			onResult?.Invoke(false);
			yield break;
		}
		StartCoroutine(new WebServiceApiAuthLogout(_refreshToken).Run());
		_accessToken = _personalAccessToken;
		_refreshToken = _personalRefreshToken;
		_personalAccessToken = _personalRefreshToken = null;
		Save();
		yield return EnsureFreshAccessTokenEnum(onResult);
	}

	/// <summary>Forgets the session at once, then revokes its refresh token(s) on the server.</summary>
	public IEnumerator LogoutEnum() {
		string refresh = _refreshToken, personal = _personalRefreshToken;
		Forget();
		if (!string.IsNullOrEmpty(refresh)) yield return new WebServiceApiAuthLogout(refresh).Run();
		if (!string.IsNullOrEmpty(personal)) yield return new WebServiceApiAuthLogout(personal).Run();
	}

	/// <summary>
	/// POST /auth/refresh with the kept refresh token; reports whether a new access token is held.
	/// Only one refresh runs at a time: callers arriving meanwhile wait for its result, so a
	/// rotated refresh token is never spent twice. A refused refresh token (401) ends the session.
	/// </summary>
	public IEnumerator EnsureFreshAccessTokenEnum(Action<bool> onResult) {
		if (!_refreshing) StartCoroutine(RefreshEnum());
		while (_refreshing) yield return null;
		onResult?.Invoke(_refreshOk);
	}

	IEnumerator RefreshEnum() {
		_refreshing = true;
		_refreshOk = false;
		string refresh = _refreshToken;
		if (!string.IsNullOrEmpty(refresh)) {
			WebServiceApiAuthRefresh ws = new WebServiceApiAuthRefresh(refresh);
			yield return ws.Run();
			// The answer is dropped when the session changed meanwhile (logout, demo swap).
			if (refresh == _refreshToken) {
				_refreshOk = ApplySession(ws).ok;
				if (ws.errorCode == 401) Forget();
			}
		}
		_refreshing = false;
	}

	IEnumerator SessionEnum(WebServiceBase ws, Action<AuthResult> onResult) {
		yield return ws.Run();
		onResult?.Invoke(ApplySession(ws));
	}

	/// <summary>
	/// Takes the tokens of a session payload and keeps them. Errors carry the server's "error" code
	/// in lower case, as MenuLogin compares them, and its "message".
	/// </summary>
	AuthResult ApplySession(WebServiceBase ws) {
		if (ws.hasFailed) return new AuthResult { errorCode = ws.apiError?.ToLowerInvariant(), errorMessage = ws.apiMessage };
		Dictionary<string, object> dic = ws.GetResultAsDic();
		string access = dic != null ? DicTools.GetValueString(dic, KEY_ACCESS_TOKEN) : null;
		if (string.IsNullOrEmpty(access)) return new AuthResult();
		_accessToken = access;
		// A refresh answer may keep the same refresh token and then leave it out.
		string refresh = DicTools.GetValueString(dic, KEY_REFRESH_TOKEN);
		if (!string.IsNullOrEmpty(refresh)) _refreshToken = refresh;
		Save();
		AuthResult result = new AuthResult {
			ok = true,
			firstLogin = DicTools.GetValueBool(dic, KEY_FIRST_LOGIN),
			newAccount = DicTools.GetValueBool(dic, KEY_NEW_ACCOUNT),
			accountRecovered = DicTools.GetValueBool(dic, KEY_ACCOUNT_RECOVERED),
		};
		if (result.accountRecovered) onAccountRecovered?.Invoke();
		return result;
	}

	void Forget() {
		_accessToken = _refreshToken = _personalAccessToken = _personalRefreshToken = null;
		PlayerPrefs.DeleteKey(PlayerPrefKeys.SAVED_ACCOUNTS);
		PlayerPrefs.Save();
	}

	void Save() {
		Dictionary<string, object> dic = new Dictionary<string, object> {
			{ KEY_ACCESS_TOKEN, _accessToken },
			{ KEY_REFRESH_TOKEN, _refreshToken },
			{ KEY_PERSONAL_ACCESS_TOKEN, _personalAccessToken },
			{ KEY_PERSONAL_REFRESH_TOKEN, _personalRefreshToken },
		};
		PlayerPrefs.SetString(PlayerPrefKeys.SAVED_ACCOUNTS, JSON.Serialize(dic));
		PlayerPrefs.Save();
	}
}
}
