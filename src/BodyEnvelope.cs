/*
 * Measures a character's visible skin once into three ellipsoidal bands (torso, head, below the
 * hips) and two upper-arm radii, then reports how far a bat or arm lies from that body. Update
 * must run before Clearance, Push or ArmClearance, since it re-reads the bones and root axes and
 * refills the per-band arrays those queries read. Each query divides by the band radii so the
 * surface sits at distance 1, then scales back by the smallest radius.
 */
using System;
using UnityEngine;

namespace BonkTogether;

// Measured skin envelope: elliptical bands for torso, head and hips plus
// skin-measured upper-arm radii. Clearance is a signed distance to those
// bands; Push moves the bat out along the same proxy.
internal sealed class BodyEnvelope {
    public readonly float RightArmRadius, LeftArmRadius;
    private readonly GenericPoseRig rig; private readonly Transform root; private readonly Vector3 headOffset;
    private Vector3 right, up, forward, armCenter, armRadii;
    private readonly Vector3[] starts = new Vector3[3];
    private readonly Vector3[] ends = new Vector3[3];
    private readonly Vector3[] radii = new Vector3[3], clearRadii = new Vector3[3], pushRadii = new Vector3[3];
    private readonly Vector3[] clearAxis = new Vector3[3], pushAxis = new Vector3[3];
    private readonly float[] clearDenominator = new float[3], pushDenominator = new float[3], clearScale = new float[3];

    public BodyEnvelope(GenericPoseRig skeleton, Animator animator) {
        rig = skeleton; root = animator.transform; right = root.right; up = root.up; forward = root.forward;
        var rs = rig.Mapped[HumanBodyBones.RightUpperArm].position; var re = rig.Mapped[HumanBodyBones.RightLowerArm].position;
        var ls = rig.Mapped[HumanBodyBones.LeftUpperArm].position; var le = rig.Mapped[HumanBodyBones.LeftLowerArm].position;
        var torso = new Bounds[2]; var measured = new bool[2];
        foreach (var skinned in animator.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
            // Skips hidden or meshless renderers and backpack meshes so they do not widen the
            // envelope.
            if (!skinned.enabled || !skinned.gameObject.activeInHierarchy || skinned.sharedMesh == null || EquipmentFit.IsBackpack(animator, skinned)) continue;
            var weights = skinned.sharedMesh.boneWeights; var bones = skinned.bones;
            var mapping = new HumanBodyBones[bones.Length];
            for (int i = 0; i < bones.Length; i++) mapping[i] = bones[i] != null && Assets.TryHumanBone(bones[i].name, out var b) ? b : HumanBodyBones.LastBone;
            var local = skinned.transform; var baked = new Mesh();
            try {
                // Bakes the current skinned pose; the finally block destroys the temporary mesh
                // even if measuring throws.
                skinned.BakeMesh(baked);
                var vertices = baked.vertices;
                for (int i = 0; i < Math.Min(weights.Length, vertices.Length); i++) {
                    // Picks the bone with the largest weight; vertices whose strongest weight is
                    // under 0.45 are skipped.
                    var w = weights[i]; int a = w.boneIndex0; float best = w.weight0;
                    if (w.weight1 > best) { a = w.boneIndex1; best = w.weight1; }
                    if (w.weight2 > best) { a = w.boneIndex2; best = w.weight2; }
                    if (w.weight3 > best) { a = w.boneIndex3; best = w.weight3; }
                    if (best < .45f || a >= bones.Length || mapping[a] == HumanBodyBones.LastBone) continue;
                    var hb = mapping[a];
                    if (hb == HumanBodyBones.RightUpperArm || hb == HumanBodyBones.LeftUpperArm) {
                        bool left = hb == HumanBodyBones.LeftUpperArm; var s = left ? ls : rs; var h = left ? le : re;
                        // f is the vertex's fraction along shoulder→elbow; only 20–85% counts, and
                        // the radius is the perpendicular distance to that line.
                        var p = local.TransformPoint(vertices[i]); var axis = h - s; float f = Vector3.Dot(p - s, axis) / axis.sqrMagnitude;
                        if (f > .2f && f < .85f) { var rad = (p - s - axis * f).magnitude; if (left) LeftArmRadius = Mathf.Max(LeftArmRadius, rad); else RightArmRadius = Mathf.Max(RightArmRadius, rad); }
                    }
                    int band = hb == HumanBodyBones.Head ? 1 : hb == HumanBodyBones.Hips || hb == HumanBodyBones.Spine || hb == HumanBodyBones.Chest || hb == HumanBodyBones.UpperChest ? 0 : -1;
                    if (band != 1 || skinned.name == "Head") {  // only the mesh named Head measures the head
                    // Points are kept in the root frame relative to the root position; the first
                    // seeds a zero-size bounds and later ones grow it.
                    if (band >= 0) { var q = Basis(local.TransformPoint(vertices[i]) - root.position); if (measured[band]) torso[band].Encapsulate(q); else { torso[band] = new Bounds(q, Vector3.zero); measured[band] = true; } }
                    }
                }
            } finally { UnityEngine.Object.Destroy(baked); }
        }
        if (!measured[0] || !measured[1]) throw new InvalidOperationException("Cannot measure the visible torso/head skin for bat clearance");
        var waist = Basis(rig.Mapped[HumanBodyBones.Hips].position - root.position);
        // Torso half-extents measured from the hips.
        float sideLimit = Mathf.Max(Mathf.Abs(torso[0].min.x - waist.x), Mathf.Abs(torso[0].max.x - waist.x));
        float depthLimit = Mathf.Max(Mathf.Abs(torso[0].min.z - waist.z), Mathf.Abs(torso[0].max.z - waist.z));
        // Capped by the shoulder span so clothing and props do not widen it.
        float anatomicalLimit = Mathf.Max(Vector3.Distance(rs, ls) * .46f, rig.Height * .13f); sideLimit = Mathf.Min(sideLimit, anatomicalLimit); depthLimit = Mathf.Min(depthLimit, anatomicalLimit);
        // The band below the hips reuses the torso radii; the vertical radius equals the side
        // limit, and 0.4% of height pads every axis.
        radii[0] = radii[2] = new Vector3(sideLimit, sideLimit, depthLimit) + Vector3.one * rig.Height * .004f;
        radii[1] = torso[1].extents + Vector3.one * rig.Height * .035f;
        // Stored in the head bone's local space so Update can follow the head as it moves.
        var headCenter = root.position + World(torso[1].center); headOffset = rig.Mapped[HumanBodyBones.Head].InverseTransformPoint(headCenter);
        float rightSpan = Vector3.Distance(rs, re), leftSpan = Vector3.Distance(ls, le);
        // Clamped between 1.2% of height and 20% of upper-arm length, e.g. height 1.8 and arm 0.3
        // give 0.0216 to 0.06.
        RightArmRadius = Mathf.Clamp(RightArmRadius, rig.Height * .012f, rightSpan * .2f);
        LeftArmRadius = Mathf.Clamp(LeftArmRadius, rig.Height * .012f, leftSpan * .2f);
        Plugin.Log.LogInfo($"Measured torso half-width/depth={radii[0].x}/{radii[0].z}; head radii={radii[1]}; R/L arm radii={RightArmRadius}/{LeftArmRadius}");
    }

