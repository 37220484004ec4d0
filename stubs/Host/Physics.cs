// Stand-in for the Unity engine's physics (Physics raycasts, BoxCollider, Rigidbody) so the mod
// builds and runs here; not the real engine. Rays are cast against box colliders; a rigidbody
// moves by its velocity and rests on the first box below it.
using System;
using System.Linq;

namespace UnityEngine
{
	public enum QueryTriggerInteraction { Ignore }
	public enum ForceMode { Acceleration }

	public struct RaycastHit
	{
		public Vector3 point, normal;
		public float distance;
		public Collider collider;
		public Transform transform => collider ? collider.transform : null;
	}

	public class Collider : Component
	{
		public bool isTrigger;
	}

	public class BoxCollider : Collider
	{
		public Vector3 center;
		public Vector3 size = Vector3.one;

		// Whether a world point lies inside the box.
		internal bool Contains(Vector3 world)
		{
			var p = transform.InverseTransformPoint(world) - center;
			return Math.Abs(p.x) <= size.x / 2 && Math.Abs(p.y) <= size.y / 2 && Math.Abs(p.z) <= size.z / 2;
		}

		// Where the segment from a to b first enters the box, as a fraction of its length.
		internal bool Cast(Vector3 a, Vector3 b, out float fraction, out Vector3 normal)
		{
			var from = transform.InverseTransformPoint(a) - center;
			var d = transform.InverseTransformPoint(b) - center - from;
			float enter = 0, leave = 1;
			var localNormal = Vector3.zero;
			fraction = 0;
			normal = Vector3.zero;
			for (int axis = 0; axis < 3; axis++)
			{
				float o = axis == 0 ? from.x : axis == 1 ? from.y : from.z;
				float v = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
				float half = (axis == 0 ? size.x : axis == 1 ? size.y : size.z) / 2;
				if (Math.Abs(v) < 1e-9f)
				{
					if (o < -half || o > half) return false;
					continue;
				}
				float t1 = (-half - o) / v, t2 = (half - o) / v;
				float sign = -1;
				if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1; }
				if (t1 > enter)
				{
					enter = t1;
					localNormal = new Vector3(axis == 0 ? sign : 0, axis == 1 ? sign : 0, axis == 2 ? sign : 0);
				}
				leave = Math.Min(leave, t2);
				if (enter > leave) return false;
			}
			fraction = enter;
			// A ray starting inside the box hits it at its start, facing back along the ray.
			normal = localNormal.sqrMagnitude > 0 ? (transform.rotation * localNormal).normalized : (a - b).normalized;
			return true;
		}
	}

	public static class Physics
	{
		public static Vector3 gravity = new Vector3(0, -9.81f, 0);

		public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
			int layerMask, QueryTriggerInteraction queryTriggerInteraction)
		{
			var end = origin + direction.normalized * maxDistance;
			int n = 0;
			foreach (var box in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
			{
				if (n == results.Length) break;
				if (box.isTrigger || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
				if (!box.Cast(origin, end, out var f, out var normal)) continue;
				results[n++] = new RaycastHit { collider = box, distance = f * maxDistance, point = origin + (end - origin) * f, normal = normal };
			}
			return n;
		}
	}

	public class Rigidbody : Behaviour
	{
		public float mass = 1;
		public Vector3 linearVelocity, angularVelocity;
		Vector3 acceleration;
		readonly RaycastHit[] below = new RaycastHit[16];

		public Vector3 position { get => transform.position; set => transform.position = value; }
		public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

		public void AddForce(Vector3 force, ForceMode mode) => acceleration += force;

		internal override void Simulate(float dt)
		{
			linearVelocity += acceleration * dt;
			acceleration = Vector3.zero;
			position += linearVelocity * dt;
			// Rests on the nearest box under its centre, half its own box's height below.
			var own = GetComponent<BoxCollider>();
			if (!own) return;
			float half = own.size.y * transform.localScale.y / 2;
			int n = Physics.RaycastNonAlloc(position + Vector3.up * half, Vector3.down, below, half * 2, ~0, QueryTriggerInteraction.Ignore);
			var floor = below.Take(n).Where(h => !h.transform.IsChildOf(transform.root)).OrderBy(h => h.distance).ToList();
			if (floor.Count == 0) return;
			var p = position;
			if (p.y - floor[0].point.y >= half) return;
			p.y = floor[0].point.y + half;
			position = p;
			if (linearVelocity.y < 0) linearVelocity.y = 0;
		}
	}
}
