/*
 * Finds what a bat's shaft capsule touches, at a fixed pose or while moving, and ignores colliders
 * that belong to the bat's owner. Query is the shared core: a capsule overlap keeps the candidate
 * whose surface is nearest the shaft centre, then falls back to WorldTargets and then
 * BatBasketball contact checks. Translate adds a capsule cast along a straight delta. Sweep steps
 * between two poses with fattened Interval overlaps and bisects down to the first hit, returning
 * the safe fraction of travel. Surface then refines the point and normal of an impact that was
 * already found.
 */
using UnityEngine;

namespace BonkTogether;

internal sealed class BatCollision
{
	/// <summary>
	/// Each Query call adds one; only Sweep resets it, so after a Sweep it holds the number of
	/// overlaps that sweep used.
	/// </summary>
	public int Queries { get; private set; }
	private readonly Transform owner;
	private readonly BasketPlayerController? basketOwner;
	private readonly bool ownPlayer;
	/// <summary>
	/// Both buffers hold 128 results; a query that fills one is reported as Saturated, because
	/// further hits may have been dropped.
	/// </summary>
	private readonly Collider[] overlaps = new Collider[128];
	private readonly RaycastHit[] casts = new RaycastHit[128];

	public BatCollision(Transform value)
	{
		owner = value;
		basketOwner = value ? value.GetComponentInChildren<BasketPlayerController>() : null;
		var player = value ? value.GetComponent<PlayerController>() : null;
		// Fixed at construction from the owner's PlayerController; a missing controller leaves it
		// false.
		ownPlayer = player && player.isOwner;
	}
	/// <summary>
	/// A collider is owned when it sits under the owner, under the basket's current follower
	/// (re-read on each call), or when this is the local owner's bat and
	/// BatBasketball.IgnoreOwnBall accepts it. A missing owner makes nothing owned.
	/// </summary>
	private bool Owned(Collider collider)
	{
		if (!owner) return false;
		if (collider.transform.IsChildOf(owner)) return true;
		if (basketOwner && basketOwner.FollowerInstance && collider.transform.IsChildOf(basketOwner.FollowerInstance.transform)) return true;
		return ownPlayer && BatBasketball.IgnoreOwnBall(collider);
	}
	private bool Query(BatSegment shaft, float radius, out BatImpact impact)
	{
		Queries++; impact = default;
		// The mask ~0 covers all layers; triggers are collected here and filtered in the loop.
		int found = Physics.OverlapCapsuleNonAlloc(shaft.A, shaft.B, radius, overlaps, ~0, QueryTriggerInteraction.Collide);
		float best = float.MaxValue; Vector3 center = (shaft.A + shaft.B) * 0.5f;
		for (int i = 0; i < found; i++)
		{
			var collider = overlaps[i];
			if (!collider || !collider.enabled || collider.isTrigger && !WorldTargets.HittableTrigger(collider)
			    || !collider.gameObject.activeInHierarchy || Owned(collider)) continue;
			// Only boxes, spheres, capsules and convex meshes give a real closest point; other
			// colliders use the centre itself, distance zero, so they beat any later candidate.
			Vector3 point = SupportsClosest(collider) ? collider.ClosestPoint(center) : center;
			float distance = (point - center).sqrMagnitude;
			if (distance >= best) continue;
			best = distance; impact.Collider = collider; impact.Point = point;
			// The normal points from the contact toward the centre. When the centre is on or
			// inside the surface, the horizontal direction away from the bounds centre is used
			// instead; if that is zero too, the next line picks up.
			impact.Normal = (center - point).sqrMagnitude > 1e-6f ? (center - point).normalized
				: Vector3.ProjectOnPlane(center - collider.bounds.center, Vector3.up).normalized;
			if (impact.Normal.sqrMagnitude < .5f) impact.Normal = Vector3.up;
		}
		impact.Saturated = found == overlaps.Length;
		// The fallbacks run only when no physical collider qualified and the buffer was not full;
		// each one overwrites impact through its out parameter.
		if (!impact.Collider && !impact.Saturated)
			WorldTargets.VirtualContact(shaft, radius, out impact);
		if (!impact.Collider && !impact.Saturated)
			BatBasketball.Contact(shaft, radius, out impact);
		// A full buffer counts as a hit even without a collider, so callers treat it as blocked.
		return impact.Collider || impact.Saturated;
	}
	private static bool SupportsClosest(Collider collider)
	{
		var mesh = collider as MeshCollider;
		return collider is BoxCollider or SphereCollider or CapsuleCollider || mesh && mesh.convex;
	}
	public bool Overlap(BatSegment shaft, float radius, out BatImpact impact) => Query(shaft, radius, out impact);
	/// <summary>
	/// If the start pose already overlaps, it returns true with safe 0. A delta shorter than 1e-6
	/// counts as free movement with safe 1.
	/// </summary>
	public bool Translate(BatSegment from, Vector3 delta, float radius, out float safe, out BatImpact impact)
	{
		safe = 0f;
		if (Query(from, radius, out impact)) return true;
		float distance = delta.magnitude;
		if (distance < 1e-6f) { safe = 1f; return false; }
		int found = Physics.CapsuleCastNonAlloc(from.A, from.B, radius, delta / distance, casts, distance,
			~0, QueryTriggerInteraction.Collide);
		impact.Saturated = found == casts.Length;
		float bestDistance = float.MaxValue;
		for (int i = 0; i < found; i++)
		{
			var hit = casts[i]; var collider = hit.collider;
			if (!collider || !collider.enabled || collider.isTrigger && !WorldTargets.HittableTrigger(collider)
			    || !collider.gameObject.activeInHierarchy || Owned(collider)) continue;
			// Hits at the start whose normal faces along the motion are surfaces the bat is
			// leaving; skipping them lets it slide off a contact.
			if (hit.distance < .001f && Vector3.Dot(hit.normal, delta) > 0f) continue;
			if (hit.distance >= bestDistance) continue;
			bestDistance = hit.distance;
			impact.Collider = collider; impact.Point = hit.point; impact.Normal = hit.normal;
		}
		if (impact.Saturated) return true;
		// Backs off 3 mm from the hit. Example: delta 0.5 with a hit at 0.2 gives (0.2 - 0.003) /
		// 0.5 = 0.394.
		if (impact.Collider) { safe = Mathf.Clamp01((bestDistance - .003f) / distance); return true; }
		safe = 1f; return false;
	}
	/// <summary>
	/// It works only on impact.Collider and skips empty, saturated and BonkNpcTarget impacts.
	/// Candidates come from rays along the shaft from both ends, closest points at 9 samples, six
	/// axis rays through each sample, and a ternary search near the nearest sample. All go through
	/// Accept; if none passes, Point becomes the shaft midpoint and Normal stays unchanged.
	/// </summary>
	public void Surface(BatSegment shaft, ref BatImpact impact)
	{
		if (!impact.Collider || impact.Saturated || impact.Collider.GetComponent<BonkNpcTarget>()) return;
		var collider = impact.Collider;
		float bestDistance = float.MaxValue, bestT = .5f, broadDistance = float.MaxValue; bool supportsClosest = SupportsClosest(collider);
		Vector3 chosen = (shaft.A + shaft.B) * .5f, chosenNormal = impact.Normal;
		var hit = default(RaycastHit);
		Vector3 along = (shaft.B - shaft.A).normalized;
		float range = Vector3.Distance(shaft.A, shaft.B);
		if (collider.Raycast(new Ray(shaft.A - along * .12f, along), out hit, range + .24f)) Accept(shaft, hit.point, hit.normal, ref bestDistance, ref chosen, ref chosenNormal);
		if (collider.Raycast(new Ray(shaft.B + along * .12f, -along), out hit, range + .24f)) Accept(shaft, hit.point, hit.normal, ref bestDistance, ref chosen, ref chosenNormal);
		for (int i = 0; i <= 8; i++)
		{
			float t = i / 8f; Vector3 point = Vector3.Lerp(shaft.A, shaft.B, t);
			if (supportsClosest)
			{
				Vector3 nearest = collider.ClosestPoint(point); float distance = (point - nearest).sqrMagnitude;
				// 0.0144 is 0.12 squared, so only surfaces within 12 cm count. A distance near
				// zero means the sample is inside, which gives no usable normal.
				if (distance > 1e-8f && distance < .0144f) Accept(shaft, nearest, (point - nearest).normalized, ref bestDistance, ref chosen, ref chosenNormal);
				// This tracks the nearest sample even beyond 12 cm, to seed the ternary search
				// below.
				if (distance < broadDistance) { broadDistance = distance; bestT = t; }
			}
			for (int axis = 0; axis < 3; axis++) for (int side = -1; side <= 1; side += 2)
			{
				Vector3 direction = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward; direction *= side;
				// Each ray starts 12 cm outside the sample and runs 24 cm, so it finds a face
				// within 12 cm on either side along that axis.
				if (collider.Raycast(new Ray(point + direction * .12f, -direction), out hit, .24f)) Accept(shaft, hit.point, hit.normal, ref bestDistance, ref chosen, ref chosenNormal);
			}
		}
		if (supportsClosest)
		{
			// The window is an eighth of the shaft on each side of the nearest sample. Twelve
			// ternary steps shrink it by (2/3)^12, about 0.0077, so a 0.25 window ends near 0.002
			// of the shaft length.
			float lo = Mathf.Max(0f, bestT - .125f), hi = Mathf.Min(1f, bestT + .125f);
			for (int step = 0; step < 12; step++)
			{
				float a = lo + (hi - lo) / 3f, b = hi - (hi - lo) / 3f;
				Vector3 left = Vector3.Lerp(shaft.A, shaft.B, a), right = Vector3.Lerp(shaft.A, shaft.B, b);
				if ((left - collider.ClosestPoint(left)).sqrMagnitude < (right - collider.ClosestPoint(right)).sqrMagnitude) hi = b; else lo = a;
			}
			Vector3 edge = Vector3.Lerp(shaft.A, shaft.B, (lo + hi) * .5f), edgeNearest = collider.ClosestPoint(edge);
			if ((edge - edgeNearest).sqrMagnitude > 1e-8f && (edge - edgeNearest).sqrMagnitude < .0144f)
				Accept(shaft, edgeNearest, (edge - edgeNearest).normalized, ref bestDistance, ref chosen, ref chosenNormal);
		}
		impact.Point = chosen; impact.Normal = chosenNormal;
	}
	/// <summary>
	/// The candidate is projected onto the shaft and clamped to its ends; anything over 12 cm away
	/// is rejected. A midpoint term weighted 1e-5 breaks ties toward the middle. Example: 0.05 off
	/// the shaft and 0.3 from the middle scores 0.0025 + 0.0000009.
	/// </summary>
	private static void Accept(BatSegment shaft, Vector3 point, Vector3 normal, ref float best, ref Vector3 chosen, ref Vector3 chosenNormal)
	{
		Vector3 edge = shaft.B - shaft.A;
		Vector3 onEdge = shaft.A + edge * Mathf.Clamp01(Vector3.Dot(point - shaft.A, edge) / Mathf.Max(edge.sqrMagnitude, 1e-6f));
		float score = (point - onEdge).sqrMagnitude;
		if (score > .0144f) return;
		float miss = score + (point - (shaft.A + shaft.B) * .5f).sqrMagnitude * 1e-5f;
		if (miss >= best) return;
		best = miss; chosen = point; chosenNormal = normal;
	}
	public bool Sweep(BatSegment from, BatSegment to, float radius, out float safe, out BatImpact impact)
	{
		Queries = 0; safe = 0f;
		if (Query(from, radius, out impact)) return true;
		float travel = Mathf.Max(Vector3.Distance(from.A, to.A), Vector3.Distance(from.B, to.B));
		// The larger end travel is cut into steps of at most 0.6 radius, between 1 and 64 parts.
		// Example: travel 0.9 with radius 0.05 gives 30 parts.
		int parts = Mathf.Clamp(Mathf.CeilToInt(travel / (radius * .6f)), 1, 64);
		for (int part = 0; part < parts; part++)
		{
			float a = part / (float)parts, b = (part + 1) / (float)parts;
			if (!Interval(from, to, radius, a, b, out impact)) { safe = b; continue; }
			float hi = b;
			// Nine halvings narrow the first hit part to 1/512 of its width. impact keeps the
			// latest hit, or the whole part's hit if no midpoint touched.
			for (int step = 0; step < 9; step++)
			{
				float midpoint = (a + hi) * .5f;
				if (Interval(from, to, radius, a, midpoint, out var mid)) { hi = midpoint; impact = mid; }
				else a = midpoint;
			}
			// 0.003 / travel turns a 3 mm back-off into a fraction; the Max guards against
			// dividing by a zero travel.
			safe = Mathf.Max(0f, a - .003f / Mathf.Max(travel, .0001f)); return true;
		}
		impact = default; safe = 1f; return false;
	}
	/// <summary>
	/// One static overlap at the middle pose stands in for all the motion from lo to hi. Its radius
	/// grows by half the larger end displacement plus half the shaft length times (1 -
	/// cos(angle/2)). Example: ends moving 0.04 on a 0.8 shaft turned 10 degrees add 0.02 + 0.4 *
	/// 0.0038, about 0.0215, plus 0.001.
	/// </summary>
	private bool Interval(BatSegment from, BatSegment to, float radius, float lo, float hi, out BatImpact impact)
	{
		BatSegment first = BatSegment.Lerp(from, to, lo), last = BatSegment.Lerp(from, to, hi);
		float angle = Vector3.Angle(first.B - first.A, last.B - last.A) * Mathf.Deg2Rad;
		float allowance = Mathf.Max(Vector3.Distance(first.A, last.A), Vector3.Distance(first.B, last.B)) * .5f
			+ Mathf.Max((first.B - first.A).magnitude, (last.B - last.A).magnitude) * .5f * (1f - Mathf.Cos(angle * .5f));
		return Query(BatSegment.Lerp(first, last, .5f), radius + allowance + .001f, out impact);
	}
}
