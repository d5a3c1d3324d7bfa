// Stand-in for the Unity engine's physics queries: capsule and box colliders with layers, exact ray hits, sweeps by
// conservative stepping on signed distance, overlaps; RaycastHit, LayerMask, Rigidbody (a holder; no dynamics).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 velocity, angularVelocity;
        /// <summary>
        /// Setting position here moves the transform at once, while Unity applies a
        /// Rigidbody.position change to the transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public Vector3 center;
        internal abstract float Distance(Vector3 p);
        internal abstract Vector3 Surface(Vector3 p);
        internal abstract bool Ray(Vector3 o, Vector3 d, float inflate, out float t, out Vector3 normal);
        public abstract Bounds bounds { get; }
        public Vector3 ClosestPoint(Vector3 p) => Distance(p) <= 0f ? p : Surface(p);
        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal Vector3 Scale { get { var s = transform.lossyScale; return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 m = o - c; float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r, disc = b * b - cc;
            t = -b - Mathf.Sqrt(Mathf.Max(disc, 0f));
            return cc > 0f && disc >= 0f && t >= 0f;
        }
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        // Along the local y axis: no caller turns a capsule another way.
        void Shape(out Vector3 a, out Vector3 b, out float r)
        {
            var s = Scale;
            r = radius * Mathf.Max(s.x, s.z);
            float half = Mathf.Max(height * s.y * 0.5f - r, 0f);
            Vector3 c = WorldCenter, w = transform.rotation * Vector3.up * half;
            a = c + w; b = c - w;
        }
        internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a; float l = ab.sqrMagnitude;
            return l < 1E-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        internal override float Distance(Vector3 p) { Shape(out var a, out var b, out var r); return (p - OnSegment(p, a, b)).magnitude - r; }
        internal override Vector3 Surface(Vector3 p) { Shape(out var a, out var b, out var r); var s = OnSegment(p, a, b); return s + (p - s).normalized * r; }
        internal override bool Ray(Vector3 o, Vector3 d, float inflate, out float t, out Vector3 normal)
        {
            Shape(out var a, out var b, out var r); r += inflate;
            normal = Vector3.zero; t = float.PositiveInfinity;
            if ((o - OnSegment(o, a, b)).sqrMagnitude <= r * r) return false;
            Vector3 ab = b - a; float l = ab.magnitude;
            if (l > 1E-6f)
            {
                Vector3 u = ab / l, m = o - a, dp = d - u * Vector3.Dot(d, u), mp = m - u * Vector3.Dot(m, u);
                float qa = dp.sqrMagnitude, qb = Vector3.Dot(mp, dp), qc = mp.sqrMagnitude - r * r, disc = qb * qb - qa * qc;
                if (qa > 1E-12f && disc >= 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(disc)) / qa, s = Vector3.Dot(m + d * tc, u);
                    if (tc >= 0f && s >= 0f && s <= l) t = tc;
                }
            }
            if (RaySphere(o, d, a, r, out var ta) && ta < t) t = ta;
            if (RaySphere(o, d, b, r, out var tb) && tb < t) t = tb;
            if (float.IsPositiveInfinity(t)) return false;
            var hp = o + d * t; normal = (hp - OnSegment(hp, a, b)).normalized;
            return true;
        }
        public override Bounds bounds
        {
            get { Shape(out var a, out var b, out var r); var bb = new Bounds(a, Vector3.one * (2f * r)); bb.Encapsulate(new Bounds(b, Vector3.one * (2f * r))); return bb; }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        Vector3 Half => Vector3.Scale(size, Scale) * 0.5f;
        Vector3 Local(Vector3 p) => Quaternion.Inverse(transform.rotation) * (p - WorldCenter);
        internal override float Distance(Vector3 p)
        {
            Vector3 q = Local(p), h = Half, d = new Vector3(Mathf.Abs(q.x) - h.x, Mathf.Abs(q.y) - h.y, Mathf.Abs(q.z) - h.z);
            return Vector3.Max(d, Vector3.zero).magnitude + Mathf.Min(Mathf.Max(d.x, d.y, d.z), 0f);
        }
        internal override Vector3 Surface(Vector3 p)
        {
            Vector3 q = Local(p), h = Half;
            q = new Vector3(Mathf.Clamp(q.x, -h.x, h.x), Mathf.Clamp(q.y, -h.y, h.y), Mathf.Clamp(q.z, -h.z, h.z));
            return WorldCenter + transform.rotation * q;
        }
        internal override bool Ray(Vector3 o, Vector3 d, float inflate, out float t, out Vector3 normal)
        {
            Vector3 lo = Local(o), ld = Quaternion.Inverse(transform.rotation) * d, h = Half + Vector3.one * inflate;
            float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = 0;
            normal = Vector3.zero; t = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ld[i]) < 1E-9f) { if (Mathf.Abs(lo[i]) > h[i]) return false; continue; }
                float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                far = Mathf.Min(far, t2);
            }
            if (near > far || near < 0f) return false;
            t = near; var n = Vector3.zero; n[axis] = ld[axis] > 0f ? -1f : 1f;
            normal = transform.rotation * n;
            return true;
        }
        public override Bounds bounds
        {
            get
            {
                Vector3 h = Half, c = WorldCenter; Quaternion r = transform.rotation;
                Vector3 e = Vector3.zero;
                for (int i = 0; i < 3; i++) { var ax = Vector3.zero; ax[i] = h[i]; ax = r * ax; e += new Vector3(Mathf.Abs(ax.x), Mathf.Abs(ax.y), Mathf.Abs(ax.z)); }
                return new Bounds(c, e * 2f);
            }
        }
    }

    public static class Physics
    {
        internal static readonly List<Collider> all = new List<Collider>();

        // No collider is a trigger, so the trigger choice changes nothing.
        static IEnumerable<Collider> Candidates(int mask)
        {
            // Each query reads colliders at their transforms as they stand at the call. Unity,
            // when it does not sync transforms automatically, sees transform changes only after
            // the next simulation step or Physics.SyncTransforms.
            all.RemoveAll(c => !c);
            foreach (var c in all.ToArray())
                if (c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0)
                    yield return c;
        }

        static float SegmentDistance(Collider c, Vector3 a, Vector3 b, out Vector3 at)
        {
            if ((b - a).sqrMagnitude < 1E-10f) { at = a; return c.Distance(a); }
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 30; i++)
            {
                float m1 = lo + (hi - lo) * 0.382f, m2 = lo + (hi - lo) * 0.618f;
                if (c.Distance(Vector3.LerpUnclamped(a, b, m1)) < c.Distance(Vector3.LerpUnclamped(a, b, m2))) hi = m2; else lo = m1;
            }
            at = Vector3.LerpUnclamped(a, b, (lo + hi) * 0.5f);
            float best = c.Distance(at), da = c.Distance(a), db = c.Distance(b);
            if (da < best) { best = da; at = a; }
            if (db < best) { best = db; at = b; }
            return best;
        }

        // A sweep of the segment a..b thickened by radius along dir; segment length 0 and radius 0 make a ray.
        static bool Sweep(Collider c, Vector3 a, Vector3 b, float radius, Vector3 dir, float max, out RaycastHit hit, out bool overlap)
        {
            hit = default; overlap = false;
            if ((b - a).sqrMagnitude < 1E-10f && (radius == 0f || c is not BoxCollider))
            {
                if (!c.Ray(a, dir, radius, out float t, out var n) || t > max)
                {
                    overlap = radius > 0f && c.Distance(a) <= radius;
                    return false;
                }
                var centre = a + dir * t;
                hit = new RaycastHit { distance = t, normal = n, collider = c, point = radius > 0f ? c.Surface(centre) : centre };
                return true;
            }
            float dist = SegmentDistance(c, a, b, out var at) - radius, travelled = 0f;
            if (dist <= 0f) { overlap = true; return false; }
            // Unlike Unity's exact sweeps, this steps forward by the current gap, at most 400
            // times. A long glancing pass can end with no hit, and a hit's distance stops within
            // 1E-4 of contact.
            for (int i = 0; i < 400 && travelled <= max; i++)
            {
                if (dist < 1E-4f)
                {
                    var p = c.Surface(at);
                    hit = new RaycastHit { distance = travelled, point = p, normal = (at - p).normalized, collider = c };
                    return true;
                }
                travelled += dist;
                dist = SegmentDistance(c, a + dir * travelled, b + dir * travelled, out at) - radius;
            }
            return false;
        }

        static List<RaycastHit> Cast(Vector3 a, Vector3 b, float radius, Vector3 dir, float max, int mask, bool withOverlaps)
        {
            var hits = new List<RaycastHit>();
            dir = dir.normalized;
            var reach = new Bounds(a, Vector3.zero);
            reach.Encapsulate(b); reach.Encapsulate(a + dir * max); reach.Encapsulate(b + dir * max); reach.extents += Vector3.one * radius;
            foreach (var c in Candidates(mask))
            {
                Bounds cb = c.bounds; Vector3 lo = Vector3.Max(reach.min, cb.min), hi = Vector3.Min(reach.max, cb.max);
                if (lo.x > hi.x || lo.y > hi.y || lo.z > hi.z) continue;
                if (Sweep(c, a, b, radius, dir, max, out var hit, out bool overlap)) hits.Add(hit);
                else if (overlap && withOverlaps) hits.Add(new RaycastHit { normal = -dir, collider = c });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit) { hit = hits.Count > 0 ? hits[0] : default; return hits.Count > 0; }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => First(Cast(origin, origin, 0f, direction, maxDistance, layerMask, false), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => Cast(ray.origin, ray.origin, 0f, ray.direction, maxDistance, layerMask, false).ToArray();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, q);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => First(Cast(origin, origin, radius, direction, maxDistance, layerMask, false), out hitInfo);
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => Cast(ray.origin, ray.origin, radius, ray.direction, maxDistance, layerMask, true).ToArray();
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => First(Cast(point1, point2, radius, direction, maxDistance, layerMask, false), out hitInfo);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
            => OverlapSphere(position, radius, layerMask, q).Length > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction q)
        {
            foreach (var c in Candidates(layerMask)) if (SegmentDistance(c, start, end, out _) <= radius) return true;
            return false;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            foreach (var c in Candidates(layerMask)) if (c.Distance(position) <= radius) found.Add(c);
            return found.ToArray();
        }
    }
}
