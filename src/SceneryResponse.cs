using UnityEngine;
using UnityEngine.Rendering;

namespace BonkTogether;

// The unmodified material is retained in a tiny visual copy while its
// easily-programmed reaction lives outside the level. Shared meshes are never
// edited, so multiple pieces painted from one source can react independently.
internal sealed class SceneryResponse : System.IDisposable
{
    private sealed class Item
    {
        public MeshRenderer Renderer;
        public MeshFilter Filter;
        public Mesh Mesh;
        public Material[] Materials;
        public readonly MaterialPropertyBlock Properties = new();
        public Vector3 Normal;
        public Vector3 Point;
        public SceneryDent Dent;
        public GameObject Visual;
        public MeshFilter VisualFilter;
        public MeshRenderer VisualRenderer;
        public double Started;
        public bool Forced;
    }
    /// <summary>
    /// At most eight surfaces react at once. Further hits are refused until a slot is released.
    /// </summary>
    private readonly Item[] items = new Item[8];
    public int Active { get; private set; }
    public float Displacement { get; private set; }
    public SceneryResponse()
    {
        for (int index = 0; index < items.Length; index++) items[index] = new Item();
    }
    public bool Hit(MeshRenderer renderer, Vector3 normal, double now, Vector3? point = null)
    {
        // Static-batched, LOD-grouped and player meshes are refused, along with everything while
        // deformation is switched off.
        if (!Plugin.Deformation.Value || !renderer || !renderer.enabled || renderer.isPartOfStaticBatch ||
            renderer.GetComponentInParent<LODGroup>() || renderer.GetComponentInParent<PlayerController>()) return false;
        MeshFilter filter = renderer.GetComponent<MeshFilter>();
        if (!filter || !filter.sharedMesh) return false;
        Mesh source = filter.sharedMesh;
        // The dent makes a full mutable copy of the mesh. Bound that cost;
        // unusually large or lightmapped surfaces are skipped.
        if (source.vertexCount > 5000 || source.subMeshCount > 4) return false;
        Bounds bounds = renderer.bounds;
        // Lightmap indices below 65534 mean the renderer is baked into a lightmap. Index 65534 and
        // above passes the check, as does any negative index.
        if (bounds.extents.magnitude > 6 || renderer.lightmapIndex >= 0 && renderer.lightmapIndex < 65534) return false;
        Item item = null;
        // A repeat hit on the same renderer reuses its slot and only restarts the timing.
        // Otherwise the first free slot is taken.
        foreach (Item candidate in items) if (candidate.Renderer == renderer) { item = candidate; break; }
        if (item == null)
            foreach (Item candidate in items) if (!candidate.Renderer) { item = candidate; break; }
        // A new renderer that is already force-hidden is refused, because hiding and restoring it
        // would conflict with whatever hid it.
        if (item == null || item.Renderer == null && renderer.forceRenderingOff) return false;
        if (!item.Renderer)
        {
            // A slot whose renderer was destroyed before the next tick still owns its dent.
            if (item.Dent != null) Release(item);
            Material[] materials = renderer.sharedMaterials;
            // The copy assigns one material per submesh, so any mismatch between slots and
            // submeshes is refused.
            if (materials.Length != source.subMeshCount) return false;
            item.Renderer = renderer;
            item.Filter = filter;
            item.Mesh = source;
            item.Materials = materials;
            // Keeps the renderer's original flag so Release can restore it exactly.
            item.Forced = renderer.forceRenderingOff;
            renderer.GetPropertyBlock(item.Properties);
            item.Dent = new SceneryDent(source);
            // A separate child carries the pixel-identical material. This
            // makes the dented mesh a real visible reaction even when the
            // level object cannot or should not accept a MaterialPropertyBlock;
            // the source renderer remains hidden for the whole lifetime.
            item.Visual = new GameObject("Bonk Together scenery response");
            item.Visual.layer = renderer.gameObject.layer;
            // Parented with its local pose unchanged, so the copy follows the source transform,
            // including moving platforms.
            item.Visual.transform.SetParent(renderer.transform, false);
            item.VisualFilter = item.Visual.AddComponent<MeshFilter>();
            // Starts on the shared mesh. The dent mesh is swapped in during Tick only once it is
            // ready.
            item.VisualFilter.sharedMesh = source;
            item.VisualRenderer = item.Visual.AddComponent<MeshRenderer>();
            MeshRenderer visual = item.VisualRenderer;
            visual.sharedMaterials = materials;
            visual.additionalVertexStreams = renderer.additionalVertexStreams;
            visual.lightProbeUsage = renderer.lightProbeUsage;
            visual.reflectionProbeUsage = renderer.reflectionProbeUsage;
            visual.probeAnchor = renderer.probeAnchor;
            visual.renderingLayerMask = renderer.renderingLayerMask;
            visual.shadowCastingMode = renderer.shadowCastingMode;
            visual.receiveShadows = renderer.receiveShadows;
            visual.SetPropertyBlock(item.Properties);
            // Source materials were supplied when the visual renderer was
            // created. A level-specific sub-mesh property block may still be
            // absent or otherwise rejected, so copy any present non-empty
            // per-slot block explicitly.
            MaterialPropertyBlock owned = new();
            for (int submesh = 0; submesh < materials.Length; submesh++)
            {
                renderer.GetPropertyBlock(owned, submesh);
                if (!owned.isEmpty) visual.SetPropertyBlock(owned, submesh);
            }
        }
        // Later hits overwrite the direction, point and start time, so the reaction restarts from
        // zero.
        item.Normal = normal.normalized;
        item.Point = point ?? renderer.bounds.center;
        item.Started = now;
        // Hide the source renderer only after the replacement has every
        // vertex needed for display. Impact can arrive during the ordinary
        // render pass; the complete dent below is applied on the next tick.
        renderer.forceRenderingOff = true;
        return true;
    }
    public void Tick(double now)
    {
        Active = 0;
        Displacement = 0;
        foreach (Item item in items)
        {
            // A slot whose renderer was destroyed still owns a visual and a dent. Those are
            // released here.
            if (!item.Renderer)
            {
                if (item.Dent != null) Release(item);
                continue;
            }
            // Each reaction lasts 0.38 s. A clock earlier than the start time clamps progress to
            // 0.
            float progress = Mathf.Max(0, (float)((now - item.Started) / 0.38));
            // Switching the setting off, disabling or deactivating the object, or swapping its
            // mesh ends the reaction early and restores the source renderer.
            if (!Plugin.Deformation.Value || progress >= 1 || !item.Renderer.enabled ||
                !item.Renderer.gameObject.activeInHierarchy || !item.Filter || item.Filter.sharedMesh != item.Mesh)
            {
                Release(item);
                continue;
            }
            Active++;
            Vector3 local = item.Normal;
            // One damped sine cycle. For example, at progress 0.25 the amount is sin(π/2)·0.75 =
            // 0.75, and at the end it is 0.
            float amount = Mathf.Sin(progress * Mathf.PI * 2) * (1 - progress);
            if (item.Dent.Ready && !(item.Renderer.additionalVertexStreams is Mesh streams && streams && streams.HasVertexAttribute(VertexAttribute.Position)))
            {
                item.Visual.transform.localScale = Vector3.one;
                item.Dent.Apply(item.Renderer.localToWorldMatrix, item.Point, local, item.Renderer.bounds, amount);
                item.VisualFilter.sharedMesh = item.Dent.Mesh;
                Displacement = Mathf.Max(Displacement, item.Dent.Displacement);
                continue;
            }
            // Additional streams that override positions would hide a dent.
            // Those keep a visual pulse instead; other meshes receive real dents.
            item.Visual.transform.localScale = Vector3.one * (1 - .025f * amount);
        }
    }
    private static void Release(Item item)
    {
        // Restores the flag only while the source renderer still exists. Release is safe to call
        // on an empty slot.
        if (item.Renderer) item.Renderer.forceRenderingOff = item.Forced;
        // Deactivated first so the copy stops rendering at once, because Destroy completes later
        // in the frame.
        if (item.Visual) { item.Visual.SetActive(false); Object.Destroy(item.Visual); }
        item.Visual = null;
        item.VisualFilter = null;
        item.VisualRenderer = null;
        if (item.Dent != null) item.Dent.Dispose();
        item.Dent = null;
        item.Renderer = null;
        item.Filter = null;
        item.Mesh = null;
        item.Materials = null;
    }
    public void Dispose()
    {
        foreach (Item item in items) Release(item);
        Active = 0;
    }
}
