// Stand-in for the Unity engine's physics queries (UnityEngine is not available outside the engine).
// Every query answers from the enabled colliders' world-space axis-aligned boxes, no more: rays and
// sphere casts meet a box grown by the radius, overlaps test against the box.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Answers raycasts, sphere casts and overlaps by scanning live colliders, filtered by layer
    /// mask, activity and trigger setting. Only BoxCollider gives a shape, and the NonAlloc
    /// variants copy as many results as fit the buffer.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        protected virtual Bounds LocalBounds => default;
        public Bounds bounds => Bounds.FromCorners(transform.localToWorldMatrix, LocalBounds);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        protected override Bounds LocalBounds => new(center, size);
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
    }

    public static class Physics
    {
        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction triggers) =>
            Component.Live.OfType<Collider>().Where(c => c && c.enabled && c.gameObject.activeInHierarchy
                && (mask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        // Slab test of a ray against a box grown by the radius; a start inside counts as distance 0.
        static RaycastHit[] Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction triggers)
        {
            direction = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var collider in Candidates(mask, triggers))
            {
                Bounds b = collider.bounds;
                Vector3 lo = b.min - Vector3.one * radius, hi = b.max + Vector3.one * radius;
                // Unity's raycasts and sphere casts skip colliders that contain their starting
                // point, so a start inside a box gives a result the engine would not.
                float near = 0f, far = maxDistance;
                bool miss = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                    float d = axis == 0 ? direction.x : axis == 1 ? direction.y : direction.z;
                    float min = axis == 0 ? lo.x : axis == 1 ? lo.y : lo.z, max = axis == 0 ? hi.x : axis == 1 ? hi.y : hi.z;
                    if (MathF.Abs(d) < 1e-8f) { miss = o < min || o > max; continue; }
                    float t1 = (min - o) / d, t2 = (max - o) / d;
                    near = MathF.Max(near, MathF.Min(t1, t2));
                    far = MathF.Min(far, MathF.Max(t1, t2));
                    miss = near > far;
                }
                if (!miss) hits.Add(new RaycastHit { collider = collider, distance = near, point = origin + direction * near });
            }
            return hits.ToArray();
        }

        static int Fill<T>(T[] found, T[] buffer)
        {
            int count = Math.Min(found.Length, buffer.Length);
            Array.Copy(found, buffer, count);
            return count;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Cast(origin, 0f, direction, maxDistance, layerMask, q);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Fill(RaycastAll(origin, direction, maxDistance, layerMask, q), results);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Cast(origin, radius, direction, maxDistance, layerMask, q);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Fill(SphereCastAll(origin, radius, direction, maxDistance, layerMask, q), results);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = Cast(origin, radius, direction, maxDistance, layerMask, q);
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        static float SqrDistance(Bounds b, Vector3 p) => (Vector3.Max(b.min, Vector3.Min(p, b.max)) - p).sqrMagnitude;
        public static Collider[] OverlapSphere(Vector3 center, float radius, int layerMask, QueryTriggerInteraction q) =>
            Candidates(layerMask, q).Where(c => SqrDistance(c.bounds, center) <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 center, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q) =>
            Fill(OverlapSphere(center, radius, layerMask, q), results);
        // The turned box is tested by its own axis-aligned box.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q)
        {
            Bounds box = Bounds.FromCorners(Matrix4x4.TRS(center, orientation, Vector3.one), new Bounds(Vector3.zero, halfExtents * 2f));
            return Candidates(layerMask, q).Where(c =>
            {
                Bounds b = c.bounds;
                return b.min.x <= box.max.x && b.max.x >= box.min.x && b.min.y <= box.max.y && b.max.y >= box.min.y && b.min.z <= box.max.z && b.max.z >= box.min.z;
            }).ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask, QueryTriggerInteraction q) =>
            Fill(OverlapBox(center, halfExtents, orientation, layerMask, q), results);
    }
}
