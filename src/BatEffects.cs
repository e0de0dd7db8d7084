/*
 * Keeps a fixed pool of 8 burst slots, each with 12 particle objects built up front. Particles 0
 * to 7 of a slot are icosahedron puffs with the shared dust material; 8 to 11 are octahedron
 * fragments with that slot's own material. Burst reuses slots round-robin and seeds their
 * positions and velocities. Tick must then run every frame on the same clock as Burst to move,
 * scale and hide the particles until the slot expires. Dispose destroys the root, the meshes and
 * every created material once.
 */
using System;
using UnityEngine;

namespace BonkTogether;

// Pooled opaque low-poly particles only. No physical object, query, network state, or post-processing.
internal sealed class BatEffects : IDisposable
{
	private readonly GameObject root;
	private readonly Material material;
	private readonly Mesh mesh, puff;
	private readonly Transform[,] particles = new Transform[8, 12];
	private readonly Vector3[,] velocity = new Vector3[8, 12];
	private readonly Vector3[,] origin = new Vector3[8, 12];
	/// <summary>
	/// -100 makes unused slots read as long expired.
	/// </summary>
	private readonly double[] started = new double[8];
	private readonly bool[] soft = new bool[8], active = new bool[8];
	private readonly Material[] fragments = new Material[8];
	public int ActiveParticles { get; private set; }
	private int next; private bool disposed;
	public BatEffects()
	{
		var materials = BatMaterials.Create(); material = materials[0];
		// Only the body material from Create is used; the outline copy is destroyed right away.
		UnityEngine.Object.Destroy(materials[1]);
		root = new GameObject("Bonk Together pooled dust");
		// The pool survives scene loads and lives until Dispose.
		UnityEngine.Object.DontDestroyOnLoad(root);
		BatMaterials.Tint(material, new Color(.96f, .95f, .90f));
		mesh = new Mesh { name = "Bonk Together dust octahedron" };
		mesh.vertices = new[] { Vector3.up, Vector3.down, Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
		mesh.triangles = new[] { 0, 4, 2, 0, 3, 4, 0, 5, 3, 0, 2, 5, 1, 2, 4, 1, 4, 3, 1, 3, 5, 1, 5, 2 };
		mesh.RecalculateNormals();
		puff = new Mesh { name = "Bonk Together soft low-poly puff" };
		float golden = (1f + Mathf.Sqrt(5f)) * .5f;
		var icosa = new[] { new Vector3(-1, golden, 0), new Vector3(1, golden, 0), new Vector3(-1, -golden, 0), new Vector3(1, -golden, 0),
			new Vector3(0, -1, golden), new Vector3(0,1,golden), new Vector3(0,-1,-golden), new Vector3(0,1,-golden),
			new Vector3(golden,0,-1), new Vector3(golden,0,1), new Vector3(-golden,0,-1), new Vector3(-golden,0,1) };
		for (int i = 0; i < icosa.Length; i++) icosa[i] = icosa[i].normalized;
		puff.vertices = icosa;
		puff.triangles = new[] { 0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
			3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1 };
		puff.RecalculateNormals();
		for (int i = 0; i < 8; i++)
		{
			started[i] = -100; fragments[i] = new Material(material) { name = "Bonk Together surface fragments" };
			for (int p = 0; p < 12; p++)
			{
				var effect = new GameObject("Dust"); effect.transform.SetParent(root.transform, false);
				effect.AddComponent<MeshFilter>().sharedMesh = p < 8 ? puff : mesh;
				var renderer = effect.AddComponent<MeshRenderer>(); renderer.sharedMaterial = p < 8 ? material : fragments[i];
				renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
				effect.SetActive(false); particles[i, p] = effect.transform;
			}
		}
	}
	public void Burst(Vector3 point, Vector3 normal, bool player, uint seed, double now, SurfaceLook surface = default)
	{
		// The two effect layers are intentionally independent: Dust owns soft materialized puffs,
		// Debris owns native surface fragments. A player can disable either without the other.
		if (!Plugin.Dust.Value && (player || !Plugin.Debris.Value)) return;
		// A ninth burst takes over the oldest slot at once, even if it is still playing.
		int slot = next++ % 8; started[slot] = now; soft[slot] = player; active[slot] = true;
		// Surfaces whose colour is near black (no channel above 0.01) get a fixed fallback tint.
		BatMaterials.Tint(fragments[slot], surface.Color.maxColorComponent > .01f ? surface.Color
			: new Color(.66f, .61f, .53f));
		// The frame is perpendicular to the normal; when the normal is near vertical its cross
		// with up vanishes, so right is used.
		Vector3 tangent = Vector3.Cross(normal, Vector3.up); if (tangent.sqrMagnitude < .01f) tangent = Vector3.right; tangent.Normalize();
		Vector3 bitangent = Vector3.Cross(normal, tangent);
		for (int p = 0; p < 12; p++)
		{
			// p/8 spreads the 8 puffs over a full turn, and the seed adds a k/13 turn offset.
			// Fragments 8 to 11 repeat the angles of puffs 0 to 3.
			float angle = (p / 8f + (seed % 13) / 13f) * Mathf.PI * 2f;
			Vector3 around = tangent * Mathf.Cos(angle) + bitangent * Mathf.Sin(angle);
			origin[slot, p] = point + normal * .045f + around * .012f;
			velocity[slot, p] = normal * (p < 8 ? .22f + p * .035f : .8f) + around * (p < 8 ? .35f + p % 3 * .16f : .65f) + Vector3.up * (p < 8 ? .10f : .25f);
			particles[slot, p].rotation = Quaternion.Euler(p * 37 + seed % 71, p * 53, p * 17);
			particles[slot, p].position = origin[slot, p]; particles[slot, p].localScale = Vector3.one * .010f;
			particles[slot, p].gameObject.SetActive(p < 8 ? Plugin.Dust.Value : !player && Plugin.Debris.Value);
		}
	}
	public void Tick(double now)
	{
		ActiveParticles = 0;
		for (int slot = 0; slot < 8; slot++)
		{
			// Player bursts last 0.42 s and others 0.48 s. Age is clamped so a clock before the
			// start reads as 0.
			float age = Mathf.Max(0, (float)(now - started[slot])), duration = soft[slot] ? .42f : .48f;
			if (!active[slot]) continue;
			bool live = age < duration;
			for (int p = 0; p < 12; p++)
			{
				// Visibility is re-read every tick, so changing Dust or Debris mid-burst takes
				// effect at once.
				bool visible = live && (p < 8 ? Plugin.Dust.Value : !soft[slot] && Plugin.Debris.Value);
				if (particles[slot, p].gameObject.activeSelf != visible) particles[slot, p].gameObject.SetActive(visible);
				if (!visible) continue;
				ActiveParticles++; float t = age / duration;
				// Puffs slow down, since their displacement factor falls to 0.65 by the end.
				// Fragments move linearly and drop 2 * age^2: 0.115 m at age 0.24.
				particles[slot, p].position = origin[slot, p] + velocity[slot, p] * (p < 8 ? age * (1f - t * .35f) : age) + (p < 8 ? Vector3.zero : Vector3.down * (age * age * 2f));
				// Puffs swell from 0.010 toward 0.045 (about 63% of the way after 25 ms) while
				// shrinking with 1 - t. By p % 3 they are scaled 0.8, 0.9 or 1.0. Fragments shrink
				// from 0.019 by 1 - t^2.
				float scale = p < 8 ? (.010f + .035f * (1f - Mathf.Exp(-age * 40f))) * (1f - t) * (.8f + .2f * (p % 3) / 2f)
					: .019f * (1f - t * t);
				particles[slot, p].localScale = p < 8 ? Vector3.one * scale : new Vector3(scale * .45f, scale, scale * .7f);
			}
			// The slot stays active for the one tick that hides its particles, then stops being
			// processed.
			if (!live) active[slot] = false;
		}
	}
	public void Dispose()
	{
		if (disposed) return;
		disposed = true;
		if (root) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
		foreach (var obj in new UnityEngine.Object[] { mesh, puff, material })
			UnityEngine.Object.Destroy(obj);
		foreach (var fragment in fragments) UnityEngine.Object.Destroy(fragment);
	}
}
