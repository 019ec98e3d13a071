// Stand-in for UnityEngine.EventSystems (Unity uGUI package): UIBehaviour, the event data classes,
// the handler interfaces, EventSystem and ExecuteEvents. Plain: handlers are called through
// ExecuteEvents on the components of a GameObject; RaycastAll tests the enabled UI graphics.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
	public abstract class UIBehaviour : MonoBehaviour
	{
		protected virtual void Awake() { }
		protected virtual void OnEnable() { }
		protected virtual void Start() { }
		protected virtual void OnDisable() { }
		protected virtual void OnDestroy() { }
		public virtual bool IsActive() => isActiveAndEnabled;
		protected virtual void OnRectTransformDimensionsChange() { }
		protected virtual void OnBeforeTransformParentChanged() { }
		protected virtual void OnTransformParentChanged() { }
		protected virtual void OnDidApplyAnimationProperties() { }
		protected virtual void OnCanvasGroupChanged() { }
		protected virtual void OnCanvasHierarchyChanged() { }
		public bool IsDestroyed() => this == null;
	}

	public interface IEventSystemHandler { }
	public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
	public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
	public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
	public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
	public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
	public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
	public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
	public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
	public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
	public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
	public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
	public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
	public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

	public abstract class AbstractEventData
	{
		protected bool m_Used;
		public virtual void Reset() { m_Used = false; }
		public virtual void Use() { m_Used = true; }
		public virtual bool used => m_Used;
	}

	public class BaseEventData : AbstractEventData
	{
		private readonly EventSystem _eventSystem;
		public BaseEventData(EventSystem eventSystem) { _eventSystem = eventSystem; }
	}

	public struct RaycastResult
	{
		public GameObject gameObject;
		public float distance;
		public int depth;
		public int index;
		public Vector3 worldPosition;
		public Vector2 screenPosition;
		public bool isValid => gameObject != null;
		public void Clear() { this = default; }
	}

	public class PointerEventData : BaseEventData
	{
		public enum InputButton { Left = 0, Right = 1, Middle = 2 }
		public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
		public GameObject pointerDrag { get; set; }
		public bool eligibleForClick { get; set; }
		public int pointerId { get; set; }
		public Vector2 position { get; set; }
		public Vector2 delta { get; set; }
		public Vector2 pressPosition { get; set; }
		public Vector2 scrollDelta { get; set; }
		public float clickTime { get; set; }
		public bool dragging { get; set; }
		public InputButton button { get; set; }
		/// <summary>
		/// Always null here. In Unity it is the camera of the raycast that started the press, which
		/// is null only for Screen Space Overlay canvases.
		/// </summary>
		public Camera pressEventCamera => null;
	}

	public class EventSystem : UIBehaviour
	{
		private static readonly List<EventSystem> _systems = new List<EventSystem>();
		private GameObject _selected;
		[SerializeField] private int m_DragThreshold = 10;

		public static EventSystem current
		{
			get => _systems.Count > 0 ? _systems[0] : null;
			set { _systems.Remove(value); if (value != null) _systems.Insert(0, value); }
		}
		public int pixelDragThreshold { get => m_DragThreshold; set => m_DragThreshold = value; }
		public GameObject currentSelectedGameObject => _selected;
		public bool alreadySelecting { get; private set; }

		public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

		public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
		{
			// A reentrant call (made from inside a select or deselect handler) returns without a
			// message here, whereas Unity logs an error before returning.
			if (alreadySelecting || selected == _selected) return;
			alreadySelecting = true;
			ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.deselectHandler);
			_selected = selected;
			ExecuteEvents.Execute(_selected, pointer, ExecuteEvents.selectHandler);
			alreadySelecting = false;
		}

		/// Hits every enabled raycast-target graphic whose rectangle holds the position, topmost
		/// (last drawn) first.
		public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
		{
			raycastResults.Clear();
			var all = Graphic.s_Active;
			// Hits are ordered only by walking Graphic.s_Active from last to first. No raycaster
			// components, canvas sorting or CanvasGroup blocking are consulted, unlike Unity,
			// which collects hits from each active raycaster and sorts them by sorting layer,
			// order and depth.
			for (int i = all.Count - 1; i >= 0; i--)
			{
				var g = all[i];
				Vector2 p = eventData.position;
				if (g == null || !g.raycastTarget || !g.isActiveAndEnabled || g.rectTransform == null) continue;
				if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, p, eventData.pressEventCamera)) continue;
				raycastResults.Add(new RaycastResult { gameObject = g.gameObject, index = raycastResults.Count, depth = i, screenPosition = p, worldPosition = new Vector3(p.x, p.y, 0f) });
			}
		}

		/// <summary>
		/// Always false here. Unity answers from the input module's last raycast for that pointer.
		/// </summary>
		public bool IsPointerOverGameObject() => false;
		public bool IsPointerOverGameObject(int pointerId) => false;

		protected override void OnEnable() { base.OnEnable(); _systems.Add(this); }
		protected override void OnDisable() { _systems.Remove(this); base.OnDisable(); }
	}

	public static class ExecuteEvents
	{
		public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

		public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, e) => h.OnPointerDown((PointerEventData)e);
		public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, e) => h.OnPointerUp((PointerEventData)e);
		public static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag { get; } = (h, e) => h.OnInitializePotentialDrag((PointerEventData)e);
		public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, e) => h.OnBeginDrag((PointerEventData)e);
		public static EventFunction<IDragHandler> dragHandler { get; } = (h, e) => h.OnDrag((PointerEventData)e);
		public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, e) => h.OnEndDrag((PointerEventData)e);
		public static EventFunction<IScrollHandler> scrollHandler { get; } = (h, e) => h.OnScroll((PointerEventData)e);
		public static EventFunction<ISelectHandler> selectHandler { get; } = (h, e) => h.OnSelect(e);
		public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, e) => h.OnDeselect(e);

		private static List<T> Handlers<T>(GameObject go) where T : IEventSystemHandler
		{
			var list = new List<T>();
			if (go == null || !go.activeInHierarchy) return list;
			foreach (var c in go.GetComponents<Component>())
				if (c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled)) list.Add(h);
			return list;
		}

		/// Calls the handler on every active component of the target that implements T.
		public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
		{
			var handlers = Handlers<T>(target);
			// An exception thrown by one handler propagates and skips the remaining handlers.
			// Unity's ExecuteEvents catches each handler's exception, logs it and goes on.
			foreach (var h in handlers) functor(h, eventData);
			return handlers.Count > 0;
		}

		public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
		{
			var go = GetEventHandler<T>(root);
			if (go != null) Execute(go, eventData, callbackFunction);
			return go;
		}

		public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler => Handlers<T>(go).Count > 0;

		/// The first GameObject from root upwards that handles T.
		public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
		{
			for (var t = root != null ? root.transform : null; t != null; t = t.parent)
				if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
			return null;
		}
	}
}
