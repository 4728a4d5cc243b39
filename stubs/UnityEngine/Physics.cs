// Stand-in for the engine (UnityEngine), written for this project: box colliders and the queries the plug-in makes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // The box in world space: centre, the three axes and the half extents along them.
        internal (Vector3 center, Vector3[] axes, Vector3 half) World()
        {
            Quaternion rotation = transform.rotation;
            Vector3 scale = transform.lossyScale;
            return (transform.TransformPoint(center),
                new[] { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward },
                new Vector3(Math.Abs(size.x * scale.x), Math.Abs(size.y * scale.y), Math.Abs(size.z * scale.z)) * 0.5f);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
        /// <summary>
        /// This stub always gives the collider's own transform; Unity gives the transform of the
        /// Rigidbody the collider is attached to when there is one.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
    }

    public static class Physics
    {
        /// <summary>
        /// UseGlobal is treated here as Collide, so triggers are always hit; Unity follows the
        /// Physics.queriesHitTriggers setting, which this stub does not have.
        /// </summary>
        private static IEnumerable<BoxCollider> Colliders(int mask, QueryTriggerInteraction triggers) =>
            Engine.Find(typeof(BoxCollider)).Cast<BoxCollider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        /// <summary>Transforms are read live, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            if (hits.Length == 0) return false;
            hitInfo = hits.OrderBy(h => h.distance).First();
            return true;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new();
            direction = direction.normalized;
            foreach (BoxCollider box in Colliders(layerMask, queryTriggerInteraction))
                if (Intersect(box, origin, direction, maxDistance, out RaycastHit hit)) hits.Add(hit);
            return hits.ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, count);
            return count;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3[] axes = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            return Colliders(layerMask, queryTriggerInteraction).Where(c => Overlap((center, axes, halfExtents), c.World()))
                .Cast<Collider>().ToArray();
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction).Length > 0;

        // Slab test in the box's own axes; a ray starting inside a box does not hit it.
        private static bool Intersect(BoxCollider box, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            (Vector3 center, Vector3[] axes, Vector3 half) = box.World();
            Vector3 offset = origin - center;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int face = 0;
            float side = 0f;
            for (int i = 0; i < 3; i++)
            {
                float start = Vector3.Dot(offset, axes[i]), speed = Vector3.Dot(direction, axes[i]), extent = half[i];
                if (Math.Abs(speed) < 1e-8f)
                {
                    if (Math.Abs(start) > extent) return false;
                    continue;
                }
                float t1 = (-extent - start) / speed, t2 = (extent - start) / speed;
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > enter) { enter = near; face = i; side = speed > 0f ? -1f : 1f; }
                exit = Math.Min(exit, far);
            }
            if (enter > exit || enter < 0f || enter > maxDistance) return false;
            hit = new RaycastHit { distance = enter, point = origin + direction * enter, normal = axes[face] * side, collider = box };
            return true;
        }

        // Separating axis test of two oriented boxes.
        private static bool Overlap((Vector3 center, Vector3[] axes, Vector3 half) a, (Vector3 center, Vector3[] axes, Vector3 half) b)
        {
            List<Vector3> tests = new(a.axes.Concat(b.axes));
            foreach (Vector3 x in a.axes) foreach (Vector3 y in b.axes) tests.Add(Vector3.Cross(x, y));
            Vector3 between = b.center - a.center;
            foreach (Vector3 axis in tests)
            {
                if (axis.sqrMagnitude < 1e-8f) continue;
                float distance = Math.Abs(Vector3.Dot(between, axis)), reach = 0f;
                for (int i = 0; i < 3; i++)
                    reach += a.half[i] * Math.Abs(Vector3.Dot(a.axes[i], axis)) + b.half[i] * Math.Abs(Vector3.Dot(b.axes[i], axis));
                if (distance > reach) return false;
            }
            return true;
        }
    }
}
