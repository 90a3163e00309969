// Stand-in for Unity's immediate-mode GUI. Nothing is rendered: each control drawn in a frame is
// recorded in GUI.Drawn (kind, text, place) for the host to read back, and the host presses a
// button or types into a field as an input device would, before the frame that draws it.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
	public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

	public class Font : Object { }

	public class GUIStyle
	{
		public bool richText;
		public FontStyle fontStyle;
		public int fontSize;
		public TextAnchor alignment;
		public bool wordWrap;
		public GUIStyleState normal = new();
		public GUIStyle() { }
		/// <summary>A style named by a string is the skin's style of that name (only "box" is used).</summary>
		public static implicit operator GUIStyle(string name) => name == "box" ? GUI.skin.box : GUI.skin.label;
		public GUIStyle(GUIStyle other)
		{
			richText = other.richText; fontStyle = other.fontStyle; fontSize = other.fontSize;
			alignment = other.alignment; wordWrap = other.wordWrap; normal = new GUIStyleState { textColor = other.normal.textColor };
		}
	}

	public class GUIStyleState { public Color textColor = Color.white; }

	public class GUISkin
	{
		public GUIStyle label = new();
		public GUIStyle button = new();
		public GUIStyle box = new();
	}

	public sealed class GUILayoutOption
	{
		internal readonly float m_width;
		internal GUILayoutOption(float width) => m_width = width;
	}

	/// <summary>One control drawn this frame.</summary>
	public sealed class GUIDrawn
	{
		public string Kind;
		public string Text;
		public Rect Place;
		public GUIStyle Style;
		public Texture Image;
		public override string ToString() => $"{Kind} '{Text}' at {Place}";
	}

	public static class GUI
	{
		public static GUISkin skin { get; set; } = new();
		public static Color color { get; set; } = Color.white;
		public static readonly List<GUIDrawn> Drawn = new();
		private static readonly List<(string text, int index)> s_pressed = new();
		private static readonly Dictionary<int, string> s_typed = new();
		private static readonly Dictionary<string, int> s_seen = new();
		private static int s_fields;

		/// <summary>Presses the index-th button (or toggle, or grid choice) labelled text in the next frame that draws it.</summary>
		public static void Press(string text, int index = 0) => s_pressed.Add((text, index));
		/// <summary>Types value into the index-th text field drawn in a frame.</summary>
		public static void Type(int fieldIndex, string value) => s_typed[fieldIndex] = value;

		public static void BeginFrame()
		{
			Drawn.Clear();
			s_seen.Clear();
			s_fields = 0;
		}

		internal static bool Pressed(string kind, string text, Rect place)
		{
			Drawn.Add(new GUIDrawn { Kind = kind, Text = text, Place = place });
			s_seen.TryGetValue(text ?? "", out int n);
			s_seen[text ?? ""] = n + 1;
			return s_pressed.Remove((text, n));
		}

		internal static string Field(string value, Rect place)
		{
			Drawn.Add(new GUIDrawn { Kind = "TextField", Text = value, Place = place });
			int index = s_fields++;
			if (!s_typed.Remove(index, out string typed)) return value;
			Drawn[^1].Text = typed;
			return typed;
		}

		public static void Label(Rect position, string text) => Label(position, text, skin.label);
		public static void Label(Rect position, string text, GUIStyle style)
			=> Drawn.Add(new GUIDrawn { Kind = "Label", Text = text, Place = position, Style = style });
		public static void DrawTexture(Rect position, Texture image)
			=> Drawn.Add(new GUIDrawn { Kind = "Texture", Text = image?.name, Place = position, Image = image });
		public static bool Button(Rect position, string text) => Pressed("Button", text, position);
	}

	public static class GUILayout
	{
		private static readonly Rect s_flow = new(0, 0, 0, 0);
		public static GUILayoutOption Width(float width) => new(width);
		public static void Label(string text, params GUILayoutOption[] options) => GUI.Label(s_flow, text);
		public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(s_flow, text, style);
		public static bool Button(string text, params GUILayoutOption[] options) => GUI.Pressed("Button", text, s_flow);
		public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
			=> GUI.Pressed("Toggle", text, s_flow) ? !value : value;
		public static string TextField(string text, params GUILayoutOption[] options) => GUI.Field(text, s_flow);
		public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
		{
			int result = selected;
			for (int i = 0; i < texts.Length; i++)
				if (GUI.Pressed("Grid", texts[i], s_flow)) result = i;
			return result;
		}
		public static void Space(float pixels) { }
		public static void FlexibleSpace() { }
		public static void BeginHorizontal(params GUILayoutOption[] options) { }
		public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
		public static void EndHorizontal() { }
		public static void BeginVertical(params GUILayoutOption[] options) { }
		public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
		public static void EndVertical() { }
	}
}
