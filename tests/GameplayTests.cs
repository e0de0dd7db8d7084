// Umbrella launch, basketball hits, the bat-assisted shot, ball disarms and love-boba swings.
using System.Linq;
using BonkTogether;
using BonkTogether.Core;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
	public class GameplayTests : PluginTest
	{
		/// <summary>
		/// The button is held for 0.3 s so that the swing becomes an overhead, then 0.35 s lets the
		/// swing run.
		/// </summary>
		static void Overhead() { Engine.Press(KeyCode.Mouse0); Engine.Run(0.3); Engine.Release(KeyCode.Mouse0); Engine.Run(0.35); }
		static BasketballHostManager Host => MonoSingleton<MainSceneManager>.I.GetComponent<BasketballHostManager>();
		/// <summary>
		/// The basket camera's priority is 11 while a shot is being aimed and 10 otherwise.
		/// </summary>
		static int Priority => MonoSingleton<MainSceneManager>.I.BasketCamera.Priority;

		[Fact]
		public void OverheadOnTheUmbrellaLaunchesOnlyTheLocalPlayerAboutTheLaunchDistance()
		{
			GameObject umbrella = World.Umbrella(new Vector3(0, 0, 2));
			PlayerController other = World.Player("Player (peer)", new Vector3(3, 0, 0), PeerId, 2, false);
			Equip();
			Overhead();
			// The umbrella gets a single Bounce trigger.
			Assert.Equal(new[] { "Bounce" }, umbrella.GetComponent<PurrNet.NetworkAnimator>().Triggers);
			Engine.Run(0.3);
			Assert.True(Player.transform.position.y > 1);
			Engine.Run(1.6);
			float travelled = -Player.transform.position.z;
			// The launch sends the player 60 to 100 units back along -z and lands them at height
			// 0; the other player does not move, and there is no drift afterwards.
			Assert.InRange(travelled, 60, 100);
			Assert.Equal(0, Player.transform.position.y, 1);
			Assert.Equal(new Vector3(3, 0, 0), other.transform.position);
			Engine.Run(0.5);
			Assert.Equal(travelled, -Player.transform.position.z, 3);
		}

		[Fact]
		public void LaunchEndsAtAWallOrWhenSwitchedOffAndNotTwiceInTwoSeconds()
		{
			World.Umbrella(new Vector3(0, 0, 2));
			World.Scenery("Wall", new Vector3(0, 5, -10), new Vector3(20, 10, 1), Color.white);
			Equip();
			Overhead();
			Engine.Run(0.8);
			// The wall's near face is at z -9.5, and the launch ends between -9.9 and -9.
			Assert.InRange(Player.transform.position.z, -9.9f, -9);
			Player.transform.position = Vector3.zero;
			Overhead();
			Engine.Run(0.3);
			// A second overhead straight after the first does not launch, because launches are at
			// least two seconds apart.
			Assert.InRange(Player.transform.position.z, -0.5f, 0.5f);
			Engine.Run(2);
			Plugin.UmbrellaLaunch.Value = true;
			Overhead();
			Engine.Run(0.1);
			// Turning UmbrellaLaunch off in mid-flight stops the player where they are.
			Plugin.UmbrellaLaunch.Value = false;
			float z = Player.transform.position.z;
			Engine.Run(0.5);
			Assert.Equal(z, Player.transform.position.z, 2);
		}

		[Fact]
		public void GroundSwingOnTheUmbrellaOnlyBonksIt()
		{
			GameObject umbrella = World.Umbrella(new Vector3(0, 0, 2));
			Equip();
			Assert.Equal(1, Swing().Contacts);
			Engine.Run(1);
			// A ground swing makes contact but sets no Bounce trigger and does not move the
			// player.
			Assert.Empty(umbrella.GetComponent<PurrNet.NetworkAnimator>().Triggers);
			Assert.Equal(0, Player.transform.position.z, 2);
		}

		[Fact]
		public void HittingTheLooseBallSendsItAlongTheSwing()
		{
			BasketBallManager ball = World.Basketball(new Vector3(0, 1.3f, 1.0f), 1);
			Equip();
			Swing();
			Vector3 velocity = ball.BasketBallRB.linearVelocity;
			Assert.Equal(3, velocity.y, 3);
			// A ground swing gives the ball 3 upward and 8 along the ground, with spin; an
			// overhead sends it down at 6.
			Assert.Equal(8, new Vector2(velocity.x, velocity.z).magnitude, 3);
			Assert.NotEqual(Vector3.zero, ball.BasketBallRB.angularVelocity);
			ball.ResetBallVelocity();
			Engine.Run(1);
			Overhead();
			Assert.Equal(-6, ball.BasketBallRB.linearVelocity.y, 3);
		}

		[Fact]
		public void SwingAtABallJustInFrontHoldsOffTheGamesPickup()
		{
			BasketBallManager ball = World.Basketball(new Vector3(0, 0.2f, 0.9f), 1);
			Equip();
			Assert.False(ball.IsBallParented);
			Engine.Tap(KeyCode.Mouse0);
			// The ball is moved close enough to be picked up, but the game's pickup is held off
			// until some time between 1 and 1.2 s after the swing.
			ball.SetBallPosition(new Vector3(0, 0.2f, 0.3f));
			Engine.Run(1);
			Assert.False(ball.IsBallParented);
			Engine.Run(0.2);
			Assert.True(ball.IsBallParentedToMe);
		}

		[Fact]
		public void BatAssistedShotTakesOverTheGamesShot()
		{
			BasketBallManager ball = World.Basketball(new Vector3(0, 0.5f, 0.3f), 1);
			Equip();
			Assert.True(ball.IsBallParentedToMe);
			Engine.Press(KeyCode.Mouse0); Engine.Frame();
			// Pressing with the ball held starts the game's charge-up, raises the basket camera
			// and readies the bat.
			Assert.Equal((BallStateEnum.ChargingUp, 11), (Host.BallStateLocal, Priority));
			Assert.True(Root.LocalBat.Preparing);
			PlayerAnimationController animation = Player.GetComponent<PlayerAnimationController>();
			animation.SetBasketBallHold(true);
			// While the bat is preparing, the game's BasketBallHold call does not reach the
			// animator.
			Assert.False(GameAccess.Animator(Player).GetBool("BasketBallHold"));
			Engine.Run(0.1);
			Engine.Release(KeyCode.Mouse0); Engine.Frame();
			double commit = Time.realtimeSinceStartupAsDouble;
			Assert.Equal(1u, Root.LocalBat.SwingId);
			while (ball.IsBallParented) Engine.Frame();
			// The ball leaves the hand 0.315 s after release, within two frames, counted as a
			// contact and in the SHOT state.
			Assert.InRange(Time.realtimeSinceStartupAsDouble - commit, 0.315, 0.315 + 2 * Engine.FrameTime);
			Assert.Equal(1, Root.LocalBat.Contacts);
			Assert.NotEqual(Vector3.zero, ball.BasketBallRB.linearVelocity);
			Assert.Equal(BallStateEnum.SHOT, Host.BallStateLocal);
			Engine.Run(2);
			Assert.Equal((BallStateEnum.None, 10), (Host.BallStateLocal, Priority));
			// Two seconds later everything is restored: ball state, camera priority, no ready
			// block, and BasketBallHold works again.
			Assert.Null(GameAccess.ReadyReason(Player));
			animation.SetBasketBallHold(true);
			Assert.True(GameAccess.Animator(Player).GetBool("BasketBallHold"));
		}

		[Fact]
		public void AimIsCancelledByEscFocusOrTimeout()
		{
			BasketBallManager ball = World.Basketball(new Vector3(0, 0.5f, 0.3f), 1);
			Equip();
			// Esc, losing focus for one frame, and a 12 s wait each cancel the aim, so the release
			// that follows shoots nothing and the ball stays held.
			foreach (System.Action cancel in new System.Action[] { () => Engine.Tap(KeyCode.Escape), () => { Engine.Focus(false); Engine.Frame(); Engine.Focus(true); }, () => Engine.Run(12) })
			{
				Engine.Press(KeyCode.Mouse0); Engine.Frame();
				Assert.Equal(11, Priority);
				cancel();
				Engine.Frame();
				Engine.Release(KeyCode.Mouse0); Engine.Frame();
				Assert.Equal((BallStateEnum.None, 10), (Host.BallStateLocal, Priority));
				Assert.True(ball.IsBallParentedToMe);
			}
		}

		[Fact]
		public void PeerBatHitKnocksTheHeldBallLoose()
		{
			BasketBallManager ball = World.Basketball(new Vector3(0, 0.5f, 0.3f), 1);
			World.Player("Player (peer)", new Vector3(0, 0, 1.5f), PeerId, 2, false);
			Engine.Frame();
			JoinWithPeer();
			Assert.True(ball.IsBallParentedToMe);
			void Hit(uint swing)
			{
				// Swing ids rise from one call to the next, since PeerState refuses a repeated or
				// earlier swing.
				FromPeer(new Message { Kind = MessageKind.Swing, Equipped = true, Swing = swing, Tape = 1 });
				Engine.Run(0.3);
				// The hit names the local user as its target and asks for a BallDisarm pushed
				// along +x.
				FromPeer(new Message { Kind = MessageKind.Hit, Equipped = true, Swing = swing, Tape = 1, PlayerHit = true, Target = Steam.LocalUser,
					X = 0, Y = 1.2f, Z = 0.3f, NZ = -1, AgeMs = 300, World = WorldAction.BallDisarm, DX = 1 });
				Engine.Run(0.1);
			}
			Plugin.BallDisarms.Value = false;
			Hit(1);
			// With BallDisarms off the ball stays in hand.
			Assert.True(ball.IsBallParentedToMe);
			Plugin.BallDisarms.Value = true;
			Engine.Run(1);
			Hit(2);
			Assert.False(ball.IsBallParented);
			Assert.Equal(BallStateEnum.None, Host.BallStateLocal);
			// With BallDisarms on the ball is knocked loose at (6, 2, 0), and the local ball state
			// is reset.
			Assert.Equal(new Vector3(6, 2, 0), ball.BasketBallRB.linearVelocity);
			Engine.Run(1.2);
			Assert.True(ball.IsBallParentedToMe);
			Hit(3);
			// The local player picks the ball up again within 1.2 s, and a third hit about 1.6 s
			// after the second leaves it held.
			Assert.True(ball.IsBallParentedToMe);
		}

		[Fact]
		public void LoveBobaSwingsPlayAKissAndAreTaggedForPeers()
		{
			// The private flag is set on the player's effects controller, and a frame lets it be
			// read before the swing.
			World.Set(Player.GetComponent<PlayerFXController>(), "_isBoba3", true);
			Engine.Frame();
			JoinWithPeer();
			Equip();
			SentToPeer();
			Swing();
			Assert.StartsWith("Kiss ", Played("Bonk Together Swing").Single());
			// The swing sound's name starts with "Kiss " and the Swing message sent to the peer is
			// tagged LoveSwing.
			Assert.True(SentToPeer().Single(m => m.Kind == MessageKind.Swing).LoveSwing);
		}

		[Fact]
		public void LaunchGoesBackAlongTheSwingWithTheFlightWorkedOutFromTheSettings()
		{
			// The direction is the swing reversed on the ground plane; with 10 it is exactly back,
			// and with 7 or 6 it is turned -3 or +3 degrees about up.
			Assert.Equal(Vector3.back, WorldInteractions.LaunchDirection(Vector3.forward * 3, 10));
			Assert.Equal(Quaternion.AngleAxis(-3, Vector3.up) * Vector3.left, WorldInteractions.LaunchDirection(Vector3.right, 7));
			Assert.Equal(Quaternion.AngleAxis(3, Vector3.up) * Vector3.left, WorldInteractions.LaunchDirection(Vector3.right, 6));
		}
	}
}
