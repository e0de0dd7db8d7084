// Stand-in for what the engine does around the plugin: the frame loop (Start, Update, coroutines,
// LateUpdate, the camera pipeline, UI rebuilds, OnGUI, destroys, time) and the player's input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Host
{
	public static class Engine
	{
		public const float FrameTime = 1 / 60f;
		/// <summary>Work the engine does after LateUpdate each frame (camera pipeline, UI rebuilds).</summary>
		public static event Action AfterLateUpdate;
		static readonly List<(KeyCode key, bool down)> pending = new List<(KeyCode, bool)>();
		static string typed = "";

		public static void Press(KeyCode key) => pending.Add((key, true));
		public static void Release(KeyCode key) => pending.Add((key, false));
		public static void Type(string text) => typed += text;
		public static void MovePointer(Vector2 position) => Input.mousePosition = position;
		public static void Focus(bool focused) => Application.isFocused = focused;
		/// <summary>The boxes OnGUI drew in the last frame: their text and alpha.</summary>
		public static IReadOnlyList<(Rect rect, string text, float alpha)> GuiBoxes => GUI.Boxes;
		/// <summary>Every one-shot any audio source played: the source, the clip and its volume scale.</summary>
		public static IReadOnlyList<(AudioSource source, AudioClip clip, float volume)> PlayedAudio => AudioSource.Played;

		/// <summary>Presses and releases a key over the given seconds of frames.</summary>
		public static void Tap(KeyCode key, double held = FrameTime)
		{
			Press(key); Run(held);
			Release(key); Frame();
		}

		/// <summary>Quits the game: every object is destroyed (their OnDestroy runs) and the engine starts afresh.</summary>
		public static void Reset()
		{
			foreach (GameObject root in UnityEngine.Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList())
				if (root) UnityEngine.Object.DestroyImmediate(root);
			UnityEngine.Object.FlushDestroys();
			foreach (UnityEngine.Object o in UnityEngine.Object.Live.ToList()) UnityEngine.Object.DestroyImmediate(o);
			MonoBehaviour.Coroutines.Clear();
			pending.Clear(); typed = ""; Input.Held.Clear(); Input.Down.Clear(); Input.Up.Clear(); Input.mousePosition = Vector3.zero;
			GUI.Boxes.Clear(); AudioSource.Played.Clear();
			Application.isFocused = true; Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
			Shader.Registered.Clear();
			Steamworks.SteamState.Lobbies.Clear(); Steamworks.SteamState.Inboxes.Clear(); Steamworks.SteamState.Sessions.Clear();
			BepInEx.Logging.ManualLogSource.Lines.Clear();
		}

		public static void Run(double seconds)
		{
			double end = Time.realtimeSinceStartupAsDouble + seconds - 1e-6;
			do Frame(); while (Time.realtimeSinceStartupAsDouble < end);
		}

		public static void Frame(float dt = FrameTime)
		{
			Time.frameCount++;
			Time.deltaTime = dt;
			Time.realtimeSinceStartupAsDouble += dt;
			Input.Down.Clear(); Input.Up.Clear();
			foreach (var (key, down) in pending)
			{
				if (down && Input.Held.Add(key)) Input.Down.Add(key);
				if (!down && Input.Held.Remove(key)) Input.Up.Add(key);
			}
			pending.Clear();
			Input.inputString = typed; typed = "";

			foreach (MonoBehaviour b in Running()) if (!b.started && b) { b.started = true; b.Message("Start"); }
			foreach (MonoBehaviour b in Running()) if (b) b.Message("Update");
			foreach (Coroutine c in MonoBehaviour.Coroutines.ToArray()) Step(c);
			MonoBehaviour.Coroutines.RemoveAll(c => c.Done);
			foreach (MonoBehaviour b in Running()) if (b) b.Message("LateUpdate");
			AfterLateUpdate?.Invoke();
			GUI.Boxes.Clear();
			foreach (MonoBehaviour b in Running()) if (b) b.Message("OnGUI");
			UnityEngine.Object.FlushDestroys();
		}

		static List<MonoBehaviour> Running() => UnityEngine.Object.Live.OfType<MonoBehaviour>()
			.Where(b => b.awoken && b.isActiveAndEnabled)
			.OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();

		internal static void Step(Coroutine c)
		{
			if (c.Done) return;
			if (!c.Owner || !c.Owner.gameObject.activeInHierarchy) { c.Done = true; return; }
			if (Time.realtimeSinceStartupAsDouble + 1e-9 < c.WaitUntil) return;
			try
			{
				if (!c.Routine.MoveNext()) { c.Done = true; return; }
			}
			catch (Exception e) { c.Done = true; Debug.LogException(e); return; }
			c.WaitUntil = c.Routine.Current is WaitForSeconds wait ? Time.realtimeSinceStartupAsDouble + wait.Seconds : 0;
		}
	}
}
