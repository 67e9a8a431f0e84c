// Stand-in for UnityEngine's physics queries: Collider, BoxCollider (an oriented box),
// TerrainCollider (a flat ground plane at its object's height), MeshCollider (kept for its mesh;
// queries pass through it), RaycastHit and Physics.RaycastAll / OverlapBox computed against the
// live colliders of the scene, honouring layer masks, triggers and active objects. A ray that
// starts inside a box does not hit it, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }

    /// <summary>An oriented box in world space.</summary>
    internal struct Obb
    {
        public Vector3 Center;
        public Vector3[] Axes;
        public float[] Half;

        public float Radius(Vector3 axis) =>
            Half[0] * Math.Abs(Vector3.Dot(Axes[0], axis)) + Half[1] * Math.Abs(Vector3.Dot(Axes[1], axis)) + Half[2] * Math.Abs(Vector3.Dot(Axes[2], axis));

        /// <summary>Separating-axis test over the 15 candidate axes.</summary>
        public bool Overlaps(Obb o)
        {
            var axes = new List<Vector3>(Axes.Concat(o.Axes));
            foreach (var a in Axes) foreach (var b in o.Axes) axes.Add(Vector3.Cross(a, b));
            foreach (var axis in axes)
            {
                if (axis.sqrMagnitude < 1e-8f) continue;
                var l = axis.normalized;
                if (Math.Abs(Vector3.Dot(o.Center - Center, l)) > Radius(l) + o.Radius(l)) return false;
            }
            return true;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        internal virtual bool Ray(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            return false;
        }
        internal virtual bool Overlaps(Obb box) => false;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        internal Obb World()
        {
            var t = transform;
            var q = t.rotation;
            var s = Vector3.Scale(size, t.lossyScale);
            return new Obb
            {
                Center = t.TransformPoint(center),
                Axes = new[] { q * Vector3.right, q * Vector3.up, q * Vector3.forward },
                Half = new[] { Math.Abs(s.x) * 0.5f, Math.Abs(s.y) * 0.5f, Math.Abs(s.z) * 0.5f }
            };
        }

        /// <summary>Slab test in the box's own axes.</summary>
        internal override bool Ray(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            var b = World();
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            normal = Vector3.zero; distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                float o = Vector3.Dot(origin - b.Center, b.Axes[i]), d = Vector3.Dot(dir, b.Axes[i]), h = b.Half[i];
                if (Math.Abs(d) < 1e-8f)
                {
                    if (Math.Abs(o) > h) return false;
                    continue;
                }
                float t1 = (-h - o) / d, t2 = (h - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; normal = b.Axes[i] * (d > 0f ? -1f : 1f); }
                exit = Math.Min(exit, t2);
            }
            if (enter < 0f || enter > exit) return false;
            distance = enter;
            return true;
        }

        internal override bool Overlaps(Obb box) => World().Overlaps(box);
    }

    public sealed class TerrainCollider : Collider
    {
        internal override bool Ray(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            float h = transform.position.y;
            normal = Vector3.up; distance = 0f;
            if (origin.y < h || dir.y >= 0f) return false;
            distance = (origin.y - h) / -dir.y;
            return true;
        }

        internal override bool Overlaps(Obb box) => box.Center.y - box.Radius(Vector3.up) <= transform.position.y;
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) =>
            Object.Live.OfType<Collider>().Where(c => c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy
                && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)).ToList();

        /// <summary>Every hit along the ray, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, q))
                if (c.Ray(origin, dir, out float d, out Vector3 n) && d <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = c });
            // This sort belongs to the stub: Unity's RaycastAll returns its hits in no guaranteed
            // order.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q)
        {
            var box = new Obb
            {
                Center = center,
                Axes = new[] { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward },
                Half = new[] { halfExtents.x, halfExtents.y, halfExtents.z }
            };
            return new Il2CppReferenceArray<Collider>(Candidates(layerMask, q).Where(c => c.Overlaps(box)).ToArray());
        }
    }
}
