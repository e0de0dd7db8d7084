// The start: load, equip, swing, switch hand, stow and the controls hint, as the host runs them.
using System.Linq;
using BonkTogether;
using BonkTogether.Core;
using HarmonyLib;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
	public class StartTests : PluginTest
	{
		[Fact]
		public void LoadBindsConfigInstallsPatchesAndReadsTheAssets()
		{
			Assert.Equal(0.65f, Plugin.Volume.Value);
			// Out-of-range values are clamped: 3 is stored as 1.
			Plugin.Volume.Value = 3;
			Assert.Equal(1f, Plugin.Volume.Value);
			Assert.Equal(KeyCode.F2, Plugin.EquipKey.Value);
			Assert.Equal(80f, Plugin.LaunchDistance.Value);
			// Each patch kind is checked on its target: a transpiler for movement, a postfix for
			// shooting, and prefixes for the three basketball hooks.
			Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerMovementController), "MovePlayer")).Transpilers);
			Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(BasketBallManager), "ShootBasketBallRoutine")).Postfixes);
			foreach (var (type, name) in new[] { (typeof(BasketBallManager), "RandomizeShootingMiniGame"), (typeof(BasketballHostManager), "ChangeBallOwner"), (typeof(PlayerAnimationController), "SetBasketBallHold") })
				Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(type, name)).Prefixes);
			Assert.Contains(Log, l => l.Contains("Assets ready: 8 vertices; 76 retargeted Mixamo poses; fingerprint "));
			Assert.True(Logged("Bonk Together loaded."));
			// The whole log is the failure message, so any error line shows up in context.
			Assert.False(Log.Any(l => l.StartsWith("[Error")), string.Join("\n", Log));
		}

		[Fact]
		public void EquipAttachesTheBatBetweenTheHands()
		{
			Equip();
			Assert.True(Logged("Bat attached to local avatar; hand=right;"));
			AvatarBat bat = Root.LocalBat;
			Assert.True(Root.BatEquipped);
			// The bat model must be parented under the local player, and equipping adds a second
			// player audio source.
			GameObject model = GameObject.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None).Single(f => f.name == "Bonk Together bat (Modeler)").gameObject;
			Assert.True(model.transform.IsChildOf(Player.transform));
			Assert.Equal(2, MonoSingleton<SFXManager>.I.PlayerAudio.Count);
			Transform left = Player.GetComponentsInChildren<Transform>().Single(t => t.name == "mixamorig:LeftHand");
			Transform right = Player.GetComponentsInChildren<Transform>().Single(t => t.name == "mixamorig:RightHand");
			Vector3 hands = (left.position + right.position) / 2;
			// The grip centre lies within 0.25 m of the midpoint between the two hand bones.
			Assert.True(Vector3.Distance(bat.GripCenter, hands) < 0.25f, "grip " + bat.GripCenter + " hands " + hands);
		}

		[Fact]
		public void EquipWhileNotReadySaysWhyThenAttachesWhenReady()
		{
			MonoSingleton<TaskManager>.I.SetLockState(LockState.UI);
			Engine.Tap(KeyCode.F2);
			// Equipping while the UI holds the lock explains why; the second tap comes while still
			// locked.
			Assert.Contains("Close the menu to use the bat", Boxes);
			Engine.Tap(KeyCode.F2);
			MonoSingleton<TaskManager>.I.SetLockState(LockState.Normal);
			MonoSingleton<InventoryManager>.I.SelectedOtherType = (ShopItemType)1;
			Engine.Tap(KeyCode.F2);
			// Holding a shop item blocks the bat with its own message.
			Assert.Contains("Put away the item in your hand", Boxes);
			Assert.Null(Root.LocalBat);
			MonoSingleton<InventoryManager>.I.SelectedOtherType = ShopItemType.NONE;
			Engine.Frame();
			// Clearing the item attaches the bat a frame later with no further key press, so the
			// request stays pending.
			Assert.NotNull(Root.LocalBat);
		}

		[Fact]
		public void SwingFollowsItsPathAndWhooshesOnce()
		{
			Equip();
			AvatarBat bat = Root.LocalBat;
			Vector3 before = bat.GripCenter;
			Engine.Tap(KeyCode.Mouse0);
			// The swing id rises as soon as the tap is read, before any motion.
			Assert.Equal(1u, bat.SwingId);
			Engine.Run(0.25);
			// A quarter second in, the grip has moved more than 5 cm and the body has turned.
			Assert.True(Vector3.Distance(before, bat.GripCenter) > 0.05f);
			Assert.NotEqual(0, bat.BodyTurn);
			Engine.Run(0.7);
			// Over the whole 0.95 s swing the whoosh plays exactly once.
			Assert.Single(Played("Bonk Together Swing"));
		}

		[Fact]
		public void SecondTapChainsAndAHoldMakesAnOverhead()
		{
			Equip();
			AvatarBat bat = Root.LocalBat;
			Engine.Tap(KeyCode.Mouse0);
			Engine.Run(0.3);
			// A second tap 0.3 s into the first swing chains into a reversed swing.
			Engine.Tap(KeyCode.Mouse0);
			Engine.Run(0.35);
			Assert.Equal(2u, bat.SwingId);
			Assert.True(bat.Chained && bat.Reverse);
			Engine.Run(1.5);
			// After 1.5 s of rest, holding for 0.3 s prepares an overhead, which fires on release
			// as swing 3.
			Engine.Press(KeyCode.Mouse0);
			Engine.Run(0.3);
			Assert.True(bat.Preparing);
			Engine.Release(KeyCode.Mouse0);
			Engine.Frame();
			Assert.Equal(3u, bat.SwingId);
			Assert.True(bat.Overhead);
		}

		[Fact]
		public void ClickOverTheGamesUiDoesNotSwing()
		{
			Equip();
			GameObject panel = Resources.FindObjectsOfTypeAll<RectTransform>().Single(r => r.name == "Panel_Tutorial").gameObject;
			panel.SetActive(true);
			// The pointer sits over the centre of the active tutorial panel, so the click goes to
			// the UI and swing id stays 0.
			Engine.MovePointer(new Vector2(Screen.width / 2f, Screen.height / 2f));
			Engine.Tap(KeyCode.Mouse0);
			Assert.Equal(0u, Root.LocalBat.SwingId);
			panel.SetActive(false);
			Engine.Tap(KeyCode.Mouse0);
			Assert.Equal(1u, Root.LocalBat.SwingId);
		}

		[Fact]
		public void SwitchHandRebuildsLeftHandedAndStowRemovesTheBat()
		{
			Equip();
			Assert.True(Root.LocalBat.FlourishAllowed);
			// F3 flips handedness and rebuilds the bat in the left hand, where flourishes are not
			// allowed.
			Engine.Tap(KeyCode.F3);
			Engine.Frame();
			Assert.Equal(BatHandedness.Left, Plugin.Handedness.Value);
			Assert.True(Logged("Bat attached to local avatar; hand=left;"));
			Assert.True(Root.LocalBat.LeftHanded);
			Assert.False(Root.LocalBat.FlourishAllowed);
			Engine.Tap(KeyCode.F2);
			Assert.True(Logged("Bat stowed"));
			Assert.Null(Root.LocalBat);
			// Stowing destroys the bat model, not just hides it.
			Assert.DoesNotContain(GameObject.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None), f => f.name == "Bonk Together bat (Modeler)");
		}

		[Fact]
		public void ControlsHintShowsTheKeysThenFades()
		{
			Equip();
			GameObject hint = GameObject.FindObjectsByType<CanvasGroup>(FindObjectsSortMode.None).Single(g => g.name == "Controls hint").gameObject;
			string text = hint.GetComponentInChildren<TMPro.TextMeshProUGUI>().text;
			// The hint text names all four controls and starts fully opaque.
			foreach (string key in new[] { "F2:", "LMB:", "F3:", "Shift+F2:" }) Assert.Contains(key, text);
			Assert.Equal(1, hint.GetComponent<CanvasGroup>().alpha);
			// After hold plus fade time it is fully transparent.
			Engine.Run(EquipHint.HoldSeconds + EquipHint.FadeSeconds);
			Assert.Equal(0, hint.GetComponent<CanvasGroup>().alpha);
		}
	}
}
