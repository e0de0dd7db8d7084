// What a swing hits, and everything a hit sets off.
using System.Linq;
using BonkTogether;
using BonkTogether.Core;
using Host;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
	public class ContactTests : PluginTest
	{
		/// <summary>
		/// One colour goes into the bench and is expected back in the fragment material and the
		/// packed hit colour, which ties the setup to both checks.
		/// </summary>
		static readonly Color Blue = new Color(0.2f, 0.5f, 0.8f);
		/// <summary>
		/// The bench sits at (0, 1.3, 1.0), the same spot the carried crate and the loose ball use
		/// elsewhere for something in the swing's path.
		/// </summary>
		static GameObject Bench() => World.Scenery("Bench", new Vector3(0, 1.3f, 1.0f), new Vector3(1.0f, 0.4f, 0.3f), Blue);
		/// <summary>
		/// Single throws on zero or several matches, so every lookup also checks that exactly one
		/// group has that name.
		/// </summary>
		static CanvasGroup Group(string name) => Object.FindObjectsByType<CanvasGroup>(FindObjectsSortMode.None).Single(g => g.name == name);

		[Fact]
		public void BonkingSceneryStopsTheBatAndSetsOffEveryEffect()
		{
			GameObject bench = Bench();
			Plugin.CounterKey.Value = KeyCode.C;
			Equip();
			JoinWithPeer();
			// The result is thrown away so that the later SentToPeer call holds only the traffic
			// from this swing.
			SentToPeer();
			AvatarBat bat = Swing();
			Assert.Equal(1, bat.Contacts);
			Assert.True(bat.Rebounded);
			Assert.Equal(new[] { "Bonk Together impact 2" }, Played("Bonk Together Contact"));
			// One frame lets the camera kick reach PositionCorrection before it is read.
			Engine.Frame();
			Vector3 kick = MonoSingleton<MainSceneManager>.I.PlayerVCamera.State.PositionCorrection;
			Assert.True(kick.magnitude > 0);
			Vector3 point = bench.GetComponent<Collider>().ClosestPoint(bat.GripCenter);
			// The dust must land within 0.6 of the bench point closest to the grip centre, so it
			// marks the contact rather than the bench's middle.
			Assert.Contains(Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None), f => f.name == "Dust" && Vector3.Distance(f.transform.position, point) < 0.6f);
			Assert.Contains(Resources.FindObjectsOfTypeAll<Material>(), m => m.name == "Bonk Together surface fragments" && m.GetColor("_Color_1") == Blue);
			// After 0.15 s the kick has decayed to exactly zero.
			Engine.Run(0.15);
			Assert.Equal(Vector3.zero, MonoSingleton<MainSceneManager>.I.PlayerVCamera.State.PositionCorrection);
			var sent = SentToPeer();
			Message hit = sent.Single(m => m.Kind == MessageKind.Hit);
			Assert.Equal(1, hit.SurfaceKind);
			// The expected colour goes through SurfaceLook.Packed, the packing that the wire field
			// holds.
			Assert.Equal(new SurfaceLook { Color = Blue }.Packed, hit.SurfaceColor);
			Assert.False(hit.PlayerHit);
			// The rebound must be repeated under the hit's swing id in at least two snapshots, not
			// just one.
			Assert.True(sent.Count(m => m.Kind == MessageKind.Snapshot && m.Rebounded && m.Swing == hit.Swing) >= 2);
			Engine.Run(1);
			Engine.Tap(KeyCode.C);
			Assert.Contains("1</color> Bonks", Group("Session counter").GetComponentInChildren<TextMeshProUGUI>().text);
			// The count is still one after the swing has run out, so the bat resting against the
			// bench is not counted again.
			Assert.Equal(1, bat.Contacts);
		}

		[Fact]
		public void ColliderUnderTheOwnPlayerIsNeverHit()
		{
			// The crate has the bench's size and, once parented, the bench's local spot, so only
			// its place under the player keeps the swing off it.
			GameObject own = World.Scenery("Carried crate", Vector3.zero, new Vector3(1.0f, 0.4f, 0.3f), Blue);
			own.transform.SetParent(Player.transform, false);
			own.transform.localPosition = new Vector3(0, 1.3f, 1.0f);
			Equip();
			AvatarBat bat = Swing();
			Assert.Equal(0, bat.Contacts);
		}

		[Fact]
		public void HitSceneryIsDentedBrieflyThenRestored()
		{
			// The bench renderer is hidden at once while a dented child stands in for it; after
			// 0.05 s the child's vertices differ from the original, and by 0.45 s the original
			// renders again and the child is gone.
			MeshRenderer bench = Bench().GetComponent<MeshRenderer>();
			Equip();
			Swing();
			Assert.True(bench.forceRenderingOff);
			Engine.Run(0.05);
			MeshFilter dent = bench.GetComponentsInChildren<MeshFilter>().Single(f => f.name == "Bonk Together scenery response");
			Assert.Equal("Bonk Together private contact dent", dent.sharedMesh.name);
			Assert.NotEqual(bench.GetComponent<MeshFilter>().sharedMesh.vertices, dent.sharedMesh.vertices);
			Engine.Run(0.4);
			Assert.False(bench.forceRenderingOff);
			Assert.DoesNotContain(bench.GetComponentsInChildren<MeshFilter>(), f => f.name == "Bonk Together scenery response");
		}

		[Fact]
		public void SquashSkipsWhenOffLightmappedGroupedOrLarge()
		{
			// The boxes stand at height 5, out of the swing's reach, because Hit is called
			// directly here.
			MeshRenderer Box(Vector3 size) => World.Scenery("Crate", new Vector3(0, 5, 0), size, Blue).GetComponent<MeshRenderer>();
			var scenery = new SceneryResponse();
			MeshRenderer baked = Box(Vector3.one); baked.lightmapIndex = 3;
			MeshRenderer grouped = Box(Vector3.one); grouped.transform.SetParent(new GameObject("Group", typeof(LODGroup)).transform, true);
			Assert.False(scenery.Hit(baked, Vector3.up, 0));
			Assert.False(scenery.Hit(grouped, Vector3.up, 0));
			// A box 20 units on a side counts as too large to squash.
			Assert.False(scenery.Hit(Box(Vector3.one * 20), Vector3.up, 0));
			// With Deformation off, even a plain box is refused; the setting is turned back on
			// before the next check.
			Plugin.Deformation.Value = false;
			Assert.False(scenery.Hit(Box(Vector3.one), Vector3.up, 0));
			Plugin.Deformation.Value = true;
			MeshRenderer destroyed = Box(Vector3.one);
			Assert.True(scenery.Hit(destroyed, Vector3.up, 0));
			// A frame and then a Tick of 0.01 s let the dent child appear before it is looked up.
			Engine.Frame();
			scenery.Tick(0.01);
			Mesh dent = destroyed.GetComponentsInChildren<MeshFilter>().Single(f => f.name == "Bonk Together scenery response").sharedMesh;
			Assert.Equal("Bonk Together private contact dent", dent.name);
			Object.Destroy(destroyed.gameObject);
			Engine.Frame();
			// A later Hit, after the dented box has been destroyed, must clean up its dent:
			// UnityEngine.Object's bool conversion turns false once the mesh has been destroyed.
			Assert.True(scenery.Hit(Box(Vector3.one), Vector3.up, 0.02));
			Engine.Frame();
			Assert.False(dent);
		}

		[Fact]
		public void BonkingAPlayerNamesThemInTheHit()
		{
			// The peer stands 1.0 ahead at ground level, in the swing's path, under PeerId so the
			// hit can name it.
			World.Player("Player (peer)", new Vector3(0, 0, 1.0f), PeerId, 2, false);
			Plugin.CounterKey.Value = KeyCode.C;
			Equip();
			JoinWithPeer();
			SentToPeer();
			AvatarBat bat = Swing();
			Assert.Equal(1, bat.PlayerContacts);
			Assert.Equal(new[] { "Bonk Together impact 3" }, Played("Bonk Together Contact"));
			Message hit = SentToPeer().Single(m => m.Kind == MessageKind.Hit);
			Assert.True(hit.PlayerHit);
			Assert.Equal(PeerId, hit.Target);
			Engine.Run(1);
			Engine.Tap(KeyCode.C);
			Assert.Contains("1</color> Players", Group("Session counter").GetComponentInChildren<TextMeshProUGUI>().text);
		}

		[Fact]
		public void CounterShowsForFiveSecondsThenFades()
		{
			Plugin.CounterKey.Value = KeyCode.C;
			Equip();
			Engine.Tap(KeyCode.C);
			CanvasGroup counter = Group("Session counter");
			// Tapping the key shows the counter at full opacity with all three counts at zero;
			// five seconds later it has faded to nothing.
			Assert.Equal(1, counter.alpha);
			Assert.Equal("<color=#624B53>0</color> Bonks   ·   <color=#624B53>0</color> Players   ·   <color=#624B53>0</color> Others", counter.GetComponentInChildren<TextMeshProUGUI>().text);
			Engine.Run(5);
			Assert.Equal(0, counter.alpha);
		}

		[Fact]
		public void SwingThroughAirOnlyWhooshes()
		{
			Equip();
			AvatarBat bat = Swing();
			// A swing that meets nothing plays exactly one swing sound and no contact sound.
			Assert.Equal(0, bat.Contacts);
			Assert.Single(Played("Bonk Together Swing"));
			Assert.Empty(Played("Bonk Together Contact"));
		}
	}

	public class BatCollisionTests : PluginTest
	{
		[Fact]
		public void TranslateStopsShortOfTheNearestSolid()
		{
			// Each wall's face lies 0.1 from its centre, so the near face is at z 1.9; a shaft of
			// radius 0.05 starting at z 0 stops about 1.85 in, and as a share of the 3-unit move
			// that makes safe × 3 fall between 1.8 and 1.86.
			World.Scenery("Wall", new Vector3(0, 1, 2), new Vector3(4, 2, 0.2f), Color.white);
			World.Scenery("Far wall", new Vector3(0, 1, 3), new Vector3(4, 2, 0.2f), Color.white);
			var collision = new BatCollision(Player.transform);
			var shaft = new BatSegment(new Vector3(-0.5f, 1, 0), new Vector3(0.5f, 1, 0));
			Assert.True(collision.Translate(shaft, new Vector3(0, 0, 3), 0.05f, out float safe, out BatImpact impact));
			Assert.Equal("Wall", impact.Collider.name);
			Assert.InRange(safe * 3, 1.8f, 1.86f);
			Assert.True(Vector3.Dot(impact.Normal, Vector3.back) > 0.9f);
			// A move away from the walls meets nothing, so the method returns false and safe is 1,
			// the whole move.
			Assert.False(collision.Translate(shaft, new Vector3(0, 0, -3), 0.05f, out safe, out _));
			Assert.Equal(1, safe);
		}

		[Fact]
		public void OverlapSkipsOwnTriggersAndPlainTriggers()
		{
			var collision = new BatCollision(Player.transform);
			var shaft = new BatSegment(new Vector3(-0.5f, 1, 3), new Vector3(0.5f, 1, 3));
			GameObject trigger = World.Scenery("Sensor", new Vector3(0, 1, 3), Vector3.one, Color.white);
			trigger.GetComponent<Collider>().isTrigger = true;
			// A plain trigger is skipped, while the same trigger tagged Umbrella counts.
			Assert.False(collision.Overlap(shaft, 0.05f, out _));
			trigger.tag = "Umbrella";
			Assert.True(collision.Overlap(shaft, 0.05f, out BatImpact impact));
			Assert.Equal("Sensor", impact.Collider.name);
			// A BatCollision rooted at the sensor skips it, the same way colliders under the owner
			// are skipped.
			Assert.False(new BatCollision(trigger.transform).Overlap(shaft, 0.05f, out _));
		}
	}

	public class SurfaceFeedbackTests : PluginTest
	{
		[Fact]
		public void KindComesFromTheNameAndColourFromTheMaterial()
		{
			// Each name is paired with the kind that Describe must return for it.
			foreach (var (name, kind) in new[] { ("Palm leaves", 3), ("Old trunk", 1), ("Rock", 2), ("Street lamp", 4), ("Sign", 0) })
			{
				GameObject thing = World.Scenery(name, new Vector3(0, 0, 10), Vector3.one, new Color(0.9f, 0.9f, 0.9f));
				SurfaceLook look = SurfaceFeedback.Describe(thing.GetComponent<Collider>(), new Vector3(0, 0.5f, 10));
				Assert.Equal(kind, look.Kind);
				// The near-white material colour must not come back unchanged, while the saturated
				// colour further down must come back unchanged.
				Assert.NotEqual(new Color(0.9f, 0.9f, 0.9f), look.Color);
				// DestroyImmediate removes the box at once, so the next one at the same spot is
				// the only collider there.
				Object.DestroyImmediate(thing);
			}
			GameObject painted = World.Scenery("Rock", new Vector3(0, 0, 10), Vector3.one, new Color(0.7f, 0.2f, 0.1f));
			Assert.Equal(new Color(0.7f, 0.2f, 0.1f), SurfaceFeedback.Describe(painted.GetComponent<Collider>(), new Vector3(0, 0.5f, 10)).Color);
			// The player's own collider gives a look with no Renderer.
			Assert.Null(SurfaceFeedback.Describe(Player.GetComponent<Collider>(), Player.transform.position).Renderer);
		}
	}
}
