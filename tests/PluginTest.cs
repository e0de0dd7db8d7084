// Each test starts the game afresh: the world built, the plugin loaded, a few frames run.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using BonkTogether;
using Host;
using UnityEngine;

namespace Tests
{
	public abstract class PluginTest
	{
		protected readonly PlayerController Player;
		protected PluginTest()
		{
			Engine.Reset();
			Player = World.Build();
			World.LoadPlugin<Plugin>();
		}
		internal static BonkRoot Root => Object.FindFirstObjectByType<BonkRoot>();
		protected static List<string> Log => ManualLogSource.Lines;
		protected static bool Logged(string text) => Log.Any(line => line.Contains(text));
		protected static string[] Boxes => Engine.GuiBoxes.Select(b => b.text).ToArray();
		protected static string[] Played(string source) => Engine.PlayedAudio.Where(p => p.source.name == source).Select(p => p.clip.name).ToArray();
		protected static void Equip() { Engine.Tap(KeyCode.F2); Engine.Run(1); }
	}
}
