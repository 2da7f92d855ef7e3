// Stand-in for Unity's navigation mesh (UnityEngine.AI.NavMesh and its data types): each NavMeshData is one flat walkable rectangle at a height, placed by the scene.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    /// <summary>
    /// Host side: a walkable rectangle. <c>center</c> is its middle (its y is the walking height) and <c>size</c> its full
    /// extent along x and z, in the space of the instance (AddNavMeshData's position and rotation).
    /// Example: <c>new NavMeshData { center = new Vector3(0, 0, 0), size = new Vector2(40, 30) }</c>.
    /// </summary>
    public partial class NavMeshData : Object
    {
        public Vector3 center;
        public Vector2 size;
        public NavMeshData(Vector3 center, Vector2 size) { this.center = center; this.size = size; }
    }

    public partial struct NavMeshDataInstance
    {
        internal int id;
        public bool valid => id != 0 && NavMesh.Find(id) != null;
        public void Remove() => NavMesh.RemoveNavMeshData(this);
    }

    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public partial class NavMeshPath
    {
        internal Vector3[] points = Array.Empty<Vector3>();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        /// <summary>A copy of the corner points, from the start to the end.</summary>
        public Vector3[] corners => (Vector3[])points.Clone();
        public void ClearCorners() { points = Array.Empty<Vector3>(); status = NavMeshPathStatus.PathInvalid; }
    }

    public static partial class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>How far above or below a rectangle a point may be and still count as standing on it.</summary>
        internal const float VerticalReach = 1f;

        internal sealed class Area
        {
            public int id;
            public NavMeshData data;
            public Vector3 position;
            public Quaternion rotation;

            public Vector3 ToLocal(Vector3 p) => Quaternion.Inverse(rotation) * (p - position) - data.center;
            public Vector3 ToWorld(Vector3 l) => position + rotation * (l + data.center);
            public float HalfX => Math.Abs(data.size.x) * 0.5f;
            public float HalfZ => Math.Abs(data.size.y) * 0.5f;
            public Vector3 Project(Vector3 p)
            {
                Vector3 l = ToLocal(p);
                return ToWorld(new Vector3(Math.Clamp(l.x, -HalfX, HalfX), 0, Math.Clamp(l.z, -HalfZ, HalfZ)));
            }
            public bool Holds(Vector3 p, float reach)
            {
                Vector3 l = ToLocal(p);
                return Math.Abs(l.x) <= HalfX + 1e-4f && Math.Abs(l.z) <= HalfZ + 1e-4f && Math.Abs(l.y) <= reach;
            }
        }

        static readonly List<Area> areas = new List<Area>();
        static int nextId = 1;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook() => EngineLoop.Resetting += () => { areas.Clear(); nextId = 1; };

        internal static Area Find(int id) { foreach (Area a in areas) if (a.id == id) return a; return null; }

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData) => AddNavMeshData(navMeshData, Vector3.zero, Quaternion.identity);
        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData, Vector3 position, Quaternion rotation)
        {
            if (navMeshData == null) return default;
            var area = new Area { id = nextId++, data = navMeshData, position = position, rotation = rotation };
            areas.Add(area);
            return new NavMeshDataInstance { id = area.id };
        }
        public static void RemoveNavMeshData(NavMeshDataInstance handle) => areas.RemoveAll(a => a.id == handle.id);

        /// <summary>The nearest point of any rectangle within maxDistance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = Vector3.positiveInfinity };
            Area area = Nearest(sourcePosition, maxDistance, out Vector3 point, out float distance);
            if (area == null) return false;
            hit = new NavMeshHit { position = point };
            return true;
        }

        internal static Area Nearest(Vector3 p, float maxDistance, out Vector3 point, out float distance)
        {
            Area best = null; point = Vector3.zero; distance = float.PositiveInfinity;
            foreach (Area a in areas)
            {
                if (a.data == null) continue;
                Vector3 q = a.Project(p);
                float d = (q - p).magnitude;
                if (d <= maxDistance && d < distance) { best = a; point = q; distance = d; }
            }
            return best;
        }

        /// <summary>
        /// Straight path [from, to]. Complete when both ends stand on the same rectangle; partial (to the rectangle's point
        /// nearest the target) when only the start does; invalid (false) when the start is off the mesh.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            Area from = null;
            foreach (Area a in areas)
                if (a.data != null && a.Holds(sourcePosition, VerticalReach) && (from == null || a.Holds(targetPosition, VerticalReach))) from = a;
            if (from == null) return false;
            Vector3 start = from.Project(sourcePosition), end = from.Project(targetPosition);
            path.points = new[] { start, end };
            path.status = from.Holds(targetPosition, VerticalReach) ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        /// <summary>Traces the line on the rectangle under the source; true (blocked) where it leaves the rectangle's edge.</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            Area area = null;
            foreach (Area a in areas) if (a.data != null && a.Holds(sourcePosition, VerticalReach)) { area = a; break; }
            if (area == null)
            {
                hit = new NavMeshHit { position = sourcePosition };
                return true;
            }
            Vector3 a0 = area.ToLocal(sourcePosition), a1 = area.ToLocal(targetPosition);
            a0.y = a1.y = 0;
            Vector3 d = a1 - a0;
            float s = 1; Vector3 edge = Vector3.zero;
            if (d.x > 0 && a0.x + d.x > area.HalfX) { float t = (area.HalfX - a0.x) / d.x; if (t < s) { s = t; edge = Vector3.left; } }
            if (d.x < 0 && a0.x + d.x < -area.HalfX) { float t = (-area.HalfX - a0.x) / d.x; if (t < s) { s = t; edge = Vector3.right; } }
            if (d.z > 0 && a0.z + d.z > area.HalfZ) { float t = (area.HalfZ - a0.z) / d.z; if (t < s) { s = t; edge = Vector3.back; } }
            if (d.z < 0 && a0.z + d.z < -area.HalfZ) { float t = (-area.HalfZ - a0.z) / d.z; if (t < s) { s = t; edge = Vector3.forward; } }
            s = Math.Max(0, s);
            Vector3 at = area.ToWorld(a0 + d * s);
            bool blocked = edge != Vector3.zero;
            hit = new NavMeshHit { position = at };
            return blocked;
        }
    }
}
