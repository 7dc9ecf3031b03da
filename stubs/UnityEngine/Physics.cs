// A plain stand-in for Unity's physics queries over the scene's colliders, written so the mod runs here; not the real thing.
// Boxes are axis-aligned in world space.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        /// <summary>
        /// Returns the collider's own transform. Unity's RaycastHit.transform returns the attached
        /// Rigidbody's transform when there is one, and this stub has no such check.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
    }

    public abstract class Collider : Behaviour
    {
        public bool isTrigger;
        public abstract Bounds bounds { get; }
        public abstract Vector3 ClosestPoint(Vector3 position);
        /// <summary>Where a ray, its start moved back by the cast's radius, first meets this collider grown by that radius.</summary>
        internal abstract float Enter(Vector3 origin, Vector3 direction, float radius);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f;
        Vector3 Center => transform.TransformPoint(center);
        float Radius { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
        public override Bounds bounds => new(Center, Vector3.one * Radius * 2f);
        public override Vector3 ClosestPoint(Vector3 p) { var d = p - Center; return d.magnitude <= Radius ? p : Center + d.normalized * Radius; }
        internal override float Enter(Vector3 o, Vector3 d, float r)
        {
            var m = o - Center; var R = Radius + r;
            var b = Vector3.Dot(m, d); var c = Vector3.Dot(m, m) - R * R;
            if (c <= 0) return 0f;
            var disc = b * b - c;
            return b > 0 || disc < 0 ? float.NaN : -b - Mathf.Sqrt(disc);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds
        {
            get { var s = transform.lossyScale; return new(transform.TransformPoint(center), new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z))); }
        }
        public override Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
        internal override float Enter(Vector3 o, Vector3 d, float r)
        {
            var b = bounds; b.extents += Vector3.one * r;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (var i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < b.min[i] || o[i] > b.max[i]) return float.NaN; continue; }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2));
            }
            return near > far || far < 0 ? float.NaN : Math.Max(0f, near);
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new(0, -9.81f, 0);

        /// <summary>
        /// Only Ignore drops triggers, so UseGlobal always hits them here. Unity resolves UseGlobal
        /// through Physics.queriesHitTriggers, which is true by default and can be turned off.
        /// </summary>
        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction triggers) =>
            GameObject.all.Where(g => g.activeInHierarchy && (mask & 1 << g.layer) != 0)
                .SelectMany(g => g.GetComponents<Collider>())
                .Where(c => c.enabled && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore)).ToList();

        static IEnumerable<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction triggers, bool startInside)
        {
            direction = direction.normalized;
            foreach (var c in Colliders(mask, triggers))
            {
                var t = c.Enter(origin, direction, radius);
                if (float.IsNaN(t) || t > maxDistance || t == 0f && !startInside) continue;
                var at = origin + direction * t;
                var point = c.ClosestPoint(at);
                var normal = (at - point).normalized;
                yield return new RaycastHit { collider = c, distance = t, point = t == 0f ? Vector3.zero : point, normal = t > 0f && normal.sqrMagnitude > 0 ? normal : -direction };
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, 0f, direction, maxDistance, layerMask, triggers, false).OrderBy(h => h.distance).ToList();
            hit = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, triggers);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, radius, direction, maxDistance, layerMask, triggers, true).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, triggers).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
    }
}
