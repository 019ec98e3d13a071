// Stand-in for the host part of the Unity player (Unity engine): loads scene objects with their blank scene data,
// activates them, runs the [RuntimeInitializeOnLoadMethod] methods and the player loop, sends focus and pause.
// For the program's start (host/) and for tests.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	/// The player's side of the engine: scene loading and the player loop.
	public static class EngineHost
	{
		static bool s_BeforeSceneLoadDone, s_AfterSceneLoadDone;

		/// What the scenes hold beyond blank data, set by the host before it loads them: the component that a field of a
		/// type holds (a subclass of the type), the children that a blank object holding a component of a type has though
		/// no field points at them, the one asset that every field of a type points at, and the one asset that every field
		/// of a name points at (where fields of one type point at different assets).
		public static readonly Dictionary<Type, Type> SceneComponents = new Dictionary<Type, Type>();
		public static readonly Dictionary<Type, Type[][]> SceneChildren = new Dictionary<Type, Type[][]>();
		public static readonly Dictionary<Type, Object> SceneAssets = new Dictionary<Type, Object>();
		public static readonly Dictionary<string, Object> SceneFieldAssets = new Dictionary<string, Object>();
		/// What a blank component of a type holds beyond blank data, set once its data is filled: a setting its prefab
		/// holds, or a reference the prefab joins between two of its parts.
		public static readonly Dictionary<Type, Action<Component>> SceneSettings = new Dictionary<Type, Action<Component>>();

		/// Creates a scene root GameObject, kept inactive, with the components and the blank data a scene gives them.
		/// The caller then sets what the scene holds and calls Activate. The first call runs the start-up methods that
		/// come before the scene loads.
		public static GameObject LoadSceneObject(string name, params Type[] components)
		{
			EngineLoop.EnsureContext();
			if (!s_BeforeSceneLoadDone)
			{
				s_BeforeSceneLoadDone = true;
				RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
			}
			var go = new GameObject(name, typeof(RectTransform));
			go.SetActive(false);
			foreach (Type t in components) go.AddComponent(t);
			SceneData.FillGameObject(go, new List<Type>());
			return go;
		}

		/// A blank prefab (an asset outside the scene, named after the type) holding the component, with its blank data:
		/// what a scene's prefab table holds. Instantiate gives live copies. For a ScriptableObject type, a blank asset.
		public static T LoadPrefab<T>(Type type = null, string name = null) where T : Object => (T)SceneData.Blank(type ?? typeof(T), name ?? (type ?? typeof(T)).Name, null, new List<Type>());

		/// Activates loaded scene objects (Awake, OnEnable), then, the first time, runs the AfterSceneLoad start-up methods.
		public static void Activate(params GameObject[] roots)
		{
			EngineLoop.EnsureContext();
			foreach (GameObject go in roots) go.SetActive(true);
			if (!s_AfterSceneLoadDone) { s_AfterSceneLoadDone = true; RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad); }
		}

		/// Runs one frame of the player loop.
		public static void Step() => EngineLoop.Frame();
		public static void RunFrames(int count) { for (int i = 0; i < count; i++) Step(); }

		/// Runs frames until the condition holds (true) or the time runs out (false).
		public static bool RunUntil(Func<bool> condition, float timeoutSeconds)
		{
			var clock = Stopwatch.StartNew();
			while (!condition())
			{
				if (clock.Elapsed.TotalSeconds > timeoutSeconds) return false;
				Step();
				Thread.Sleep(1);
			}
			return true;
		}

		/// Keys typed on the device's keyboard, as its console hands them on (Escape as U+001B), for the next frame.
		public static void Type(string keys) => ConsoleKeyboard.Type(keys);

		/// Runs frames at Application.targetFrameRate (60 when unset) until Application.Quit, then saves PlayerPrefs.
		/// The console is the device's keyboard.
		public static void RunUntilQuit()
		{
			ConsoleKeyboard.Attach();
			var clock = Stopwatch.StartNew();
			while (!EngineLoop.s_QuitRequested)
			{
				double next = clock.Elapsed.TotalSeconds + 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
				Step();
				int wait = (int)((next - clock.Elapsed.TotalSeconds) * 1000);
				if (wait > 0) Thread.Sleep(wait);
			}
			PlayerPrefs.Save();
		}

		/// OnApplicationFocus / OnApplicationPause, as the device sends them when the app leaves or comes back.
		public static void SendApplicationFocus(bool hasFocus) => EngineLoop.SendToAll("OnApplicationFocus", hasFocus);

		/// Destroys every object (OnDisable, OnDestroy) and forgets the loop's state, for a new scene in the same process.
		public static void Reset()
		{
			EngineLoop.Reset();
			s_BeforeSceneLoadDone = s_AfterSceneLoadDone = false;
		}

		static void RunInitializers(params RuntimeInitializeLoadType[] order)
		{
			Assembly unity = typeof(Object).Assembly;
			var methods = AppDomain.CurrentDomain.GetAssemblies()
				.Where(a => !a.IsDynamic && (a == unity || a.GetReferencedAssemblies().Any(n => n.Name == unity.GetName().Name)))
				.SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
				.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				.Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
				.Where(x => x.a != null).ToList();
			foreach (RuntimeInitializeLoadType type in order)
				foreach (var x in methods.Where(x => x.a.loadType == type))
					try { x.m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
					catch (Exception e) { Debug.LogException(e); }
		}
	}
}
