using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using App.Auth;
using App.Managers;
using App.WebServices;
using ExternalTools.Common.Tools;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine;
using Xunit;

namespace App.Tests
{
	/// <summary>
	/// Base of the tests that talk to the replacement backend (stubs/Server) through the app's request classes.
	/// The server starts once, in process, on a free 127.0.0.1 port; each test gets a fresh engine, a fresh
	/// store (seed reloaded), BACKEND_URL pointing at the server and empty PlayerPrefs.
	/// Subclasses go in [Collection("Engine")].
	/// </summary>
	public abstract class BackendFixture : IDisposable
	{
		static readonly Lazy<string> _url = new Lazy<string>(() =>
		{
			WebApplication app = Server.ServerApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
			app.StartAsync().GetAwaiter().GetResult();
			return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
		});

		/// <summary>The running server's address ("http://127.0.0.1:port").</summary>
		public static string Url => _url.Value;

		/// <summary>
		/// Runs when the test assembly loads, before any test: the engine reads UNITY_PERSISTENT_DATA_PATH once
		/// per process, so the whole run gets one fresh folder (PlayerPrefs.json and saved files).
		/// </summary>
		[ModuleInitializer]
		internal static void SetDataPath()
		{
			string path = Path.Combine(Path.GetTempPath(), "app-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(path);
			Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", path);
			// APP_TEST_LOG names a file that gets the program's console (its log) for the run.
			if (Environment.GetEnvironmentVariable("APP_TEST_LOG") is string log) { var w = new StreamWriter(log) { AutoFlush = true }; Console.SetOut(w); Console.SetError(w); }
		}

		/// <summary>Fresh engine, empty PlayerPrefs, reloaded server store, BACKEND_URL set, seed access-token lifetime.</summary>
		protected BackendFixture()
		{
			EngineHost.Reset();
			PlayerPrefs.DeleteAll();
			Environment.SetEnvironmentVariable("BACKEND_URL", Url);
			Server.Db.Load();
		}

		public virtual void Dispose() => EngineHost.Reset();

		/// <summary>Sets the access-token lifetime (seconds) of the sessions handed out from now on.</summary>
		protected static void SetAccessTtl(int seconds)
		{
			lock (Server.Db.Lock) Server.Db.Seed["auth"]["access_ttl_seconds"] = seconds;
		}

		/// <summary>The scene's AppManager, activated: its Awake adds the AuthManager; its managers are blank scene objects.</summary>
		protected static AppManager LoadApp()
		{
			EngineHost.Activate(EngineHost.LoadSceneObject("AppManager", typeof(AppManager)));
			return AppManager.instance;
		}

		/// <summary>Signs in a seeded user through AuthManager.LoginWithEmailEnum; returns the access token.</summary>
		protected static string SignIn(AuthManager auth, string identifier = "lea@campus.example", string password = "password123")
		{
			AuthResult result = default;
			Loop.Run(auth.LoginWithEmailEnum(identifier, password, r => result = r));
			Assert.True(result.ok, result.errorCode);
			return auth.accessToken;
		}

		/// <summary>The access token of a new session of a seeded user, through WebServiceLogin (the app's session untouched).</summary>
		protected static string Token(string identifier, string password = "password123")
			=> DicTools.GetValueString(Ok(new WebServiceLogin(identifier, password)).GetResultAsDic(), "access_token");

		/// <summary>Runs the request and asserts it succeeded.</summary>
		protected static T Ok<T>(T ws) where T : WebServiceBase
		{
			Loop.Run(ws);
			Assert.False(ws.hasFailed, ws.GetType().Name + ": " + ws.errorCode + " " + ws.errorExplicit);
			return ws;
		}
	}

	/// <summary>Runs coroutines to their end on the player loop.</summary>
	public static class Loop
	{
		class Runner : MonoBehaviour { }

		/// <summary>Runs the request's Run coroutine on a scene object until it ends.</summary>
		public static void Run(WebServiceBase ws) => Run(ws.Run());

		/// <summary>Runs the coroutine on a scene object until it ends (fails after the timeout).</summary>
		public static void Run(IEnumerator routine, float timeoutSeconds = 10)
		{
			GameObject root = EngineHost.LoadSceneObject("Runner", typeof(Runner));
			EngineHost.Activate(root);
			bool done = false;
			IEnumerator Wrap() { yield return routine; done = true; }
			root.GetComponent<Runner>().StartCoroutine(Wrap());
			Assert.True(EngineHost.RunUntil(() => done, timeoutSeconds), "coroutine did not end");
		}
	}
}
