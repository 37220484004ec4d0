// Stand-in for the Unity engine's navigation (UnityEngine.AI: NavMesh, NavMeshAgent) so the mod
// builds and runs here; not the real engine. The NavMesh is a set of flat rectangles (floors) a
// host adds; paths run straight where they can, else through the floors' corners.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
	public struct NavMeshHit
	{
		public Vector3 position, normal;
		public bool hit;
	}

	public class NavMeshPath
	{
		public Vector3[] corners = new Vector3[0];
	}

	public static class NavMesh
	{
		public const int AllAreas = -1;
		const float Step = 0.05f;

		public class Floor
		{
			public float minX, minZ, maxX, maxZ, y;
			internal bool Holds(Vector3 p) => p.x >= minX && p.x <= maxX && p.z >= minZ && p.z <= maxZ;
			internal Vector3 Closest(Vector3 p) => new Vector3(Mathf.Clamp(p.x, minX, maxX), y, Mathf.Clamp(p.z, minZ, maxZ));
		}

		// Not part of the real engine: the walkable floors of the stand-in's level.
		public static readonly List<Floor> Floors = new List<Floor>();

		public static void AddFloor(float minX, float minZ, float maxX, float maxZ, float y) =>
			Floors.Add(new Floor { minX = minX, minZ = minZ, maxX = maxX, maxZ = maxZ, y = y });

		public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
		{
			hit = default;
			float best = float.MaxValue;
			foreach (var f in Floors)
			{
				var c = f.Closest(sourcePosition);
				float d = Vector3.Distance(c, sourcePosition);
				if (d <= maxDistance && d < best)
				{
					best = d;
					hit = new NavMeshHit { position = c, normal = Vector3.up, hit = true };
				}
			}
			return hit.hit;
		}

		static bool OnMesh(Vector3 p) => Floors.Any(f => f.Holds(p));

		// Walks the straight line; true, with the last point on the mesh and the edge's normal,
		// when it leaves the mesh before the target.
		public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
		{
			var flat = targetPosition - sourcePosition;
			flat.y = 0;
			float length = flat.magnitude;
			var dir = flat.normalized;
			var last = sourcePosition;
			for (float s = Step; ; s += Step)
			{
				float along = Mathf.Min(s, length);
				var p = sourcePosition + dir * along;
				if (!OnMesh(p))
				{
					var normal = Mathf.Abs(dir.x) > Mathf.Abs(dir.z) ? new Vector3(-Mathf.Sign(dir.x), 0, 0) : new Vector3(0, 0, -Mathf.Sign(dir.z));
					hit = new NavMeshHit { position = last, normal = normal, hit = true };
					return true;
				}
				last = p;
				if (along >= length) break;
			}
			hit = new NavMeshHit { position = targetPosition };
			return false;
		}

		public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
		{
			path.corners = new Vector3[0];
			if (!SamplePosition(sourcePosition, out var from, 2, areaMask) || !SamplePosition(targetPosition, out var to, 2, areaMask)) return false;
			// Shortest way over a graph of the two ends and every floor's corners, set in 0.4 m,
			// joined where the straight line stays on the mesh.
			var points = new List<Vector3> { from.position, to.position };
			foreach (var f in Floors)
				foreach (var x in new[] { f.minX + 0.4f, f.maxX - 0.4f })
					foreach (var z in new[] { f.minZ + 0.4f, f.maxZ - 0.4f })
						points.Add(new Vector3(x, f.y, z));
			var dist = points.Select(_ => float.MaxValue).ToArray();
			var previous = new int[points.Count];
			var done = new bool[points.Count];
			dist[0] = 0;
			for (int round = 0; round < points.Count; round++)
			{
				int u = -1;
				for (int i = 0; i < points.Count; i++)
					if (!done[i] && dist[i] < float.MaxValue && (u < 0 || dist[i] < dist[u])) u = i;
				if (u < 0 || u == 1) break;
				done[u] = true;
				for (int v = 0; v < points.Count; v++)
				{
					float d = dist[u] + Vector3.Distance(points[u], points[v]);
					if (done[v] || d >= dist[v] || Raycast(points[u], points[v], out _, areaMask)) continue;
					dist[v] = d;
					previous[v] = u;
				}
			}
			if (dist[1] == float.MaxValue) return false;
			var corners = new List<Vector3>();
			for (int i = 1; i != 0; i = previous[i]) corners.Insert(0, points[i]);
			corners.Insert(0, points[0]);
			path.corners = corners.ToArray();
			return true;
		}
	}

	public class NavMeshAgent : Behaviour
	{
		public float speed = 3.5f;
		public Vector3 destination { get; private set; }
		public bool hasPath => corners.Count > 0;
		public bool pathPending => false;
		readonly List<Vector3> corners = new List<Vector3>();

		public bool SetDestination(Vector3 target)
		{
			var path = new NavMeshPath();
			corners.Clear();
			if (!NavMesh.CalculatePath(transform.position, target, NavMesh.AllAreas, path)) return false;
			destination = path.corners[path.corners.Length - 1];
			corners.AddRange(path.corners.Skip(1));
			return true;
		}

		public void ResetPath() => corners.Clear();

		public bool Warp(Vector3 newPosition)
		{
			ResetPath();
			if (!NavMesh.SamplePosition(newPosition, out var hit, 2, NavMesh.AllAreas)) return false;
			transform.position = hit.position;
			return true;
		}

		// Walks the path at its speed; the path ends when the last corner is reached.
		internal override void Tick(float dt)
		{
			float left = speed * dt;
			while (corners.Count > 0 && left > 0)
			{
				var at = transform.position;
				float d = Vector3.Distance(at, corners[0]);
				transform.position = Vector3.MoveTowards(at, corners[0], left);
				left -= d;
				if (left >= 0) corners.RemoveAt(0);
			}
		}
	}
}
