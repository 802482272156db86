// Stand-in for Unity's physics queries (UnityEngine): colliders, raycasts and overlaps against enabled colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        internal Collider m_collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_collider;
        public Transform transform => m_collider?.transform;
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public class Collider : Component
    {
        internal bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual Bounds LocalBounds => new(Vector3.zero, Vector3.zero);
        public Bounds bounds
        {
            get
            {
                Bounds l = LocalBounds; Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(l.center), Vector3.zero);
                Vector3 e = l.extents;
                for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(l.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        /// <summary>
        /// Colliders other than spheres and boxes are queried as the world axis-aligned box around
        /// their local bounds, so capsule and mesh colliders hit and overlap by that box; Unity
        /// tests their actual shape.
        /// </summary>
        internal virtual Physics.Box WorldBox { get { Bounds b = bounds; return new Physics.Box(b.center, Quaternion.identity, b.extents); } }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds LocalBounds => new(center, size);
        internal override Physics.Box WorldBox
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Physics.Box(transform.TransformPoint(center), transform.rotation, new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f);
            }
        }
    }
    public class SphereCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f;
        internal override Bounds LocalBounds => new(center, Vector3.one * radius * 2f);
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center; public float radius = 0.5f, height = 2f; public int direction = 1;
        internal override Bounds LocalBounds { get { Vector3 s = Vector3.one * radius * 2f; s[direction] = Mathf.Max(height, radius * 2f); return new Bounds(center, s); } }
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override Bounds LocalBounds => sharedMesh?.bounds ?? default;
    }

    public static class Physics
    {
        internal static readonly List<Collider> s_colliders = new();
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;
        /// <summary>
        /// The body is empty here because queries read Transform values directly at call time; in
        /// Unity this call pushes pending Transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        internal readonly struct Box
        {
            public readonly Vector3 c, e; public readonly Quaternion r;
            public Box(Vector3 center, Quaternion rotation, Vector3 extents) { c = center; r = rotation; e = extents; }
            public Vector3 Axis(int i) => r * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
            public Vector3 Closest(Vector3 p)
            {
                Vector3 d = Quaternion.Inverse(r) * (p - c);
                d = new Vector3(Mathf.Clamp(d.x, -e.x, e.x), Mathf.Clamp(d.y, -e.y, e.y), Mathf.Clamp(d.z, -e.z, e.z));
                return c + r * d;
            }
        }

        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider c in s_colliders.ToArray())
            {
                if (c.m_dead || !c.m_enabled || c.m_go is null || c.m_go.IsAsset || !c.m_go.activeInHierarchy) continue;
                if ((mask & (1 << c.m_go.layer)) == 0 || (c.isTrigger && !triggers)) continue;
                yield return c;
            }
        }

        internal static bool Cast(Collider c, Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default; dir = dir.normalized;
            if (c is SphereCollider s)
            {
                Vector3 sc = c.transform.TransformPoint(s.center); Vector3 ls = c.transform.lossyScale;
                float rad = s.radius * Mathf.Max(Mathf.Abs(ls.x), Mathf.Max(Mathf.Abs(ls.y), Mathf.Abs(ls.z)));
                Vector3 oc = origin - sc; float b = Vector3.Dot(oc, dir), cc = oc.sqrMagnitude - rad * rad, disc = b * b - cc;
                if (disc < 0) return false;
                float t = -b - Mathf.Sqrt(disc); if (t < 0) { if (cc <= 0) return false; t = -b + Mathf.Sqrt(disc); }
                if (t < 0 || t > max) return false;
                Vector3 p = origin + dir * t;
                hit = new RaycastHit { m_collider = c, point = p, normal = (p - sc).normalized, distance = t }; return true;
            }
            Box box = c.WorldBox; Quaternion inv = Quaternion.Inverse(box.r);
            Vector3 o = inv * (origin - box.c), d = inv * dir;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1E-9f) { if (o[i] < -box.e[i] || o[i] > box.e[i]) return false; continue; }
                float t1 = (-box.e[i] - o[i]) / d[i], t2 = (box.e[i] - o[i]) / d[i];
                float sg = -1f; if (t1 > t2) { (t1, t2) = (t2, t1); sg = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = sg; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmin < 0 || axis < 0) return false;
            if (tmin > max) return false;
            Vector3 n = Vector3.zero; n[axis] = sign;
            hit = new RaycastHit { m_collider = c, point = origin + dir * tmin, normal = (box.r * n).normalized, distance = tmin };
            return true;
        }

        private static IEnumerable<RaycastHit> Hits(Vector3 origin, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Candidates(mask, q)) if (Cast(c, origin, dir, max, out RaycastHit h)) yield return h;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default; bool any = false;
            foreach (RaycastHit h in Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction)) if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        private static bool SphereHits(Collider c, Vector3 p, float r)
        {
            if (c is SphereCollider s)
            {
                Vector3 ls = c.transform.lossyScale; float rad = s.radius * Mathf.Max(Mathf.Abs(ls.x), Mathf.Max(Mathf.Abs(ls.y), Mathf.Abs(ls.z)));
                return (c.transform.TransformPoint(s.center) - p).sqrMagnitude <= (r + rad) * (r + rad);
            }
            return (c.WorldBox.Closest(p) - p).sqrMagnitude <= r * r;
        }
        private static bool BoxHits(Box a, Box b)
        {
            var axes = new List<Vector3>();
            for (int i = 0; i < 3; i++) { axes.Add(a.Axis(i)); axes.Add(b.Axis(i)); }
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) { Vector3 x = Vector3.Cross(a.Axis(i), b.Axis(j)); if (x.sqrMagnitude > 1E-8f) axes.Add(x.normalized); }
            Vector3 t = b.c - a.c;
            foreach (Vector3 ax in axes)
            {
                float ra = 0, rb = 0;
                for (int i = 0; i < 3; i++) { ra += a.e[i] * Mathf.Abs(Vector3.Dot(a.Axis(i), ax)); rb += b.e[i] * Mathf.Abs(Vector3.Dot(b.Axis(i), ax)); }
                if (Mathf.Abs(Vector3.Dot(t, ax)) > ra + rb) return false;
            }
            return true;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => SphereHits(c, position, radius)).ToArray();
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0 && orientation.y == 0 && orientation.z == 0 && orientation.w == 0) orientation = Quaternion.identity;
            var q = new Box(center, orientation, halfExtents);
            return Candidates(layerMask, queryTriggerInteraction).Where(c => BoxHits(q, c.WorldBox)).ToArray();
        }
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The capsule is approximated by n spheres spaced evenly from point0 to point1, unlike
            // Unity's exact capsule test; a 4-unit segment with radius 1 gives n = ceil(4 / 0.5) +
            // 1 = 9 spheres, 0.5 apart.
            int n = Mathf.Max(2, Mathf.CeilToInt((point1 - point0).magnitude / Mathf.Max(radius * 0.5f, 0.01f)) + 1);
            return Candidates(layerMask, queryTriggerInteraction).Where(c => Enumerable.Range(0, n).Any(i => SphereHits(c, Vector3.Lerp(point0, point1, i / (float)(n - 1)), radius))).ToArray();
        }
    }
}
