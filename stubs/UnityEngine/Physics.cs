// Stand-in for the Unity engine's physics (UnityEngine.Physics, colliders): ray, line, sphere and capsule queries against box and flat-terrain colliders.
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    // Every stand-in collider is an oriented box (a terrain is a flat one), so all queries share its geometry.
    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // World centre, rotation and half extents of the box.
        internal abstract void GetBox(out Vector3 center, out Quaternion rotation, out Vector3 half);

        internal static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        internal static Vector3 With(Vector3 v, int i, float value)
        {
            if (i == 0) v.x = value; else if (i == 1) v.y = value; else v.z = value;
            return v;
        }

        internal static Vector3 Clamp(Vector3 l, Vector3 h) => new Vector3(
            Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));

        static Vector3 Closest(Vector3 p, Vector3 c, Quaternion rot, Vector3 h)
            => c + rot * Clamp(Quaternion.Inverse(rot) * (p - c), h);

        static float Distance(Vector3 p, Vector3 c, Quaternion rot, Vector3 h) => (p - Closest(p, c, rot, h)).magnitude;

        // Distance from the box to the segment a-b. The distance to a convex box is convex along the
        // segment, so a ternary search finds its minimum.
        internal float SegmentDistance(Vector3 a, Vector3 b)
        {
            GetBox(out var c, out var rot, out var h);
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Distance(Vector3.Lerp(a, b, m1), c, rot, h) < Distance(Vector3.Lerp(a, b, m2), c, rot, h)) hi = m2;
                else lo = m1;
            }
            return Distance(Vector3.Lerp(a, b, (lo + hi) * 0.5f), c, rot, h);
        }

        // Sweeps a sphere of radius r (0 for a ray) from o along the unit direction d up to max.
        // A box the sphere already touches at the start is not hit, as in Unity.
        internal virtual bool Cast(Vector3 o, Vector3 d, float r, float max, out RaycastHit hit)
        {
            hit = default;
            GetBox(out var c, out var rot, out var h);
            if (Distance(o, c, rot, h) <= r + 1e-5f) return false;
            var inv = Quaternion.Inverse(rot);
            Vector3 lo = inv * (o - c), ld = inv * d;
            // Slab test against the box grown by r on every side. The exact swept shape (box plus
            // sphere, with rounded edges and corners) lies inside it, so its entry starts the search.
            float tIn = 0f, tOut = max;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float e = Get(h, i) + r, p = Get(lo, i), v = Get(ld, i);
                if (Mathf.Abs(v) < 1e-9f)
                {
                    if (Mathf.Abs(p) > e) return false;
                    continue;
                }
                float t1 = (-e - p) / v, t2 = (e - p) / v;
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > tIn) { tIn = t1; axis = i; sign = v > 0f ? -1f : 1f; }
                if (t2 < tOut) tOut = t2;
                if (tIn > tOut) return false;
            }
            // Conservative advancement up to the exact contact: the gap between sphere and box
            // never shrinks faster than the sphere moves, so stepping by it never passes through.
            float t = tIn;
            for (int k = 0; k < 64 && t <= tOut; k++)
            {
                Vector3 at = o + d * t, q = Closest(at, c, rot, h);
                float gap = (at - q).magnitude - r;
                if (gap < 1e-4f)
                {
                    Vector3 n = at - q;
                    n = n.sqrMagnitude > 1e-10f ? n.normalized : rot * With(Vector3.zero, axis < 0 ? 1 : axis, sign);
                    hit = new RaycastHit { point = q, normal = n, distance = t, collider = this };
                    return true;
                }
                t += gap;
            }
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override void GetBox(out Vector3 c, out Quaternion rotation, out Vector3 half)
        {
            c = transform.TransformPoint(center);
            rotation = transform.rotation;
            Vector3 s = transform.lossyScale;
            half = new Vector3(Mathf.Abs(s.x * size.x), Mathf.Abs(s.y * size.y), Mathf.Abs(s.z * size.z)) * 0.5f;
        }
    }

    // Stand-in terrain: flat ground, a horizontal rectangle at its transform's height, `size` (x by z,
    // stand-in-set) centred on the transform's x and z. Like a terrain it is one-sided: hit only from above.
    public class TerrainCollider : Collider
    {
        public Vector2 size = new Vector2(1000f, 1000f);

        internal override void GetBox(out Vector3 c, out Quaternion rotation, out Vector3 half)
        {
            c = transform.position;
            rotation = Quaternion.identity;
            half = new Vector3(size.x * 0.5f, 0f, size.y * 0.5f);
        }

        internal override bool Cast(Vector3 o, Vector3 d, float r, float max, out RaycastHit hit)
            => base.Cast(o, d, r, max, out hit) && hit.normal.y >= 0f;
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        public const int DefaultRaycastLayers = ~(1 << 2); // all but "Ignore Raycast"

        static bool Counts(Collider c, int layerMask, QueryTriggerInteraction q)
            => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
            && !(c.isTrigger && q == QueryTriggerInteraction.Ignore);

        // Nearest hit of a sphere of radius r (0 for a ray) over every collider that counts.
        static bool Cast(Vector3 origin, float r, Vector3 direction, out RaycastHit hit, float maxDistance,
            int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            if (direction.sqrMagnitude < 1e-12f) return false;
            Vector3 d = direction.normalized;
            bool any = false;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!Counts(c, layerMask, q) || !c.Cast(origin, d, r, maxDistance, out var h)) continue;
                if (any && h.distance >= hit.distance) continue;
                hit = h;
                any = true;
            }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(start, 0f, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if (Counts(c, layerMask, queryTriggerInteraction) && c.SegmentDistance(start, end) <= radius) return true;
            return false;
        }
    }
}
