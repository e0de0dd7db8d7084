// Stand-in for UnityEngine's physics queries: simple geometry over enabled colliders of active objects
// (box, sphere, capsule, mesh by its bounds, character controller as a capsule), layer masks and
// triggers, nearest hits first. Every shape is convex, so each query searches the distance from the
// query shape to a collider's closest point. No forces: CharacterController.Move sweeps and slides,
// Rigidbody holds velocities.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
	[Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

	public struct RaycastHit
	{
		public Vector3 point, normal;
		public float distance;
		public Collider collider { get; set; }
		public Transform transform => collider ? collider.transform : null;
	}

	public abstract class Collider : Component
	{
		public bool enabled { get; set; } = true;
		public bool isTrigger { get; set; }
		/// <summary>The nearest point of the solid; a point inside is its own answer.</summary>
		internal abstract Vector3 Closest(Vector3 point);
		public abstract Bounds bounds { get; }
		public Vector3 ClosestPoint(Vector3 position) => Closest(position);
		public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
		{
			hit = default;
			if (Distance(ray.origin) <= 1e-5f) return false;
			if (!Physics.FirstContact(s => Distance(ray.origin + ray.direction * s), 0, maxDistance, 1e-4f, out float at)) return false;
			Vector3 point = Closest(ray.origin + ray.direction * at);
			Vector3 before = ray.origin + ray.direction * Mathf.Max(0, at - 1e-3f);
			hit = new RaycastHit { point = point, normal = Normal(before, Closest(before), -ray.direction), distance = at, collider = this };
			return true;
		}
		internal float Distance(Vector3 p) => (Closest(p) - p).magnitude;
		internal static Vector3 Normal(Vector3 outside, Vector3 surface, Vector3 fallback)
		{
			Vector3 n = outside - surface;
			return n.sqrMagnitude > 1e-12f ? n.normalized : fallback.normalized;
		}
		internal bool Queryable(int mask, QueryTriggerInteraction triggers)
			=> this && enabled && gameObject.activeInHierarchy && (mask & (1 << gameObject.layer)) != 0 && !(isTrigger && triggers == QueryTriggerInteraction.Ignore);
		protected static Bounds Box(IEnumerable<Vector3> points, float grow)
		{
			Vector3[] p = points.ToArray();
			Bounds b = new Bounds(p[0], Vector3.zero);
			foreach (Vector3 q in p) b.Encapsulate(q);
			b.extents += Vector3.one * grow;
			return b;
		}
	}

	public sealed class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;
		internal override Vector3 Closest(Vector3 point)
		{
			Vector3 local = transform.InverseTransformPoint(point), half = size * 0.5f;
			Vector3 clamped = Vector3.Max(center - half, Vector3.Min(center + half, local));
			return clamped == local ? point : transform.TransformPoint(clamped);
		}
		public override Bounds bounds
		{
			get
			{
				var corners = new List<Vector3>();
				for (int i = 0; i < 8; i++) corners.Add(transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
				return Box(corners, 0);
			}
		}
	}

	public sealed class SphereCollider : Collider
	{
		public Vector3 center { get; set; }
		public float radius { get; set; } = 0.5f;
		float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
		internal override Vector3 Closest(Vector3 point)
		{
			Vector3 c = transform.TransformPoint(center), d = point - c;
			return d.magnitude <= WorldRadius ? point : c + d.normalized * WorldRadius;
		}
		public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * WorldRadius * 2);
	}

	public sealed class CapsuleCollider : Collider
	{
		public Vector3 center { get; set; }
		public float radius { get; set; } = 0.5f;
		public float height { get; set; } = 2;
		public int direction { get; set; } = 1;
		internal override Vector3 Closest(Vector3 point) => Physics.CapsuleClosest(transform, center, radius, height, direction, point);
		public override Bounds bounds => Physics.CapsuleBounds(transform, center, radius, height, direction);
	}

	public sealed class MeshCollider : Collider
	{
		public Mesh sharedMesh { get; set; }
		public bool convex { get; set; }
		/// <summary>
		/// This treats the mesh as the box around its bounds, so every query hits that box. Unity's
		/// MeshCollider tests the mesh triangles themselves. The convex flag is never read here.
		/// </summary>
		internal override Vector3 Closest(Vector3 point) { Bounds b = bounds; return b.Contains(point) ? point : b.ClosestPoint(point); }
		public override Bounds bounds
		{
			get
			{
				if (!sharedMesh) return new Bounds(transform.position, Vector3.zero);
				Bounds local = sharedMesh.bounds;
				var corners = new List<Vector3>();
				for (int i = 0; i < 8; i++) corners.Add(transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
				return Box(corners, 0);
			}
		}
	}

	public sealed class CharacterController : Collider
	{
		public float radius { get; set; } = 0.5f;
		public float height { get; set; } = 2;
		public Vector3 center { get; set; }
		public float skinWidth { get; set; } = 0.01f;
		public bool isGrounded { get; private set; }
		internal override Vector3 Closest(Vector3 point) => Physics.CapsuleClosest(transform, center, radius, height, 1, point);
		public override Bounds bounds => Physics.CapsuleBounds(transform, center, radius, height, 1);
		/// <summary>Sweeps the capsule along the motion, stops at the first solid and slides once along it.</summary>
		public CollisionFlags Move(Vector3 motion)
		{
			// This only sweeps and slides. It neither climbs steps nor rejects steep slopes, which
			// Unity's CharacterController does through stepOffset and slopeLimit.
			CollisionFlags flags = CollisionFlags.None;
			for (int pass = 0; pass < 2 && motion.sqrMagnitude > 1e-10f; pass++)
			{
				Physics.CapsuleEnds(transform, center, radius, height, 1, out Vector3 a, out Vector3 b, out float r);
				float length = motion.magnitude;
				Vector3 direction = motion / length;
				RaycastHit? first = null;
				foreach (Collider c in Physics.All(~0, QueryTriggerInteraction.Ignore))
				{
					if (c == this || c.transform.IsChildOf(transform.root)) continue;
					if (Physics.Sweep(c, a, b, r, direction, length, out RaycastHit hit) && Vector3.Dot(hit.normal, direction) < 0 && (first == null || hit.distance < first.Value.distance)) first = hit;
				}
				if (first == null) { transform.position += motion; break; }
				RaycastHit stop = first.Value;
				transform.position += direction * Mathf.Max(0, stop.distance - skinWidth);
				flags |= stop.normal.y > 0.7f ? CollisionFlags.Below : stop.normal.y < -0.7f ? CollisionFlags.Above : CollisionFlags.Sides;
				motion = Vector3.ProjectOnPlane(direction * (length - stop.distance), stop.normal);
			}
			isGrounded = (flags & CollisionFlags.Below) != 0;
			return flags;
		}
	}

	public sealed class Rigidbody : Component
	{
		public Vector3 linearVelocity { get; set; }
		public Vector3 angularVelocity { get; set; }
		public bool isKinematic { get; set; }
		public Vector3 position { get => transform.position; set => transform.position = value; }
	}

	public static class Physics
	{
		internal static IEnumerable<Collider> All(int mask, QueryTriggerInteraction triggers)
			=> Object.Live.OfType<Collider>().Where(c => c.Queryable(mask, triggers)).ToList();

		internal static void CapsuleEnds(Transform t, Vector3 center, float radius, float height, int axis, out Vector3 a, out Vector3 b, out float r)
		{
			Vector3 s = t.lossyScale, along = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
			float scaleAlong = Mathf.Abs(s[axis]), scaleAcross = Mathf.Max(Mathf.Abs(s[(axis + 1) % 3]), Mathf.Abs(s[(axis + 2) % 3]));
			r = radius * scaleAcross;
			float half = Mathf.Max(0, height * scaleAlong / 2 - r);
			Vector3 c = t.TransformPoint(center), dir = t.TransformDirection(along);
			a = c - dir * half; b = c + dir * half;
		}
		internal static Vector3 CapsuleClosest(Transform t, Vector3 center, float radius, float height, int axis, Vector3 point)
		{
			CapsuleEnds(t, center, radius, height, axis, out Vector3 a, out Vector3 b, out float r);
			Vector3 q = OnSegment(a, b, point), d = point - q;
			return d.magnitude <= r ? point : q + d.normalized * r;
		}
		internal static Bounds CapsuleBounds(Transform t, Vector3 center, float radius, float height, int axis)
		{
			CapsuleEnds(t, center, radius, height, axis, out Vector3 a, out Vector3 b, out float r);
			Bounds box = new Bounds(a, Vector3.zero);
			box.Encapsulate(b);
			box.extents += Vector3.one * r;
			return box;
		}
		static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
		{
			Vector3 ab = b - a;
			float len = ab.sqrMagnitude;
			return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
		}

		/// <summary>Minimum of a convex function on [lo, hi] by golden-section search.</summary>
		static float Minimum(Func<float, float> f, float lo, float hi, out float at)
		{
			const float g = 0.618034f;
			float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo), f1 = f(x1), f2 = f(x2);
			for (int i = 0; i < 48 && hi - lo > 1e-6f; i++)
			{
				if (f1 < f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = f(x1); }
				else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = f(x2); }
			}
			at = (lo + hi) / 2;
			float best = f(at), flo = f(lo), fhi = f(hi);
			if (flo < best) { best = flo; at = lo; }
			if (fhi < best) { best = fhi; at = hi; }
			return best;
		}
		/// <summary>The first s in [lo, hi] where a convex gap closes to within the tolerance.</summary>
		internal static bool FirstContact(Func<float, float> gap, float lo, float hi, float tolerance, out float at)
		{
			// Every search is capped at 1000 units. A ray or cast with an infinite maxDistance
			// therefore finds nothing farther away, unlike Unity.
			at = lo; hi = Mathf.Min(hi, 1000);
			if (gap(lo) <= tolerance) return true;
			if (Minimum(gap, lo, hi, out float low) > tolerance) return false;
			float a = lo, b = low;
			for (int i = 0; i < 48; i++) { float m = (a + b) / 2; if (gap(m) <= tolerance) b = m; else a = m; }
			at = b;
			return true;
		}
		static float SegmentGap(Collider c, Vector3 a, Vector3 b, out Vector3 nearest, out Vector3 onCollider)
		{
			float gap = Minimum(t => c.Distance(Vector3.LerpUnclamped(a, b, t)), 0, 1, out float at);
			nearest = Vector3.LerpUnclamped(a, b, at);
			onCollider = c.Closest(nearest);
			return gap;
		}
		internal static bool Sweep(Collider c, Vector3 a, Vector3 b, float radius, Vector3 direction, float distance, out RaycastHit hit)
		{
			hit = default;
			if (!FirstContact(s => SegmentGap(c, a + direction * s, b + direction * s, out _, out _) - radius, 0, distance, 1e-4f, out float at)) return false;
			SegmentGap(c, a + direction * at, b + direction * at, out Vector3 nearest, out Vector3 point);
			hit = new RaycastHit { point = point, normal = Collider.Normal(nearest, point, -direction), distance = at, collider = c };
			return true;
		}

		public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = ~0, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
		{
			var found = new List<(Collider c, float gap)>();
			foreach (Collider c in All(layerMask, triggers))
			{
				float gap = SegmentGap(c, point0, point1, out _, out _);
				if (gap <= radius) found.Add((c, gap));
			}
			int n = 0;
			foreach (var f in found.OrderBy(f => f.gap)) { if (n >= results.Length) break; results[n++] = f.c; }
			return n;
		}
		public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = ~0, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
			=> OverlapCapsuleNonAlloc(position, position, radius, results, layerMask, triggers);
		public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
		{
			direction = direction.normalized;
			var found = new List<RaycastHit>();
			foreach (Collider c in All(layerMask, triggers))
				if (Sweep(c, point1, point2, radius, direction, maxDistance, out RaycastHit hit)) found.Add(hit);
			int n = 0;
			foreach (RaycastHit h in found.OrderBy(h => h.distance)) { if (n >= results.Length) break; results[n++] = h; }
			return n;
		}
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
		{
			hitInfo = default;
			bool any = false;
			var ray = new Ray(origin, direction);
			foreach (Collider c in All(layerMask, triggers))
				if (c.Raycast(ray, out RaycastHit hit, maxDistance) && (!any || hit.distance < hitInfo.distance)) { hitInfo = hit; any = true; }
			return any;
		}
	}
}
