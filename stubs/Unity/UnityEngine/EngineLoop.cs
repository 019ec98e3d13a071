// Stand-in for the Unity player loop's bookkeeping (Unity engine): coroutines, Invoke requests, pending destructions
// and the yield instructions / AsyncOperation / Awaitable types. This records what the code asks; the player loop
// (Awake/OnEnable/Start/Update dispatch, stepping coroutines and invokes, end-of-frame Destroy) runs it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	public class YieldInstruction { }

	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour m_Owner;
		internal readonly IEnumerator m_Routine;
		internal readonly string m_MethodName;
		internal bool m_Done;
		internal Coroutine(MonoBehaviour owner, IEnumerator routine, string methodName) { m_Owner = owner; m_Routine = routine; m_MethodName = methodName; }
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float m_Seconds;
		public WaitForSeconds(float seconds) { m_Seconds = seconds; }
	}
	public sealed class WaitForEndOfFrame : YieldInstruction { }

	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }
		public object Current => null;
		public bool MoveNext() => keepWaiting;
		public virtual void Reset() { }
	}

	public class WaitForSecondsRealtime : CustomYieldInstruction
	{
		float m_WaitUntilTime = -1f;
		public float waitTime { get; set; }
		public WaitForSecondsRealtime(float time) { waitTime = time; }
		public override bool keepWaiting
		{
			get
			{
				if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
				bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
				if (!wait) Reset();
				return wait;
			}
		}
		public override void Reset() { m_WaitUntilTime = -1f; }
	}

	/// An operation that finishes later; whoever does the work calls Complete() on the main thread.
	public class AsyncOperation : YieldInstruction
	{
		Action<AsyncOperation> m_Completed;
		internal bool m_IsDone;
		internal float m_Progress;
		public bool isDone => m_IsDone;
		public event Action<AsyncOperation> completed
		{
			add { if (m_IsDone) value(this); else m_Completed += value; }
			remove { m_Completed -= value; }
		}
		internal void Complete()
		{
			if (m_IsDone) return;
			m_IsDone = true; m_Progress = 1f;
			Action<AsyncOperation> c = m_Completed; m_Completed = null;
			c?.Invoke(this);
		}
	}

	public class Awaitable
	{
		public struct Awaiter : INotifyCompletion
		{
			readonly AsyncOperation m_Op;
			internal Awaiter(AsyncOperation op) { m_Op = op; }
			public bool IsCompleted => m_Op == null || m_Op.isDone;
			public void OnCompleted(Action continuation) { m_Op.completed += _ => continuation(); }
			public void GetResult() { }
		}
	}

	public static class AsyncOperationAwaitableExtensions
	{
		public static Awaitable.Awaiter GetAwaiter(this AsyncOperation op) => new Awaitable.Awaiter(op);
	}

	/// Bookkeeping of the player loop: what the code asked to run, invoke or destroy, and the engine events
	/// (component added, activity and parent changes) the loop turns into messages.
	internal static class EngineLoop
	{
		internal sealed class InvokeRequest
		{
			public MonoBehaviour target;
			public string methodName;
			public float time;
			public float repeatRate;
		}
		internal sealed class DestroyRequest
		{
			public Object target;
			public float time;
		}

		internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
		internal static readonly List<InvokeRequest> Invokes = new List<InvokeRequest>();
		internal static readonly List<DestroyRequest> PendingDestroys = new List<DestroyRequest>();

		internal static MethodInfo FindMethod(Type type, string name)
		{
			for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				MethodInfo m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
					.FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
				if (m != null) return m;
			}
			return null;
		}

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
		{
			var c = new Coroutine(owner, routine, methodName);
			Coroutines.Add(c);
			return c;
		}
		internal static void StopCoroutine(MonoBehaviour owner, Coroutine c)
		{
			if (c.m_Owner == owner) { c.m_Done = true; Coroutines.Remove(c); }
		}
		internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			foreach (Coroutine c in Coroutines.Where(c => c.m_Owner == owner && c.m_Routine == routine).ToList()) StopCoroutine(owner, c);
		}
		internal static void StopCoroutine(MonoBehaviour owner, string methodName)
		{
			foreach (Coroutine c in Coroutines.Where(c => c.m_Owner == owner && c.m_MethodName == methodName).ToList()) StopCoroutine(owner, c);
		}
		internal static void StopAllCoroutines(MonoBehaviour owner)
		{
			foreach (Coroutine c in Coroutines.Where(c => c.m_Owner == owner).ToList()) StopCoroutine(owner, c);
		}

		internal static void AddInvoke(MonoBehaviour target, string methodName, float delay, float repeatRate)
		{
			if (FindMethod(target.GetType(), methodName) == null) { Debug.LogError("Trying to Invoke method: " + target.GetType().Name + "." + methodName + " couldn't be called."); return; }
			Invokes.Add(new InvokeRequest { target = target, methodName = methodName, time = Time.time + Math.Max(0f, delay), repeatRate = repeatRate });
		}
		internal static void CancelInvoke(MonoBehaviour target, string methodName) => Invokes.RemoveAll(i => i.target == target && (methodName == null || i.methodName == methodName));
		internal static bool IsInvoking(MonoBehaviour target, string methodName) => Invokes.Any(i => i.target == target && (methodName == null || i.methodName == methodName));

		internal static void ScheduleDestroy(Object obj, float delay)
		{
			if (PendingDestroys.Any(d => ReferenceEquals(d.target, obj) && d.time <= Time.time + delay)) return;
			PendingDestroys.Add(new DestroyRequest { target = obj, time = Time.time + Math.Max(0f, delay) });
		}

		/// Destroys at once: a GameObject with its children and components, or a single component or asset.
		internal static void DestroyNow(Object obj)
		{
			if (obj.m_Destroyed) return;
			if (obj is GameObject go)
			{
				foreach (Transform ch in go.m_Transform.m_Children.ToArray()) DestroyNow(ch.m_GameObject);
				foreach (Component c in go.m_Components.ToArray()) Destroyed(c);
				go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
				go.m_Transform.m_Parent = null;
				go.m_Destroyed = true;
				lock (GameObject.s_All) GameObject.s_All.Remove(go.GetInstanceID());
			}
			else if (obj is Transform t)
			{
				Debug.LogError("Destroying the transform component is not allowed; destroy the GameObject instead.");
				return;
			}
			else if (obj is Component c)
			{
				Destroyed(c);
				c.m_GameObject?.m_Components.Remove(c);
			}
			else
			{
				obj.m_Destroyed = true;
				if (obj is ScriptableObject so) lock (ScriptableObject.s_All) ScriptableObject.s_All.Remove(so);
			}
		}
		static void Destroyed(Component c)
		{
			c.m_Destroyed = true;
			if (c is MonoBehaviour mb) { StopAllCoroutines(mb); CancelInvoke(mb, null); }
		}

		// Engine events; the player loop turns them into messages (Awake, OnEnable, OnDisable, OnTransformParentChanged...).
		internal static void ComponentAdded(Component c) { }
		internal static void ScriptableObjectCreated(ScriptableObject so) { }
		internal static void EnabledChanged(Behaviour b) { }
		internal static void ActiveChanged(GameObject go, bool wasActiveInHierarchy) { }
		internal static void BeforeParentChanged(Transform t) { }
		internal static void ParentChanged(Transform t, Transform oldParent, bool wasActiveInHierarchy) { }
		internal static void ChildrenChanged(Transform parent) { }
		internal static void RectTransformDimensionsChanged(RectTransform rt) { }
	}

	/// Instantiate: copies a GameObject hierarchy (or a single object) by field copy; the player-loop task adds
	/// Unity's serialized-field rules and the remapping of references inside the cloned hierarchy.
	internal static class ObjectCloner
	{
		static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

		internal static Object Clone(Object original, Transform parent, bool worldSpace)
		{
			if ((object)original == null) throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
			if (srcGo == null)
			{
				var copy = (Object)s_MemberwiseClone.Invoke(original, null);
				copy.m_InstanceID = Object.NextInstanceId();
				copy.name = original.name + "(Clone)";
				if (copy is ScriptableObject so) lock (ScriptableObject.s_All) ScriptableObject.s_All.Add(so);
				return copy;
			}
			GameObject cloneGo = CloneTree(srcGo, null);
			cloneGo.name = srcGo.name + "(Clone)";
			Transform ct = cloneGo.transform;
			if (parent != null) ct.SetParent(parent, worldSpace);
			if (original is GameObject) return cloneGo;
			int index = srcGo.m_Components.IndexOf((Component)original);
			return cloneGo.m_Components[index];
		}

		static GameObject CloneTree(GameObject src, Transform parent)
		{
			var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
			go.m_Active = src.m_Active; go.layer = src.layer; go.tag = src.tag;
			CopyTransform(src.transform, go.transform);
			if (parent != null) { go.m_Transform.m_Parent = parent; parent.m_Children.Add(go.m_Transform); }
			foreach (Component c in src.m_Components)
			{
				if (c is Transform || c.m_Destroyed) continue;
				var cc = (Component)s_MemberwiseClone.Invoke(c, null);
				cc.m_InstanceID = Object.NextInstanceId();
				cc.m_GameObject = go;
				go.m_Components.Add(cc);
			}
			foreach (Transform ch in src.transform.m_Children) CloneTree(ch.m_GameObject, go.m_Transform);
			return go;
		}
		static void CopyTransform(Transform s, Transform d)
		{
			d.m_LocalRotation = s.m_LocalRotation; d.m_LocalScale = s.m_LocalScale; d.m_LocalPosition = s.m_LocalPosition;
			if (s is RectTransform sr && d is RectTransform dr)
			{
				dr.anchorMin = sr.anchorMin; dr.anchorMax = sr.anchorMax; dr.pivot = sr.pivot; dr.sizeDelta = sr.sizeDelta; dr.anchoredPosition = sr.anchoredPosition;
			}
		}
	}
}
