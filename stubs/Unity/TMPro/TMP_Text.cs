// Stand-in for TextMesh Pro text (Unity ugui package, TMPro): TMP_Text, TextMeshProUGUI, TextMeshPro, the text info
// structs, the option enums, TMP_FontAsset and TMP_Settings. No font rendering: sizes and character positions are a
// plain estimate (each character fontSize/2 wide, lines 1.2 fontSize high), rich-text tags are left out of the layout.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
	[Flags] public enum FontStyles { Normal = 0x0, Bold = 0x1, Italic = 0x2, Underline = 0x4, LowerCase = 0x8, UpperCase = 0x10, SmallCaps = 0x20, Strikethrough = 0x40, Superscript = 0x80, Subscript = 0x100, Highlight = 0x200 }
	public enum HorizontalAlignmentOptions { Left = 0x1, Center = 0x2, Right = 0x4, Justified = 0x8, Flush = 0x10, Geometry = 0x20 }
	public enum VerticalAlignmentOptions { Top = 0x100, Middle = 0x200, Bottom = 0x400, Baseline = 0x800, Geometry = 0x1000, Capline = 0x2000 }
	public enum TextAlignmentOptions
	{
		TopLeft = 0x101, Top = 0x102, TopRight = 0x104, TopJustified = 0x108,
		Left = 0x201, Center = 0x202, Right = 0x204, Justified = 0x208,
		BottomLeft = 0x401, Bottom = 0x402, BottomRight = 0x404, BottomJustified = 0x408,
		BaselineLeft = 0x801, Baseline = 0x802, BaselineRight = 0x804,
		MidlineLeft = 0x1001, Midline = 0x1002, MidlineRight = 0x1004,
		CaplineLeft = 0x2001, Capline = 0x2002, CaplineRight = 0x2004,
	}
	public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
	public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

	public struct TMP_CharacterInfo
	{
		public char character;
		public int index;
		public int lineNumber;
		public bool isVisible;
		public int materialReferenceIndex;
		public int vertexIndex;
		public float pointSize;
		public Vector3 bottomLeft, topLeft, topRight, bottomRight;
		public float ascender, descender, baseLine;
	}

	public struct TMP_LineInfo
	{
		public int characterCount;
		public int firstCharacterIndex;
		public int lastCharacterIndex;
		public float lineHeight;
		public float ascender, descender, baseline;
		public float width;
	}

	public struct TMP_MeshInfo
	{
		public Mesh mesh;
		public int vertexCount;
		public Vector3[] vertices;
		public Color32[] colors32;
		public void Clear()
		{
			if (vertices == null) return;
			Array.Clear(vertices, 0, vertices.Length);
			if (mesh != null) mesh.vertices = vertices;
		}
	}

	public class TMP_TextInfo
	{
		public TMP_Text textComponent;
		public int characterCount;
		public int lineCount;
		public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
		public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
		public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[0];
		public TMP_TextInfo() { }
		public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }
		public void ClearAllMeshInfo() { for (int i = 0; i < meshInfo.Length; i++) meshInfo[i].Clear(); }
	}

	public class TMP_Asset : ScriptableObject { }

	public class TMP_FontAsset : TMP_Asset
	{
		/// Every character is taken as present (no glyph tables here).
		public bool HasCharacters(string text, out List<char> missingCharacters) { missingCharacters = new List<char>(); return true; }
		public bool HasCharacters(string text) => true;
	}

	public class TMP_Settings : ScriptableObject
	{
		private static TMP_FontAsset s_DefaultFont;
		/// <summary>
		/// The first read makes an empty font asset held only in memory; TMP instead returns the
		/// default font named in its TMP Settings asset.
		/// </summary>
		public static TMP_FontAsset defaultFontAsset => s_DefaultFont != null ? s_DefaultFont : (s_DefaultFont = CreateInstance<TMP_FontAsset>());
	}

	public abstract class TMP_Text : MaskableGraphic
	{
		/// <summary>
		/// Sprite tags are dropped like the rest, so an inline sprite takes no character slot or
		/// width here, where TMP lays out a glyph for it; text inside noparse still loses its tags
		/// too.
		/// </summary>
		private static readonly Regex s_Tags = new Regex(@"<(/?)(b|i|u|s|br|color|size|sup|sub|indent|line-indent|mark|alpha|font|font-weight|link|align|line-height|noparse|style|voffset|margin|cspace|mspace|pos|space|sprite|lowercase|uppercase|allcaps|smallcaps|nobr|width|rotate|gradient|material|page)(=[^>]*)?( [^>]*)?>", RegexOptions.IgnoreCase);

		[SerializeField] protected string m_text = string.Empty;
		[SerializeField] protected TMP_FontAsset m_fontAsset;
		[SerializeField] protected float m_fontSize = 36;
		[SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
		[SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
		[SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
		[SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
		[SerializeField] protected bool m_enableAutoSizing;
		[SerializeField] protected bool m_enableExtraPadding;
		[SerializeField] protected bool m_isRichText = true;
		[SerializeField] protected int m_maxVisibleCharacters = 99999;
		[SerializeField] protected Vector4 m_margin;
		[SerializeField] protected float m_lineSpacing, m_characterSpacing;
		protected TMP_TextInfo m_textInfo;
		private bool _dirty = true;

		public virtual string text
		{
			get => m_text;
			set { value = value ?? string.Empty; if (m_text == value) return; m_text = value; Changed(); }
		}
		public void SetText(string sourceText) => text = sourceText;
		public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
		public TMP_FontAsset font { get => m_fontAsset; set { m_fontAsset = value; Changed(); } }
		public float fontSize { get => m_fontSize; set { if (m_fontSize == value) return; m_fontSize = value; Changed(); } }
		public FontStyles fontStyle { get => m_fontStyle; set { m_fontStyle = value; Changed(); } }
		public TextAlignmentOptions alignment { get => m_textAlignment; set { m_textAlignment = value; Changed(); } }
		public HorizontalAlignmentOptions horizontalAlignment
		{
			get => (HorizontalAlignmentOptions)((int)m_textAlignment & 0xFF);
			set => alignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF00) | (int)value);
		}
		public TextOverflowModes overflowMode { get => m_overflowMode; set { m_overflowMode = value; Changed(); } }
		public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set { m_TextWrappingMode = value; Changed(); } }
		public bool enableAutoSizing { get => m_enableAutoSizing; set { m_enableAutoSizing = value; Changed(); } }
		public bool extraPadding { get => m_enableExtraPadding; set => m_enableExtraPadding = value; }
		public int maxVisibleCharacters { get => m_maxVisibleCharacters; set { if (m_maxVisibleCharacters == value) return; m_maxVisibleCharacters = value; Changed(); } }
		public virtual Vector4 margin { get => m_margin; set { m_margin = value; Changed(); } }
		public float lineSpacing { get => m_lineSpacing; set { m_lineSpacing = value; Changed(); } }
		public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }
		/// <summary>
		/// Reading textInfo lays the text out again whenever something changed; TMP's getter hands
		/// back the info from the last mesh update without rebuilding.
		/// </summary>
		public TMP_TextInfo textInfo { get { if (m_textInfo == null || _dirty) ForceMeshUpdate(); return m_textInfo; } }
		public virtual Mesh mesh => textInfo.meshInfo.Length > 0 ? textInfo.meshInfo[0].mesh : null;

		private void Changed() { _dirty = true; SetVerticesDirty(); SetLayoutDirty(); }

		/// The text as laid out: rich-text tags removed (when rich text is on), <br> as a line break.
		private string ParsedText(string source)
		{
			if (string.IsNullOrEmpty(source) || !m_isRichText) return source ?? string.Empty;
			return s_Tags.Replace(source, m => m.Groups[2].Value.Equals("br", StringComparison.OrdinalIgnoreCase) ? "\n" : string.Empty);
		}
		private float CharWidth => m_fontSize * (0.5f + m_characterSpacing * 0.01f);
		private float LineHeight => m_fontSize * (1.2f + m_lineSpacing * 0.01f);

		/// Splits the parsed text into lines, wrapping words at the width (no wrapping when width <= 0).
		private List<string> Lines(string parsed, float width)
		{
			var lines = new List<string>();
			bool wrap = width > 0 && (m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace);
			int maxChars = wrap ? Mathf.Max(1, Mathf.FloorToInt(width / CharWidth)) : int.MaxValue;
			foreach (string paragraph in parsed.Split('\n'))
			{
				var line = new StringBuilder();
				foreach (string word in Regex.Split(paragraph, @"(?<= )"))
				{
					// A word longer than a line stays whole on its own line and runs past the
					// width, where TMP breaks it across lines: width 40 at fontSize 20 gives
					// maxChars 4, yet "abcdefgh " stays one 8-character line.
					if (line.Length > 0 && line.Length + word.TrimEnd(' ').Length > maxChars) { lines.Add(line.ToString()); line.Clear(); }
					line.Append(word);
				}
				lines.Add(line.ToString());
			}
			return lines;
		}

		public Vector2 GetPreferredValues() => GetPreferredValues(m_text, 0, 0);
		public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
		public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0, 0);
		public Vector2 GetPreferredValues(string text, float width, float height)
		{
			string parsed = ParsedText(text);
			if (parsed.Length == 0) return Vector2.zero;
			float inner = width > 0 ? width - m_margin.x - m_margin.z : 0;
			int longest = 0;
			var lines = Lines(parsed, inner);
			foreach (string l in lines) longest = Mathf.Max(longest, l.TrimEnd(' ').Length);
			return new Vector2(longest * CharWidth + m_margin.x + m_margin.z, lines.Count * LineHeight + m_margin.y + m_margin.w);
		}

		public virtual float minWidth => 0;
		public virtual float preferredWidth => GetPreferredValues(m_text, 0, 0).x;
		public virtual float flexibleWidth => -1;
		public virtual float minHeight => 0;
		public virtual float preferredHeight => GetPreferredValues(m_text, rectTransform != null ? rectTransform.rect.width : 0, 0).y;
		public virtual float flexibleHeight => -1;
		public virtual int layoutPriority => 0;

		/// Lays the text out in the rect: one entry per character, four vertices each, in one mesh.
		public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
		{
			_dirty = false;
			var info = m_textInfo ?? (m_textInfo = new TMP_TextInfo(this));
			Rect r = rectTransform != null ? rectTransform.rect : new Rect();
			float cw = CharWidth, lh = LineHeight, left = r.xMin + m_margin.x, top = r.yMax - m_margin.y;
			var lines = Lines(ParsedText(m_text), r.width - m_margin.x - m_margin.z);
			var chars = new List<TMP_CharacterInfo>();
			var lineInfo = new TMP_LineInfo[lines.Count];
			for (int ln = 0; ln < lines.Count; ln++)
			{
				float y = top - ln * lh;
				lineInfo[ln] = new TMP_LineInfo { firstCharacterIndex = chars.Count, characterCount = lines[ln].Length, lastCharacterIndex = chars.Count + lines[ln].Length - 1, lineHeight = lh, ascender = y, descender = y - lh, baseline = y - lh * 0.8f, width = lines[ln].Length * cw };
				for (int c = 0; c < lines[ln].Length; c++)
				{
					float x = left + c * cw;
					int i = chars.Count;
					chars.Add(new TMP_CharacterInfo
					{
						character = lines[ln][c], index = i, lineNumber = ln, pointSize = m_fontSize,
						isVisible = !char.IsWhiteSpace(lines[ln][c]) && i < m_maxVisibleCharacters,
						materialReferenceIndex = 0, vertexIndex = i * 4,
						bottomLeft = new Vector3(x, y - lh), topLeft = new Vector3(x, y), topRight = new Vector3(x + cw, y), bottomRight = new Vector3(x + cw, y - lh),
						ascender = y, descender = y - lh, baseLine = y - lh * 0.8f,
					});
				}
			}
			info.characterInfo = chars.ToArray();
			info.characterCount = chars.Count;
			info.lineInfo = lineInfo;
			info.lineCount = lines.Count;
			var verts = new Vector3[chars.Count * 4];
			foreach (var ch in chars) { verts[ch.vertexIndex] = ch.bottomLeft; verts[ch.vertexIndex + 1] = ch.topLeft; verts[ch.vertexIndex + 2] = ch.topRight; verts[ch.vertexIndex + 3] = ch.bottomRight; }
			var mesh = info.meshInfo.Length > 0 && info.meshInfo[0].mesh != null ? info.meshInfo[0].mesh : new Mesh();
			mesh.vertices = verts;
			// Vertex colours stay at default, all zero, where TMP fills them with the text colour,
			// so code that reads or edits colors32 starts from transparent black here.
			info.meshInfo = new[] { new TMP_MeshInfo { mesh = mesh, vertexCount = verts.Length, vertices = verts, colors32 = new Color32[verts.Length] } };
		}

		/// Sets the text and lays it out.
		public TMP_TextInfo GetTextInfo(string text) { this.text = text; ForceMeshUpdate(); return m_textInfo; }
		/// <summary>
		/// Empty here; in TMP this pushes an edited mesh to the renderer, the usual step after
		/// changing textInfo vertices.
		/// </summary>
		public virtual void UpdateGeometry(Mesh mesh, int index) { }
		protected override void UpdateGeometry() { ForceMeshUpdate(); }
		protected override void OnRectTransformDimensionsChange() { _dirty = true; base.OnRectTransformDimensionsChange(); }
	}

	[DisallowMultipleComponent, RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
	public class TextMeshProUGUI : TMP_Text, ILayoutElement
	{
		public void CalculateLayoutInputHorizontal() { }
		public void CalculateLayoutInputVertical() { }
	}

	[DisallowMultipleComponent, RequireComponent(typeof(RectTransform))]
	public class TextMeshPro : TMP_Text, ILayoutElement
	{
		public void CalculateLayoutInputHorizontal() { }
		public void CalculateLayoutInputVertical() { }
	}
}
