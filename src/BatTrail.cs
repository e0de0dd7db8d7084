/*
 * Draws a short ribbon behind the bat tip from up to 12 recent samples, rebuilt each Tick as a
 * 24-vertex strip. Each sample gives two vertices offset along the given axis, and width and alpha
 * fade out over 0.13 s. Samples are added only while active and moving steadily. Jumps, time gaps
 * or Trails turned off clear the ribbon. The material is created on the first added sample.
 */
using System;
using UnityEngine;

namespace BonkTogether;

// Optional transparent cosmetic ribbon under Plugin.Trails. No collider/query/network role.
internal sealed class BatTrail : IDisposable
{
	private readonly GameObject obj; private readonly Mesh mesh; private Material material;
	private int count; private double lastTime = -100; private Vector3 lastTip;
	private readonly Vector3[] positions = new Vector3[12], vertices = new Vector3[24];
	private readonly Color[] colors = new Color[24]; private readonly double[] times = new double[12];
	public BatTrail(Transform parent)
	{
		obj = new GameObject("Bonk Together barrel ribbon"); obj.transform.SetParent(parent, false);
		mesh = new Mesh { name = "Bonk Together short ribbon" }; mesh.MarkDynamic(); obj.AddComponent<MeshFilter>().sharedMesh = mesh; obj.AddComponent<MeshRenderer>();
		// 12 sample pairs make 11 quads of two triangles each, 66 indices in all.
		var order = new int[66]; for (int i = 0; i < 11; i++) { int o = i * 6, v = i * 2; order[o] = v; order[o + 1] = v + 1; order[o + 2] = v + 2; order[o + 3] = v + 1; order[o + 4] = v + 3; order[o + 5] = v + 2; }
		mesh.vertices = vertices; mesh.triangles = order;
	}
	public void Tick(Vector3 tip, Vector3 axis, double now, bool active)
	{
		double interval = now - lastTime; float travel = Vector3.Distance(tip, lastTip);
		// Steady means the last tick was within 0.25 s and the tip moved faster than 0.8 units/s.
		// Example: 0.02 in 0.016 s is 1.25, so it counts.
		bool continuous = interval > 0 && interval < .25 && travel / interval > .8;
		lastTip = tip; lastTime = now;
		if (!Plugin.Trails.Value || (count > 0 && (travel > 1.5f || interval > .25 || interval < 0))) Clear();
		if (active && continuous && Plugin.Trails.Value)
		{
			if (!material) { material = BatMaterials.CreateTrail(); obj.GetComponent<MeshRenderer>().sharedMaterial = material; }
			// The newest sample goes to index 0 and the oldest falls off the end.
			for (int i = 11; i > 0; i--) { positions[i] = positions[i - 1]; times[i] = times[i - 1]; }
			positions[0] = tip; times[0] = now;
			count = Math.Min(12, count + 1);
		}
		// The ribbon hides once even its newest sample is 0.13 s old.
		if (count == 0 || now - times[0] >= .13) { Clear(); return; }
		obj.SetActive(true);
		for (int i = 0; i < 12; i++)
		{
			// Pairs past count reuse the oldest sample, so the unused quads collapse onto it.
			int sample = Math.Min(i, count - 1);
			float strength = Mathf.Clamp01(1 - (float)(now - times[sample]) / .13f);
			float radius = strength * .028f;
			colors[i * 2] = colors[i * 2 + 1] = new Color(1, 1, 1, strength);
			// Samples are stored in world space and moved into obj's local space because the mesh
			// draws under the parent's transform.
			vertices[i * 2] = obj.transform.InverseTransformPoint(positions[sample] + axis * radius);
			vertices[i * 2 + 1] = obj.transform.InverseTransformPoint(positions[sample] - axis * radius);
		}
		mesh.vertices = vertices; mesh.colors = colors; mesh.RecalculateBounds();
	}
	public void Clear() { count = 0; obj.SetActive(false); }
	public void Dispose()
	{
		if (obj) obj.SetActive(false);
		UnityEngine.Object.Destroy(obj); UnityEngine.Object.Destroy(mesh); UnityEngine.Object.Destroy(material);
	}
}
