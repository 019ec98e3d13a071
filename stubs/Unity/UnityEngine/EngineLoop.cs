// Stand-in for the Unity player loop (Unity engine): the yield instructions, Coroutine, AsyncOperation / Awaitable,
// and EngineLoop, which sends the messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, the
// transform messages), steps coroutines and Invoke requests, destroys at the end of the frame, and runs what other
// threads post (a main-thread SynchronizationContext). EngineHost is its public face for the host and tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
	public class YieldInstruction { }

	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour m_Owner;
		internal readonly IEnumerator m_Routine;
		internal readonly string m_MethodName;
		/// Stopped or finished; m_Finished only when it ran to its end (or threw), which resumes its waiters.
		internal bool m_Done, m_Finished;
		/// What it waits on (the last value yielded), the frame of that yield, and when a WaitForSeconds ends.
		internal object m_Wait;
		internal int m_Frame;
		internal float m_ResumeAt;
		internal List<Coroutine> m_Waiters;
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

	/// The player loop: engine events turned into messages, the frame's phases, coroutines, invokes and destructions.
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

		static readonly Queue<Action> s_Posted = new Queue<Action>();

		/// Queues an action (from any thread) that runs on the main thread at the start of the next frame.
		internal static void Post(Action action) { lock (s_Posted) s_Posted.Enqueue(action); }

		/// Runs the posted actions (and await continuations).
		internal static void DrainPosted()
		{
			while (true)
			{
				Action a;
				lock (s_Posted) { if (s_Posted.Count == 0) return; a = s_Posted.Dequeue(); }
				try { a(); } catch (Exception e) { Debug.LogException(e); }
			}
		}

		/// The main thread's SynchronizationContext: continuations are posted to the loop.
		internal sealed class MainThreadContext : SynchronizationContext
		{
			public override void Post(SendOrPostCallback d, object state) => EngineLoop.Post(() => d(state));
			public override void Send(SendOrPostCallback d, object state) => d(state);
			public override SynchronizationContext CreateCopy() => this;
		}
		internal static readonly MainThreadContext Context = new MainThreadContext();
		internal static void EnsureContext() { if (SynchronizationContext.Current != Context) SynchronizationContext.SetSynchronizationContext(Context); }

		internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
		internal static readonly List<InvokeRequest> Invokes = new List<InvokeRequest>();
		internal static readonly List<DestroyRequest> PendingDestroys = new List<DestroyRequest>();
		/// Every live MonoBehaviour, in [DefaultExecutionOrder] order, then creation order.
		internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
		/// While above zero, hierarchy changes send no messages (Instantiate builds its copy quietly).
		internal static int s_Quiet;
		internal static bool s_QuitRequested;

		static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
		static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();
		static readonly HashSet<(Object, string)> s_Sending = new HashSet<(Object, string)>();

		/// The instance method of that name with at most one parameter, declared on the type or a base below MonoBehaviour.
		internal static MethodInfo FindMethod(Type type, string name)
		{
			if (s_Methods.TryGetValue((type, name), out MethodInfo found)) return found;
			for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
				found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
					.FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
			return s_Methods[(type, name)] = found;
		}

		/// Sends a message (a method by name); what it throws is logged, as Unity does. Returns what the method returns.
		internal static object Call(Object target, string name, object arg = null)
		{
			MethodInfo m = FindMethod(target.GetType(), name);
			if (m == null) return null;
			try { return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, m.GetParameters().Length == 1 ? new[] { arg } : null, null); }
			catch (Exception e) { Debug.LogException(e, target); return null; }
		}

		/// Sends a message to the awake behaviours of an active object (once at a time per behaviour and message).
		static void Send(GameObject go, string name)
		{
			if (go == null || !go.activeInHierarchy) return;
			foreach (Component c in go.m_Components.ToArray())
				if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed && s_Sending.Add((mb, name)))
					try { Call(mb, name); } finally { s_Sending.Remove((mb, name)); }
		}
		static void SendTree(GameObject go, string name)
		{
			Send(go, name);
			foreach (Transform ch in go.m_Transform.m_Children.ToArray()) if (ch.m_GameObject.m_Active) SendTree(ch.m_GameObject, name);
		}

		internal static void Register(MonoBehaviour mb)
		{
			Type t = mb.GetType();
			if (!s_Order.TryGetValue(t, out int order))
				s_Order[t] = order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
			int i = Behaviours.Count;
			while (i > 0 && s_Order[Behaviours[i - 1].GetType()] > order) i--;
			Behaviours.Insert(i, mb);
		}

		/// Brings a behaviour's messages in line with its state: Awake when its object is first active, OnEnable /
		/// OnDisable as it becomes active and enabled or stops being so; its coroutines stop when its object goes inactive.
		static void Sync(MonoBehaviour mb)
		{
			GameObject go = mb.m_GameObject;
			if (mb.m_Destroyed || go == null || go.isAsset) return;
			if (!mb.m_Awoken && go.activeInHierarchy) { mb.m_Awoken = true; Call(mb, "Awake"); }
			bool on = mb.isActiveAndEnabled && mb.m_Awoken;
			if (on && !mb.m_EnableSent) { mb.m_EnableSent = true; Call(mb, "OnEnable"); }
			else if (!on && mb.m_EnableSent) { mb.m_EnableSent = false; Call(mb, "OnDisable"); }
			if (!go.activeInHierarchy && mb.m_Awoken) StopAllCoroutines(mb);
		}
		/// Sync for every behaviour of the object and of its children (the children that are active themselves).
		internal static void SyncTree(GameObject go)
		{
			foreach (Component c in go.m_Components.ToArray()) if (c is MonoBehaviour mb) Sync(mb);
			foreach (Transform ch in go.m_Transform.m_Children.ToArray()) if (ch.m_GameObject.m_Active) SyncTree(ch.m_GameObject);
		}

		// Engine events, turned into messages.
		internal static void ComponentAdded(Component c) { if (c is MonoBehaviour mb) { Register(mb); if (s_Quiet == 0) Sync(mb); } }
		internal static void ScriptableObjectCreated(ScriptableObject so)
		{
			lock (ScriptableObject.s_All) ScriptableObject.s_All.Add(so);
			Call(so, "Awake"); Call(so, "OnEnable");
		}
		internal static void EnabledChanged(Behaviour b) { if (b is MonoBehaviour mb && s_Quiet == 0) Sync(mb); }
		internal static void ActiveChanged(GameObject go, bool wasActiveInHierarchy) { if (s_Quiet == 0 && wasActiveInHierarchy != go.activeInHierarchy && !go.isAsset) SyncTree(go); }
		internal static void BeforeParentChanged(Transform t) { if (s_Quiet == 0) SendTree(t.m_GameObject, "OnBeforeTransformParentChanged"); }
		internal static void ParentChanged(Transform t, Transform oldParent, bool wasActiveInHierarchy)
		{
			if (s_Quiet > 0) return;
			ActiveChanged(t.m_GameObject, wasActiveInHierarchy);
			SendTree(t.m_GameObject, "OnTransformParentChanged");
			ChildrenChanged(oldParent);
			ChildrenChanged(t.m_Parent);
		}
		internal static void ChildrenChanged(Transform parent) { if (parent != null && s_Quiet == 0) Send(parent.m_GameObject, "OnTransformChildrenChanged"); }
		/// Sent to the object, and to the children whose size follows it (stretched anchors).
		internal static void RectTransformDimensionsChanged(RectTransform rt)
		{
			if (s_Quiet > 0) return;
			Send(rt.m_GameObject, "OnRectTransformDimensionsChange");
			foreach (Transform ch in rt.m_Children.ToArray())
				if (ch is RectTransform c && c.anchorMin != c.anchorMax) RectTransformDimensionsChanged(c);
		}
		internal static void CanvasGroupChanged(CanvasGroup g) { if (s_Quiet == 0) SendTree(g.m_GameObject, "OnCanvasGroupChanged"); }

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
		{
			var c = new Coroutine(owner, routine, methodName);
			Coroutines.Add(c);
			Run(c);
			return c;
		}
		/// Runs a coroutine up to its next wait: a nested IEnumerator runs as a coroutine of its own that it waits on.
		static void Run(Coroutine c)
		{
			while (!c.m_Done)
			{
				bool more;
				try { more = c.m_Routine.MoveNext(); }
				catch (Exception e) { Debug.LogException(e, c.m_Owner); more = false; }
				if (c.m_Done) return;
				if (!more) { Finish(c); return; }
				object y = c.m_Routine.Current;
				if (y is IEnumerator e2) y = StartCoroutine(c.m_Owner, e2, null);
				if (y is Coroutine child)
				{
					if (child.m_Finished) continue;
					(child.m_Waiters ??= new List<Coroutine>()).Add(c);
				}
				c.m_Wait = y;
				c.m_Frame = Time.frameCount;
				if (y is WaitForSeconds w) c.m_ResumeAt = Time.time + w.m_Seconds;
				return;
			}
		}
		static void Finish(Coroutine c)
		{
			c.m_Done = c.m_Finished = true;
			Coroutines.Remove(c);
			if (c.m_Waiters != null) foreach (Coroutine w in c.m_Waiters) if (!w.m_Done && w.m_Wait == c) Run(w);
		}
		/// Resumes the coroutines whose wait is over (yields of an earlier frame); endOfFrame: those on WaitForEndOfFrame.
		static void StepCoroutines(bool endOfFrame)
		{
			foreach (Coroutine c in Coroutines.ToArray())
			{
				if (c.m_Done || (endOfFrame ? !(c.m_Wait is WaitForEndOfFrame) : c.m_Frame >= Time.frameCount)) continue;
				object w = c.m_Wait;
				bool ready = endOfFrame || (w is WaitForSeconds ? Time.time >= c.m_ResumeAt : w is AsyncOperation op ? op.isDone : !(w is Coroutine || w is WaitForEndOfFrame));
				if (ready) Run(c);
			}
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
		static void RunInvokes()
		{
			foreach (InvokeRequest i in Invokes.ToArray())
			{
				if (i.time > Time.time || !Invokes.Contains(i)) continue;
				if (i.repeatRate > 0 && i.target != null) i.time += i.repeatRate; else Invokes.Remove(i);
				if (i.target != null) Call(i.target, i.methodName);
			}
		}

		internal static void ScheduleDestroy(Object obj, float delay)
		{
			if (PendingDestroys.Any(d => ReferenceEquals(d.target, obj) && d.time <= Time.time + delay)) return;
			PendingDestroys.Add(new DestroyRequest { target = obj, time = Time.time + Math.Max(0f, delay) });
		}

		/// Destroys at once: OnDisable then OnDestroy (for what was awake), then the GameObject with its children and
		/// components, or a single component or asset.
		internal static void DestroyNow(Object obj)
		{
			if (obj.m_Destroyed || !s_Sending.Add((obj, "OnDestroy"))) return;
			try
			{
				if (obj is GameObject go)
				{
					if (go.m_Active && !go.isAsset) { go.m_Active = false; SyncTree(go); }
					foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true)) if (mb.m_Awoken) Call(mb, "OnDestroy");
					Kill(go);
					Transform p = go.m_Transform.m_Parent;
					p?.m_Children.Remove(go.m_Transform);
					go.m_Transform.m_Parent = null;
					ChildrenChanged(p);
				}
				else if (obj is Transform)
					Debug.LogError("Destroying the transform component is not allowed; destroy the GameObject instead.");
				else if (obj is Component c)
				{
					if (c is MonoBehaviour mb)
					{
						if (mb.m_EnableSent) { mb.m_EnableSent = false; Call(mb, "OnDisable"); }
						if (mb.m_Awoken) Call(mb, "OnDestroy");
					}
					Destroyed(c);
					c.m_GameObject?.m_Components.Remove(c);
				}
				else
				{
					if (obj is ScriptableObject so) { Call(so, "OnDisable"); Call(so, "OnDestroy"); lock (ScriptableObject.s_All) ScriptableObject.s_All.Remove(so); }
					obj.m_Destroyed = true;
				}
			}
			finally { s_Sending.Remove((obj, "OnDestroy")); }
		}
		static void Kill(GameObject go)
		{
			foreach (Transform ch in go.m_Transform.m_Children.ToArray()) Kill(ch.m_GameObject);
			foreach (Component c in go.m_Components) Destroyed(c);
			go.m_Destroyed = true;
			lock (GameObject.s_All) GameObject.s_All.Remove(go.GetInstanceID());
		}
		static void Destroyed(Component c)
		{
			c.m_Destroyed = true;
			if (c is MonoBehaviour mb) { StopAllCoroutines(mb); CancelInvoke(mb, null); }
		}

		/// One frame, in Unity's order: posted work, Start, Update, Invoke, coroutines, tweens, LateUpdate, canvas
		/// rebuilds, end-of-frame coroutines, then the destructions that are due.
		internal static void Frame()
		{
			EnsureContext();
			Time.Tick();
			ConsoleKeyboard.Poll();
			DrainPosted();
			for (bool started = true; started;)
			{
				started = false;
				foreach (MonoBehaviour mb in Behaviours.ToArray())
					if (!mb.m_Started && mb.m_Awoken && mb.isActiveAndEnabled)
					{
						mb.m_Started = started = true;
						if (Call(mb, "Start") is IEnumerator routine) StartCoroutine(mb, routine, "Start");
					}
			}
			ForEachStarted("Update");
			RunInvokes();
			StepCoroutines(false);
			DG.Tweening.Core.TweenManager.Step(Time.deltaTime, Time.unscaledDeltaTime);
			ForEachStarted("LateUpdate");
			Canvas.ForceUpdateCanvases();
			StepCoroutines(true);
			foreach (DestroyRequest d in PendingDestroys.ToArray())
				if (d.time <= Time.time) { PendingDestroys.Remove(d); DestroyNow(d.target); }
			Behaviours.RemoveAll(b => b.m_Destroyed);
		}
		static void ForEachStarted(string message)
		{
			foreach (MonoBehaviour mb in Behaviours.ToArray())
				if (mb.m_Started && mb.isActiveAndEnabled && FindMethod(mb.GetType(), message) != null) Call(mb, message);
		}
		/// Destroys every object and asset with their messages, and clears the loop's lists.
		internal static void Reset()
		{
			foreach (GameObject go in GameObject.s_All.Values.ToArray()) if (go.m_Transform.m_Parent == null) DestroyNow(go);
			foreach (ScriptableObject so in ScriptableObject.s_All.ToArray()) DestroyNow(so);
			lock (s_Posted) s_Posted.Clear();
			Coroutines.Clear(); Invokes.Clear(); PendingDestroys.Clear(); Behaviours.Clear();
			DG.Tweening.Core.TweenManager.s_Tweens.Clear();
			s_QuitRequested = false;
			Time.timeScale = 1f;
			Application.targetFrameRate = -1;
		}
		/// OnApplicationFocus / OnApplicationPause to every active and enabled behaviour.
		internal static void SendToAll(string message, bool value)
		{
			foreach (MonoBehaviour mb in Behaviours.ToArray()) if (mb.m_Awoken && mb.isActiveAndEnabled) Call(mb, message, value);
		}
	}
}