    public void Update(float thickness) {
        right = root.right; up = root.up; forward = root.forward;
        var hips = rig.Mapped[HumanBodyBones.Hips].position; starts[0] = hips; ends[0] = rig.Mapped[HumanBodyBones.UpperChest].position;
        // The head band has equal start and end, so it is a plain ellipsoid; band 2 runs from 10%
        // of height below the hips up to the hips.
        starts[1] = ends[1] = rig.Mapped[HumanBodyBones.Head].TransformPoint(headOffset); starts[2] = hips - root.up * rig.Height * .1f; ends[2] = hips;
        armCenter = (starts[0] + ends[0]) * .5f;
        // ArmClearance uses one ellipsoid at the torso midpoint whose vertical radius is half the
        // torso segment plus 2% of height.
        armRadii = new Vector3(radii[0].x, Vector3.Distance(starts[0], ends[0]) * .5f + rig.Height * .02f, radii[0].z);
        // Push radii exceed clear radii by 1.2% of height, so a pushed bat lands just outside the
        // clearance limit. Denominators are floored at 1e-6 for the head's zero-length axis, and
        // clearScale is the smallest clear radius.
        for (int i = 0; i < 3; i++) { clearRadii[i] = radii[i] + Vector3.one * thickness * .032f; pushRadii[i] = radii[i] + Vector3.one * (thickness * .032f + rig.Height * .012f); var axis = Basis(ends[i] - starts[i]); clearAxis[i] = Divide(axis, clearRadii[i]); pushAxis[i] = Divide(axis, pushRadii[i]); clearDenominator[i] = Mathf.Max(clearAxis[i].sqrMagnitude, 1e-6f); pushDenominator[i] = Mathf.Max(pushAxis[i].sqrMagnitude, 1e-6f); var c = clearRadii[i]; clearScale[i] = Mathf.Min(c.x, Mathf.Min(c.y, c.z)); }
    }
    // Signed clearance of the bat axis against every band, sampled at 25
    // points along the bat.
    public float Clearance(Vector3 center, Quaternion rotation, float length, float mid) {
        float clearance = float.MaxValue; var up = Basis(rotation * Vector3.up);
        for (int band = 0; band < 3; band++) {
            var center0 = Divide(Basis(center - starts[band]), clearRadii[band]); var up0 = Divide(up, clearRadii[band]);
            float dist = float.MaxValue;
            // Samples run from −0.13·length − mid to 0.87·length − mid along the bat; e.g. length
            // 1 and mid 0.4 cover −0.53 to 0.47 around center.
            for (int i = 0; i <= 24; i++) { var p = center0 + up0 * ((-.13f + i / 24f) * length - mid); var d = Delta(p, clearAxis[band], clearDenominator[band]); dist = Mathf.Min(dist, d.sqrMagnitude); }
            // A scaled distance of 1 is on the surface, so the result is negative when the bat is
            // inside a band.
            clearance = Mathf.Min(clearance, (Mathf.Sqrt(dist) - 1f) * clearScale[band]);
        }
        return clearance;
    }

