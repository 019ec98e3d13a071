// Stand-in for UnityEngine.Transform, RectTransform, RectTransformUtility and DrivenRectTransformTracker (Unity engine):
// a real hierarchy (parent, children, sibling order) with local/world transforms; a RectTransform keeps its anchors,
// pivot, anchoredPosition and sizeDelta and computes its rect from them and its parent's rect (no layout engine).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		internal Transform m_Parent;
		internal readonly List<Transform> m_Children = new List<Transform>();
		internal Vector3 m_LocalPosition;
		internal Quaternion m_LocalRotation = Quaternion.identity;
		internal Vector3 m_LocalScale = Vector3.one;

		public bool hasChanged { get; set; }
		public Vector3 localPosition { get => GetLocalPosition(); set { SetLocalPosition(value); hasChanged = true; } }
		internal virtual Vector3 GetLocalPosition() => m_LocalPosition;
		internal virtual void SetLocalPosition(Vector3 value) => m_LocalPosition = value;
		public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value; hasChanged = true; } }
		public Vector3 localScale { get => GetLocalScale(); set { m_LocalScale = value; hasChanged = true; } }
		internal virtual Vector3 GetLocalScale() => m_LocalScale;
		public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				Matrix4x4 local = Matrix4x4.TRS(localPosition, m_LocalRotation, localScale);
				return m_Parent != null ? m_Parent.localToWorldMatrix * local : local;
			}
		}
		public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

		public Vector3 position
		{
			get => m_Parent != null ? m_Parent.localToWorldMatrix.MultiplyPoint3x4(localPosition) : localPosition;
			set => localPosition = m_Parent != null ? m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
		}
		public Quaternion rotation
		{
			get => m_Parent != null ? m_Parent.rotation * m_LocalRotation : m_LocalRotation;
			set => localRotation = m_Parent != null ? Quaternion.Inverse(m_Parent.rotation) * value : value;
		}
		/// <summary>
		/// Multiplies the parent scales axis by axis and ignores rotation. Unity derives lossyScale
		/// from the full world matrix, so the two differ under rotated, non-uniformly scaled
		/// parents.
		/// </summary>
		public Vector3 lossyScale => m_Parent != null ? Vector3.Scale(m_Parent.lossyScale, localScale) : localScale;

		public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
		public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
		public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);

		public void Rotate(Vector3 axis, float angle) => localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);

		public Transform parent { get => m_Parent; set => SetParent(value, true); }
		public Transform root { get { Transform t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
		public int childCount => m_Children.Count;
		public Transform GetChild(int index)
		{
			if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
			return m_Children[index];
		}
		public void SetParent(Transform p) => SetParent(p, true);
		public void SetParent(Transform p, bool worldPositionStays)
		{
			if (p == this) return;
			for (Transform t = p; t != null; t = t.m_Parent) if (t == this) { Debug.LogError("Cannot set the parent to a child of itself"); return; }
			Transform old = m_Parent;
			if (old == p && (object)p != null) return;
			bool wasActive = m_GameObject != null && m_GameObject.activeInHierarchy;
			Vector3 wp = Vector3.zero, ws = Vector3.one; Quaternion wr = Quaternion.identity;
			if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
			EngineLoop.BeforeParentChanged(this);
			old?.m_Children.Remove(this);
			m_Parent = (object)p == null || p.m_Destroyed ? null : p;
			m_Parent?.m_Children.Add(this);
			if (worldPositionStays)
			{
				rotation = wr;
				Vector3 ps = m_Parent != null ? m_Parent.lossyScale : Vector3.one;
				m_LocalScale = new Vector3(ps.x != 0 ? ws.x / ps.x : ws.x, ps.y != 0 ? ws.y / ps.y : ws.y, ps.z != 0 ? ws.z / ps.z : ws.z);
				position = wp;
			}
			EngineLoop.ParentChanged(this, old, wasActive);
		}
		/// <summary>
		/// A root transform always gives 0 in this stub, unlike Unity, which gives its index among
		/// the scene's root objects.
		/// </summary>
		public int GetSiblingIndex() => m_Parent != null ? m_Parent.m_Children.IndexOf(this) : 0;
		public void SetSiblingIndex(int index)
		{
			// A root transform is left where it is in this stub, unlike Unity, which reorders it
			// among the scene's root objects.
			if (m_Parent == null) return;
			List<Transform> l = m_Parent.m_Children;
			l.Remove(this);
			l.Insert(Mathf.Clamp(index, 0, l.Count), this);
			EngineLoop.ChildrenChanged(m_Parent);
		}
		public void SetAsFirstSibling() => SetSiblingIndex(0);
		public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
		public Transform Find(string n)
		{
			Transform t = this;
			foreach (string part in n.Split('/'))
			{
				if (part.Length == 0) continue;
				if (part == "..") { t = t.m_Parent; if (t == null) return null; continue; }
				Transform next = null;
				foreach (Transform c in t.m_Children) if (!c.m_Destroyed && c.name == part) { next = c; break; }
				if (next == null) return null;
				t = next;
			}
			return t;
		}
		public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.m_Parent) if (t == p) return true; return false; }
		/// <summary>
		/// Enumerates a copy of the child list taken when the loop starts, so children detached or
		/// added during a foreach do not change what is visited. Unity's enumerator reads children
		/// by index as it goes.
		/// </summary>
		public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
	}

	public enum DrivenTransformProperties
	{
		None = 0, All = -1, AnchoredPositionX = 2, AnchoredPositionY = 4, AnchoredPositionZ = 8, Rotation = 16, ScaleX = 32, ScaleY = 64, ScaleZ = 128,
		AnchorMinX = 256, AnchorMinY = 512, AnchorMaxX = 1024, AnchorMaxY = 2048, SizeDeltaX = 4096, SizeDeltaY = 8192, PivotX = 16384, PivotY = 32768,
		AnchoredPosition = 6, AnchoredPosition3D = 14, Scale = 224, AnchorMin = 768, AnchorMax = 3072, Anchors = 3840, SizeDelta = 12288, Pivot = 49152
	}

	/// Records which properties an object drives (editor bookkeeping only in Unity).
	public struct DrivenRectTransformTracker
	{
		public void Add(Object driver, RectTransform rectTransform, DrivenTransformProperties drivenProperties) { }
		public void Clear() { }
	}

	public sealed class RectTransform : Transform
	{
		public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
		public enum Axis { Horizontal = 0, Vertical = 1 }
		public delegate void ReapplyDrivenProperties(RectTransform driven);
		public static event ReapplyDrivenProperties reapplyDrivenProperties;

		Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
		Vector2 m_AnchoredPosition, m_SizeDelta = new Vector2(100, 100), m_Pivot = new Vector2(0.5f, 0.5f);

		public RectTransform() { }

		public Vector2 anchorMin { get => m_AnchorMin; set => Set(ref m_AnchorMin, value, true); }
		public Vector2 anchorMax { get => m_AnchorMax; set => Set(ref m_AnchorMax, value, true); }
		public Vector2 anchoredPosition { get => m_AnchoredPosition; set => Set(ref m_AnchoredPosition, value, false); }
		public Vector2 sizeDelta { get => ScreenCanvas is Canvas c ? ScreenSize(c) : m_SizeDelta; set => Set(ref m_SizeDelta, value, true); }
		public Vector2 pivot { get => m_Pivot; set => Set(ref m_Pivot, value, true); }
		public Vector3 anchoredPosition3D
		{
			get => new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, m_LocalPosition.z);
			set { m_LocalPosition.z = value.z; anchoredPosition = value; }
		}
		public Vector2 offsetMin
		{
			get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
			set
			{
				Vector2 offset = value - offsetMin;
				sizeDelta -= offset;
				anchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
			}
		}
		public Vector2 offsetMax
		{
			get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
			set
			{
				Vector2 offset = value - offsetMax;
				sizeDelta += offset;
				anchoredPosition += Vector2.Scale(offset, m_Pivot);
			}
		}
		void Set(ref Vector2 field, Vector2 value, bool dimensions)
		{
			if (field.Equals(value)) return;
			field = value;
			hasChanged = true;
			if (dimensions) EngineLoop.RectTransformDimensionsChanged(this);
		}

		/// A root canvas (no canvas above it) in a screen-space mode covers the screen: centred on it, sized to it over its scale factor.
		Canvas ScreenCanvas => m_GameObject != null && m_GameObject.GetComponent<Canvas>() is Canvas c && c.renderMode != RenderMode.WorldSpace && (m_Parent == null || m_Parent.GetComponentInParent<Canvas>(true) == null) ? c : null;
		static Vector2 ScreenSize(Canvas c) { float s = c.scaleFactor > 0 ? c.scaleFactor : 1f; return new Vector2(Screen.width / s, Screen.height / s); }
		internal override Vector3 GetLocalScale() { Canvas c = ScreenCanvas; return c != null ? Vector3.one * (c.scaleFactor > 0 ? c.scaleFactor : 1f) : m_LocalScale; }

		Rect ParentRect => m_Parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
		Vector2 AnchorReference
		{
			get
			{
				Rect pr = ParentRect;
				return pr.min + Vector2.Scale(pr.size, m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot));
			}
		}
		public Rect rect
		{
			get
			{
				Vector2 size = ScreenCanvas is Canvas c ? ScreenSize(c) : Vector2.Scale(ParentRect.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
				return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
			}
		}
		internal override Vector3 GetLocalPosition()
		{
			if (ScreenCanvas != null) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
			Vector2 p = AnchorReference + m_AnchoredPosition;
			return new Vector3(p.x, p.y, m_LocalPosition.z);
		}
		internal override void SetLocalPosition(Vector3 value) { m_LocalPosition.z = value.z; anchoredPosition = (Vector2)value - AnchorReference; }

		public void SetSizeWithCurrentAnchors(Axis axis, float size)
		{
			int i = (int)axis;
			Vector2 sd = m_SizeDelta;
			sd[i] = size - ParentRect.size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
			sizeDelta = sd;
		}
		public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
		{
			int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
			bool end = edge == Edge.Top || edge == Edge.Right;
			float a = end ? 1 : 0;
			Vector2 amin = m_AnchorMin, amax = m_AnchorMax, sd = m_SizeDelta, ap = m_AnchoredPosition;
			amin[axis] = a; amax[axis] = a; sd[axis] = size;
			ap[axis] = end ? -inset - size * (1 - m_Pivot[axis]) : inset + size * m_Pivot[axis];
			anchorMin = amin; anchorMax = amax; sizeDelta = sd; anchoredPosition = ap;
		}
		public void GetLocalCorners(Vector3[] fourCornersArray)
		{
			if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements."); return; }
			Rect r = rect;
			fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0);
			fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0);
			fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0);
			fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0);
		}
		public void GetWorldCorners(Vector3[] fourCornersArray)
		{
			if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements."); return; }
			GetLocalCorners(fourCornersArray);
			Matrix4x4 m = localToWorldMatrix;
			for (int i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
		}
		internal static void SendReapplyDrivenProperties(RectTransform driven) => reapplyDrivenProperties?.Invoke(driven);
	}

	public static class RectTransformUtility
	{
		public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
		public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
		{
			worldPoint = Vector3.zero;
			Ray ray = ScreenPointToRay(cam, screenPoint);
			Vector3 n = rect.rotation * Vector3.back, p0 = rect.position;
			float denom = Vector3.Dot(ray.direction, n);
			if (Math.Abs(denom) < 1e-6f) return false;
			float dist = Vector3.Dot(p0 - ray.origin, n) / denom;
			worldPoint = ray.GetPoint(dist);
			return true;
		}
		public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
		{
			localPoint = Vector2.zero;
			if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 wp)) return false;
			localPoint = rect.InverseTransformPoint(wp);
			return true;
		}
		public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
			=> ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 lp) && rect.rect.Contains(lp);
		public static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
			=> cam != null ? cam.ScreenPointToRay(screenPos) : new Ray(new Vector3(screenPos.x, screenPos.y, -100f), Vector3.forward);
		public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
		{
			RectTransform[] rts = child.GetComponentsInChildren<RectTransform>(false);
			if (rts.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
			Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
			Matrix4x4 toLocal = root.worldToLocalMatrix; var corners = new Vector3[4];
			foreach (RectTransform rt in rts)
			{
				rt.GetWorldCorners(corners);
				for (int i = 0; i < 4; i++) { Vector3 p = toLocal.MultiplyPoint3x4(corners[i]); min = Vector3.Min(p, min); max = Vector3.Max(p, max); }
			}
			var b = new Bounds(min, Vector3.zero); b.Encapsulate(max); return b;
		}
	}
}
