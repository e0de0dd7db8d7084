using UnityEngine;

namespace BonkTogether;

internal static class SurfaceFeedback
{
    private static readonly Collider[] nearby = new Collider[32];
    private static readonly Transform[] search = new Transform[64];
    /// <summary>
    /// Breadth-first search of the transform subtree below root, using the shared static buffer, so
    /// calls must not overlap or nest. Only enabled renderers on active objects outside any
    /// PlayerController are candidates.
    /// </summary>
    private static MeshRenderer Closest(Transform root, Vector3 point, out bool overflow)
    {
        overflow = false;
        int count = 1;
        search[0] = root;
        MeshRenderer best = null;
        // Squared distance, about 0.16 m. A renderer whose bounds lie farther from the point is
        // never returned, so null means nothing was close enough.
        float bestDistance = 0.0256f;
        try
        {
            for (int index = 0; index < count; index++)
            {
                Transform current = search[index];
                if (!current || !current.gameObject.activeInHierarchy) continue;
                MeshRenderer renderer = current.GetComponent<MeshRenderer>();
                if (renderer && renderer.enabled && !renderer.GetComponentInParent<PlayerController>())
                {
                    float distance = (renderer.bounds.ClosestPoint(point) - point).sqrMagnitude;
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = renderer;
                    }
                    // The query point is the highest-priority and usually
                    // closest part of collider ancestry. Finishing its local
                    // renderers avoids expanding the entire prefab subtree for
                    // every sampled surface point.
                    if (index == 0 && best) return best;
                }
                // The buffer holds 64 transforms. A subtree that would exceed it reports overflow
                // and returns null rather than judging from a partial search.
                if (count + current.childCount > search.Length)
                {
                    overflow = true;
                    return null;
                }
                for (int child = 0; child < current.childCount; child++) search[count++] = current.GetChild(child);
            }
            return best;
        }
        finally
        {
            // Clears every slot that was filled, even on early return, so the static buffer keeps
            // no stale Transform references between calls.
            for (int index = 0; index < count; index++) search[index] = null;
        }
    }
    public static SurfaceLook Describe(Collider collider, Vector3 point)
    {
        // Default colour and kind are returned for a missing collider, for player colliders, and
        // for labels that match no keyword.
        var result = new SurfaceLook { Color = new Color(.66f, .61f, .53f) };
        if (!collider || collider.GetComponentInParent<PlayerController>()) return result;

        MeshRenderer renderer = null;
        Transform current = collider.transform;
        // Collider scale can differ from render scale, so enclosing bounds
        // provide a shape-aware first estimate. Children are then searched
        // nearest-first from that root, capturing moving platforms whose
        // render hierarchy is a parent or sibling of the collider.
        for (int ancestorIndex = 0; ancestorIndex < 3 && current; ancestorIndex++, current = current.parent)
        {
            renderer = Closest(current, point, out bool overflowed);
            if (overflowed || renderer) break;
        }
        result.Renderer = renderer;
        // A single lowercase string of collider and renderer names, so either name can decide the
        // kind.
        string label = (collider.name + " " + (renderer ? renderer.name : "")).ToLowerInvariant();
        if (label.Contains("leaf") || label.Contains("leaves") || label.Contains("grass") || label.Contains("bush"))
        {
            result.Kind = 3;
            result.Color = new Color(.48f, .64f, .29f);
        }
        else if (label.Contains("trunk") || label.Contains("log") || label.Contains("wood") || label.Contains("bench") || label.Contains("tree") && !label.Contains("street"))
        {
            result.Kind = 1;
            result.Color = new Color(.65f, .43f, .24f);
        }
        else if (label.Contains("rock") || label.Contains("stone") || label.Contains("concrete"))
        {
            result.Kind = 2;
            result.Color = new Color(.59f, .60f, .59f);
        }
        else if (label.Contains("metal") || label.Contains("lamp") || label.Contains("rail"))
        {
            result.Kind = 4;
            result.Color = new Color(.60f, .64f, .69f);
        }
        if (renderer)
        {
            foreach (Material material in renderer.sharedMaterials)
            {
                if (!material) continue;
                // The kind heuristic chooses the material behavior; the
                // material itself supplies the color.
                foreach (string name in new[] { "_Color_1", "_BaseColor", "_Color" })
                {
                    if (!material.HasProperty(name)) continue;
                    Color sampled = material.GetColor(name);
                    float high = Mathf.Max(new[] { sampled.r, sampled.g, sampled.b });
                    float low = Mathf.Min(new[] { sampled.r, sampled.g, sampled.b });
                    // Skip near-black values and bright colorless values;
                    // accept any other material color.
                    if (high <= 0.08f || high - low <= 0.08f && high >= 0.8f) continue;
                    result.Color = sampled;
                    return result;
                }
            }
        }
        return result;
    }
    public static MeshRenderer Find(Vector3 point)
    {
        // All layers, triggers ignored, radius 0.12 m. The results share the static buffer, so
        // this method is not reentrant.
        int count = Physics.OverlapSphereNonAlloc(point, 0.12f, nearby, ~0, QueryTriggerInteraction.Ignore);
        // A full bounded result cannot prove which object is closest. Leave
        // that pathological case unpainted rather than choose from an
        // arbitrary 32-collider subset.
        if (count == nearby.Length) return null;
        MeshRenderer best = null;
        float bestDistance = float.MaxValue;
        bool tied = false;
        for (int index = 0; index < count; index++)
        {
            MeshRenderer renderer = Describe(nearby[index], point).Renderer;
            if (!renderer) continue;
            float distance = (renderer.bounds.ClosestPoint(point) - point).sqrMagnitude;
            // Several colliders can resolve to one renderer. Skipping a repeat stops it from
            // marking a tie with itself.
            if (renderer == best) continue;
            // Distances within 0.0001 of each other (squared) count as equal. An unresolved tie
            // returns null rather than an arbitrary pick.
            if (distance < bestDistance - .0001f)
            {
                best = renderer;
                bestDistance = distance;
                tied = false;
            }
            else if (Mathf.Abs(distance - bestDistance) < .0001f)
            {
                tied = true;
            }
        }
        return tied ? null : best;
    }
}
