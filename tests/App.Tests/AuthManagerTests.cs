using System.Collections;
using System.IO;
using App.Auth;
using App.Managers;
using App.WebServices;
using UnityEngine;
using Xunit;

namespace App.Tests
{
	/// <summary>AuthManager as AppManager creates it, against the replacement backend: the kept session and the refresh.</summary>
	[Collection("Engine")]
	public class AuthManagerTests : BackendFixture
	{
		/// <summary>A sign-in is kept on disk and read back by the next run's AuthManager; logout forgets it and revokes it.</summary>
		[Fact]
		public void Session_KeptAcrossRunsUntilLogout()
		{
			SignIn(LoadApp().authManager);
			string access = AppManager.instance.authManager.accessToken;
			Assert.Contains(access, File.ReadAllText(Path.Combine(Application.persistentDataPath, "PlayerPrefs.json")));

			EngineHost.Reset();
			AppManager app = LoadApp();
			Assert.Equal(access, app.authManager.accessToken);
			bool resumed = false;
			Loop.Run(app.authManager.TryAutoLoginEnum(ok => resumed = ok));
			Assert.True(resumed);
			Assert.Equal("lea@campus.example", app.userManager.email);

			Loop.Run(app.authManager.LogoutEnum());
			Assert.Null(app.authManager.accessToken);
			Assert.False(PlayerPrefs.HasKey(PlayerPrefKeys.SAVED_ACCOUNTS));
			EngineHost.Reset();
			Assert.Null(LoadApp().authManager.accessToken);
			Assert.Empty(Server.Db.T("tokens").Rows);
		}

		/// <summary>Two requests with an expired access token: one refresh, both replayed with the new token.</summary>
		[Fact]
		public void ExpiredAccessToken_RefreshedOnceForConcurrentCallers()
		{
			AppManager app = LoadApp();
			SetAccessTtl(0);
			SignIn(app.authManager);
			SetAccessTtl(3600);
			string expired = app.authManager.accessToken;
			var me = new WebServiceApiGetMe(expired);
			var tags = new WebServiceApiTagsGet(expired);
			IEnumerator Both()
			{
				Coroutine a = app.StartCoroutine(me.Run()), b = app.StartCoroutine(tags.Run());
				yield return a;
				yield return b;
			}
			Loop.Run(Both());

			Assert.False(me.hasFailed);
			Assert.False(tags.hasFailed);
			Assert.Contains("token_expired", me.errorExplicit);
			Assert.NotEqual(expired, app.authManager.accessToken);
			Assert.Equal(2, Server.Db.T("tokens").Rows.Count);
		}

		/// <summary>The server no longer knows the refresh token: the request ends in 401 and the session is forgotten.</summary>
		[Fact]
		public void RefusedRefresh_EndsSession()
		{
			AppManager app = LoadApp();
			SetAccessTtl(0);
			SignIn(app.authManager);
			Server.Db.Load();
			var me = new WebServiceApiGetMe(app.authManager.accessToken);
			Loop.Run(me);

			Assert.Equal(401, me.errorCode);
			Assert.Null(app.authManager.accessToken);
			Assert.False(PlayerPrefs.HasKey(PlayerPrefKeys.SAVED_ACCOUNTS));
		}
	}
}
