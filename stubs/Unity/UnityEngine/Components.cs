// Stand-in for the UnityEngine scene components (Unity engine): Canvas, CanvasGroup, CanvasRenderer, Camera, Renderer,
// MeshFilter, colliders, Physics, Animator, UIVertex and the IMGUI bits (GUI, GUIStyle, GUIUtility). No renderer:
// these keep the values set on them; Camera maps screen, viewport and world coordinates (perspective or orthographic).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
	public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

	[RequireComponent(typeof(RectTransform))]
	public sealed class Canvas : Behaviour
	{
		public static event Action willRenderCanvases;
		public RenderMode renderMode { get; set; }
		public Camera worldCamera { get; set; }
		public float scaleFactor { get; set; } = 1f;
		public bool overrideSorting { get; set; }
		public int sortingOrder { get; set; }
		public Canvas rootCanvas { get { Canvas c = this; foreach (Canvas p in GetComponentsInParent<Canvas>(true)) c = p; return c; } }
		public static void ForceUpdateCanvases() => willRenderCanvases?.Invoke();
	}

	/// A change sends OnCanvasGroupChanged to the object and its children.
	public sealed class CanvasGroup : Behaviour
	{
		[SerializeField] float m_Alpha = 1f;
		[SerializeField] bool m_Interactable = true, m_BlocksRaycasts = true;
		public float alpha { get => m_Alpha; set => Set(ref m_Alpha, Mathf.Clamp01(value)); }
		public bool interactable { get => m_Interactable; set => Set(ref m_Interactable, value); }
		public bool blocksRaycasts { get => m_BlocksRaycasts; set => Set(ref m_BlocksRaycasts, value); }
		public bool ignoreParentGroups { get; set; }
		void Set<T>(ref T field, T value) { if (Equals(field, value)) return; field = value; EngineLoop.CanvasGroupChanged(this); }
	}

	public sealed class CanvasRenderer : Component
	{
		float m_Alpha = 1f;
		Color m_Color = Color.white;
		public void SetAlpha(float alpha) => m_Alpha = alpha;
		public float GetAlpha() => m_Alpha;
		public void SetColor(Color color) => m_Color = color;
	}

	public sealed class Camera : Behaviour
	{
		public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera") && c.isActiveAndEnabled);
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0);
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public RenderTexture targetTexture { get; set; }
		public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
		public Rect pixelRect
		{
			get { Rect r = rect; return new Rect(r.x * TargetWidth, r.y * TargetHeight, r.width * TargetWidth, r.height * TargetHeight); }
			set => rect = new Rect(value.x / TargetWidth, value.y / TargetHeight, value.width / TargetWidth, value.height / TargetHeight);
		}
		int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
		int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;
		public int pixelWidth => (int)pixelRect.width;
		public int pixelHeight => (int)pixelRect.height;
		public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

		// View space: the camera looks down its local +z; orthographic projection when orthographic, else perspective.
		float HalfHeightAt(float dist) => orthographic ? orthographicSize : dist * (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 v = transform.InverseTransformPoint(position);
			float hh = HalfHeightAt(v.z), hw = hh * aspect;
			if (hh == 0) return new Vector3(0.5f, 0.5f, v.z);
			return new Vector3(0.5f + v.x / (2 * hw), 0.5f + v.y / (2 * hh), v.z);
		}
		public Vector3 ViewportToWorldPoint(Vector3 position)
		{
			float hh = HalfHeightAt(position.z), hw = hh * aspect;
			return transform.TransformPoint(new Vector3((position.x - 0.5f) * 2 * hw, (position.y - 0.5f) * 2 * hh, position.z));
		}
		public Vector3 WorldToScreenPoint(Vector3 position) { Vector3 v = WorldToViewportPoint(position); Rect r = pixelRect; return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z); }
		public Vector3 ScreenToViewportPoint(Vector3 position) { Rect r = pixelRect; return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z); }
		public Ray ViewportPointToRay(Vector3 position)
		{
			Vector3 near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
			Vector3 far = ViewportToWorldPoint(new Vector3(position.x, position.y, farClipPlane));
			return new Ray(near, far - near);
		}
		public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
	}

	public class Renderer : Component
	{
		[SerializeField] Material[] m_Materials = new Material[0];
		public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set => m_Materials = new[] { value }; }
		public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? new Material[0]).Clone(); }
		/// The first read makes the renderer's own copies of its materials, as Unity does.
		bool m_Instanced;
		public Material[] materials
		{
			get { if (!m_Instanced) { m_Materials = m_Materials.Select(m => m != null ? new Material(m) { name = m.name + " (Instance)" } : null).ToArray(); m_Instanced = true; } return (Material[])m_Materials.Clone(); }
			set { m_Materials = (Material[])(value ?? new Material[0]).Clone(); m_Instanced = true; }
		}
		public Material material { get { Material[] m = materials; return m.Length > 0 ? m[0] : null; } set { m_Materials = new[] { value }; m_Instanced = true; } }
		public virtual Bounds bounds
		{
			get
			{
				MeshFilter mf = GetComponent<MeshFilter>();
				if (mf == null || mf.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
				Bounds lb = mf.sharedMesh.bounds; Vector3 mn = lb.min, mx = lb.max;
				var b = new Bounds(transform.TransformPoint(mn), Vector3.zero);
				for (int i = 1; i < 8; i++) b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
				return b;
			}
		}
	}
	public class MeshRenderer : Renderer { }
	public sealed class MeshFilter : Component
	{
		[SerializeField] Mesh m_Mesh;
		public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
	}

	public class Collider : Component
	{
		public bool enabled { get; set; } = true;
		/// <summary>
		/// Taken from the Renderer's bounds, or a zero-size box at the position when there is none;
		/// Unity's Collider.bounds comes from the collider's own shape.
		/// </summary>
		public Bounds bounds { get { Renderer r = GetComponent<Renderer>(); return r != null ? r.bounds : new Bounds(transform.position, Vector3.zero); } }
		/// <summary>
		/// Tests the ray against that axis-aligned box, so a MeshCollider's sharedMesh is ignored,
		/// unlike Unity, which tests the collider's own shape; since tmin starts at 0, an origin
		/// inside the box hits at distance 0, where Unity reports no hit for that collider.
		/// </summary>
		internal virtual bool Raycast(Ray ray, float maxDistance, out RaycastHit hit)
		{
			hit = default;
			Bounds b = bounds; Vector3 mn = b.min, mx = b.max;
			float tmin = 0, tmax = maxDistance;
			for (int i = 0; i < 3; i++)
			{
				float o = ray.origin[i], d = ray.direction[i];
				if (Math.Abs(d) < 1e-8f) { if (o < mn[i] || o > mx[i]) return false; continue; }
				float t1 = (mn[i] - o) / d, t2 = (mx[i] - o) / d;
				if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
				tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
				if (tmin > tmax) return false;
			}
			hit = new RaycastHit { m_Collider = this, distance = tmin, point = ray.GetPoint(tmin) };
			return true;
		}
	}
	public class MeshCollider : Collider
	{
		public Mesh sharedMesh { get; set; }
	}

	public static class Physics
	{
		/// Ray against the world bounds of every active, enabled collider on the layers of the mask.
		public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask)
		{
			var hits = new List<RaycastHit>();
			foreach (Collider c in Object.FindObjectsOfType<Collider>())
				if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && c.Raycast(ray, maxDistance, out RaycastHit h)) hits.Add(h);
			return hits.ToArray();
		}
	}

	public class RuntimeAnimatorController : Object
	{
		public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
	}
	public sealed class AnimationClip : Object
	{
		public float length { get; set; }
	}

	public struct AnimatorStateInfo
	{
		internal int m_Hash;
		internal float m_Length, m_NormalizedTime, m_Speed, m_SpeedMultiplier;
		public float length => m_Length;
		public float normalizedTime => m_NormalizedTime;
		public float speed => m_Speed;
		public float speedMultiplier => m_SpeedMultiplier;
	}

	/// Keeps the state the code sets (current state, parameters, speed); no animation clips are played here.
	public class Animator : Behaviour
	{
		readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
		readonly Dictionary<int, int> m_Ints = new Dictionary<int, int>();
		readonly Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();
		AnimatorStateInfo m_State;
		public float speed { get; set; } = 1f;
		public RuntimeAnimatorController runtimeAnimatorController { get; set; }
		/// <summary>
		/// A simple string hash in this stub, whose values differ from those of Unity's
		/// Animator.StringToHash.
		/// </summary>
		public static int StringToHash(string name) { unchecked { int h = 17; foreach (char c in name ?? "") h = h * 31 + c; return h; } }
		public void SetFloat(string name, float value) => m_Floats[StringToHash(name)] = value;
		public void Play(string stateName, int layer, float normalizedTime) => Enter(stateName, normalizedTime);
		/// <summary>
		/// Switches at once with no transition and keeps the offset as normalized time; Unity
		/// blends over the duration and takes the offset in seconds.
		/// </summary>
		public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Enter(stateName, fixedTimeOffset);
		void Enter(string stateName, float t)
		{
			AnimationClip clip = runtimeAnimatorController?.animationClips.FirstOrDefault(c => c != null && c.name == stateName);
			m_State = new AnimatorStateInfo { m_Hash = StringToHash(stateName), m_Length = clip != null ? clip.length : 1f, m_NormalizedTime = float.IsNegativeInfinity(t) ? 0f : t, m_Speed = 1f, m_SpeedMultiplier = 1f };
		}
		/// <summary>
		/// The state last set by Play or CrossFadeInFixedTime, whose normalized time never advances
		/// here, unlike Unity.
		/// </summary>
		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => m_State;
		/// <summary>
		/// No next state and no transition in this stub; Unity reports them while a cross-fade
		/// runs.
		/// </summary>
		public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
		public bool IsInTransition(int layerIndex) => false;
	}

	public struct UIVertex
	{
		public Vector3 position;
		public Vector3 normal;
		public Vector4 tangent;
		public Color32 color;
		public Vector4 uv0;
		public Vector4 uv2;
		public static UIVertex simpleVert = new UIVertex { position = Vector3.zero, normal = Vector3.back, tangent = new Vector4(1, 0, 0, -1), color = new Color32(255, 255, 255, 255) };
	}

	public sealed class GUIStyle
	{
		public GUIStyle() { }
	}
	public sealed class GUISkin : ScriptableObject
	{
		public GUIStyle box { get; set; } = new GUIStyle();
	}
	public class GUI
	{
		static GUISkin s_Skin;
		public static GUISkin skin { get => s_Skin ?? (s_Skin = ScriptableObject.CreateInstance<GUISkin>()); set => s_Skin = value; }
		/// <summary>
		/// Draws nothing here, unlike Unity.
		/// </summary>
		public static void Label(Rect position, string text, GUIStyle style) { }
	}
	public class GUIUtility
	{
		/// <summary>
		/// A string held by the process, not the system clipboard that Unity uses.
		/// </summary>
		static string s_Clipboard = "";
		public static string systemCopyBuffer { get => s_Clipboard; set => s_Clipboard = value ?? ""; }
	}
}
