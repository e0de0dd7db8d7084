// Peers found through the lobby, their bats, hits both ways, and hit reactions.
using System.Linq;
using BonkTogether;
using BonkTogether.Core;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
	public class MultiplayerTests : PluginTest
	{
		/// <summary>
		/// AgeMs is set to 3000 only when a swing number is given, so a default snapshot claims no
		/// age; for example, Snapshot(swing: 5) reports a snapshot 3000 ms old that carries swing
		/// 5.
		/// </summary>
		static Message Snapshot(bool equipped = true, bool left = false, byte tape = 1, uint swing = 0) => new Message { Kind = MessageKind.Snapshot, Equipped = equipped, LeftHanded = left, Tape = tape, Swing = swing, AgeMs = swing == 0 ? 0 : 3000 };
		static Message SwingFrom(uint swing) => new Message { Kind = MessageKind.Swing, Equipped = true, Swing = swing, Tape = 1 };
		/// <summary>
		/// The network belongs to the plugin's Root and is null until the plugin builds it, which
		/// is why LocalSession guards against null.
		/// </summary>
		static PeerNetwork Network => Root.Network;
		/// <summary>
		/// Parses the local member's own discovery value back into its session id and fails the
		/// test if parsing fails; with no network it checks against fingerprint 0 instead of
		/// Fingerprint.
		/// </summary>
		static ulong LocalSession { get { Assert.True(Wire.TryAdvertisement(Steam.MemberData(Lobby, Steam.LocalUser, Wire.DiscoveryKey), Network == null ? 0 : Fingerprint, out ulong s)); return s; } }
		/// <summary>
		/// The spine bone's local rotation is the value the flinch tests compare against its rest
		/// pose.
		/// </summary>
		static Transform Spine(PlayerController player) => player.GetComponentsInChildren<Transform>().Single(t => t.name == "mixamorig:Spine");

		[Fact]
		public void DiscoveryFindsCompatibleMembersAndWarnsAboutOthers()
		{
			Engine.Frame();
			JoinWithPeer();
			// The local advertisement must equal one rebuilt from the parsed session and the
			// shared Fingerprint, so publishing and parsing round-trip.
			Assert.Equal(Wire.Advertisement(LocalSession, Fingerprint), Steam.MemberData(Lobby, Steam.LocalUser, Wire.DiscoveryKey));
			Assert.True(Logged("Compatible bat peer discovered"));
			Assert.Contains(PeerId, Network.Peers.Keys);
			// The first snapshot a discovered peer gets carries the local session, the same id
			// that the advertisement holds.
			Assert.Contains(SentToPeer(), m => m.Kind == MessageKind.Snapshot && m.Session == LocalSession);
			Engine.Run(2);
			// The earlier SentToPeer call drained the queue, so exactly one snapshot in the next
			// two seconds shows snapshots are paced, not sent every frame.
			Assert.Single(SentToPeer(), m => m.Kind == MessageKind.Snapshot);
			FromPeer(Snapshot(false));
			Engine.Frame();
			// The P2P session is accepted only once a snapshot has arrived from the peer.
			Assert.True(Steam.Accepted(PeerId));

			const ulong Old = 76561198000000333;
			Steam.AddMember(Lobby, Old);
			// This member advertises Fingerprint + 1, the mismatch case: it is never added as a
			// peer, it raises an on-screen warning, and the log records it only once.
			Steam.SetMemberData(Lobby, Old, Wire.DiscoveryKey, Wire.Advertisement(7, Fingerprint + 1));
			Engine.Run(1);
			Assert.DoesNotContain(Old, Network.Peers.Keys);
			Assert.Contains(Engine.GuiBoxes, b => b.text.StartsWith("Another player uses a different Bonk Together version"));
			Engine.Run(4);
			// The warning box is gone four seconds later, while the member is still in the lobby.
			Assert.DoesNotContain(Engine.GuiBoxes, b => b.text.StartsWith("Another player"));
			Assert.Single(Log, l => l.Contains("incompatible Bonk Together protocol"));

			// Leaving the lobby drops the peer and closes its session; re-advertising the same
			// session brings it back within a second.
			Steam.RemoveMember(Lobby, PeerId);
			Engine.Run(1);
			Assert.Empty(Network.Peers);
			Assert.False(Steam.Accepted(PeerId));
			Steam.AddMember(Lobby, PeerId);
			Steam.SetMemberData(Lobby, PeerId, Wire.DiscoveryKey, Wire.Advertisement(PeerSession, Fingerprint));
			Engine.Run(1);
			Assert.NotEmpty(Network.Peers);
			Steam.LeaveLobby();
			Engine.Frame();
			Assert.Empty(Network.Peers);
			// Leaving the lobby also clears the local discovery value, so the member stops
			// advertising.
			Assert.Equal("", Steam.MemberData(Lobby, Steam.LocalUser, Wire.DiscoveryKey));
		}

		[Fact]
		public void RejoinRebuildsThePeerAndReadsAreBounded()
		{
			Engine.Frame();
			JoinWithPeer();
			// The first state object is kept so the check below can show that a new advertisement
			// replaces the peer's state rather than updating it.
			PeerState first = Network.Peers[PeerId].State;
			// Session 6 differs from PeerSession, so the peer's state is rebuilt around session 6.
			Steam.SetMemberData(Lobby, PeerId, Wire.DiscoveryKey, Wire.Advertisement(6, Fingerprint));
			Engine.Run(1);
			Assert.NotSame(first, Network.Peers[PeerId].State);
			Assert.Equal(6ul, Network.Peers[PeerId].State.Session);
			// Forty packets are queued in one go: one frame leaves some unread on the channel and
			// the next frame drains the rest, so reads per frame are bounded.
			for (int i = 0; i < 40; i++) FromPeer(Snapshot(false), session: 6);
			Engine.Frame();
			Assert.True(Steamworks.SteamNetworking.IsP2PPacketAvailable(out _, Wire.Channel));
			Engine.Frame();
			Assert.False(Steamworks.SteamNetworking.IsP2PPacketAvailable(out _, Wire.Channel));
		}

		[Fact]
		public void PeerBatFollowsItsSnapshotsAndSwings()
		{
			PlayerController peer = World.Player("Player (peer)", new Vector3(3, 0, 0), PeerId, 2, false);
			Engine.Frame();
			JoinWithPeer();
			// A left-handed snapshot with tape 4 attaches the bat to the left hand; the grip tape
			// colour is checked one frame later.
			FromPeer(Snapshot(left: true, tape: 4));
			Engine.Frame();
			Assert.True(Logged("Bat attached to peer avatar; hand=left;"));
			MeshRenderer tape = peer.GetComponentsInChildren<MeshRenderer>().Single(r => r.name == "Bonk Together grip tape");
			Engine.Frame();
			Assert.Equal(new Color(.25f, .43f, .75f), tape.sharedMaterial.GetColor("_Color_1"));
			FromPeer(SwingFrom(1));
			Engine.Run(0.9);
			Assert.Single(Engine.PlayedAudio, p => p.source.name == "Bonk Together Swing" && p.source.transform.IsChildOf(peer.transform));
			Assert.Equal(1u, Network.Peers[PeerId].State.Swing);
			// Three swings that must be ignored: one from an unknown sender, one under session 9,
			// and one whose serial is stepped back by three, so Swing stays 1.
			FromPeer(SwingFrom(2), from: 76561198000000444);
			FromPeer(SwingFrom(3), session: 9);
			serial -= 3;
			FromPeer(SwingFrom(4));
			Engine.Frame();
			Assert.Equal(1u, Network.Peers[PeerId].State.Swing);
			Plugin.PeerSounds.Value = false;
			// Moving the serial ahead by ten lets swing 5 through; its state still advances, but
			// with peer sounds off no second whoosh plays on the peer.
			serial += 10;
			FromPeer(SwingFrom(5));
			Engine.Run(0.9);
			Assert.Equal(5u, Network.Peers[PeerId].State.Swing);
			Assert.Single(Engine.PlayedAudio, p => p.source.transform.IsChildOf(peer.transform));
		}

		[Fact]
		public void LocalEquipSwingAndHitReachThePeer()
		{
			// The bench sits at chest height just ahead of the player, so the local swing makes
			// contact and sends a Hit.
			World.Scenery("Bench", new Vector3(0, 1.3f, 1.0f), new Vector3(1.0f, 0.4f, 0.3f), Color.white);
			Engine.Frame();
			JoinWithPeer();
			// Drains what joining sent, so the later call returns only the traffic from equip,
			// swing and hit.
			SentToPeer();
			Equip();
			Swing();
			Engine.Run(0.5);
			var sent = SentToPeer();
			Assert.Contains(sent, m => m.Kind == MessageKind.Snapshot && m.Equipped && m.FreshEquip);
			Message swing = sent.Single(m => m.Kind == MessageKind.Swing);
			Message hit = sent.Single(m => m.Kind == MessageKind.Hit);
			Assert.Equal((1u, 1u), (swing.Swing, hit.Swing));
			Assert.All(sent, m => Assert.Equal(LocalSession, m.Session));
			// Serials must rise in send order across snapshot, swing and hit.
			Assert.Equal(sent.Select(m => m.Serial).OrderBy(s => s), sent.Select(m => m.Serial));
			// The hit repeats the swing's shape flags, so a peer can replay the same motion for
			// the contact.
			Assert.Equal((swing.Reverse, swing.Chained, swing.Overhead, swing.LeftHanded), (hit.Reverse, hit.Chained, hit.Overhead, hit.LeftHanded));
		}

		[Fact]
		public void PeerHitsPlayOnTheirBatAndFlinchTheLocalPlayer()
		{
			PlayerController peer = World.Player("Player (peer)", new Vector3(0, 0, 1.5f), PeerId, 2, false);
			Engine.Frame();
			JoinWithPeer();
			SentToPeer();
			FromPeer(SwingFrom(1));
			Engine.Run(0.3);
			Quaternion rest = Spine(Player).localRotation;
			// The peer's bat hits the local user at (0, 1.2, 0.4) with a normal facing -Z, 300 ms
			// old; it refers to swing 1, which has already arrived.
			FromPeer(new Message { Kind = MessageKind.Hit, Equipped = true, Swing = 1, Tape = 1, PlayerHit = true, Target = Steam.LocalUser, X = 0, Y = 1.2f, Z = 0.4f, NZ = -1, AgeMs = 300 });
			Engine.Frame();
			// The impact sound plays from the peer's bat with clip "impact 3", and dust appears
			// within 0.6 m of the hit point.
			Assert.Single(Engine.PlayedAudio, p => p.source.name == "Bonk Together Contact" && p.source.transform.IsChildOf(peer.transform) && p.clip.name == "Bonk Together impact 3");
			Assert.Contains(Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None), f => f.name == "Dust" && Vector3.Distance(f.transform.position, new Vector3(0, 1.2f, 0.4f)) < 0.6f);
			Engine.Frame();
			Assert.NotEqual(rest, Spine(Player).localRotation);
			// The local player sends one Reaction back naming the peer, its session and swing 1.
			Assert.Single(SentToPeer(), m => m.Kind == MessageKind.Reaction && m.Source == PeerId && m.SourceSession == PeerSession && m.Swing == 1);
			Engine.Run(0.35);
			// The flinch is over 0.35 s later and the spine is exactly at rest again.
			Assert.Equal(rest, Spine(Player).localRotation);

			// A second hit about 1.2 s after the first neither flinches the player nor sends a
			// Reaction.
			Engine.Run(0.5);
			FromPeer(SwingFrom(2));
			Engine.Run(0.3);
			FromPeer(new Message { Kind = MessageKind.Hit, Equipped = true, Swing = 2, Tape = 1, PlayerHit = true, Target = Steam.LocalUser, X = 0, Y = 1.2f, Z = 0.4f, NZ = -1, AgeMs = 300 });
			Engine.Run(0.1);
			Assert.Equal(rest, Spine(Player).localRotation);
			Assert.DoesNotContain(SentToPeer(), m => m.Kind == MessageKind.Reaction);
		}

		[Fact]
		public void PeerReactionFlinchesTheirAvatar()
		{
			PlayerController peer = World.Player("Player (peer)", new Vector3(0, 0, 1.0f), PeerId, 2, false);
			Engine.Frame();
			JoinWithPeer();
			Equip();
			Quaternion rest = Spine(peer).localRotation;
			Swing();
			Engine.Frame();
			// The local swing alone does not flinch the peer's avatar; only the peer's Reaction
			// naming the local user and session does.
			Assert.Equal(rest, Spine(peer).localRotation);
			FromPeer(new Message { Kind = MessageKind.Reaction, Swing = 1, Source = Steam.LocalUser, SourceSession = LocalSession });
			Engine.Run(0.05);
			Assert.NotEqual(rest, Spine(peer).localRotation);
		}

		[Fact]
		public void OwnerLeadsWhenModdedOtherwiseTheLowestModdedId()
		{
			Engine.Frame();
			JoinWithPeer();
			// When the lobby is joined through JoinWithPeer, the local user leads.
			Assert.Equal(Steam.LocalUser, Network.Leader);
			// In this lobby PeerId + 1 is the owner and does not advertise yet, so the lower id
			// among the local user and PeerId leads.
			Steam.JoinLobby(Lobby + 1, PeerId + 1);
			Steam.AddMember(Lobby + 1, PeerId);
			Steam.SetMemberData(Lobby + 1, PeerId, Wire.DiscoveryKey, Wire.Advertisement(PeerSession, Fingerprint));
			Engine.Run(0.8);
			Assert.Equal(System.Math.Min(PeerId, Steam.LocalUser), Network.Leader);
			Steam.SetMemberData(Lobby + 1, PeerId + 1, Wire.DiscoveryKey, Wire.Advertisement(8, Fingerprint));
			Engine.Run(0.8);
			// Once the owner advertises a compatible fingerprint, it leads.
			Assert.Equal(PeerId + 1, Network.Leader);
			Steam.AddMember(Lobby + 1, Steam.LocalUser - 1);
			Steam.SetMemberData(Lobby + 1, Steam.LocalUser - 1, Wire.DiscoveryKey, Wire.Advertisement(9, Fingerprint));
			Steam.RemoveMember(Lobby + 1, PeerId + 1);
			Engine.Run(0.8);
			// After the owner leaves, the leader falls back to the local user even though a lower
			// modded id has just joined.
			Assert.Equal(Steam.LocalUser, Network.Leader);
		}
	}
}
