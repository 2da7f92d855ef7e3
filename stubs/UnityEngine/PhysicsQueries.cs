// Stand-in for Unity's physics queries (UnityEngine.Physics): colliders are queried through their world bounds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        public static float bounceThreshold { get; set; } = 2f;

        static readonly HashSet<long> ignored = new HashSet<long>();

        static long PairKey(Collider a, Collider b)
        {
            long x = (uint)a.GetInstanceID(), y = (uint)b.GetInstanceID();
            return x < y ? (x << 32) | y : (y << 32) | x;
        }

        /// <summary>
        /// Rigidbodies and character controllers pass through each other's colliders while ignored.
        /// Both colliders must be enabled, and disabling either one drops the pair.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            if (!Usable(collider1) || !Usable(collider2)) { Debug.LogWarning("Physics.IgnoreCollision: both colliders must be enabled and active"); return; }
            if (ignore) ignored.Add(PairKey(collider1, collider2)); else ignored.Remove(PairKey(collider1, collider2));
        }

        internal static void ForgetIgnored(Collider collider)
        {
            long id = (uint)collider.GetInstanceID();
            ignored.RemoveWhere(key => key >> 32 == id || (key & 0xFFFFFFFFL) == id);
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 != null && collider2 != null && ignored.Contains(PairKey(collider1, collider2));

        /// <summary>Queries read transforms directly, so there is nothing to push.</summary>
        public static void SyncTransforms() { }

        // ---- live colliders ----
        internal static bool Usable(Collider c) => c != null && c.enabled && c.gameObject.activeInHierarchy;

        internal static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var list = new List<Collider>();
            foreach (Collider c in EngineLoop.All<Collider>())
            {
                if (!Usable(c) || (c.isTrigger && !triggers)) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                list.Add(c);
            }
            return list;
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q, bool startOverlaps)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f || maxDistance < 0 || float.IsNaN(maxDistance)) return hits;
            Vector3 dir = direction.normalized;
            foreach (Collider c in Candidates(layerMask, q))
                if (PhysicsMath.RayCollider(c, origin, dir, radius, maxDistance, startOverlaps, out RaycastHit hit)) hits.Add(hit);
            // In this stub, hits are always sorted nearest first. Unity gives RaycastAll and the
            // NonAlloc casts in no guaranteed order, so code that works here because of this order
            // may behave differently in Unity.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        // ---- Raycast ----
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction, false).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction, false), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        // ---- Linecast ----
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // ---- SphereCast (a ray against the bounds grown by the radius) ----
        /// <summary>Like Unity, the single cast skips colliders the sphere already overlaps at its start.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true), results);

        // ---- Overlaps ----
        static List<Collider> OverlapList(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q))
            {
                c.WorldBox(out var min, out var max);
                // Overlaps are judged against each collider's world bounds, not its shape, so a
                // sphere or capsule counts as touched near its bounding corners, unlike Unity's
                // exact shape tests.
                if (PhysicsMath.SegmentBoxDistance(a, b, min, max) <= radius) list.Add(c);
            }
            return list;
        }

        static int FillColliders(List<Collider> list, Collider[] results)
        {
            int n = Math.Min(list.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = list[i];
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => FillColliders(OverlapList(position, position, radius, layerMask, queryTriggerInteraction), results);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => FillColliders(OverlapList(point0, point1, radius, layerMask, queryTriggerInteraction), results);
    }

    /// <summary>Box math shared by the queries, the rigidbody step and the character controller.</summary>
    internal static class PhysicsMath
    {
        public static Vector3 Clamp(Vector3 p, Vector3 min, Vector3 max) =>
            new Vector3(Math.Clamp(p.x, min.x, max.x), Math.Clamp(p.y, min.y, max.y), Math.Clamp(p.z, min.z, max.z));

        public static float PointBoxDistance(Vector3 p, Vector3 min, Vector3 max) => (Clamp(p, min, max) - p).magnitude;

        /// <summary>Distance from a segment to a box; the distance along the segment is convex, so a ternary search finds it.</summary>
        public static float SegmentBoxDistance(Vector3 a, Vector3 b, Vector3 min, Vector3 max)
        {
            if ((b - a).sqrMagnitude < 1e-12f) return PointBoxDistance(a, min, max);
            float lo = 0, hi = 1;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (PointBoxDistance(a + (b - a) * m1, min, max) <= PointBoxDistance(a + (b - a) * m2, min, max)) hi = m2; else lo = m1;
            }
            return PointBoxDistance(a + (b - a) * ((lo + hi) * 0.5f), min, max);
        }

        public static bool Overlap(Vector3 amin, Vector3 amax, Vector3 bmin, Vector3 bmax, float eps) =>
            amin.x < bmax.x - eps && amax.x > bmin.x + eps && amin.y < bmax.y - eps && amax.y > bmin.y + eps && amin.z < bmax.z - eps && amax.z > bmin.z + eps;

        static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        static Vector3 Axis(int i, float s) => i == 0 ? new Vector3(s, 0, 0) : i == 1 ? new Vector3(0, s, 0) : new Vector3(0, 0, s);

        /// <summary>Slab test of origin + dir·t against a box. tEnter is negative when the origin is inside; normal is the entered face's.</summary>
        public static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float tEnter, out float tExit, out Vector3 normal)
        {
            tEnter = float.NegativeInfinity; tExit = float.PositiveInfinity; normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float oi = Get(o, i), di = Get(d, i), lo = Get(min, i), hi = Get(max, i);
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                float s = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                if (t1 > tEnter) { tEnter = t1; normal = Axis(i, s); }
                if (t2 < tExit) tExit = t2;
                if (tEnter > tExit) return false;
            }
            return tExit >= 0;
        }

        /// <summary>Ray (radius 0) or sphere sweep against one collider's bounds.</summary>
        public static bool RayCollider(Collider c, Vector3 origin, Vector3 dir, float radius, float maxDistance, bool startOverlaps, out RaycastHit hit)
        {
            hit = default;
            c.WorldBox(out var min, out var max);
            Vector3 r = new Vector3(radius, radius, radius);
            if (!RayBox(origin, dir, min - r, max + r, out float t, out _, out Vector3 n)) return false;
            if (t < 0)
            {
                // The cast starts inside: a ray ignores this collider; a sphere sweep reports it at distance 0 when it really overlaps.
                if (radius <= 0 || !startOverlaps || PointBoxDistance(origin, min, max) > radius) return false;
                hit = new RaycastHit { point = Vector3.zero, normal = -dir, distance = 0, hitCollider = c };
                return true;
            }
            if (t > maxDistance) return false;
            Vector3 at = origin + dir * t;
            Vector3 point = radius > 0 ? Clamp(at, min, max) : at;
            Vector3 normal = n;
            if (radius > 0) { Vector3 away = at - point; if (away.sqrMagnitude > 1e-10f) normal = away.normalized; }
            hit = new RaycastHit { point = point, normal = normal, distance = t, hitCollider = c };
            return true;
        }

        /// <summary>
        /// Sweeps box a (min/max) by delta against box b. Returns the hit fraction in [0,1] and the normal (from b towards a).
        /// A box already sunk less than 0.1 m into b only stops when moving deeper; deeper overlaps are passed through.
        /// </summary>
        public static bool SweepBox(Vector3 amin, Vector3 amax, Vector3 delta, Vector3 bmin, Vector3 bmax, out float t, out Vector3 normal)
        {
            t = 0; normal = Vector3.zero;
            if (Overlap(amin, amax, bmin, bmax, 1e-5f))
            {
                float best = float.PositiveInfinity;
                for (int i = 0; i < 3; i++)
                {
                    float up = Get(bmax, i) - Get(amin, i), down = Get(amax, i) - Get(bmin, i);
                    if (up < best) { best = up; normal = Axis(i, 1); }
                    if (down < best) { best = down; normal = Axis(i, -1); }
                }
                return best < 0.1f && Vector3.Dot(delta, normal) < 0;
            }
            Vector3 half = (amax - amin) * 0.5f, center = (amin + amax) * 0.5f;
            if (!RayBox(center, delta, bmin - half, bmax + half, out float enter, out float exit, out normal)) return false;
            // A box touching b within 0.02 mm counts as a contact at the start.
            if (enter > 1 || exit <= enter || enter * delta.magnitude < -2e-5f) return false;
            t = Math.Max(0, enter);
            return Vector3.Dot(delta, normal) < 0;
        }
    }
}
