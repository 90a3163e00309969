// Stand-in for Unity's physics: colliders are boxes (a capsule is its bounding box), and the
// queries test rays and swept capsules against the boxes of the live colliders. A Rigidbody
// holds a velocity that the host or the game stand-in moves by.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

	public struct LayerMask
	{
		private static readonly string[] s_layers =
		{
			"Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
			"piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost",
			"hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock",
			"character_net", "character_noenv", "vehicle", "smoke", "", "",
		};
		public int value;
		public static int NameToLayer(string layerName) => Array.IndexOf(s_layers, layerName);
		public static int GetMask(params string[] layerNames)
			=> layerNames.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | (1 << i));
		public static implicit operator int(LayerMask m) => m.value;
	}

	public struct RaycastHit
	{
		public Vector3 point;
		public Vector3 normal;
		public float distance;
		public Collider collider;
		public Transform transform => collider != null ? collider.transform : null;
	}

	public class Collider : Component
	{
		public bool enabled { get; set; } = true;
		public bool isTrigger { get; set; }
		/// <summary>The box in world space that the queries test.</summary>
		public virtual Bounds bounds => new(transform.position, Vector3.zero);
		public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
		public Vector3 ClosestPoint(Vector3 p)
		{
			Bounds b = bounds;
			return new Vector3(Mathf.Clamp(p.x, b.min.x, b.max.x), Mathf.Clamp(p.y, b.min.y, b.max.y), Mathf.Clamp(p.z, b.min.z, b.max.z));
		}
	}

	public class BoxCollider : Collider
	{
		public Vector3 center;
		public Vector3 size = Vector3.one;
		/// <summary>
		/// Rotation is ignored here: Unity's bounds are the world box around the rotated collider,
		/// while this one is always aligned with the axes.
		/// </summary>
		public override Bounds bounds => new(transform.position + center, Vector3.Scale(size, transform.localScale));
	}

	public class CapsuleCollider : Collider
	{
		public Vector3 center;
		public float radius = 0.5f;
		public float height = 2f;
		public int direction = 1;
		/// <summary>
		/// Unlike Unity, this stub ignores direction and the transform's scale: the box is always
		/// radius*2 wide and height tall on Y, so radius 0.5 and height 2 give a 1 by 2 by 1 box.
		/// </summary>
		public override Bounds bounds => new(transform.position + center, new Vector3(radius * 2f, height, radius * 2f));
	}

	public class Rigidbody : Component
	{
		public Vector3 linearVelocity { get; set; }
		public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
		public Vector3 position { get => transform.position; set => transform.position = value; }
		public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
	}

	public static class Physics
	{
		public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);

		private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
			=> Object.FindObjectsOfType<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy
				&& (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

		private static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float dist, out Vector3 normal)
		{
			float tmin = 0f, tmax = float.MaxValue;
			normal = Vector3.zero;
			float[] oo = { o.x, o.y, o.z }, dd = { d.x, d.y, d.z }, mn = { b.min.x, b.min.y, b.min.z }, mx = { b.max.x, b.max.y, b.max.z };
			int axis = -1;
			float sign = 0f;
			for (int i = 0; i < 3; i++)
			{
				if (Math.Abs(dd[i]) < 1e-8f)
				{
					if (oo[i] < mn[i] || oo[i] > mx[i]) { dist = 0f; return false; }
					continue;
				}
				float t1 = (mn[i] - oo[i]) / dd[i], t2 = (mx[i] - oo[i]) / dd[i];
				float s = -1f;
				if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
				if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
				tmax = Math.Min(tmax, t2);
				if (tmin > tmax) { dist = 0f; return false; }
			}
			dist = tmin;
			if (axis >= 0) normal = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
			return true;
		}

		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
			QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
		{
			Vector3 d = direction.normalized;
			var hits = new List<RaycastHit>();
			foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
				if (RayBox(origin, d, c.bounds, out float dist, out Vector3 n) && dist <= maxDistance)
					hits.Add(new RaycastHit { point = origin + d * dist, normal = n, distance = dist, collider = c });
			return hits.ToArray();
		}

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
			QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
		{
			RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
			hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
			return hits.Length > 0;
		}

		/// <summary>
		/// Unity's overload without a mask uses its default raycast layers, which leave out Ignore
		/// Raycast; this stub passes ~0, all layers.
		/// </summary>
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
			=> Raycast(origin, direction, out hitInfo, maxDistance, ~0);

		/// <summary>
		/// A capsule swept along direction: the boxes grown by the radius, cast from both end spheres.
		/// As in Unity, a collider that the capsule already overlaps at the start is not reported.
		/// </summary>
		public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo,
			float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
		{
			Vector3 d = direction.normalized;
			hitInfo = default;
			bool any = false;
			foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
			{
				Bounds b = c.bounds;
				var grown = new Bounds(b.center, b.size + Vector3.one * (2f * radius));
				Vector3[] origins = { point1, point2, (point1 + point2) * 0.5f };
				if (origins.Any(grown.Contains)) continue;
				foreach (Vector3 o in origins)
				{
					if (!RayBox(o, d, grown, out float dist, out Vector3 n) || dist > maxDistance) continue;
					if (any && dist >= hitInfo.distance) continue;
					hitInfo = new RaycastHit { point = o + d * dist, normal = n, distance = dist, collider = c };
					any = true;
				}
			}
			return any;
		}

		/// <summary>True when any box, grown by the radius, meets the segment from start to end.</summary>
		public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask,
			QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
		{
			Vector3 seg = end - start;
			float len = seg.magnitude;
			foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
			{
				Bounds b = c.bounds;
				var grown = new Bounds(b.center, b.size + Vector3.one * (2f * radius));
				if (grown.Contains(start) || grown.Contains(end)) return true;
				if (len > 1e-6f && RayBox(start, seg / len, grown, out float dist, out _) && dist <= len) return true;
			}
			return false;
		}
	}
}
