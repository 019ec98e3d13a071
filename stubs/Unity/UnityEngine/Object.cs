// Stand-in for UnityEngine.Object, Component, Behaviour, MonoBehaviour, ScriptableObject and GameObject (Unity engine):
// a real in-memory object model (components, activity, fake null after destruction). Engine messages, coroutine
// running and end-of-frame destruction go through EngineLoop (the player loop).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	[Flags]
	public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
	public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
	public enum FindObjectsInactive { Exclude = 0, Include = 1 }

	public class Object
	{
		static int s_NextId;
		internal int m_InstanceID = NextInstanceId();
		internal static int NextInstanceId() => Interlocked.Increment(ref s_NextId);
		string m_Name = "";
		internal bool m_Destroyed;
		internal bool m_DontDestroyOnLoad;

		public string name { get => GetName(); set => SetName(value); }
		internal virtual string GetName() => m_Name;
		internal virtual void SetName(string value) => m_Name = value ?? "";
		public HideFlags hideFlags { get; set; }
		public int GetInstanceID() => m_InstanceID;
		public override int GetHashCode() => m_InstanceID;
		public override bool Equals(object other)
		{
			Object o = other as Object;
			if (o == null && other != null && !(other is Object)) return false;
			return CompareBaseObjects(this, o);
		}
		public override string ToString() => (m_Destroyed ? "null" : name) + " (" + GetType().FullName + ")";

		static bool CompareBaseObjects(Object l, Object r)
		{
			bool lNull = (object)l == null, rNull = (object)r == null;
			if (lNull && rNull) return true;
			if (rNull) return l.m_Destroyed;
			if (lNull) return r.m_Destroyed;
			return ReferenceEquals(l, r);
		}
		public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
		public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
		public static implicit operator bool(Object exists) => !CompareBaseObjects(exists, null);

		public static void Destroy(Object obj) => Destroy(obj, 0f);
		public static void Destroy(Object obj, float t)
		{
			if ((object)obj == null) return;
			EngineLoop.ScheduleDestroy(obj, t);
		}
		public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
		/// <summary>
		/// The allowDestroyingAssets argument is ignored in this stub, so assets are destroyed like
		/// any other object, unlike Unity, which refuses to destroy an asset unless the argument is
		/// true.
		/// </summary>
		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
		{
			if ((object)obj == null) return;
			EngineLoop.DestroyNow(obj);
		}
		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject ?? (target as Component)?.gameObject;
			if (go != null) go.transform.root.gameObject.m_DontDestroyOnLoad = true;
		}

		public static Object Instantiate(Object original) => ObjectCloner.Clone(original, null, false);
		public static Object Instantiate(Object original, Transform parent) => ObjectCloner.Clone(original, parent, false);
		public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => ObjectCloner.Clone(original, parent, instantiateInWorldSpace);
		public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
		public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);

		/// Every live object of the type: components on scene GameObjects, GameObjects, ScriptableObjects.
		internal static IEnumerable<Object> AllLive(Type type, bool includeInactive, bool assets = false)
		{
			foreach (GameObject go in GameObject.s_All.Values.ToArray())
			{
				if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy) || (!assets && go.isAsset)) continue;
				if (type.IsInstanceOfType(go)) yield return go;
				foreach (Component c in go.m_Components.ToArray())
					if (type.IsInstanceOfType(c)) yield return c;
			}
			foreach (ScriptableObject so in ScriptableObject.s_All.ToArray())
				if (!so.m_Destroyed && type.IsInstanceOfType(so)) yield return so;
		}
		public static Object FindObjectOfType(Type type) => AllLive(type, false).FirstOrDefault();
		public static T[] FindObjectsOfType<T>() where T : Object => AllLive(typeof(T), false).Cast<T>().ToArray();
		public static Object FindAnyObjectByType(Type type) => FindObjectOfType(type);
		public static T FindAnyObjectByType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
		public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
		public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
		{
			IEnumerable<T> r = AllLive(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>();
			if (sortMode == FindObjectsSortMode.InstanceID) r = r.OrderBy(o => o.GetInstanceID());
			return r.ToArray();
		}
	}

	public class Component : Object
	{
		internal GameObject m_GameObject;
		public GameObject gameObject => m_GameObject;
		public Transform transform => m_GameObject?.transform;
		internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();
		internal override void SetName(string value) { if (m_GameObject != null) m_GameObject.name = value; else base.SetName(value); }
		/// <summary>
		/// This stub compares the tag as a plain string and gives false for a tag that is not
		/// defined, unlike Unity, which also logs an error for an undefined tag.
		/// </summary>
		public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

		public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
		public T GetComponent<T>() => m_GameObject.GetComponent<T>();
		public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
		public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
		public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
		public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
		public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
		public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
		public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);
		public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
		public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
		public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>();
		public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
	}

	public class Behaviour : Component
	{
		internal bool m_Enabled = true;
		public bool enabled
		{
			get => m_Enabled;
			set { if (m_Enabled == value) return; m_Enabled = value; EngineLoop.EnabledChanged(this); }
		}
		public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;
	}

	public class MonoBehaviour : Behaviour
	{
		/// Player-loop state: Awake sent, OnEnable sent (and not yet OnDisable), Start sent.
		internal bool m_Awoken, m_EnableSent, m_Started;
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (routine == null) throw new NullReferenceException("routine is null");
			if (!CanStartCoroutine()) return null;
			return EngineLoop.StartCoroutine(this, routine, null);
		}
		bool CanStartCoroutine()
		{
			if (m_GameObject != null && !m_GameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
				return false;
			}
			return true;
		}
		public void StopCoroutine(Coroutine routine) { if (routine != null) EngineLoop.StopCoroutine(this, routine); }
		public void StopCoroutine(IEnumerator routine) { if (routine != null) EngineLoop.StopCoroutine(this, routine); }
		public void StopAllCoroutines() => EngineLoop.StopAllCoroutines(this);

		public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
		public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);
		public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);
	}

	public class ScriptableObject : Object
	{
		internal static readonly List<ScriptableObject> s_All = new List<ScriptableObject>();
		public static ScriptableObject CreateInstance(Type type)
		{
			var so = (ScriptableObject)Activator.CreateInstance(type, true);
			EngineLoop.ScriptableObjectCreated(so);
			return so;
		}
		public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
	}

	public sealed class GameObject : Object
	{
		internal static readonly Dictionary<int, GameObject> s_All = new Dictionary<int, GameObject>();
		internal readonly List<Component> m_Components = new List<Component>();
		internal Transform m_Transform;
		internal bool m_Active = true;
		/// A prefab or other asset outside the scene: it receives no messages and no Find sees it.
		internal bool m_Asset;
		internal bool isAsset => m_Transform.root.m_GameObject.m_Asset;
		string m_Tag = "Untagged";

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, Type.EmptyTypes) { }
		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			Type tt = components != null && components.Any(t => t == typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform);
			m_Transform = (Transform)Activator.CreateInstance(tt, true);
			m_Transform.m_GameObject = this;
			m_Components.Add(m_Transform);
			lock (s_All) s_All[GetInstanceID()] = this;
			if (components != null)
				foreach (Type t in components)
					if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
		}

		public Transform transform => m_Transform;
		/// <summary>
		/// This stub stores any int as the layer, unlike Unity, which only accepts layers 0 to 31.
		/// </summary>
		public int layer { get; set; }
		/// <summary>
		/// The setter accepts any string, including a tag that is not defined, unlike Unity, which
		/// throws for an undefined tag.
		/// </summary>
		public string tag { get => m_Tag; set => m_Tag = value; }
		public bool CompareTag(string tag) => m_Tag == tag;
		public bool activeSelf => m_Active;
		public bool activeInHierarchy
		{
			get
			{
				for (Transform t = m_Transform; t != null; t = t.m_Parent)
					if (!t.m_GameObject.m_Active) return false;
				return !m_Destroyed;
			}
		}
		public void SetActive(bool value)
		{
			if (m_Active == value) return;
			bool wasActive = activeInHierarchy;
			m_Active = value;
			EngineLoop.ActiveChanged(this, wasActive);
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type componentType)
		{
			if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
			{
				Debug.LogError("AddComponent asking for invalid type " + componentType);
				return null;
			}
			if (typeof(Transform).IsAssignableFrom(componentType))
			{
				if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform)) { ReplaceTransform(); return m_Transform; }
				return null;
			}
			if (componentType.GetCustomAttributes(typeof(DisallowMultipleComponent), true).Length > 0 && GetComponent(componentType) != null)
			{
				Debug.LogWarning("Can't add component '" + componentType.Name + "' to " + name + " because such a component is already added to the game object!");
				return null;
			}
			foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
			{
				Type req = rc.m_Type0;
				if (req != null && GetComponent(req) == null) AddComponent(req.IsAbstract ? ConcreteOf(req) : req);
			}
			var c = (Component)Activator.CreateInstance(componentType, true);
			c.m_GameObject = this;
			m_Components.Add(c);
			EngineLoop.ComponentAdded(c);
			return c;
		}
		static Type ConcreteOf(Type abstractType) =>
			abstractType.Assembly.GetTypes().FirstOrDefault(t => abstractType.IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null);

		void ReplaceTransform()
		{
			Transform old = m_Transform;
			var rt = new RectTransform { m_GameObject = this };
			rt.m_Parent = old.m_Parent;
			rt.m_Children.AddRange(old.m_Children);
			foreach (Transform ch in rt.m_Children) ch.m_Parent = rt;
			if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
			rt.m_LocalRotation = old.m_LocalRotation; rt.m_LocalScale = old.m_LocalScale;
			rt.localPosition = old.m_LocalPosition;
			m_Components[m_Components.IndexOf(old)] = rt;
			m_Transform = rt;
			old.m_Destroyed = true;
		}

		static bool Matches(Component c, Type t) => !c.m_Destroyed && t.IsInstanceOfType(c);
		public Component GetComponent(Type type) { foreach (Component c in m_Components) if (Matches(c, type)) return c; return null; }
		public T GetComponent<T>() { foreach (Component c in m_Components) if (!c.m_Destroyed && c is T t) return t; return default; }
		public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
		public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();
		public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

		/// Self first, then children depth first (pre-order), as Unity.
		internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy) yield break;
			yield return this;
			foreach (Transform ch in m_Transform.m_Children.ToArray())
				foreach (GameObject g in ch.m_GameObject.SelfAndDescendants(includeInactive)) yield return g;
		}
		internal IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
		{
			for (Transform t = m_Transform; t != null; t = t.m_Parent)
				if (includeInactive || t.m_GameObject.activeInHierarchy) yield return t.m_GameObject;
		}
		public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
		public T GetComponentInChildren<T>(bool includeInactive) { foreach (GameObject g in SelfAndDescendants(includeInactive)) if (g.TryGetComponent(out T c)) return c; return default; }
		public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
		public T[] GetComponentsInChildren<T>(bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
		public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
		public T GetComponentInParent<T>(bool includeInactive) { foreach (GameObject g in SelfAndAncestors(includeInactive)) if (g.TryGetComponent(out T c)) return c; return default; }
		public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
		public T[] GetComponentsInParent<T>(bool includeInactive) => SelfAndAncestors(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
	}
}
