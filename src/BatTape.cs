/*
 * Builds a 24-sided open-ended tube around its parent with its own copy of the given material,
 * then shows, hides and recolors it through Set. Dispose destroys the object, mesh and material
 * created here.
 */
using System;
using UnityEngine;

namespace BonkTogether;

// A solid sleeve mesh around the bat's grip, tinted from a fixed palette;
// color 0 hides it.
internal sealed class BatTape : IDisposable {
    private readonly GameObject obj; private readonly Mesh mesh; private readonly Material material;
    /// <summary>
    /// Starts at 255, so the first Set with any other value applies.
    /// </summary>
    private byte selected = 255;

    public BatTape(Transform parent, Material native) {
        obj = new GameObject("Bonk Together grip tape");
        obj.transform.SetParent(parent, false);
        mesh = new Mesh { name = "Bonk Together grip wrap" };
        // Vertex 2i is the bottom and 2i+1 the top of side i, giving a tube of radius 0.0175 from
        // y −0.095 to 0.12 with no end caps.
        const int sides = 24; var v = new Vector3[sides * 2]; var t = new int[sides * 6];
        for (int i = 0; i < sides; i++) {
            float a = i / (float)sides * Mathf.PI * 2f;
            float x = Mathf.Cos(a) * 0.0175f, z = Mathf.Sin(a) * 0.0175f;
            v[i * 2] = new Vector3(x, -0.095f, z); v[i * 2 + 1] = new Vector3(x, 0.12f, z);
            // n wraps so the last side (i = 23) joins back to vertex 0, closing the ring.
            int q = i * 6, b = i * 2, n = ((i + 1) % sides) * 2;
            t[q] = b; t[q + 1] = b + 1; t[q + 2] = n;
            t[q + 3] = n; t[q + 4] = b + 1; t[q + 5] = n + 1;
        }
        mesh.vertices = v; mesh.triangles = t; mesh.RecalculateNormals();
        material = new Material(native) { name = "Bonk Together tape toon" };
        obj.AddComponent<MeshFilter>().sharedMesh = mesh;
        obj.AddComponent<MeshRenderer>().sharedMaterial = material;
    }
    public void Set(byte color) {
        if (color == selected) return;
        selected = color; obj.SetActive(color != 0);
        // Color 0 hides the tape but still tints it white; values above 6 all use the last entry,
        // e.g. 9 → index 6.
        var palette = new[] { Color.white, new Color(.89f, .84f, .72f), new Color(.22f, .23f, .25f), new Color(.80f, .24f, .20f), new Color(.25f, .43f, .75f), new Color(.33f, .58f, .36f), new Color(.58f, .36f, .69f) };
        BatMaterials.Tint(material, palette[Math.Min(color, (byte)6)]);
    }
    public void Dispose() { if (obj) obj.SetActive(false); UnityEngine.Object.Destroy(obj); UnityEngine.Object.Destroy(mesh); UnityEngine.Object.Destroy(material); }
}
