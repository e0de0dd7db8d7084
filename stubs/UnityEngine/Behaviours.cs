// Stand-in for UnityEngine's behaviours and engine services: Behaviour/MonoBehaviour messages and
// coroutines (run by Host.Engine's frame loop), Time, Input, Screen, Application, Cursor, IMGUI boxes,
// SystemInfo.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Behaviour : Component
	{
		public bool enabled { get; set; } = true;
		public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
	}

	public class YieldInstruction { }
	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float Seconds;
		public WaitForSeconds(float seconds) { Seconds = seconds; }
	}
	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour Owner;
		internal readonly IEnumerator Routine;
		internal double WaitUntil;
		internal bool Done;
		internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool awoken, started;
		internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
		internal void ResetLifecycle() { awoken = false; started = false; }
		internal void RunAwake()
		{
			if (awoken) return;
			awoken = true;
			Message("Awake");
		}
		internal void RunDestroy() { if (awoken) Message("OnDestroy"); StopAllCoroutines(); }
		static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
		internal static MethodInfo Find(Type type, string name)
		{
			if (messages.TryGetValue((type, name), out MethodInfo found)) return found;
			for (Type t = type; t != null && found == null && t != typeof(MonoBehaviour); t = t.BaseType)
				found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
			return messages[(type, name)] = found;
		}
		internal void Message(string name)
		{
			MethodInfo method = Find(GetType(), name);
			try { method?.Invoke(this, null); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
		}
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			var c = new Coroutine(this, routine);
			Coroutines.Add(c);
			Host.Engine.Step(c);
			return c;
		}
		public void StopCoroutine(Coroutine c) { if (c != null) c.Done = true; }
		public void StopAllCoroutines() { foreach (Coroutine c in Coroutines) if (c.Owner == this) c.Done = true; }
	}

	public static class Debug
	{
		public static void LogException(Exception e) => Console.WriteLine("Exception: " + e);
	}

	public static class Time
	{
		public static double realtimeSinceStartupAsDouble { get; internal set; }
		/// <summary>
		/// Real time since startup, where Unity's Time.time is scaled game time at the start of the
		/// frame.
		/// </summary>
		public static float time => (float)realtimeSinceStartupAsDouble;
		public static float deltaTime { get; internal set; }
		public static int frameCount { get; internal set; }
	}

	public static class Input
	{
		internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>(), Up = new HashSet<KeyCode>();
		public static string inputString { get; internal set; } = "";
		public static Vector3 mousePosition { get; internal set; }
		public static bool GetKey(KeyCode key) => Held.Contains(key);
		public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
		public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
		public static bool GetMouseButton(int button) => Held.Contains(KeyCode.Mouse0 + button);
		public static bool anyKeyDown => Down.Count > 0;
	}

	public static class Screen
	{
		/// <summary>
		/// Settable here and 1920 by 1080 until set, while Unity's Screen.width and height are
		/// read-only and come from the display.
		/// </summary>
		public static int width { get; set; } = 1920;
		public static int height { get; set; } = 1080;
		public static Rect safeArea => new Rect(0, 0, width, height);
	}

	public static class Application
	{
		public static bool isFocused { get; internal set; } = true;
	}

	public enum CursorLockMode { None, Locked, Confined }
	public static class Cursor
	{
		public static CursorLockMode lockState { get; set; }
		public static bool visible { get; set; } = true;
	}

	public static class SystemInfo
	{
		/// <summary>
		/// Always true, whatever the graphics device.
		/// </summary>
		public static bool supportsAsyncGPUReadback => true;
	}

	public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

	public sealed class GUIStyleState { public Color textColor; }
	public sealed class GUIStyle
	{
		public int fontSize;
		public TextAnchor alignment;
		public bool wordWrap, richText;
		public GUIStyleState normal = new GUIStyleState();
		public GUIStyle() { }
		public GUIStyle(GUIStyle other)
		{
			fontSize = other.fontSize; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
			normal = new GUIStyleState { textColor = other.normal.textColor };
		}
	}
	public sealed class GUISkin { public GUIStyle box = new GUIStyle(); }

	public static class GUI
	{
		public static GUISkin skin { get; } = new GUISkin();
		public static Color color { get; set; } = Color.white;
		/// <summary>Each box drawn this frame, text and the GUI colour's alpha, kept for the host to read.</summary>
		internal static readonly List<(Rect rect, string text, float alpha)> Boxes = new List<(Rect, string, float)>();
		/// <summary>
		/// Records the box and draws nothing; the style is ignored.
		/// </summary>
		public static void Box(Rect position, string text, GUIStyle style) => Boxes.Add((position, text, color.a));
		public static void Box(Rect position, string text) => Boxes.Add((position, text, color.a));
	}

	public static class GUIUtility
	{
		public static int keyboardControl { get; set; }
	}
}
