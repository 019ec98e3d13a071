// Stand-in for the UnityEngine asset types (Unity engine): Texture/Texture2D/RenderTexture with real pixel buffers,
// Sprite, Material (a property bag), Shader, Mesh, TextAsset, Graphics/GL/ImageConversion/ScreenCapture.
// No GPU: a Blit resamples pixels on the CPU (a material's shader is not applied).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
	public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
	public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
	public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
	public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, BGRA32 = 20 }
	public enum SpriteMeshType { FullRect = 0, Tight = 1 }

	public class Texture : Object
	{
		internal int m_Width, m_Height;
		public virtual int width { get => m_Width; set => m_Width = value; }
		public virtual int height { get => m_Height; set => m_Height = value; }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
		public TextureWrapMode wrapMode { get; set; }
		internal virtual Color32[] ReadAll() => new Color32[Math.Max(0, m_Width * m_Height)];

		/// Bilinear sample at normalized coordinates from a pixel buffer laid out bottom row first.
		internal static Color SampleBilinear(Color32[] px, int w, int h, float u, float v)
		{
			if (w <= 0 || h <= 0 || px == null) return Color.clear;
			float x = Mathf.Clamp(u * w - 0.5f, 0, w - 1), y = Mathf.Clamp(v * h - 0.5f, 0, h - 1);
			int x0 = (int)x, y0 = (int)y, x1 = Math.Min(x0 + 1, w - 1), y1 = Math.Min(y0 + 1, h - 1);
			float fx = x - x0, fy = y - y0;
			Color a = Color.LerpUnclamped(px[y0 * w + x0], px[y0 * w + x1], fx), b = Color.LerpUnclamped(px[y1 * w + x0], px[y1 * w + x1], fx);
			return Color.LerpUnclamped(a, b, fy);
		}
		internal static Color32[] Resample(Color32[] src, int sw, int sh, int dw, int dh)
		{
			var dst = new Color32[dw * dh];
			if (sw == dw && sh == dh) { Array.Copy(src, dst, dst.Length); return dst; }
			for (int y = 0; y < dh; y++)
				for (int x = 0; x < dw; x++)
					dst[y * dw + x] = SampleBilinear(src, sw, sh, (x + 0.5f) / dw, (y + 0.5f) / dh);
			return dst;
		}
	}

	public sealed class Texture2D : Texture
	{
		Color32[] m_Pixels;
		bool m_Readable = true;
		public TextureFormat format { get; private set; }
		public bool isReadable => m_Readable;
		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
		{
			m_Width = width; m_Height = height; format = textureFormat;
			m_Pixels = Enumerable.Repeat(new Color32(205, 205, 205, 205), Math.Max(0, width * height)).ToArray();
		}
		internal override Color32[] ReadAll() => m_Pixels;
		internal void SetData(int w, int h, Color32[] pixels) { m_Width = w; m_Height = h; m_Pixels = pixels; }

		/// <summary>
		/// The pixels stay readable after Apply(…, true) in this stub, because isReadable is not
		/// checked here or by the other pixel methods; Unity instead throws when a texture that is
		/// not readable is read from the CPU side. Also, coordinates out of range are always
		/// clamped to the edge here, while Unity clamps or repeats them according to wrapMode.
		/// </summary>
		public Color GetPixel(int x, int y)
		{
			if (m_Width == 0 || m_Height == 0) return Color.clear;
			x = Mathf.Clamp(x, 0, m_Width - 1); y = Mathf.Clamp(y, 0, m_Height - 1);
			return m_Pixels[y * m_Width + x];
		}
		public Color GetPixelBilinear(float u, float v) => SampleBilinear(m_Pixels, m_Width, m_Height, u, v);
		public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) m_Pixels[y * m_Width + x] = color; }
		public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
		{
			var r = new Color[blockWidth * blockHeight];
			for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = GetPixel(x + i, y + j);
			return r;
		}
		public void SetPixels(Color[] colors) => SetPixels(0, 0, m_Width, m_Height, colors);
		public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
		{
			if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data provided");
			for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
		}
		public void SetPixels32(Color32[] colors)
		{
			if (colors == null || colors.Length < m_Width * m_Height) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data provided");
			Array.Copy(colors, m_Pixels, m_Pixels.Length);
		}
		public void Apply() => Apply(true, false);
		public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) m_Readable = false; }
		/// Copies pixels of the active RenderTexture (bottom-left origin) into this texture at (destX, destY).
		public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
		{
			RenderTexture rt = RenderTexture.active;
			// With no active render texture, this stub fills the area with opaque black instead of
			// reading the screen as Unity does.
			Color32[] src = rt != null ? rt.ReadAll() : null; int sw = rt != null ? rt.width : Screen.width, sh = rt != null ? rt.height : Screen.height;
			int x0 = (int)source.x, y0 = (int)source.y;
			for (int j = 0; j < (int)source.height; j++)
				for (int i = 0; i < (int)source.width; i++)
				{
					int sx = x0 + i, sy = y0 + j;
					Color32 c = src != null && sx >= 0 && sy >= 0 && sx < sw && sy < sh ? src[sy * sw + sx] : new Color32(0, 0, 0, 255);
					int dx = destX + i, dy = destY + j;
					if (dx >= 0 && dy >= 0 && dx < m_Width && dy < m_Height) m_Pixels[dy * m_Width + dx] = c;
				}
		}
	}

	public class RenderTexture : Texture
	{
		Color32[] m_Pixels;
		public static RenderTexture active { get; set; }
		public RenderTextureFormat format { get; set; }
		public int depth { get; set; }
		public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { m_Width = width; m_Height = height; this.depth = depth; this.format = format; }
		public override int width { get => m_Width; set { m_Width = value; m_Pixels = null; } }
		public override int height { get => m_Height; set { m_Height = value; m_Pixels = null; } }
		internal override Color32[] ReadAll() { if (m_Pixels == null || m_Pixels.Length != m_Width * m_Height) m_Pixels = new Color32[m_Width * m_Height]; return m_Pixels; }
		internal void WriteAll(Color32[] px) { m_Pixels = px; }
		public bool Create() { ReadAll(); return true; }
		public void Release() { m_Pixels = null; }
		public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default);
		public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
		public static void ReleaseTemporary(RenderTexture temp) { temp?.Release(); }
	}

	public sealed class Cubemap : Texture { }

	public sealed class Sprite : Object
	{
		public Texture2D texture { get; private set; }
		public Rect rect { get; private set; }
		public Rect textureRect => rect;
		public Vector2 pivot { get; private set; }
		public float pixelsPerUnit { get; private set; } = 100f;
		public Vector4 border { get; private set; }
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
		{
			if (texture == null) return null;
			return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name };
		}
	}

	public sealed class Shader : Object
	{
		/// <summary>
		/// Any name gives a new Shader in this stub, unlike Unity, which returns null for a shader
		/// it cannot find.
		/// </summary>
		public static Shader Find(string name) => new Shader { name = name };
	}

	/// A material keeps the values set on it; reading an unset float/color gives 0/clear as Unity does for a missing property.
	public class Material : Object
	{
		readonly Dictionary<string, object> m_Props = new Dictionary<string, object>();
		public Shader shader { get; set; }
		public Material(Shader shader) { this.shader = shader; }
		public Material(Material source) { shader = source.shader; name = source.name; renderQueue = source.renderQueue; foreach (var kv in source.m_Props) m_Props[kv.Key] = kv.Value; }
		public int renderQueue { get; set; } = -1;
		public bool HasProperty(string name) => m_Props.ContainsKey(name);
		T Get<T>(string n) => m_Props.TryGetValue(n, out object v) && v is T t ? t : default;
		public void SetFloat(string name, float value) => m_Props[name] = value;
		public float GetFloat(string name) => Get<float>(name);
		public void SetColor(string name, Color value) => m_Props[name] = value;
		public Color GetColor(string name) => Get<Color>(name);
		public void SetTexture(string name, Texture value) => m_Props[name] = value;
	}

	public sealed class Mesh : Object
	{
		Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
		Vector2[] m_Uv = new Vector2[0], m_Uv2 = new Vector2[0];
		Color[] m_Colors = new Color[0];
		int[] m_Triangles = new int[0];
		public Mesh() { }
		public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
		public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
		public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = (Vector2[])(value ?? new Vector2[0]).Clone(); }
		public Vector2[] uv2 { get => (Vector2[])m_Uv2.Clone(); set => m_Uv2 = (Vector2[])(value ?? new Vector2[0]).Clone(); }
		public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])(value ?? new Color[0]).Clone(); }
		public int[] triangles { get => (int[])m_Triangles.Clone(); set => m_Triangles = (int[])(value ?? new int[0]).Clone(); }
		public int vertexCount => m_Vertices.Length;
		public Bounds bounds { get { if (m_Vertices.Length == 0) return new Bounds(); var b = new Bounds(m_Vertices[0], Vector3.zero); foreach (Vector3 v in m_Vertices) b.Encapsulate(v); return b; } }
		public void Clear() => Clear(true);
		public void Clear(bool keepVertexLayout) { m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Uv = new Vector2[0]; m_Uv2 = new Vector2[0]; m_Colors = new Color[0]; m_Triangles = new int[0]; }
		public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
		public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
		public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();
		public void SetColors(List<Color32> inColors) => m_Colors = inColors.Select(c => (Color)c).ToArray();
		/// <summary>
		/// Only UV channels 0 and 1 are kept in this stub; other channels are ignored, while Unity
		/// accepts further UV channels.
		/// </summary>
		public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_Uv = uvs.ToArray(); else if (channel == 1) m_Uv2 = uvs.ToArray(); }
	}

	public class TextAsset : Object
	{
		readonly byte[] m_Bytes;
		public TextAsset(string text) { m_Bytes = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
		internal TextAsset(byte[] bytes) { m_Bytes = bytes ?? new byte[0]; }
		public string text => System.Text.Encoding.UTF8.GetString(m_Bytes).TrimStart('\uFEFF');
		public byte[] bytes => (byte[])m_Bytes.Clone();
		public override string ToString() => text;
	}

	public static class ImageConversion
	{
		/// Decodes PNG/JPEG (and BMP/TGA/GIF first frame) into the texture, resizing it; false if the data is not an image.
		public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
		public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
		{
			if (data == null || data.Length == 0) return false;
			StbImageSharp.ImageResult img;
			try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
			catch (Exception) { return false; }
			if (img == null || img.Width <= 0 || img.Height <= 0) return false;
			var px = new Color32[img.Width * img.Height];
			for (int y = 0; y < img.Height; y++)
			{
				int srcRow = (img.Height - 1 - y) * img.Width * 4; // decoded top row first, Unity's bottom row first
				for (int x = 0; x < img.Width; x++)
				{
					int s = srcRow + x * 4;
					px[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
				}
			}
			tex.SetData(img.Width, img.Height, px);
			tex.Apply(false, markNonReadable);
			return true;
		}
		static byte[] TopDownRgba(Texture2D tex)
		{
			Color32[] px = tex.ReadAll(); int w = tex.width, h = tex.height; var b = new byte[w * h * 4];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					Color32 c = px[(h - 1 - y) * w + x]; int d = (y * w + x) * 4;
					b[d] = c.r; b[d + 1] = c.g; b[d + 2] = c.b; b[d + 3] = c.a;
				}
			return b;
		}
		public static byte[] EncodeToPNG(this Texture2D tex)
		{
			using (var ms = new MemoryStream())
			{
				new StbImageWriteSharp.ImageWriter().WritePng(TopDownRgba(tex), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
				return ms.ToArray();
			}
		}
		public static byte[] EncodeToJPG(this Texture2D tex, int quality)
		{
			using (var ms = new MemoryStream())
			{
				new StbImageWriteSharp.ImageWriter().WriteJpg(TopDownRgba(tex), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, Mathf.Clamp(quality, 1, 100));
				return ms.ToArray();
			}
		}
	}

	public static class Graphics
	{
		/// Copies (resampling) the source pixels into dest, or into the screen target when dest is null.
		public static void Blit(Texture source, RenderTexture dest)
		{
			// A null dest does nothing in this stub, unlike Unity, which blits to the screen.
			if (source == null || dest == null) return;
			dest.WriteAll(Texture.Resample(source.ReadAll(), source.width, source.height, dest.width, dest.height));
		}
		public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
		public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;
		public static void DrawTexture(Rect screenRect, Texture texture)
		{
			RenderTexture rt = RenderTexture.active;
			if (rt == null || texture == null) return;
			Matrix4x4 m = GL.s_Matrix;
			Color32[] dst = rt.ReadAll(), src = texture.ReadAll();
			Matrix4x4 inv = m.inverse;
			for (int y = 0; y < rt.height; y++)
				for (int x = 0; x < rt.width; x++)
				{
					// pixel matrix maps drawing coordinates to pixels (top-left origin as in GL.LoadPixelMatrix(0,1,1,0))
					Vector3 p = inv.MultiplyPoint(new Vector3(x + 0.5f, rt.height - 1 - y + 0.5f, 0));
					float u = (p.x - screenRect.x) / screenRect.width, v = (p.y - screenRect.y) / screenRect.height;
					if (u < 0 || u > 1 || v < 0 || v > 1) continue;
					dst[y * rt.width + x] = Texture.SampleBilinear(src, texture.width, texture.height, u, 1 - v);
				}
		}
	}

	public static class GL
	{
		internal static Matrix4x4 s_Matrix = Matrix4x4.identity;
		static readonly Stack<Matrix4x4> s_Stack = new Stack<Matrix4x4>();
		public static void PushMatrix() => s_Stack.Push(s_Matrix);
		public static void PopMatrix() => s_Matrix = s_Stack.Count > 0 ? s_Stack.Pop() : Matrix4x4.identity;
		/// Maps (left..right, bottom..top) onto the active target's pixels (y down from the top edge).
		public static void LoadPixelMatrix(float left, float right, float bottom, float top)
		{
			RenderTexture rt = RenderTexture.active;
			float w = rt != null ? rt.width : Screen.width, h = rt != null ? rt.height : Screen.height;
			Matrix4x4 m = Matrix4x4.identity;
			m.m00 = w / (right - left); m.m03 = -left * m.m00;
			m.m11 = h / (bottom - top); m.m13 = -top * m.m11;
			s_Matrix = m;
		}
		public static void MultMatrix(Matrix4x4 m) => s_Matrix = s_Matrix * m;
		public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
		{
			RenderTexture rt = RenderTexture.active;
			if (rt == null || !clearColor) return;
			Color32 c = backgroundColor; Color32[] px = rt.ReadAll();
			for (int i = 0; i < px.Length; i++) px[i] = c;
		}
	}

	public static class ScreenCapture
	{
		public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
		/// <summary>
		/// superSize is ignored, and the blank capture is written to disk at once, while Unity
		/// captures the rendered screen at the end of the frame.
		/// </summary>
		public static void CaptureScreenshot(string filename, int superSize)
		{
			string path = Path.IsPathRooted(filename) ? filename : Path.Combine(Application.persistentDataPath, filename);
			File.WriteAllBytes(path, CaptureScreenshotAsTexture().EncodeToPNG());
		}
		/// Nothing is drawn here: a blank screen-sized texture.
		public static Texture2D CaptureScreenshotAsTexture() => CaptureScreenshotAsTexture(1);
		public static Texture2D CaptureScreenshotAsTexture(int superSize)
		{
			var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
			t.SetPixels32(Enumerable.Repeat(new Color32(0, 0, 0, 255), Screen.width * Screen.height).ToArray());
			return t;
		}
	}
}
