// NPC replies, residents' replies and falling coconuts.
using System.IO;
using System.Linq;
using System.Reflection;
using BonkTogether;
using BonkTogether.Core;
using HarmonyLib;
using Host;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
	public class WorldTests : PluginTest
	{
		/// <summary>
		/// The dialogue file lives beside the plugin assembly; tests that write it delete it in
		/// finally so other tests get the default bank.
		/// </summary>
		static readonly string DialogueFile = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "dialogue.json");
		/// <summary>
		/// These helpers read the controller's private bubble panel, text and duration fields by
		/// reflection.
		/// </summary>
		static GameObject Panel(NPCTextController npc) => (GameObject)AccessTools.Field(typeof(NPCTextController), "_textPanel").GetValue(npc);
		static TMP_Text Text(NPCTextController npc) => (TMP_Text)AccessTools.Field(typeof(NPCTextController), "_textBubble").GetValue(npc);
		static float Duration(NPCTextController npc) => (float)AccessTools.Field(typeof(NPCTextController), "_currentDuration").GetValue(npc);
		/// <summary>
		/// The JSON always has the six keys the bank requires and varies only Cook's list; list
		/// order gives the index used as Detail, with Cook at 1.
		/// </summary>
		static string Dialogue(string cook) => "{\"Librarian\":[\"Shh.\"],\"Cook\":[" + cook + "],\"Camper\":[\"Hey.\"],\"Fisher\":[\"Fish.\"],\"Yoga\":[\"Breathe.\"],\"PumpkinBoy\":[\"Boo.\"]}";

		[Fact]
		public void HitNpcSaysALineFromTheDialogueBesideThePluginThenRestores()
		{
			File.WriteAllText(DialogueFile, Dialogue("\"Crème brûlée, anyone?\""));
			try
			{
				NPCTextController cook = World.Npc("NPC_Cook", new Vector3(0, 0, 1.0f), NPCType.Cook, true);
				Equip();
				JoinWithPeer();
				SentToPeer();
				Swing();
				Message hit = SentToPeer().Single(m => m.Kind == MessageKind.Hit);
				Assert.Equal((WorldAction.Npc, (byte)1, (byte)0, new DialogueBank(File.ReadAllText(DialogueFile)).Hash), (hit.World, hit.Detail, hit.NpcLine, hit.DialogueHash));
				Assert.True(Panel(cook).activeSelf);
				Assert.Equal("Crème brûlée, anyone?", Text(cook).text);
				Assert.Equal("Bonk Together NPC font", Text(cook).font.name);
				// The custom line lasts 3.8 s: it is still shown at 3.7 s and hidden by 3.9 s.
				Assert.Equal(3.8f, Duration(cook));
				Engine.Run(3.7);
				Assert.True(Panel(cook).activeSelf);
				Engine.Run(0.2);
				Assert.False(Panel(cook).activeSelf);
				Engine.Run(1.1);
				// About a second later the game's own line, its 3 s duration and its font are
				// back.
				Assert.Equal(("Hello there.", 3f, false), (Text(cook).text, Duration(cook), Panel(cook).activeSelf));
				Assert.Same(World.GameFont, Text(cook).font);
			}
			finally { File.Delete(DialogueFile); }
		}

		[Fact]
		public void NpcWithoutColliderIsHitThroughItsProxyAndRepliesCanBeTurnedOff()
		{
			NPCTextController camper = World.Npc("NPC_Camper", new Vector3(0, 0, 0.9f), NPCType.Camper, false);
			Plugin.NpcReplies.Value = false;
			Equip();
			// The camper has no collider, yet the swing still registers one contact.
			Assert.Equal(1, Swing().Contacts);
			Assert.False(Panel(camper).activeSelf);
			Plugin.NpcReplies.Value = true;
			Engine.Run(1);
			Swing();
			Assert.True(Panel(camper).activeSelf);
			// With replies on, the line comes from the camper's list, index 2.
			Assert.Contains(Text(camper).text, Enumerable.Range(0, DialogueBank.Default.Count(2)).Select(i => DialogueBank.Default.Line(2, i)));
			Text(camper).text = "The game speaks.";
			Engine.Run(0.5);
			// Text the game writes afterwards is left alone and the panel stays open.
			Assert.Equal("The game speaks.", Text(camper).text);
			Assert.True(Panel(camper).activeSelf);
		}

		[Fact]
		public void PeerNpcHitShowsTheSameLineOnlyWithTheSameDialogue()
		{
			NPCTextController fisher = World.Npc("NPC_Fisher", new Vector3(0, 0, 2f), NPCType.Fisher, true);
			World.Player("Player (peer)", new Vector3(1, 0, 2), PeerId, 2, false);
			Equip();
			JoinWithPeer();
			var hit = new Message { Kind = MessageKind.Hit, Equipped = true, Swing = 1, Tape = 1, NY = 1, X = 0, Y = 1.2f, Z = 1.7f, AgeMs = 300,
				World = WorldAction.Npc, Detail = 3, NpcLine = 2, DialogueHash = DialogueBank.Default.Hash, DX = 1 };
			FromPeer(new Message { Kind = MessageKind.Swing, Equipped = true, Swing = 1, Tape = 1 });
			FromPeer(hit);
			Engine.Frame();
			Assert.Equal(DialogueBank.Default.Line(3, 2), Text(fisher).text);
			// The wait lets the first line expire before the second hit.
			Engine.Run(5.5);
			// A changed hash means the banks differ, so the game's own text stays and the mismatch
			// is logged once.
			hit.Swing = 2; hit.DialogueHash++;
			FromPeer(new Message { Kind = MessageKind.Swing, Equipped = true, Swing = 2, Tape = 1 });
			FromPeer(hit);
			Engine.Frame();
			Assert.Equal("Hello there.", Text(fisher).text);
			Assert.Single(Log, l => l.Contains("NPC dialogue differs from a peer"));
		}

		[Fact]
		public void ResidentGetsAClonedBubbleThatRepliesFacingTheCamera()
		{
			Animator yogini = World.Resident("MD_Yogini", new Vector3(0, 0, 0.9f));
			Equip();
			GameObject bubble = yogini.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Bonk Together resident bubble").gameObject;
			// The resident's bubble is a clone with a TextFitter but no NPCTextController, and it
			// draws from list 4.
			Assert.Null(bubble.GetComponent<NPCTextController>());
			Assert.NotNull(bubble.GetComponentInChildren<TextFitter>(true));
			TMP_Text text = bubble.GetComponentInChildren<TMP_Text>(true);
			Swing();
			Engine.Frame();
			Assert.True(text.gameObject.activeInHierarchy);
			Assert.Contains(text.text, Enumerable.Range(0, DialogueBank.Default.Count(4)).Select(i => DialogueBank.Default.Line(4, i)));
			Vector3 camera = MonoSingleton<MainSceneManager>.I.MainCameraTransform.position;
			camera.y = bubble.transform.position.y;
			// Once the camera's height is flattened out, the bubble faces it within a dot product
			// of 0.99.
			Assert.True(Vector3.Dot(bubble.transform.forward, (camera - bubble.transform.position).normalized) > 0.99f);
			string first = text.text;
			Engine.Run(1.5);
			Swing();
			// A second hit 1.5 s later keeps the same line, which is gone by 4 s.
			Assert.Equal(first, text.text);
			Engine.Run(2.5);
			Assert.False(text.gameObject.activeInHierarchy);
		}

		[Fact]
		public void LeaderHitOnAPalmDropsACoconutAndHidesIt()
		{
			GameObject palm = World.Palm(new Vector3(0.3f, 0, 1.0f));
			Equip();
			Swing();
			Engine.Frame();
			// One coconut of the palm's three is taken, so two are drawn instanced.
			Assert.Equal(2, Graphics.LastInstancedDraw.count);
			GameObject drop = Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None).Single(f => f.name == "Bonk Together falling coconut").gameObject;
			float top = drop.transform.position.y;
			Engine.Run(2);
			// Within 2 s the falling coconut has dropped at least 2 m, and it is hidden by 4.1 s.
			Assert.InRange(drop.transform.position.y, 0, top - 2);
			Engine.Run(2.1);
			Assert.False(drop.activeSelf);
			Plugin.Coconuts.Value = false;
			Engine.Frame();
			// Turning coconuts off draws the full three again.
			Assert.Equal(3, Graphics.LastInstancedDraw.count);
		}

		[Fact]
		public void TheLastCoconutRegrowsAfterSevenSeconds()
		{
			GameObject palm = World.Palm(new Vector3(0.3f, 0, 1.0f), 4);
			// A fresh CoconutStock gives the palm's capacity, so the test can empty exactly that
			// many.
			int capacity = new CoconutStock().Take(WorldTargets.PalmKey(palm.GetComponent<Collider>()), 0, 0, 0, 0, 0).Capacity;
			Equip();
			for (int i = 0; i < capacity; i++) { Swing(); Engine.Run(1); }
			Assert.Equal(4 - capacity, Graphics.LastInstancedDraw.count);
			// The last swing plus its one-second wait puts regrowth between 6.8 s (still short)
			// and 7.2 s (full).
			Engine.Run(5.8);
			Assert.Equal(4 - capacity, Graphics.LastInstancedDraw.count);
			Engine.Run(0.4);
			Assert.Equal(4, Graphics.LastInstancedDraw.count);
		}

		[Fact]
		public void FollowerSendsNothingAndAppliesTheLeadersState()
		{
			GameObject palm = World.Palm(new Vector3(0.3f, 0, 1.0f));
			Equip();
			// In a lobby that the peer owns and advertises in, the local player follows.
			Steam.JoinLobby(Lobby, PeerId);
			Steam.SetMemberData(Lobby, PeerId, Wire.DiscoveryKey, Wire.Advertisement(5, Fingerprint));
			Engine.Run(0.8);
			SentToPeer();
			Swing();
			Engine.Frame();
			// As a follower, the local hit changes no coconut and sends no WorldState.
			Assert.Equal(3, Graphics.LastInstancedDraw.count);
			Assert.DoesNotContain(SentToPeer(), m => m.Kind == MessageKind.WorldState);
			// The leader's state, capacity 2 with stock 1, leaves two drawn and starts a falling
			// coconut.
			FromPeer(new Message { Kind = MessageKind.WorldState, World = WorldAction.Coconut, ObjectId = WorldTargets.PalmKey(palm.GetComponent<Collider>()),
				Revision = 1, Capacity = 2, Stock = 1, Detail = 1, X = 0.3f, Y = 1.3f, Z = 0.75f });
			Engine.Frame();
			Assert.Equal(2, Graphics.LastInstancedDraw.count);
			Assert.Contains(Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None), f => f.name == "Bonk Together falling coconut");
		}

		[Fact]
		public void LeaderWithPeersCollectsFirstThenReplaysQueuedHits()
		{
			World.Palm(new Vector3(0.3f, 0, 1.0f));
			Equip();
			JoinWithPeer();
			SentToPeer();
			Swing();
			Engine.Frame();
			// With peers present, the leader's own hit does not take a coconut at once.
			Assert.Equal(3, Graphics.LastInstancedDraw.count);
			Engine.Run(10.5);
			Assert.Equal(2, Graphics.LastInstancedDraw.count);
			Message state = SentToPeer().Last(m => m.Kind == MessageKind.WorldState);
			// By 10.5 s one coconut is gone, and the last WorldState reports revision 1 with one
			// taken.
			Assert.Equal((1u, 1), (state.Revision, state.Capacity - state.Stock));
		}
	}

	public class DialogueTests : PluginTest
	{
		[Fact]
		public void DialogueBankRefusesWhatBreaksItsRules()
		{
			// Refused inputs: null, missing keys, markup, a blank line, a newline, and 65 lines in
			// one list.
			foreach (string bad in new[] { "null", "{\"Librarian\":[\"a\"]}", "{\"Librarian\":[\"a\"],\"Cook\":[\"<b>bold</b>\"],\"Camper\":[],\"Fisher\":[],\"Yoga\":[],\"PumpkinBoy\":[]}",
				"{\"Librarian\":[\" \"],\"Cook\":[],\"Camper\":[],\"Fisher\":[],\"Yoga\":[],\"PumpkinBoy\":[]}",
				"{\"Librarian\":[\"a\\nb\"],\"Cook\":[],\"Camper\":[],\"Fisher\":[],\"Yoga\":[],\"PumpkinBoy\":[]}",
				"{\"Librarian\":[" + string.Join(",", Enumerable.Repeat("\"a\"", 65)) + "],\"Cook\":[],\"Camper\":[],\"Fisher\":[],\"Yoga\":[],\"PumpkinBoy\":[]}" })
				Assert.Throws<InvalidDataException>(() => new DialogueBank(bad));
			var bank = new DialogueBank("{\"Librarian\":[\"ab\"],\"Cook\":[],\"Camper\":[],\"Fisher\":[],\"Yoga\":[],\"PumpkinBoy\":[]}");
			// "ab" and "a","b" hash differently, so line boundaries feed the hash.
			Assert.NotEqual(bank.Hash, new DialogueBank("{\"Librarian\":[\"a\",\"b\"],\"Cook\":[],\"Camper\":[],\"Fisher\":[],\"Yoga\":[],\"PumpkinBoy\":[]}").Hash);
			Assert.Equal(0, bank.Count(2));
			// An empty list and an index with no list both count 0.
			Assert.Equal(0, bank.Count(9));
		}

		[Fact]
		public void ChoiceAvoidsRepeatingTheLastLine()
		{
			NPCTextController npc = World.Npc("NPC_Cook", new Vector3(0, 0, 20), NPCType.Cook, true);
			var npcs = new NpcBonks();
			// Choose is called twice with the same arguments; after the first line has been used,
			// the second call returns the next index, wrapping by the list's count.
			int first = npcs.Choose(1, 7, 99);
			Assert.True(npcs.Hit(npc, (uint)first, 0));
			Assert.Equal((first + 1) % npcs.Bank.Count(1), npcs.Choose(1, 7, 99));
			// The second Hit on the same NPC returns false.
			Assert.False(npcs.Hit(npc, (uint)first, 1));
			npcs.Dispose();
		}
	}
}
