// Stand-in for the UnityEngine runtime services (Unity engine): Application, Screen, Time (real clock), Debug (console),
// PlayerPrefs (a file under persistentDataPath), Input (the console's keys, no mouse or touch), Resources (files under a Resources folder),
// TouchScreenKeyboard and the related enums.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
	/// <summary>
	/// Imitates Unity's runtime services on the host process: fixed application and screen values,
	/// a stopwatch clock that the player loop advances with Tick, console logging, PlayerPrefs kept
	/// in a JSON file, input that reports no keys, and Resources loaded from files beside the
	/// executable.
	/// </summary>
	public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }
	public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }
	public enum SystemLanguage
	{
		Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7, Danish = 8, Dutch = 9, English = 10, Estonian = 11,
		Faroese = 12, Finnish = 13, French = 14, German = 15, Greek = 16, Hebrew = 17, Hungarian = 18, Hugarian = 18, Icelandic = 19, Indonesian = 20, Italian = 21,
		Japanese = 22, Korean = 23, Latvian = 24, Lithuanian = 25, Norwegian = 26, Polish = 27, Portuguese = 28, Romanian = 29, Russian = 30, SerboCroatian = 31,
		Slovak = 32, Slovenian = 33, Spanish = 34, Swedish = 35, Thai = 36, Turkish = 37, Ukrainian = 38, Vietnamese = 39, ChineseSimplified = 40, ChineseTraditional = 41,
		Unknown = 42
	}
	public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, Landscape = 3, LandscapeRight = 4, AutoRotation = 5 }
	public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
	public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

	public class UnityException : Exception
	{
		public UnityException(string message) : base(message) { }
	}

	public static class Application
	{
		const string CompanyName = "DefaultCompany";
		const string ProductName = "App";
		static string s_PersistentDataPath;
		public static string productName => ProductName;
		/// <summary>
		/// Fixed here, as are productName and isEditor, whereas Unity reads the version and product
		/// name from the Player Settings.
		/// </summary>
		public static string version => "1.0.0";
		public static bool isPlaying => true;
		public static bool isEditor => false;
		public static int targetFrameRate { get; set; } = -1;
		/// The setting UNITY_PERSISTENT_DATA_PATH names the folder; by default one under the user's local app data.
		public static string persistentDataPath
		{
			get
			{
				if (s_PersistentDataPath == null)
				{
					string p = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
					if (string.IsNullOrEmpty(p)) p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), CompanyName, ProductName);
					Directory.CreateDirectory(p);
					s_PersistentDataPath = Path.GetFullPath(p);
				}
				return s_PersistentDataPath;
			}
		}
		public static string temporaryCachePath { get { string p = Path.Combine(Path.GetTempPath(), CompanyName, ProductName); Directory.CreateDirectory(p); return p; } }
		public static string dataPath => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
		public static RuntimePlatform platform =>
			OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
		public static SystemLanguage systemLanguage
		{
			get
			{
				CultureInfo c = CultureInfo.CurrentUICulture;
				if (c.Name.StartsWith("zh")) return c.Name.Contains("Hant") || c.Name.EndsWith("TW") || c.Name.EndsWith("HK") ? SystemLanguage.ChineseTraditional : SystemLanguage.ChineseSimplified;
				while (!c.IsNeutralCulture && !Equals(c.Parent, CultureInfo.InvariantCulture) && !Equals(c, CultureInfo.InvariantCulture)) c = c.Parent;
				return Enum.TryParse(c.EnglishName, out SystemLanguage l) ? l : SystemLanguage.Unknown;
			}
		}
		public static NetworkReachability internetReachability =>
			System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable;
		/// Ends the player loop (EngineHost.RunUntilQuit returns).
		public static void Quit() => EngineLoop.s_QuitRequested = true;
		/// No browser here: the address is written on the console (whatever the app's log filter).
		public static void OpenURL(string url) => Console.Out.WriteLine("[Application.OpenURL] " + url);
	}

	public struct Resolution
	{
		public int width { get; set; }
		public int height { get; set; }
		public int refreshRate { get; set; }
		public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
	}

	public static class SleepTimeout
	{
		public const int NeverSleep = -1;
		public const int SystemSetting = -2;
	}

	/// A phone-sized portrait screen (1080x2340 at 420 dpi, no notch) unless SetResolution changes it.
	public static class Screen
	{
		static int s_Width = 1080, s_Height = 2340;
		public static int width => s_Width;
		public static int height => s_Height;
		public static float dpi => 420f;
		public static Resolution currentResolution => new Resolution { width = 1080, height = 2340, refreshRate = 60 };
		public static Rect safeArea => new Rect(0, 0, s_Width, s_Height);
		public static bool fullScreen { get; set; } = true;
		public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
		public static ScreenOrientation orientation { get; set; } = ScreenOrientation.Portrait;
		public static bool autorotateToPortrait { get; set; } = true;
		public static bool autorotateToPortraitUpsideDown { get; set; }
		public static bool autorotateToLandscapeLeft { get; set; }
		public static bool autorotateToLandscapeRight { get; set; }
		public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
		/// <summary>
		/// The new size applies at once; in Unity a resolution switch takes effect when the current
		/// frame ends.
		/// </summary>
		public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { s_Width = width; s_Height = height; fullScreenMode = fullscreenMode; fullScreen = fullscreenMode != FullScreenMode.Windowed; }
	}

	/// Frame times come from a real clock; the player loop calls Tick once per frame.
	public static class Time
	{
		static readonly Stopwatch s_Clock = Stopwatch.StartNew();
		static double s_LastFrame;
		static float s_TimeScale = 1f;
		public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
		public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;
		public static float time { get; private set; }
		public static float unscaledTime { get; private set; }
		public static float deltaTime { get; private set; }
		public static float unscaledDeltaTime { get; private set; }
		public static float maximumDeltaTime { get; set; } = 1f / 3f;
		public static int frameCount { get; private set; }
		public static float timeScale
		{
			get => s_TimeScale;
			set { if (value < 0) throw new ArgumentException("Time.timeScale can't be negative"); s_TimeScale = value; }
		}
		/// Starts a new frame: advances the frame count and the scaled and unscaled clocks.
		internal static void Tick()
		{
			double now = s_Clock.Elapsed.TotalSeconds;
			float dt = frameCount == 0 ? 0f : (float)(now - s_LastFrame);
			s_LastFrame = now;
			unscaledDeltaTime = Math.Min(dt, maximumDeltaTime);
			unscaledTime += dt;
			deltaTime = unscaledDeltaTime * s_TimeScale;
			time += deltaTime;
			frameCount++;
		}
	}

	public interface ILogger
	{
		LogType filterLogType { get; set; }
		void Log(LogType logType, object message);
		void LogFormat(LogType logType, string format, params object[] args);
		void LogException(Exception exception);
	}

	/// Writes Log and warnings to standard output, errors and exceptions to standard error; filterLogType as Unity's.
	sealed class ConsoleLogger : ILogger
	{
		public LogType filterLogType { get; set; } = LogType.Log;
		bool Allowed(LogType t) => t == LogType.Exception || (filterLogType != LogType.Exception && t <= filterLogType);
		public void Log(LogType logType, object message)
		{
			if (!Allowed(logType)) return;
			string msg = message == null ? "Null" : message is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : message.ToString();
			switch (logType)
			{
				case LogType.Log: Console.Out.WriteLine(msg); break;
				case LogType.Warning: Console.Out.WriteLine("Warning: " + msg); break;
				default: Console.Error.WriteLine(logType + ": " + msg); break;
			}
		}
		public void LogFormat(LogType logType, string format, params object[] args) { if (Allowed(logType)) Log(logType, string.Format(format, args)); }
		public void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
	}

	public class Debug
	{
		public static ILogger unityLogger { get; } = new ConsoleLogger();
		/// <summary>
		/// Always true here, whereas Unity gives true only in development builds and in the editor.
		/// </summary>
		public static bool isDebugBuild => true;
		public static void Log(object message) => unityLogger.Log(LogType.Log, message);
		/// <summary>
		/// These overloads drop the context object, whereas in Unity's editor clicking the console
		/// entry selects that object.
		/// </summary>
		public static void Log(object message, Object context) => unityLogger.Log(LogType.Log, message);
		public static void LogWarning(object message) => unityLogger.Log(LogType.Warning, message);
		public static void LogWarning(object message, Object context) => unityLogger.Log(LogType.Warning, message);
		public static void LogWarningFormat(string format, params object[] args) => unityLogger.LogFormat(LogType.Warning, format, args);
		public static void LogError(object message) => unityLogger.Log(LogType.Error, message);
		public static void LogError(object message, Object context) => unityLogger.Log(LogType.Error, message);
		public static void LogErrorFormat(string format, params object[] args) => unityLogger.LogFormat(LogType.Error, format, args);
		public static void LogException(Exception exception) => unityLogger.LogException(exception);
		public static void LogException(Exception exception, Object context) => unityLogger.LogException(exception);
		/// <summary>
		/// Draws nothing, whereas Unity draws the ray in the editor's Scene view for the given
		/// duration.
		/// </summary>
		public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
	}

	/// Values kept in memory and written as JSON to persistentDataPath/PlayerPrefs.json by Save (and at exit).
	public class PlayerPrefs
	{
		static readonly object s_Lock = new object();
		static Dictionary<string, object> s_Values;
		static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

		static Dictionary<string, object> Values
		{
			get
			{
				if (s_Values != null) return s_Values;
				s_Values = new Dictionary<string, object>();
				try
				{
					if (File.Exists(FilePath))
						foreach (JsonProperty p in JsonDocument.Parse(File.ReadAllText(FilePath)).RootElement.EnumerateObject())
						{
							JsonElement v = p.Value;
							if (v.ValueKind == JsonValueKind.String) s_Values[p.Name] = v.GetString();
							else if (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("f", out JsonElement f)) s_Values[p.Name] = f.GetSingle();
							else if (v.ValueKind == JsonValueKind.Number) s_Values[p.Name] = v.GetInt32();
						}
				}
				catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not read " + FilePath + ": " + e.Message); }
				AppDomain.CurrentDomain.ProcessExit += (s, e) => Save();
				return s_Values;
			}
		}
		static T Get<T>(string key, T defaultValue) { lock (s_Lock) return Values.TryGetValue(key, out object v) && v is T t ? t : defaultValue; }
		static void Set(string key, object value) { lock (s_Lock) Values[key] = value; }
		public static void SetInt(string key, int value) => Set(key, value);
		public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
		public static void SetFloat(string key, float value) => Set(key, value);
		public static float GetFloat(string key, float defaultValue) => Get(key, defaultValue);
		public static void SetString(string key, string value) => Set(key, value ?? "");
		public static string GetString(string key, string defaultValue) => Get(key, defaultValue);
		public static string GetString(string key) => Get(key, "");
		public static bool HasKey(string key) { lock (s_Lock) return Values.ContainsKey(key); }
		public static void DeleteKey(string key) { lock (s_Lock) Values.Remove(key); }
		public static void DeleteAll() { lock (s_Lock) Values.Clear(); }
		public static void Save()
		{
			lock (s_Lock)
			{
				if (s_Values == null) return;
				using (var ms = new MemoryStream())
				{
					using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
					{
						w.WriteStartObject();
						foreach (var kv in s_Values)
						{
							if (kv.Value is string s) w.WriteString(kv.Key, s);
							else if (kv.Value is int i) w.WriteNumber(kv.Key, i);
							else if (kv.Value is float f) { w.WriteStartObject(kv.Key); w.WriteNumber("f", f); w.WriteEndObject(); }
						}
						w.WriteEndObject();
					}
					string tmp = FilePath + ".tmp";
					File.WriteAllBytes(tmp, ms.ToArray());
					File.Move(tmp, FilePath, true);
				}
			}
		}
	}

	public enum KeyCode
	{
		None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32, Comma = 44, Minus = 45, Period = 46, Slash = 47,
		Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57, Equals = 61,
		A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109, N = 110, O = 111, P = 112, Q = 113,
		R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122, Delete = 127,
		KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
		F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
		RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
		Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329
	}

	/// The legacy input manager: no mouse or touch here, so no button or touch is ever down; the keys typed this frame
	/// on the device's keyboard (ConsoleKeyboard) are in inputString.
	public class Input
	{
		public static Vector3 mousePosition => Vector3.zero;
		public static string inputString => ConsoleKeyboard.s_Typed;
		public static bool GetMouseButtonDown(int button) => false;
		public static bool GetMouseButtonUp(int button) => false;
		/// <summary>
		/// False for every key, keyboard keys too, though typed characters still reach inputString;
		/// Unity returns true in the frame a key goes down.
		/// </summary>
		public static bool GetKeyDown(KeyCode key) => false;
	}

	public class TouchScreenKeyboard
	{
		/// <summary>
		/// Never visible and with an empty area, whereas Unity reports the on-screen keyboard while
		/// it is shown.
		/// </summary>
		public static bool visible => false;
		public static Rect area => new Rect(0, 0, 0, 0);
	}

	/// Loads assets shipped as files under Application.dataPath/Resources (path without extension, as in Unity):
	/// text (TextAsset), PNG/JPEG (Texture2D, Sprite), WAV (AudioClip); anything else gives a blank asset of the type
	/// (SceneData: blank data; a component comes on a prefab-like GameObject outside the scene).
	public sealed class Resources
	{
		static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>();
		static readonly string[] s_TextExt = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".md" };
		static readonly string[] s_ImageExt = { ".png", ".jpg", ".jpeg", ".bmp", ".tga" };
		static readonly string[] s_AudioExt = { ".wav" };
		internal static string Root => Path.Combine(Application.dataPath, "Resources");

		static string FindFile(string path, string[] exts)
		{
			string baseP = Path.Combine(Root, path.Replace('\\', '/'));
			foreach (string e in exts) if (File.Exists(baseP + e)) return baseP + e;
			return null;
		}
		public static Object Load(string path) => Load(path, typeof(Object));
		public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
		public static Object Load(string path, Type systemTypeInstance)
		{
			string key = systemTypeInstance.FullName + ":" + path;
			lock (s_Cache) if (s_Cache.TryGetValue(key, out Object cached) && cached != null) return cached;
			Object o = LoadFile(path, systemTypeInstance);
			if (o == null) return null;
			o.name = Path.GetFileName(path);
			lock (s_Cache) s_Cache[key] = o;
			return o;
		}
		static Object LoadFile(string path, Type t)
		{
			string f;
			if ((t == typeof(Object) || t == typeof(TextAsset)) && (f = FindFile(path, s_TextExt)) != null) return new TextAsset(File.ReadAllBytes(f));
			if ((t == typeof(Object) || t == typeof(Texture2D) || t == typeof(Texture) || t == typeof(Sprite)) && (f = FindFile(path, s_ImageExt)) != null)
			{
				var tex = new Texture2D(2, 2);
				if (tex.LoadImage(File.ReadAllBytes(f)))
					return t == typeof(Sprite) ? Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)) : (Object)tex;
			}
			if ((t == typeof(Object) || t == typeof(AudioClip)) && (f = FindFile(path, s_AudioExt)) != null) return AudioClip.FromWav(Path.GetFileNameWithoutExtension(f), File.ReadAllBytes(f));
			if (t == typeof(Object)) return null;
			// A typed load that finds no file gives a blank asset, so callers never get null for
			// these types; Unity returns null when nothing is at the path.
			return SceneData.Blank(t, Path.GetFileName(path), null, new List<Type>());
		}
		/// <summary>
		/// Frees nothing and keeps the cache, and the operation is already complete when returned,
		/// whereas Unity unloads the assets nothing references.
		/// </summary>
		public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
		/// Every live object of the type, including inactive ones and loaded assets.
		public static Object[] FindObjectsOfTypeAll(Type type)
		{
			IEnumerable<Object> assets;
			lock (s_Cache) assets = s_Cache.Values.Where(type.IsInstanceOfType).ToList();
			return Object.AllLive(type, true, true).Concat(assets).Distinct().ToArray();
		}
	}
}
