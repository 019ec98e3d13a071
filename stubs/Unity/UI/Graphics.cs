// Stand-in for UnityEngine.UI graphics (Unity uGUI package): Graphic, MaskableGraphic, Image, RawImage, Text,
// VertexHelper, CanvasUpdate/ICanvasElement, CanvasScaler, AspectRatioFitter. No renderer: graphics keep their
// values; a rebuild runs OnPopulateMesh into a VertexHelper.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

	public interface ICanvasElement
	{
		void Rebuild(CanvasUpdate executing);
		Transform transform { get; }
		void LayoutComplete();
		void GraphicUpdateComplete();
		bool IsDestroyed();
	}

	[DisallowMultipleComponent, RequireComponent(typeof(CanvasRenderer))]
	public abstract class Graphic : UIBehaviour, ICanvasElement
	{
		internal static readonly List<Graphic> s_Active = new List<Graphic>();
		private static Material s_DefaultUI;

		[SerializeField] protected Material m_Material;
		[SerializeField] private Color m_Color = Color.white;
		[SerializeField] private bool m_RaycastTarget = true;
		[NonSerialized] private bool m_VertsDirty;

		public virtual Color color { get => m_Color; set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); } }
		public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
		public RectTransform rectTransform => transform as RectTransform;
		public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
		public Canvas canvas => GetComponentInParent<Canvas>();
		/// <summary>
		/// Sibling order under the parent only; uGUI returns the renderer's absolute depth across
		/// the whole canvas.
		/// </summary>
		public int depth => transform.GetSiblingIndex();
		public static Material defaultGraphicMaterial => s_DefaultUI ?? (s_DefaultUI = new Material(Shader.Find("UI/Default")));
		public virtual Material defaultMaterial => defaultGraphicMaterial;
		public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set { m_Material = value; SetMaterialDirty(); } }
		public virtual Material materialForRendering => material;
		public virtual Texture mainTexture => null;

		public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
		public virtual void SetLayoutDirty() { if (rectTransform != null) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
		/// <summary>
		/// Marks and registers even while the graphic is inactive; uGUI returns early when it is
		/// not active.
		/// </summary>
		public virtual void SetVerticesDirty() { m_VertsDirty = true; CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(this); }
		public virtual void SetMaterialDirty() { }

		public virtual void Rebuild(CanvasUpdate update)
		{
			if (update == CanvasUpdate.PreRender && m_VertsDirty) UpdateGeometry();
		}
		public virtual void LayoutComplete() { }
		public virtual void GraphicUpdateComplete() { }

		protected virtual void UpdateGeometry()
		{
			m_VertsDirty = false;
			if (rectTransform == null) return;
			// The built mesh is dropped on dispose: no IMeshModifier such as Shadow or Outline
			// runs and nothing reaches the CanvasRenderer, unlike uGUI.
			using (var vh = new VertexHelper()) OnPopulateMesh(vh);
		}

		/// The default mesh: one quad over the rect in the graphic's colour.
		protected virtual void OnPopulateMesh(VertexHelper vh)
		{
			Rect r = GetPixelAdjustedRect();
			Color32 c = color;
			vh.Clear();
			vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector4(0, 0));
			vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector4(0, 1));
			vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector4(1, 1));
			vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector4(1, 0));
			vh.AddTriangle(0, 1, 2);
			vh.AddTriangle(2, 3, 0);
		}

		/// <summary>
		/// The plain rect, never pixel-snapped; uGUI snaps it on pixel-perfect canvases.
		/// </summary>
		public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : new Rect();
		public virtual void SetNativeSize() { }

		protected override void OnEnable() { base.OnEnable(); if (!s_Active.Contains(this)) s_Active.Add(this); SetAllDirty(); }
		protected override void OnDisable() { s_Active.Remove(this); CanvasUpdateRegistry.UnRegisterCanvasElementForRebuild(this); base.OnDisable(); }
		protected override void OnRectTransformDimensionsChange() { SetVerticesDirty(); }
		protected override void OnDidApplyAnimationProperties() { SetAllDirty(); }
	}

	public abstract class MaskableGraphic : Graphic
	{
		[SerializeField] private bool m_Maskable = true;
		protected override void OnEnable() { base.OnEnable(); }
		protected override void OnDisable() { base.OnDisable(); }
	}

	/// <summary>
	/// Every image type draws the default single quad here, with none of the sliced, tiled, filled
	/// or aspect-kept meshes uGUI builds.
	/// </summary>
	public class Image : MaskableGraphic, ILayoutElement
	{
		public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
		public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }

		[SerializeField] private Sprite m_Sprite;
		[SerializeField] private Type m_Type = Type.Simple;
		[SerializeField] private bool m_PreserveAspect;
		[SerializeField] private FillMethod m_FillMethod = FillMethod.Radial360;
		[SerializeField] private float m_FillAmount = 1f;
		[SerializeField] private bool m_FillClockwise = true;
		[SerializeField] private float m_PixelsPerUnitMultiplier = 1f;

		public Sprite sprite { get => m_Sprite; set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); } }
		public Type type { get => m_Type; set { m_Type = value; SetVerticesDirty(); } }
		public bool preserveAspect { get => m_PreserveAspect; set { m_PreserveAspect = value; SetVerticesDirty(); } }
		public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
		public bool fillClockwise { get => m_FillClockwise; set => m_FillClockwise = value; }
		public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set => m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); }
		public override Texture mainTexture => m_Sprite != null ? m_Sprite.texture : null;
		public override void SetNativeSize()
		{
			if (m_Sprite == null || rectTransform == null) return;
			rectTransform.anchorMax = rectTransform.anchorMin;
			rectTransform.sizeDelta = m_Sprite.rect.size;
		}

		public virtual void CalculateLayoutInputHorizontal() { }
		public virtual void CalculateLayoutInputVertical() { }
		public virtual float minWidth => 0;
		/// <summary>
		/// Only the multiplier divides the sprite size; uGUI also scales by sprite pixels-per-unit
		/// over the canvas reference pixels-per-unit, and its SetNativeSize divides likewise.
		/// </summary>
		public virtual float preferredWidth => m_Sprite == null ? 0 : m_Sprite.rect.width / m_PixelsPerUnitMultiplier;
		public virtual float flexibleWidth => -1;
		public virtual float minHeight => 0;
		public virtual float preferredHeight => m_Sprite == null ? 0 : m_Sprite.rect.height / m_PixelsPerUnitMultiplier;
		public virtual float flexibleHeight => -1;
		public virtual int layoutPriority => 0;
	}

	public class RawImage : MaskableGraphic
	{
		[SerializeField] private Texture m_Texture;
		[SerializeField] private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);
		public Texture texture { get => m_Texture; set { if (m_Texture == value) return; m_Texture = value; SetVerticesDirty(); } }
		public Rect uvRect { get => m_UVRect; set { m_UVRect = value; SetVerticesDirty(); } }
		public override Texture mainTexture => m_Texture;
	}

	public class Text : MaskableGraphic
	{
		[SerializeField] protected string m_Text = string.Empty;
		public virtual string text { get => m_Text; set { value = value ?? string.Empty; if (m_Text == value) return; m_Text = value; SetVerticesDirty(); SetLayoutDirty(); } }
		public int fontSize { get; set; } = 14;
	}

	/// Collects the vertices and triangles a graphic builds.
	public class VertexHelper : IDisposable
	{
		private readonly List<UIVertex> _verts = new List<UIVertex>();
		private readonly List<int> _indices = new List<int>();
		public VertexHelper() { }
		/// <summary>
		/// The mesh argument is ignored and the helper starts empty; uGUI loads that mesh's
		/// vertices and triangles.
		/// </summary>
		public VertexHelper(Mesh m) { }
		public int currentVertCount => _verts.Count;
		public void Clear() { _verts.Clear(); _indices.Clear(); }
		public void AddVert(UIVertex v) => _verts.Add(v);
		public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => _verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
		public void AddTriangle(int idx0, int idx1, int idx2) { _indices.Add(idx0); _indices.Add(idx1); _indices.Add(idx2); }
		public void Dispose() { Clear(); }
	}

	/// <summary>
	/// Settings only: the canvas scale factor is never changed, while uGUI sets it each update from
	/// these values.
	/// </summary>
	[RequireComponent(typeof(Canvas)), DisallowMultipleComponent]
	public class CanvasScaler : UIBehaviour
	{
		public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
		public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
		[SerializeField] private ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
		[SerializeField] private Vector2 m_ReferenceResolution = new Vector2(800, 600);
		[SerializeField] private ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
		[SerializeField] private float m_MatchWidthOrHeight;
		public ScaleMode uiScaleMode { get => m_UiScaleMode; set => m_UiScaleMode = value; }
		public Vector2 referenceResolution { get => m_ReferenceResolution; set => m_ReferenceResolution = value; }
		public ScreenMatchMode screenMatchMode { get => m_ScreenMatchMode; set => m_ScreenMatchMode = value; }
		public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set => m_MatchWidthOrHeight = value; }
	}

	[RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
	public class AspectRatioFitter : UIBehaviour, ILayoutSelfController
	{
		public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
		[SerializeField] private AspectMode m_AspectMode = AspectMode.None;
		[SerializeField] private float m_AspectRatio = 1;
		public float aspectRatio { get => m_AspectRatio; set { m_AspectRatio = value; SetDirty(); } }
		protected override void OnEnable() { base.OnEnable(); SetDirty(); }
		protected override void OnRectTransformDimensionsChange() { UpdateRect(); }
		protected void SetDirty() { UpdateRect(); }
		public virtual void SetLayoutHorizontal() { }
		public virtual void SetLayoutVertical() { }

		/// Sizes the rect to the ratio as the mode says.
		private void UpdateRect()
		{
			var rt = transform as RectTransform;
			if (rt == null || !IsActive() || m_AspectRatio <= 0) return;
			Rect r = rt.rect;
			Vector2 parent = rt.parent is RectTransform p ? p.rect.size : r.size;
			switch (m_AspectMode)
			{
				case AspectMode.WidthControlsHeight: rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, r.width / m_AspectRatio); break;
				case AspectMode.HeightControlsWidth: rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, r.height * m_AspectRatio); break;
				case AspectMode.FitInParent:
				case AspectMode.EnvelopeParent:
					float w = parent.x, h = parent.x / m_AspectRatio;
					if ((h > parent.y) == (m_AspectMode == AspectMode.FitInParent)) { h = parent.y; w = parent.y * m_AspectRatio; }
					rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.anchoredPosition = Vector2.zero;
					rt.sizeDelta = new Vector2(w - parent.x, h - parent.y);
					break;
			}
		}
	}
}
