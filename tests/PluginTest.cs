// Each test starts the game afresh: the world built, the plugin loaded, a few frames run.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using BonkTogether.Core;
using Xunit;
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
		/// <summary>Taps the swing key and runs frames until the bat makes contact or the swing ends.</summary>
		internal static AvatarBat Swing()
		{
			AvatarBat bat = Root.LocalBat;
			int contacts = bat.Contacts;
			Engine.Tap(KeyCode.Mouse0);
			for (int i = 0; i < 60 && bat.Contacts == contacts; i++) Engine.Frame();
			return bat;
		}
		protected static ulong Fingerprint => System.Convert.ToUInt64(Log.First(l => l.Contains("fingerprint ")).Split("fingerprint ")[1], 16);
		protected const ulong Lobby = 900, PeerId = 76561198000000222, PeerSession = 5;
		protected uint serial;
		/// <summary>A packet from the peer, stamped with its session, the shared asset and the next serial.</summary>
		protected void FromPeer(Message m, ulong from = PeerId, ulong session = PeerSession)
		{
			m.Session = session; m.Asset = Fingerprint; m.Serial = ++serial;
			Steam.SendAs(from, Wire.Encode(m), Wire.Channel);
		}
		/// <summary>Joins a lobby with one remote member who advertises this plugin, and lets discovery find them.</summary>
		protected static void JoinWithPeer(ulong session = PeerSession)
		{
			Steam.JoinLobby(Lobby, Steam.LocalUser);
			Steam.AddMember(Lobby, PeerId);
			Steam.SetMemberData(Lobby, PeerId, Wire.DiscoveryKey, Wire.Advertisement(session, Fingerprint));
			Engine.Run(0.8);
		}
		/// <summary>Every message the local player sent to the peer so far.</summary>
		protected static List<Message> SentToPeer() => Steam.Received(PeerId, Wire.Channel)
			.Select(p => { Assert.True(Wire.TryDecode(p, p.Length, out Message m)); return m; }).ToList();
	}
}
