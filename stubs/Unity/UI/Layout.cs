// Stand-in for the UnityEngine.UI layout system (Unity uGUI package): the ILayout* interfaces, LayoutElement,
// LayoutGroup, Horizontal/Vertical/Grid layout groups, LayoutRebuilder, LayoutUtility and CanvasUpdateRegistry.
// Plain: groups stack their children from the top-left corner (child alignment is not applied); a rebuild computes
// sizes children first, then places them parents first, as Unity does; marked rebuilds run when the canvases update;
// a scroll view's content filled by a group takes the group's preferred size (its prefab's content size fitter).
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	/// <summary>
	/// Property setters, enabling, disabling and child changes call SetDirty, which climbs to the
	/// topmost parent holding a layout group and queues it. The registry rebuilds each queued root
	/// once per canvas render. LayoutUtility resolves each size from the highest-priority enabled
	/// layout element on a rect.
	/// </summary>
	public interface ILayoutElement
	{
		void CalculateLayoutInputHorizontal();
		void CalculateLayoutInputVertical();
		float minWidth { get; }
		float preferredWidth { get; }
		float flexibleWidth { get; }
		float minHeight { get; }
		float preferredHeight { get; }
		float flexibleHeight { get; }
		int layoutPriority { get; }
	}
	public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
	public interface ILayoutGroup : ILayoutController { }
	public interface ILayoutSelfController : ILayoutController { }
	public interface ILayoutIgnorer { bool ignoreLayout { get; } }

	[RequireComponent(typeof(RectTransform))]
	public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
	{
		[SerializeField] private bool m_IgnoreLayout;
		[SerializeField] private float m_MinWidth = -1, m_MinHeight = -1, m_PreferredWidth = -1, m_PreferredHeight = -1, m_FlexibleWidth = -1, m_FlexibleHeight = -1;
		[SerializeField] private int m_LayoutPriority = 1;

		public virtual bool ignoreLayout { get => m_IgnoreLayout; set { m_IgnoreLayout = value; SetDirty(); } }
		public virtual void CalculateLayoutInputHorizontal() { }
		public virtual void CalculateLayoutInputVertical() { }
		public virtual float minWidth { get => m_MinWidth; set { m_MinWidth = value; SetDirty(); } }
		public virtual float minHeight { get => m_MinHeight; set { m_MinHeight = value; SetDirty(); } }
		public virtual float preferredWidth { get => m_PreferredWidth; set { m_PreferredWidth = value; SetDirty(); } }
		public virtual float preferredHeight { get => m_PreferredHeight; set { m_PreferredHeight = value; SetDirty(); } }
		public virtual float flexibleWidth { get => m_FlexibleWidth; set { m_FlexibleWidth = value; SetDirty(); } }
		public virtual float flexibleHeight { get => m_FlexibleHeight; set { m_FlexibleHeight = value; SetDirty(); } }
		public virtual int layoutPriority { get => m_LayoutPriority; set { m_LayoutPriority = value; SetDirty(); } }

		protected override void OnEnable() { base.OnEnable(); SetDirty(); }
		protected override void OnDisable() { SetDirty(); base.OnDisable(); }
		protected void SetDirty() { if (transform is RectTransform rt) LayoutRebuilder.MarkLayoutForRebuild(rt); }
	}

	[DisallowMultipleComponent, RequireComponent(typeof(RectTransform))]
	public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
	{
		[SerializeField] protected RectOffset m_Padding = new RectOffset();
		private readonly Vector2[] _total = new Vector2[3]; // min, preferred, flexible per axis
		[NonSerialized] private readonly List<RectTransform> m_RectChildren = new List<RectTransform>();

		public RectOffset padding { get => m_Padding; set { m_Padding = value; SetDirty(); } }
		protected RectTransform rectTransform => transform as RectTransform;
		protected List<RectTransform> rectChildren => m_RectChildren;

		/// Collects the active children that don't ignore layout.
		public virtual void CalculateLayoutInputHorizontal()
		{
			m_RectChildren.Clear();
			for (int i = 0; i < transform.childCount; i++)
			{
				var rt = transform.GetChild(i) as RectTransform;
				if (rt == null || !rt.gameObject.activeInHierarchy) continue;
				var ig = rt.GetComponent<ILayoutIgnorer>();
				if (ig == null || !ig.ignoreLayout || (ig is Behaviour b && !b.isActiveAndEnabled)) m_RectChildren.Add(rt);
			}
		}
		public abstract void CalculateLayoutInputVertical();
		public abstract void SetLayoutHorizontal();
		public abstract void SetLayoutVertical();
		public virtual float minWidth => _total[0].x;
		public virtual float preferredWidth => _total[1].x;
		public virtual float flexibleWidth => _total[2].x;
		public virtual float minHeight => _total[0].y;
		public virtual float preferredHeight => _total[1].y;
		public virtual float flexibleHeight => _total[2].y;
		public virtual int layoutPriority => 0;

		protected float GetTotalMinSize(int axis) => _total[0][axis];
		protected float GetTotalPreferredSize(int axis) => _total[1][axis];
		protected float GetTotalFlexibleSize(int axis) => _total[2][axis];
		protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
		{
			_total[0][axis] = totalMin; _total[1][axis] = totalPreferred; _total[2][axis] = totalFlexible;
		}
		protected void SetChildAlongAxis(RectTransform rect, int axis, float pos) => SetChildAlongAxis(rect, axis, pos, rect.sizeDelta[axis]);
		protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
		{
			if (rect == null) return;
			rect.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos, size);
		}
		/// <summary>
		/// Marks even while the group is inactive, unlike Unity, which skips inactive groups
		/// outside OnDisable.
		/// </summary>
		protected void SetDirty() { if (rectTransform != null) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
		protected override void OnEnable() { base.OnEnable(); SetDirty(); }
		protected override void OnDisable() { SetDirty(); base.OnDisable(); }
		protected override void OnRectTransformDimensionsChange() { base.OnRectTransformDimensionsChange(); SetDirty(); }
		protected virtual void OnTransformChildrenChanged() { SetDirty(); }
	}

	public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
	{
		[SerializeField] protected float m_Spacing;
		[SerializeField] protected bool m_ChildForceExpandWidth = true, m_ChildForceExpandHeight = true;
		[SerializeField] protected bool m_ChildControlWidth = true, m_ChildControlHeight = true;
		[SerializeField] protected bool m_ReverseArrangement;

		public float spacing { get => m_Spacing; set { m_Spacing = value; SetDirty(); } }

		private void GetChildSizes(RectTransform child, int axis, out float min, out float preferred, out float flexible)
		{
			if (!(axis == 0 ? m_ChildControlWidth : m_ChildControlHeight)) { min = preferred = child.sizeDelta[axis]; flexible = 0; }
			else { min = LayoutUtility.GetMinSize(child, axis); preferred = LayoutUtility.GetPreferredSize(child, axis); flexible = LayoutUtility.GetFlexibleSize(child, axis); }
			if (axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight) flexible = Mathf.Max(flexible, 1);
		}

		/// Sums the children along the stacking axis, takes their largest across it.
		protected void CalcAlongAxis(int axis, bool isVertical)
		{
			float pad = axis == 0 ? padding.horizontal : padding.vertical;
			bool along = isVertical == (axis == 1);
			float min = pad, pref = pad, flex = 0;
			foreach (var child in rectChildren)
			{
				GetChildSizes(child, axis, out float cMin, out float cPref, out float cFlex);
				if (along) { min += cMin + spacing; pref += cPref + spacing; flex += cFlex; }
				else { min = Mathf.Max(cMin + pad, min); pref = Mathf.Max(cPref + pad, pref); flex = Mathf.Max(cFlex, flex); }
			}
			if (along && rectChildren.Count > 0) { min -= spacing; pref -= spacing; }
			SetLayoutInputForAxis(min, Mathf.Max(min, pref), flex, axis);
		}

		protected void SetChildrenAlongAxis(int axis, bool isVertical)
		{
			float size = rectTransform.rect.size[axis];
			bool control = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
			float start = axis == 0 ? padding.left : padding.top;
			if (isVertical != (axis == 1))
			{
				float inner = size - (axis == 0 ? padding.horizontal : padding.vertical);
				foreach (var child in rectChildren)
				{
					GetChildSizes(child, axis, out float cMin, out float cPref, out float cFlex);
					if (control) SetChildAlongAxis(child, axis, start, Mathf.Clamp(inner, cMin, cFlex > 0 ? size : cPref));
					else SetChildAlongAxis(child, axis, start);
				}
				return;
			}
			float pos = start, flexMul = 0, lerp = 0;
			float totalMin = GetTotalMinSize(axis), totalPref = GetTotalPreferredSize(axis);
			if (size > totalPref && GetTotalFlexibleSize(axis) > 0) flexMul = (size - totalPref) / GetTotalFlexibleSize(axis);
			if (totalMin != totalPref) lerp = Mathf.Clamp01((size - totalMin) / (totalPref - totalMin));
			for (int i = 0; i < rectChildren.Count; i++)
			{
				var child = rectChildren[m_ReverseArrangement ? rectChildren.Count - 1 - i : i];
				GetChildSizes(child, axis, out float cMin, out float cPref, out float cFlex);
				float childSize = Mathf.Lerp(cMin, cPref, lerp) + cFlex * flexMul;
				if (control) SetChildAlongAxis(child, axis, pos, childSize);
				else { childSize = child.sizeDelta[axis]; SetChildAlongAxis(child, axis, pos); }
				pos += childSize + spacing;
			}
		}
	}

	public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
	{
		public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, false); }
		public override void CalculateLayoutInputVertical() { CalcAlongAxis(1, false); }
		public override void SetLayoutHorizontal() { SetChildrenAlongAxis(0, false); }
		public override void SetLayoutVertical() { SetChildrenAlongAxis(1, false); }
	}

	public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
	{
		public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, true); }
		public override void CalculateLayoutInputVertical() { CalcAlongAxis(1, true); }
		public override void SetLayoutHorizontal() { SetChildrenAlongAxis(0, true); }
		public override void SetLayoutVertical() { SetChildrenAlongAxis(1, true); }
	}

	public class GridLayoutGroup : LayoutGroup
	{
		public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }
		[SerializeField] protected Vector2 m_CellSize = new Vector2(100, 100);
		[SerializeField] protected Vector2 m_Spacing = Vector2.zero;
		[SerializeField] protected Constraint m_Constraint = Constraint.Flexible;
		[SerializeField] protected int m_ConstraintCount = 2;
		public Vector2 cellSize { get => m_CellSize; set { m_CellSize = value; SetDirty(); } }
		public Vector2 spacing { get => m_Spacing; set { m_Spacing = value; SetDirty(); } }
		public int constraintCount { get => m_ConstraintCount; set { m_ConstraintCount = Mathf.Max(1, value); SetDirty(); } }

		private int Columns()
		{
			int n = Mathf.Max(1, rectChildren.Count);
			if (m_Constraint == Constraint.FixedColumnCount) return m_ConstraintCount;
			if (m_Constraint == Constraint.FixedRowCount) return Mathf.CeilToInt(n / (float)m_ConstraintCount);
			float width = rectTransform.rect.width - padding.horizontal + m_Spacing.x + 0.001f;
			return Mathf.Clamp(Mathf.FloorToInt(width / (m_CellSize.x + m_Spacing.x)), 1, n);
		}
		public override void CalculateLayoutInputHorizontal()
		{
			base.CalculateLayoutInputHorizontal();
			// With the Flexible constraint both the min and the preferred width here span one
			// column, unlike Unity, whose preferred width for Flexible uses the square root of the
			// child count, rounded up, as its column count.
			int cols = m_Constraint == Constraint.Flexible ? 1 : Columns();
			float w = padding.horizontal + (m_CellSize.x + m_Spacing.x) * cols - m_Spacing.x;
			SetLayoutInputForAxis(w, w, -1, 0);
		}
		public override void CalculateLayoutInputVertical()
		{
			int rows = Mathf.CeilToInt(rectChildren.Count / (float)Columns());
			float h = padding.vertical + (m_CellSize.y + m_Spacing.y) * rows - m_Spacing.y;
			SetLayoutInputForAxis(h, h, -1, 1);
		}
		public override void SetLayoutHorizontal() => Place(0);
		public override void SetLayoutVertical() => Place(1);
		/// <summary>
		/// Cells always fill rows from the top-left corner here, and Unity's start corner and start
		/// axis settings have no field in this stub.
		/// </summary>
		private void Place(int axis)
		{
			int cols = Columns();
			for (int i = 0; i < rectChildren.Count; i++)
			{
				int cell = axis == 0 ? i % cols : i / cols;
				SetChildAlongAxis(rectChildren[i], axis, (axis == 0 ? padding.left : padding.top) + (m_CellSize[axis] + m_Spacing[axis]) * cell, m_CellSize[axis]);
			}
		}
	}

	/// Runs the marked layout rebuilds and graphic rebuilds when the canvases update.
	public class CanvasUpdateRegistry
	{
		private static readonly List<RectTransform> s_Layouts = new List<RectTransform>();
		private static readonly List<ICanvasElement> s_Graphics = new List<ICanvasElement>();
		static CanvasUpdateRegistry() { Canvas.willRenderCanvases += PerformUpdate; }

		internal static void MarkLayout(RectTransform root) { if (!s_Layouts.Contains(root)) s_Layouts.Add(root); }
		public static void RegisterCanvasElementForGraphicRebuild(ICanvasElement element) { if (!s_Graphics.Contains(element)) s_Graphics.Add(element); }
		public static void UnRegisterCanvasElementForRebuild(ICanvasElement element) => s_Graphics.Remove(element);

		private static void PerformUpdate()
		{
			// Queued roots rebuild in the order they were marked, whereas Unity first sorts its
			// queue by hierarchy depth.
			var layouts = s_Layouts.ToArray(); s_Layouts.Clear();
			foreach (var rt in layouts) if (rt != null) LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
			var graphics = s_Graphics.ToArray(); s_Graphics.Clear();
			foreach (var g in graphics)
				if (g != null && !g.IsDestroyed()) { g.Rebuild(CanvasUpdate.PreRender); g.GraphicUpdateComplete(); }
		}
	}

	public class LayoutRebuilder
	{
		/// Marks the topmost layout group above the rect (or the rect itself) for a rebuild at the next canvas update.
		public static void MarkLayoutForRebuild(RectTransform rect)
		{
			if (rect == null) return;
			RectTransform root = rect;
			// The climb counts a parent's layout group even when it is disabled, and the rect
			// itself is queued even without a layout component. Unity climbs only through active
			// and enabled groups, and it queues nothing when neither the rect nor a parent group
			// controls layout.
			for (var p = rect.parent as RectTransform; p != null && p.GetComponent<ILayoutGroup>() != null; p = p.parent as RectTransform) root = p;
			CanvasUpdateRegistry.MarkLayout(root);
		}

		/// Sizes children first, then places them parents first, horizontal then vertical.
		public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
		{
			if (layoutRoot == null) return;
			Calc(layoutRoot, e => e.CalculateLayoutInputHorizontal());
			Set(layoutRoot, c => c.SetLayoutHorizontal(), 0);
			Calc(layoutRoot, e => e.CalculateLayoutInputVertical());
			Set(layoutRoot, c => c.SetLayoutVertical(), 1);
		}

		/// A scroll view's content that a layout group fills takes the group's preferred size along the axis the group
		/// stacks on (both for a grid) when the view scrolls that way, as the content size fitter beside the group does in
		/// the app's prefabs.
		private static void FitScrollContent(Transform t, int axis)
		{
			if (!(t is RectTransform rt) || !(t.GetComponent<LayoutGroup>() is LayoutGroup g) || !g.isActiveAndEnabled) return;
			if (g is HorizontalOrVerticalLayoutGroup && (g is VerticalLayoutGroup) != (axis == 1)) return;
			ScrollRect scroll = t.GetComponentInParent<ScrollRect>();
			if (scroll != null && scroll.content == rt && (axis == 0 ? scroll.horizontal : scroll.vertical))
				rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, LayoutUtility.GetPreferredSize(rt, axis));
		}

		private static bool Valid(Component c) => !(c is Behaviour b) || b.isActiveAndEnabled;

		private static void Calc(Transform t, Action<ILayoutElement> action)
		{
			if (!t.gameObject.activeInHierarchy) return;
			for (int i = 0; i < t.childCount; i++) Calc(t.GetChild(i), action);
			foreach (var c in t.GetComponents<Component>()) if (c is ILayoutElement e && Valid(c)) action(e);
		}

		private static void Set(Transform t, Action<ILayoutController> action, int axis)
		{
			if (!t.gameObject.activeInHierarchy) return;
			var comps = t.GetComponents<Component>();
			foreach (var c in comps) if (c is ILayoutSelfController s && Valid(c)) action(s);
			FitScrollContent(t, axis);
			foreach (var c in comps) if (c is ILayoutController s && !(c is ILayoutSelfController) && Valid(c)) action(s);
			for (int i = 0; i < t.childCount; i++) Set(t.GetChild(i), action, axis);
		}
	}

	public static class LayoutUtility
	{
		public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
		public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
		public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);
		public static float GetMinWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.minWidth, 0);
		public static float GetPreferredWidth(RectTransform rect) => Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0), GetLayoutProperty(rect, e => e.preferredWidth, 0));
		public static float GetFlexibleWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleWidth, 0);
		public static float GetMinHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.minHeight, 0);
		public static float GetPreferredHeight(RectTransform rect) => Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0), GetLayoutProperty(rect, e => e.preferredHeight, 0));
		public static float GetFlexibleHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleHeight, 0);
		public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue) => GetLayoutProperty(rect, property, defaultValue, out _);

		/// The value of the highest-priority layout element that sets it (a negative value means unset), the largest on a tie.
		public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue, out ILayoutElement source)
		{
			source = null;
			if (rect == null) return 0;
			float best = defaultValue;
			int bestPriority = int.MinValue;
			foreach (var c in rect.GetComponents<Component>())
			{
				if (!(c is ILayoutElement e) || (c is Behaviour b && !b.isActiveAndEnabled)) continue;
				int priority = e.layoutPriority;
				if (priority < bestPriority) continue;
				float v = property(e);
				if (v < 0) continue;
				if (priority > bestPriority) { best = v; bestPriority = priority; source = e; }
				else if (v > best) { best = v; source = e; }
			}
			return best;
		}
	}
}