    public Vector3 Push(Vector3 center, Quaternion rotation, float length, float mid) {
        Vector3 result = Vector3.zero; var up = Basis(rotation * Vector3.up);
        for (int band = 0; band < 3; band++) {
            var r = pushRadii[band]; var center0 = Divide(Basis(center - starts[band]), r); var up0 = Divide(up, r);
            for (int i = 0; i <= 24; i++) {
                var p = center0 + up0 * ((-.13f + i / 24f) * length - mid); var d = Delta(p, pushAxis[band], pushDenominator[band]);
                if (d.sqrMagnitude >= 1) continue;
                float distance = d.magnitude;
                // Moves the sample out to the unit surface and maps the step back to world units;
                // a sample exactly on the axis is pushed along root forward by the depth radius.
                var delta = distance > 1e-5f ? World(Vector3.Scale(d * (1f / distance - 1f), r)) : root.forward * r.z;
                // Only the single largest displacement across all samples and bands is kept, not a
                // sum.
                if (delta.sqrMagnitude > result.sqrMagnitude) result = delta;
            }
        }
        return center + result;
    }

    public float ArmClearance(Vector3 shoulder, Vector3 elbow, float radius, float from = .35f) {
        var r = armRadii + Vector3.one * radius; float c = Mathf.Min(r.x, Mathf.Min(r.y, r.z));
        var p0 = Divide(Basis(shoulder - armCenter), r); var p1 = Divide(Basis(elbow - armCenter), r); var d = p1 - p0;
        if (from >= 1 || d.sqrMagnitude == 0) return ((from >= 1 ? p1 : p0).magnitude - 1f) * c;
        // Finds where the arm line comes closest to the center and snaps it to one of 9 samples
        // between from and the elbow; e.g. from 0.35 and closest 0.7 give (0.35/0.65)·8 = 4.3,
        // index 4.
        int index = Mathf.FloorToInt(Mathf.Clamp((-Vector3.Dot(p0, d) / d.sqrMagnitude - from) / (1 - from) * 8, 0, 8));
        int next = Mathf.Min(index + 1, 8);
        var q0 = Vector3.Lerp(p0, p1, from + index / 8f * (1 - from)); var q1 = Vector3.Lerp(p0, p1, from + next / 8f * (1 - from));
        // Returns the nearer of the two neighboring samples, scaled back by the smallest radius.
        return (Mathf.Sqrt(Mathf.Min(q0.sqrMagnitude, q1.sqrMagnitude)) - 1f) * c;
    }

    /// <summary>
    /// Offset from p to the nearest point of the segment from the origin to axis; with a zero axis
    /// the dot is 0, so p itself is returned.
    /// </summary>
    private static Vector3 Delta(Vector3 p, Vector3 axis, float denominator) => p - axis * Mathf.Clamp01(Vector3.Dot(p, axis) / denominator);
    private Vector3 Basis(Vector3 world) => new(Vector3.Dot(world, right), Vector3.Dot(world, up), Vector3.Dot(world, forward));
    private Vector3 World(Vector3 basis) => right * basis.x + up * basis.y + forward * basis.z;
    private static Vector3 Divide(Vector3 a, Vector3 b) => new(a.x / b.x, a.y / b.y, a.z / b.z);
}
