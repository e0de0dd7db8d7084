// Stand-in for TextMeshPro: a plain text layout (each character a quad sized from the font size, words
// wrapped at the rect width) gives preferred sizes, textInfo (characters, words, mesh vertices and
// colours) and word hit-testing. A font asset knows which characters it holds; creating one from an
// OS font name or a font file stands in for loading it and holds every character.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
	public enum TextAlignmentOptions
	{
		TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
		BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100
	}
	public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3 }
	public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
	[Flags] public enum TMP_VertexDataUpdateFlags { None = 0, Vertices = 1, Uv0 = 2, Uv2 = 4, Uv4 = 8, Colors32 = 16, All = 255 }

	public class TMP_Asset : UnityEngine.Object { }

	public sealed class TMP_FontAsset : TMP_Asset
	{
		HashSet<char> characters;
		public Font sourceFontFile { get; private set; }
		public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
		public Texture2D[] atlasTextures { get; } = { new Texture2D(4, 4) };
		public Material material { get; set; } = new Material((Shader)null);
		/// <summary>A font asset holding exactly the given characters (a game's static font).</summary>
		public TMP_FontAsset(string characters, Font source = null) { this.characters = new HashSet<char>(characters); sourceFontFile = source; }
		TMP_FontAsset() { }
		/// <summary>
		/// tryAddCharacter is ignored, and an asset with no character set (one from
		/// CreateFontAsset) reports every character as present, where a real dynamic asset looks
		/// the glyph up in its source font.
		/// </summary>
		public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
			=> characters == null || characters.Contains(character) || (searchFallbacks && fallbackFontAssetTable.Any(f => f && f.HasCharacter(character, true)));
		/// <summary>
		/// Reads no OS font; the asset is only named.
		/// </summary>
		public static TMP_FontAsset CreateFontAsset(string familyName, string styleName, int pointSize = 90)
			=> new TMP_FontAsset { name = familyName + " " + styleName };
		public static TMP_FontAsset CreateFontAsset(Font font) => new TMP_FontAsset { name = font.name, sourceFontFile = font };
	}

	public static class TMP_Settings
	{
		public static TMP_FontAsset defaultFontAsset { get; set; }
	}

	public struct TMP_MeshInfo
	{
		public Vector3[] vertices;
		public Color32[] colors32;
	}
	public struct TMP_CharacterInfo
	{
		public char character;
		public bool isVisible;
		public int materialReferenceIndex, vertexIndex, lineNumber;
	}
	public struct TMP_WordInfo
	{
		public int firstCharacterIndex, lastCharacterIndex, characterCount;
	}
	public sealed class TMP_TextInfo
	{
		public int characterCount, wordCount, lineCount;
		public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
		public TMP_WordInfo[] wordInfo = new TMP_WordInfo[0];
		public TMP_MeshInfo[] meshInfo = { new TMP_MeshInfo { vertices = new Vector3[0], colors32 = new Color32[0] } };
		public TMP_MeshInfo[] CopyMeshInfoVertexData()
			=> meshInfo.Select(m => new TMP_MeshInfo { vertices = (Vector3[])m.vertices.Clone(), colors32 = (Color32[])m.colors32.Clone() }).ToArray();
	}

	public abstract class TMP_Text : MaskableGraphic
	{
		string text_ = "";
		TMP_FontAsset font_;
		float fontSize_ = 36;
		public string text { get => text_; set { if (text_ == (value ?? "")) return; text_ = value ?? ""; Changed(); } }
		public TMP_FontAsset font { get => font_; set { font_ = value; Changed(); } }
		public float fontSize { get => fontSize_; set { fontSize_ = value; Changed(); } }
		public float fontSizeMin { get; set; }
		public float fontSizeMax { get; set; }
		public bool enableAutoSizing { get; set; }
		public bool richText { get; set; } = true;
		public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
		public TextOverflowModes overflowMode { get; set; }
		public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
		public Vector4 margin { get; set; }
		public bool havePropertiesChanged { get; set; } = true;
		public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();
		/// <summary>How many times vertex data was pushed to the mesh.</summary>
		public int VertexUpdates { get; private set; }
		void Changed() { havePropertiesChanged = true; SetVerticesDirty(); }

		/// <summary>
		/// Every character advances half the font size and lines sit 1.2 font sizes apart, instead
		/// of TextMesh Pro's glyph and face metrics; overflowMode and auto-sizing are not applied.
		/// </summary>
		float Advance => fontSize_ * 0.5f;
		float LineHeight => fontSize_ * 1.2f;
		/// <summary>
		/// Strips any text between angle brackets, where TextMesh Pro strips only tags it
		/// recognises and shows the rest as text.
		/// </summary>
		string Plain(string value) => richText ? Regex.Replace(value, "<[^>]*>", "") : value;
		List<string> Lines(string value, float width)
		{
			var lines = new List<string>();
			foreach (string paragraph in Plain(value).Split('\n'))
			{
				if (textWrappingMode == TextWrappingModes.NoWrap || float.IsInfinity(width) || width <= 0) { lines.Add(paragraph); continue; }
				string line = "";
				foreach (string word in paragraph.Split(' '))
				{
					string joined = line.Length == 0 ? word : line + " " + word;
					if (line.Length > 0 && joined.Length * Advance > width) { lines.Add(line); line = word; }
					else line = joined;
				}
				lines.Add(line);
			}
			return lines;
		}
		public Vector2 GetPreferredValues(string value) => GetPreferredValues(value, float.PositiveInfinity, float.PositiveInfinity);
		public Vector2 GetPreferredValues(string value, float width, float height)
		{
			List<string> lines = Lines(value, width - margin.x - margin.z);
			return new Vector2(lines.Max(l => l.Length) * Advance + margin.x + margin.z, lines.Count * LineHeight + margin.y + margin.w);
		}
		public float preferredWidth => GetPreferredValues(text_).x;
		public float preferredHeight => GetPreferredValues(text_, rectTransform.rect.width, float.PositiveInfinity).y;

		public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
		{
			Rect rect = rectTransform.rect;
			List<string> lines = Lines(text_, rect.width - margin.x - margin.z);
			var chars = new List<TMP_CharacterInfo>();
			var words = new List<TMP_WordInfo>();
			var vertices = new List<Vector3>();
			int horizontal = (int)alignment & 0xFF;
			float top = rect.yMax - margin.y;
			for (int l = 0; l < lines.Count; l++)
			{
				string line = lines[l];
				float width = line.Length * Advance, room = rect.width - margin.x - margin.z;
				float x = rect.xMin + margin.x + (horizontal == 2 ? (room - width) / 2 : horizontal == 4 ? room - width : 0);
				float y = top - (l + 1) * LineHeight;
				int wordStart = -1;
				for (int i = 0; i < line.Length; i++)
				{
					bool visible = !char.IsWhiteSpace(line[i]);
					var info = new TMP_CharacterInfo { character = line[i], isVisible = visible, lineNumber = l, vertexIndex = vertices.Count };
					if (visible)
					{
						float left = x + i * Advance;
						vertices.Add(new Vector3(left, y)); vertices.Add(new Vector3(left, y + fontSize_));
						vertices.Add(new Vector3(left + Advance, y + fontSize_)); vertices.Add(new Vector3(left + Advance, y));
						if (wordStart < 0) wordStart = chars.Count;
					}
					else if (wordStart >= 0) { words.Add(new TMP_WordInfo { firstCharacterIndex = wordStart, lastCharacterIndex = chars.Count - 1, characterCount = chars.Count - wordStart }); wordStart = -1; }
					chars.Add(info);
				}
				if (wordStart >= 0) words.Add(new TMP_WordInfo { firstCharacterIndex = wordStart, lastCharacterIndex = chars.Count - 1, characterCount = chars.Count - wordStart });
				chars.Add(new TMP_CharacterInfo { character = '\n', lineNumber = l, vertexIndex = vertices.Count });
			}
			textInfo.characterInfo = chars.ToArray(); textInfo.characterCount = chars.Count;
			textInfo.wordInfo = words.ToArray(); textInfo.wordCount = words.Count;
			textInfo.lineCount = lines.Count;
			textInfo.meshInfo = new[] { new TMP_MeshInfo { vertices = vertices.ToArray(), colors32 = Enumerable.Repeat((Color32)color, vertices.Count).ToArray() } };
			havePropertiesChanged = false;
		}
		/// <summary>
		/// Only counts the call and changes no mesh, unlike TextMesh Pro, which uploads the vertex
		/// data.
		/// </summary>
		public void UpdateVertexData(TMP_VertexDataUpdateFlags flags) => VertexUpdates++;
	}

	public class TextMeshProUGUI : TMP_Text { }

	public class TMP_InputField : Selectable
	{
		public bool isFocused { get; set; }
		public string text { get; set; } = "";
	}

	public static class TMP_TextUtilities
	{
		/// <summary>
		/// camera is ignored and position is taken as a world point, where TextMesh Pro treats it
		/// as a screen point and uses the camera to map it into the rect.
		/// </summary>
		public static int FindIntersectingWord(TMP_Text text, Vector3 position, Camera camera)
		{
			Vector3 local = text.rectTransform.InverseTransformPoint(position);
			TMP_TextInfo info = text.textInfo;
			for (int w = 0; w < info.wordCount; w++)
				for (int c = info.wordInfo[w].firstCharacterIndex; c <= info.wordInfo[w].lastCharacterIndex; c++)
				{
					TMP_CharacterInfo ch = info.characterInfo[c];
					if (!ch.isVisible) continue;
					Vector3[] v = info.meshInfo[ch.materialReferenceIndex].vertices;
					if (local.x >= v[ch.vertexIndex].x && local.x <= v[ch.vertexIndex + 2].x && local.y >= v[ch.vertexIndex].y && local.y <= v[ch.vertexIndex + 2].y) return w;
				}
			return -1;
		}
	}
}
