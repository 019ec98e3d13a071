// Stand-in for the UnityEngine.UI controls (Unity uGUI package): Selectable, Button, Toggle, ToggleGroup, Slider,
// ScrollRect. They keep their state and fire their events as Unity does; no colour transitions are drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	/// <summary>
	/// Controls here keep only their logical state. Button and Toggle act on left clicks and on
	/// submit, toggles in a ToggleGroup switch each other off through NotifyToggleOn, Slider clamps
	/// and rounds its value, and ScrollRect maps normalized positions to content offsets.
	/// </summary>
	[DisallowMultipleComponent]
	public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
	{
		public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }
		[SerializeField] private Transition m_Transition = Transition.ColorTint;
		[SerializeField] private Graphic m_TargetGraphic;
		[SerializeField] private bool m_Interactable = true;
		private bool _pointerDown, _pointerInside, _selected;

		public Transition transition { get => m_Transition; set => m_Transition = value; }
		public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }
		public Image image { get => m_TargetGraphic as Image; set => m_TargetGraphic = value; }
		public bool interactable { get => m_Interactable; set => m_Interactable = value; }

		/// False when not interactable or when a parent CanvasGroup turns interaction off.
		public virtual bool IsInteractable()
		{
			if (!m_Interactable) return false;
			foreach (var g in GetComponentsInParent<CanvasGroup>())
			{
				if (!g.enabled) continue;
				if (!g.interactable) return false;
				if (g.ignoreParentGroups) break;
			}
			return true;
		}
		protected bool IsPressed() => IsActive() && _pointerDown && _pointerInside;
		public virtual void Select() { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); }
		/// <summary>
		/// Reacts to any mouse button here, unlike Unity, which ignores all but the left button on
		/// pointer down and pointer up.
		/// </summary>
		public virtual void OnPointerDown(PointerEventData eventData)
		{
			if (IsInteractable() && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
			_pointerDown = true;
		}
		public virtual void OnPointerUp(PointerEventData eventData) { _pointerDown = false; }
		public virtual void OnPointerEnter(PointerEventData eventData) { _pointerInside = true; }
		public virtual void OnPointerExit(PointerEventData eventData) { _pointerInside = false; }
		public virtual void OnSelect(BaseEventData eventData) { _selected = true; }
		public virtual void OnDeselect(BaseEventData eventData) { _selected = false; }
		protected override void OnDisable() { _pointerDown = _pointerInside = _selected = false; base.OnDisable(); }
	}

	public class Button : Selectable, IPointerClickHandler, ISubmitHandler
	{
		[Serializable] public class ButtonClickedEvent : UnityEvent { }
		[SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
		public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
		private void Press() { if (IsActive() && IsInteractable()) m_OnClick.Invoke(); }
		public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
		public virtual void OnSubmit(BaseEventData eventData) => Press();
	}

	public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
	{
		public enum ToggleTransition { None = 0, Fade = 1 }
		[Serializable] public class ToggleEvent : UnityEvent<bool> { }
		public Graphic graphic;
		public ToggleEvent onValueChanged = new ToggleEvent();
		// Not serialized here (Unity serializes it): a blank group filled in by a scene loader would stop every
		// toggle from being switched off.
		[NonSerialized] private ToggleGroup m_Group;
		[SerializeField] private bool m_IsOn;

		public ToggleGroup group { get => m_Group; set { SetToggleGroup(value, true); PlayEffect(); } }
		public bool isOn { get => m_IsOn; set => Set(value); }
		public void SetIsOnWithoutNotify(bool value) => Set(value, false);

		private void SetToggleGroup(ToggleGroup newGroup, bool setMemberValue)
		{
			if (m_Group != null) m_Group.UnregisterToggle(this);
			if (setMemberValue) m_Group = newGroup;
			if (newGroup != null && IsActive()) newGroup.RegisterToggle(this);
			if (newGroup != null && m_IsOn && IsActive()) newGroup.NotifyToggleOn(this);
		}

		private void Set(bool value, bool sendCallback = true)
		{
			if (m_IsOn == value) return;
			m_IsOn = value;
			if (m_Group != null && m_Group.isActiveAndEnabled && IsActive())
			{
				if (m_IsOn || (!m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff))
				{
					m_IsOn = true;
					m_Group.NotifyToggleOn(this, sendCallback);
				}
			}
			PlayEffect();
			if (sendCallback) onValueChanged.Invoke(m_IsOn);
		}

		/// <summary>
		/// Sets the checkmark alpha at once, unlike Unity, which cross-fades it when the transition
		/// is Fade; this stub keeps no transition field.
		/// </summary>
		private void PlayEffect() { if (graphic != null) graphic.canvasRenderer.SetAlpha(m_IsOn ? 1f : 0f); }
		private void InternalToggle() { if (IsActive() && IsInteractable()) isOn = !isOn; }
		public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) InternalToggle(); }
		public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();
		protected override void OnEnable() { base.OnEnable(); SetToggleGroup(m_Group, false); PlayEffect(); }
		protected override void OnDisable() { SetToggleGroup(null, false); base.OnDisable(); }
	}

	[DisallowMultipleComponent]
	public class ToggleGroup : UIBehaviour
	{
		[SerializeField] private bool m_AllowSwitchOff;
		protected List<Toggle> m_Toggles = new List<Toggle>();
		public bool allowSwitchOff { get => m_AllowSwitchOff; set => m_AllowSwitchOff = value; }

		protected override void Start() { EnsureValidState(); base.Start(); }
		protected override void OnEnable() { EnsureValidState(); base.OnEnable(); }

		/// Turns every other toggle of the group off.
		public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
		{
			if (!m_Toggles.Contains(toggle)) throw new ArgumentException($"Toggle {toggle} is not part of ToggleGroup {this}");
			foreach (var t in m_Toggles.ToArray())
			{
				if (t == toggle) continue;
				if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false);
			}
		}
		public void UnregisterToggle(Toggle toggle) => m_Toggles.Remove(toggle);
		public void RegisterToggle(Toggle toggle) { if (!m_Toggles.Contains(toggle)) m_Toggles.Add(toggle); }
		public void EnsureValidState()
		{
			if (!m_AllowSwitchOff && !AnyTogglesOn() && m_Toggles.Count != 0) { m_Toggles[0].isOn = true; NotifyToggleOn(m_Toggles[0]); }
			var on = ActiveToggles().ToList();
			if (on.Count > 1) NotifyToggleOn(GetFirstActiveToggle());
		}
		public bool AnyTogglesOn() => m_Toggles.Any(t => t.isOn);
		public IEnumerable<Toggle> ActiveToggles() => m_Toggles.Where(t => t.isOn);
		public Toggle GetFirstActiveToggle() => ActiveToggles().FirstOrDefault();
	}

	/// <summary>
	/// Only code changes the value here, unlike Unity's slider, which also follows pointer drags
	/// and arrow keys and redraws its fill and handle.
	/// </summary>
	public class Slider : Selectable
	{
		public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
		[Serializable] public class SliderEvent : UnityEvent<float> { }
		[SerializeField] private Direction m_Direction = Direction.LeftToRight;
		[SerializeField] private float m_MinValue = 0, m_MaxValue = 1;
		[SerializeField] private bool m_WholeNumbers;
		[SerializeField] protected float m_Value;
		[SerializeField] private SliderEvent m_OnValueChanged = new SliderEvent();

		public Direction direction { get => m_Direction; set => m_Direction = value; }
		public float minValue { get => m_MinValue; set { if (m_MinValue == value) return; m_MinValue = value; Set(m_Value); } }
		public float maxValue { get => m_MaxValue; set { if (m_MaxValue == value) return; m_MaxValue = value; Set(m_Value); } }
		public bool wholeNumbers { get => m_WholeNumbers; set { if (m_WholeNumbers == value) return; m_WholeNumbers = value; Set(m_Value); } }
		public virtual float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value); }
		public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
		public virtual void SetValueWithoutNotify(float input) => Set(input, false);

		private float ClampValue(float input)
		{
			float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
			return m_WholeNumbers ? Mathf.Round(v) : v;
		}
		protected virtual void Set(float input, bool sendCallback = true)
		{
			float newValue = ClampValue(input);
			if (m_Value == newValue) return;
			m_Value = newValue;
			if (sendCallback) m_OnValueChanged.Invoke(newValue);
		}
	}

	/// Normalized positions are kept as values; setting one also moves the content when it is larger than the
	/// viewport, and dragging/scrolling moves the content and updates them. onValueChanged fires in LateUpdate.
	[SelectionBase, DisallowMultipleComponent, RequireComponent(typeof(RectTransform))]
	public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler
	{
		public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
		[Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

		[SerializeField] private RectTransform m_Content;
		[SerializeField] private bool m_Horizontal = true, m_Vertical = true;
		[SerializeField] private MovementType m_MovementType = MovementType.Elastic;
		[SerializeField] private float m_Elasticity = 0.1f;
		[SerializeField] private bool m_Inertia = true;
		[SerializeField] private float m_DecelerationRate = 0.135f;
		[SerializeField] private float m_ScrollSensitivity = 1.0f;
		[SerializeField] private RectTransform m_Viewport;
		[SerializeField] private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
		private Vector2 _normalized = new Vector2(0f, 1f), _velocity, _pointerStart, _contentStart;
		private bool _dragging, _changed;

		public RectTransform content { get => m_Content; set => m_Content = value; }
		public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
		public bool vertical { get => m_Vertical; set => m_Vertical = value; }
		public bool inertia { get => m_Inertia; set => m_Inertia = value; }
		public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
		public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
		public Vector2 velocity { get => _velocity; set => _velocity = value; }
		protected RectTransform viewRect => m_Viewport != null ? m_Viewport : transform as RectTransform;

		public Vector2 normalizedPosition
		{
			// Returns the stored value even when the content fits the viewport, unlike Unity,
			// which computes it from the bounds and then gives 0 or 1.
			get => _normalized;
			set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
		}
		public float horizontalNormalizedPosition { get => _normalized.x; set => SetNormalizedPosition(value, 0); }
		public float verticalNormalizedPosition { get => _normalized.y; set => SetNormalizedPosition(value, 1); }

		/// Content min corner and size, and viewport min corner and size, in viewport space along the axis.
		private bool Bounds(int axis, out float cMin, out float cSize, out float vMin, out float vSize)
		{
			cMin = cSize = vMin = vSize = 0;
			var view = viewRect;
			if (m_Content == null || view == null) return false;
			Rect cr = m_Content.rect, vr = view.rect;
			cMin = view.InverseTransformPoint(m_Content.TransformPoint(new Vector3(cr.xMin, cr.yMin)))[axis];
			cSize = cr.size[axis]; vMin = vr.min[axis]; vSize = vr.size[axis];
			return cSize > vSize;
		}

		protected virtual void SetNormalizedPosition(float value, int axis)
		{
			if (Bounds(axis, out float cMin, out float cSize, out float vMin, out float vSize))
			{
				Vector2 p = m_Content.anchoredPosition;
				p[axis] += vMin - value * (cSize - vSize) - cMin;
				m_Content.anchoredPosition = p;
			}
			_velocity[axis] = 0;
			if (_normalized[axis] == value) return;
			_normalized[axis] = value;
			_changed = true;
		}

		/// Reads the normalized position back from where the content is (when it can scroll).
		private void UpdateNormalizedFromContent()
		{
			for (int axis = 0; axis < 2; axis++)
				if (Bounds(axis, out float cMin, out float cSize, out float vMin, out float vSize))
				{
					float v = (vMin - cMin) / (cSize - vSize);
					if (_normalized[axis] != v) { _normalized[axis] = v; _changed = true; }
				}
		}

		protected virtual void SetContentAnchoredPosition(Vector2 position)
		{
			if (m_Content == null) return;
			if (!m_Horizontal) position.x = m_Content.anchoredPosition.x;
			if (!m_Vertical) position.y = m_Content.anchoredPosition.y;
			// Elastic clamps like Clamped here, unlike Unity, where Elastic content can be pulled
			// past the edges and springs back.
			if (m_MovementType != MovementType.Unrestricted)
				for (int axis = 0; axis < 2; axis++)
				{
					Vector2 cur = m_Content.anchoredPosition;
					Bounds(axis, out float cMin, out float cSize, out float vMin, out float vSize);
					float move = position[axis] - cur[axis], newMin = cMin + move;
					float lo = Mathf.Min(vMin, vMin + vSize - cSize), hi = Mathf.Max(vMin, vMin + vSize - cSize);
					position[axis] = cur[axis] + Mathf.Clamp(newMin, lo, hi) - cMin;
				}
			if (position == m_Content.anchoredPosition) return;
			m_Content.anchoredPosition = position;
			UpdateNormalizedFromContent();
		}

		public virtual void StopMovement() { _velocity = Vector2.zero; }
		public virtual void OnInitializePotentialDrag(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) _velocity = Vector2.zero; }
		public virtual void OnBeginDrag(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null) return;
			_pointerStart = eventData.position;
			_contentStart = m_Content.anchoredPosition;
			_dragging = true;
		}
		public virtual void OnDrag(PointerEventData eventData)
		{
			if (!_dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive()) return;
			// Uses the raw screen-space pointer delta, unlike Unity, which converts the pointer
			// into viewport space, so canvas scaling changes drag speed here.
			SetContentAnchoredPosition(_contentStart + (eventData.position - _pointerStart));
		}
		public virtual void OnEndDrag(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) _dragging = false; }
		public virtual void OnScroll(PointerEventData data)
		{
			if (!IsActive() || m_Content == null) return;
			Vector2 delta = data.scrollDelta;
			delta.y *= -1;
			if (m_Vertical && !m_Horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0; }
			if (m_Horizontal && !m_Vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0; }
			SetContentAnchoredPosition(m_Content.anchoredPosition + delta * m_ScrollSensitivity);
		}
		/// <summary>
		/// Content never coasts after a drag here, unlike Unity, which applies inertia with the
		/// deceleration rate.
		/// </summary>
		protected virtual void LateUpdate()
		{
			if (!_changed) return;
			_changed = false;
			m_OnValueChanged.Invoke(_normalized);
		}
		protected override void OnDisable() { _dragging = false; _velocity = Vector2.zero; base.OnDisable(); }
	}
}
