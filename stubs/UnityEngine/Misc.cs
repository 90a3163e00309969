// Stand-in for Unity's Debug, Input (a device whose keys the host sets), Screen, the scene
// namespace and TextMeshPro's text.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public static class Debug
	{
		/// <summary>Everything logged, in order; the host may read it back.</summary>
		public static readonly List<string> Lines = new();
		private static void Write(string level, object message)
		{
			string line = $"[{level}] {message}";
			Lines.Add(line);
			Console.WriteLine(line);
		}
		public static void Log(object message) => Write("Info", message);
		public static void LogWarning(object message) => Write("Warning", message);
		public static void LogError(object message) => Write("Error", message);
		public static void LogException(Exception exception) => Write("Exception", exception);
	}

	public enum KeyCode
	{
		None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
		Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
		F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
		RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
		Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4,
	}

	/// <summary>An input device: the host presses and releases keys; a key pressed this frame is "down".</summary>
	public static class Input
	{
		private static readonly HashSet<KeyCode> s_held = new();
		private static readonly HashSet<KeyCode> s_down = new();

		public static void SetKey(KeyCode key, bool pressed)
		{
			if (pressed && s_held.Add(key)) s_down.Add(key);
			if (!pressed) s_held.Remove(key);
		}
		public static bool GetKey(KeyCode key) => s_held.Contains(key);
		public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
		internal static void EndFrame() => s_down.Clear();
		internal static void Clear() { s_held.Clear(); EndFrame(); }
	}

	public static class Screen
	{
		public static int width { get; set; } = 1920;
		public static int height { get; set; } = 1080;
	}
}

namespace UnityEngine.SceneManagement
{
	/// <summary>The mod imports this namespace and calls nothing of it.</summary>
	public struct Scene
	{
	}
}

namespace TMPro
{
	/// <summary>Stand-in for TextMeshPro's text: the string and its auto-size bounds.</summary>
	public class TMP_Text : UnityEngine.MonoBehaviour
	{
		public string text { get; set; } = "";
		public float fontSize { get; set; } = 20f;
		public float fontSizeMin { get; set; }
		public float fontSizeMax { get; set; }
		public UnityEngine.Color color { get; set; } = UnityEngine.Color.white;
	}

	public class TextMeshProUGUI : TMP_Text { }
}
