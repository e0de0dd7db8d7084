// The rules the jobs rest on, in src/Core and KeyNames.
using System;
using BonkTogether;
using BonkTogether.Core;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class WireTests
	{
		/// <summary>
		/// Session 11 and Asset 22 match the PeerState(11, 22) used by the peer tests, so these
		/// messages pass those checks unless a test changes them.
		/// </summary>
		internal static Message Snapshot(uint serial, uint swing = 0) => new Message
		{
			Kind = MessageKind.Snapshot, Equipped = true, Session = 11, Asset = 22, Serial = serial, Swing = swing, Tape = 3
		};
		/// <summary>
		/// NY is 1 because Valid refuses a hit whose NY is 0.
		/// </summary>
		internal static Message Hit(uint serial, uint swing) => new Message
		{
			Kind = MessageKind.Hit, Equipped = true, Session = 11, Asset = 22, Serial = serial, Swing = swing, NY = 1, X = 4, Y = 1.5f, Z = -2
		};

		[Fact]
		public void RoundTripKeepsEveryField()
		{
			Message hit = Hit(5, 3);
			hit.World = WorldAction.Npc; hit.Detail = 2; hit.NpcLine = 7; hit.DialogueHash = 99; hit.DX = 1;
			byte[] packet = Wire.Encode(hit);
			// Every packet has the fixed length Wire.Size, and decoding gives back a Message equal
			// to the one encoded.
			Assert.Equal(Wire.Size, packet.Length);
			Assert.True(Wire.TryDecode(packet, packet.Length, out Message back));
			Assert.Equal(hit, back);
		}

		[Fact]
		public void DecodeRefusesDamagedPackets()
		{
			byte[] good = Wire.Encode(Snapshot(1));
			// A buffer that is one byte short and a null buffer are both refused.
			Assert.False(Wire.TryDecode(good, good.Length - 1, out _));
			Assert.False(Wire.TryDecode(null, Wire.Size, out _));
			// Each case changes a single byte of a good packet, and byte 4 is given the next
			// Wire.Version; cloning the packet each time keeps the cases separate.
			foreach (var (at, value) in new[] { (0, (byte)0x00), (4, (byte)(Wire.Version + 1)), (7, (byte)0x10), (Wire.Size - 1, (byte)1), (Wire.Size - 3, (byte)1) })
			{
				byte[] bad = (byte[])good.Clone();
				bad[at] = value;
				Assert.False(Wire.TryDecode(bad, bad.Length, out _), "byte " + at);
			}
		}

		[Fact]
		public void InvalidValuesAreNeitherSentNorRead()
		{
			Message m = Snapshot(1);
			m.Tape = 7;
			// Encode throws on a Tape of 7, while Valid only reports false for a NaN coordinate, a
			// Target on a snapshot, a hit with NY 0 and a serial of 0.
			Assert.Throws<ArgumentException>(() => Wire.Encode(m));
			m = Snapshot(1); m.X = float.NaN;
			Assert.False(Wire.Valid(m));
			m = Snapshot(1); m.Target = 5;
			Assert.False(Wire.Valid(m));
			m = Hit(1, 1); m.NY = 0;
			Assert.False(Wire.Valid(m));
			m = Snapshot(0);
			Assert.False(Wire.Valid(m));
		}

		[Fact]
		public void AdvertisementNamesVersionSessionAndAsset()
		{
			string text = Wire.Advertisement(0xabc, 0x123);
			Assert.True(Wire.TryAdvertisement(text, 0x123, out ulong session));
			Assert.Equal(0xabcUL, session);
			Assert.False(Wire.TryAdvertisement(text, 0x124, out _));
			// The advertisement is refused when it carries another asset or when its first
			// character is changed.
			Assert.False(Wire.TryAdvertisement("8" + text.Substring(1), 0x123, out _));
		}
	}

	public class PeerStateTests
	{
		[Fact]
		public void OnlyItsOwnSessionAndAssetWithRisingSerials()
		{
			// A message from another session or asset is refused, and serials must strictly rise,
			// so a repeated 2 and a later 1 are both refused.
			var peer = new PeerState(11, 22);
			Message other = WireTests.Snapshot(1); other.Session = 12;
			Assert.False(peer.Apply(other, 0));
			other = WireTests.Snapshot(1); other.Asset = 23;
			Assert.False(peer.Apply(other, 0));
			Assert.True(peer.Apply(WireTests.Snapshot(2), 0));
			Assert.False(peer.Apply(WireTests.Snapshot(2), 0.1));
			Assert.False(peer.Apply(WireTests.Snapshot(1), 0.1));
			Assert.True(peer.Equipped);
		}

		[Fact]
		public void RateTokensLimitBurstsAndRefill()
		{
			var peer = new PeerState(11, 22);
			uint serial = 1;
			// A new peer takes 30 snapshots at the same instant and refuses the 31st; 0.1 s later
			// there is room for one more.
			for (int i = 0; i < 30; i++) Assert.True(peer.Apply(WireTests.Snapshot(serial++), 0));
			Assert.False(peer.Apply(WireTests.Snapshot(serial++), 0));
			Assert.True(peer.Apply(WireTests.Snapshot(serial++), 0.1));
			var state = new Message { Kind = MessageKind.WorldState, World = WorldAction.Coconut, Session = 11, Asset = 22, ObjectId = 9, Revision = 1, Capacity = 2, Stock = 1 };
			var world = new PeerState(11, 22);
			// WorldState messages have their own limit: 32 go through at one instant on a new peer
			// before the next is refused.
			for (int i = 0; i < 32; i++) { state.Serial = serial++; Assert.True(world.Apply(state, 0)); }
			state.Serial = serial++;
			Assert.False(world.Apply(state, 0));
		}

		[Fact]
		public void SwingsAreGatedAndHitsMatchTheirSwing()
		{
			var peer = new PeerState(11, 22);
			Assert.True(peer.Apply(WireTests.Snapshot(1), 0));
			Message swing = WireTests.Snapshot(2, 1); swing.Kind = MessageKind.Swing;
			Assert.True(peer.Apply(swing, 1));
			Message early = WireTests.Snapshot(3, 2); early.Kind = MessageKind.Swing;
			// A second swing 0.3 s after the first is refused, but the same swing sent again with
			// serial 8 at 0.5 s is accepted.
			Assert.False(peer.Apply(early, 1.3));
			Message tagged = WireTests.Hit(4, 1); tagged.Reverse = true;
			// A hit for swing 1 is refused when it carries Reverse, and a hit for swing 2 is
			// refused before swing 2 has been accepted.
			Assert.False(peer.Apply(tagged, 1.4));
			Assert.False(peer.Apply(WireTests.Hit(5, 2), 1.4));
			Assert.True(peer.Apply(WireTests.Hit(6, 1), 1.4));
			Assert.True(peer.HasHit);
			// A swing counts only one hit, so a second hit for swing 1 is refused.
			Assert.False(peer.Apply(WireTests.Hit(7, 1), 1.5));
			early.Serial = 8;
			Assert.True(peer.Apply(early, 1.5));
			// A hit that arrives 1.7 s after its swing started is refused.
			Assert.False(peer.Apply(WireTests.Hit(9, 2), 3.2));
			Message announced = WireTests.Snapshot(10, 3); announced.AgeMs = 100;
			Assert.True(peer.Apply(announced, 4));
			Message explicitSwing = WireTests.Snapshot(11, 3); explicitSwing.Kind = MessageKind.Swing;
			Assert.True(peer.Apply(explicitSwing, 4.05));
			// A snapshot that carries swing 3 is accepted first, but SwingStarted is taken from
			// the explicit Swing message that arrives at 4.05.
			Assert.Equal(4.05, peer.SwingStarted);
		}

		[Fact]
		public void ReactionReboundAndUnequip()
		{
			var peer = new PeerState(11, 22);
			var reaction = new Message { Kind = MessageKind.Reaction, Session = 11, Asset = 22, Serial = 1, Swing = 4, Source = 5, SourceSession = 6 };
			Assert.True(peer.Apply(reaction, 0));
			Message swing = WireTests.Snapshot(2, 1); swing.Kind = MessageKind.Swing;
			Assert.True(peer.Apply(swing, 1));
			Message rebound = WireTests.Snapshot(3, 1); rebound.Rebounded = true; rebound.AY = 1; rebound.ImpactAgeMs = 200; rebound.AgeMs = 300;
			// A rebounded snapshot records its own serial as ReboundSerial and sets HasHit without
			// any Hit message.
			Assert.True(peer.Apply(rebound, 1.3));
			Assert.True(peer.Rebounded);
			Assert.Equal(3u, peer.ReboundSerial);
			Assert.True(peer.HasHit);
			Message stowed = WireTests.Snapshot(4, 1); stowed.Equipped = false;
			Assert.True(peer.Apply(stowed, 1.4));
			Assert.False(peer.Equipped);
			// Once the peer has stowed the bat, a hit for its swing is refused.
			Assert.False(peer.Apply(WireTests.Hit(5, 1), 1.45));
		}
	}

	public class MotionTests
	{
		[Fact]
		public void SecondPressInsideTheChainWindowChainsAReversedSwing()
		{
			var sequence = new SwingSequence();
			Assert.True(sequence.Press(10));
			// A press 0.3 s into a swing does not start a new one; it is queued, then starts
			// exactly at ChainSeconds as a reversed, chained swing.
			Assert.False(sequence.Press(10.3));
			Assert.True(sequence.Queued);
			Assert.False(sequence.Tick(10 + Motion.ChainSeconds - 0.01));
			Assert.True(sequence.Tick(10 + Motion.ChainSeconds));
			Assert.True(sequence.Reverse);
			Assert.True(sequence.Chained);
		}

		[Fact]
		public void PressAfterTheChainWindowWaitsForTheSwingAndALateQueueIsDropped()
		{
			var sequence = new SwingSequence();
			sequence.Press(0);
			sequence.Press(0.7);
			Assert.False(sequence.Tick(0.8));
			// A press at 0.7 comes after the chain window, so it waits and starts at 0.9 without
			// being chained.
			Assert.True(sequence.Tick(0.9));
			Assert.False(sequence.Chained);
			sequence.Press(1.0);
			// A press at 1.0 has not started by 2.15, and the queue has been dropped.
			Assert.False(sequence.Tick(1.9 + 0.25));
			Assert.False(sequence.Queued);
			var blocked = new SwingSequence();
			// Block keeps the queued press from chaining, so it also starts at 0.9 without being
			// chained.
			blocked.Press(0); blocked.Press(0.2); blocked.Block();
			Assert.False(blocked.Tick(Motion.ChainSeconds));
			Assert.True(blocked.Tick(0.9));
			Assert.False(blocked.Chained);
		}

		[Fact]
		public void HoldingPastTheHoldTimeMakesAnOverhead()
		{
			var gesture = new AttackGesture();
			gesture.Press(1);
			Assert.True(gesture.Release(1.1, out bool overhead, out double wound));
			Assert.False(overhead);
			// Releasing 0.1 s after the press gives a ground swing with a wind-up of 0.1; holding
			// for HoldSeconds exactly gives an overhead.
			Assert.Equal(0.1, wound, 6);
			gesture.Press(2);
			Assert.True(gesture.Release(2 + AttackGesture.HoldSeconds, out overhead, out _));
			Assert.True(overhead);
			// A release with no press before it returns false.
			Assert.False(gesture.Release(3, out _, out _));
			// For an overhead with a wind-up of 0.1, the whoosh starts at 0.24 - 0.1 = 0.14.
			Assert.Equal(0.24 - 0.1, Motion.WhooshStart(0.1, true), 6);
			// Contact is live at 0.3 but not at 0.1 or 0.6; for an overhead it is already live at
			// 0.15.
			Assert.True(Motion.Contact(0.3) && !Motion.Contact(0.1) && Motion.Contact(0.15, true) && !Motion.Contact(0.6));
		}

		[Fact]
		public void EquipHintHoldsThenFades()
		{
			var hint = new EquipHint();
			Assert.False(hint.Visible(0));
			hint.Select(true, 0);
			Assert.Equal(1, hint.Alpha(EquipHint.HoldSeconds));
			// Halfway through the fade the alpha lies between 0.4 and 0.6.
			Assert.InRange(hint.Alpha(EquipHint.HoldSeconds + EquipHint.FadeSeconds / 2), 0.4f, 0.6f);
			Assert.False(hint.Visible(EquipHint.HoldSeconds + EquipHint.FadeSeconds));
			// With null as the fourth key and true last, the expected line lists Stow, Swing,
			// Switch Hand and Settings.
			Assert.Equal("F2: <color=#BDB0A6>Stow</color> | LMB: <color=#BDB0A6>Swing</color> | F3: <color=#BDB0A6>Switch Hand</color> | Shift+F2: <color=#BDB0A6>Settings</color>",
				EquipHint.Controls("F2", "LMB", "F3", null, true));
		}
	}

	public class CoconutStockTests
	{
		[Fact]
		public void RefillIsSeededSoEveryPeerRollsTheSame()
		{
			var a = new CoconutStock(); var b = new CoconutStock();
			var first = a.Take(77, 1234, 0, 1, 2, 3);
			Assert.InRange(first.Capacity, 1, 4);
			// Taking from tree 77 with seed 1234 gives the same capacity whatever the time or
			// other arguments, so peers agree without sending it.
			Assert.Equal(first.Capacity, b.Take(77, 1234, 5, 0, 0, 0).Capacity);
			Assert.Equal(first.Capacity - 1, first.Stock);
			Assert.Equal(1u, first.Revision);
			// Tree id 0 gives null.
			Assert.Null(a.Take(0, 1234, 0, 0, 0, 0));
		}

		[Fact]
		public void TheLastCoconutStartsTheRegrowCooldown()
		{
			var stock = new CoconutStock();
			var tree = stock.Take(5, 9, 0, 0, 0, 0);
			while (tree.Stock > 0) stock.Take(5, 9, 0, 0, 0, 0);
			// Emptying the tree at time 0 sets Ready to 7: null at 6.9, a CooldownMs of 7000 from
			// time 0, and a coconut again at 7.
			Assert.Equal(7, tree.Ready);
			Assert.Null(stock.Take(5, 9, 6.9, 0, 0, 0));
			Assert.Equal(7000, tree.Snapshot(0).CooldownMs);
			Assert.NotNull(stock.Take(5, 9, 7, 0, 0, 0));
		}

		[Fact]
		public void StaleRevisionsAreIgnored()
		{
			var stock = new CoconutStock();
			var state = new Message { ObjectId = 3, Revision = 4, Stock = 1, Capacity = 3 };
			Assert.True(stock.Apply(state, 0));
			state.Revision = 4; state.Stock = 0;
			// A revision equal to the stored one is refused; only a higher one is applied.
			Assert.False(stock.Apply(state, 1));
			state.Revision = 5; state.CooldownMs = 2000;
			Assert.True(stock.Apply(state, 1));
			// A CooldownMs of 2000 applied at time 1 sets Ready to 1 + 2 = 3.
			Assert.Equal(3, stock.Trees[3].Ready);
		}
	}

	public class SecretKeysTests
	{
		[Fact]
		public void BothCodesAreRecognised()
		{
			// The spaced, capitalised phrase and the run of o's each return their own code, and
			// anything else returns 0.
			Assert.Equal(1, new SecretKeys().Feed("I love you", 0));
			Assert.Equal(2, new SecretKeys().Feed("pooop", 0));
			Assert.Equal(0, new SecretKeys().Feed("pop", 0));
		}

		[Fact]
		public void BackspacePauseAndCooldown()
		{
			var keys = new SecretKeys();
			// The backspace removes the stray x, so the phrase still matches.
			Assert.Equal(1, keys.Feed("ilovex\byou", 0));
			// The same phrase is refused 1 s after a match and accepted again 2 s after it.
			Assert.Equal(0, keys.Feed("iloveyou", 1));
			Assert.Equal(1, keys.Feed("iloveyou", 2));
			keys.Feed("ilove", 3);
			// A phrase split by a 3.5 s pause is not counted.
			Assert.Equal(0, keys.Feed("you", 6.5));
		}
	}

	public class KeyNamesTests
	{
		[Fact]
		public void NamesKeysForPeople()
		{
			Assert.Equal("LMB", KeyNames.Display(KeyCode.Mouse0, true));
			Assert.Equal("Left click", KeyNames.Display(KeyCode.Mouse0));
			Assert.Equal("7", KeyNames.Display(KeyCode.Alpha7));
			Assert.Equal("Numpad 4", KeyNames.Display(KeyCode.Keypad4));
			Assert.Equal("Mouse 2", KeyNames.Display(KeyCode.Mouse4));
			// Pad buttons are shown counted from one, so JoystickButton2 reads Pad 3.
			Assert.Equal("Pad 3", KeyNames.Display(KeyCode.JoystickButton2));
			Assert.Equal("Pad 2 / 1", KeyNames.Display(KeyCode.Joystick2Button0));
			Assert.Equal("Left Shift", KeyNames.Display(KeyCode.LeftShift));
			Assert.Equal("Right Ctrl", KeyNames.Display(KeyCode.RightControl));
			Assert.Equal("F12", KeyNames.Display(KeyCode.F12));
			Assert.Equal("Numpad Enter", KeyNames.Display(KeyCode.KeypadEnter));
		}
	}
}
