// Stand-in for Unity's renderers and meshes (Renderer, MeshRenderer, LineRenderer, MeshFilter, Mesh): they keep their values and compute world bounds; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material[] shared = new Material[0];
        Renderer blockOwner;
        ShaderValues block;
        Bounds? local;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { if (shared.Length == 0) shared = new Material[1]; else shared = (Material[])shared.Clone(); shared[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set { shared = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        // The block belongs to this renderer; a copied component makes its own block on first use.
        ShaderValues Block { get { if (block == null || blockOwner != this) { var b = new ShaderValues(); if (block != null) b.CopyFrom(block); block = b; blockOwner = this; } return block; } }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { Block.Clear(); if (properties != null) Block.CopyFrom(properties.Values); }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Values.Clear(); dest.Values.CopyFrom(Block); }

        /// <summary>Bounds in the renderer's own space: set here, or the mesh's, or else a unit cube at the origin.</summary>
        public Bounds localBounds
        {
            get => local ?? DefaultLocalBounds();
            set => local = value;
        }
        protected virtual Bounds DefaultLocalBounds()
        {
            var filter = GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null) return filter.sharedMesh.bounds;
            return new Bounds(Vector3.zero, Vector3.one);
        }

        /// <summary>The world-space box around the local bounds through the transform.</summary>
        public Bounds bounds
        {
            get => ToWorld(transform, localBounds);
            set => local = FromWorld(value);
        }

        internal static Bounds ToWorld(Transform t, Bounds b)
        {
            Vector3 min = b.min, max = b.max;
            Vector3 first = t.TransformPoint(min);
            var world = new Bounds(first, Vector3.zero);
            for (int i = 1; i < 8; i++)
                world.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return world;
        }
        Bounds FromWorld(Bounds w)
        {
            var t = transform;
            Vector3 min = w.min, max = w.max;
            var local = new Bounds(t.InverseTransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                local.Encapsulate(t.InverseTransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return local;
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        LineRenderer pointsOwner;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        Vector3[] Points { get { if (pointsOwner != this) { points = (Vector3[])points.Clone(); pointsOwner = this; } return points; } }
        public int positionCount
        {
            get => Points.Length;
            set { var p = Points; var n = new Vector3[Math.Max(0, value)]; Array.Copy(p, n, Math.Min(p.Length, n.Length)); points = n; }
        }
        public void SetPosition(int index, Vector3 position) => Points[index] = position;
        public void SetPositions(Vector3[] positions) { var p = Points; Array.Copy(positions, p, Math.Min(p.Length, positions.Length)); }

        /// <summary>The box around the points (in world space or through the transform), widened by the line width.</summary>
        protected override Bounds DefaultLocalBounds()
        {
            var p = Points;
            if (p.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var b = new Bounds(useWorldSpace ? transform.InverseTransformPoint(p[0]) : p[0], Vector3.zero);
            foreach (var q in p) b.Encapsulate(useWorldSpace ? transform.InverseTransformPoint(q) : q);
            float w = Math.Max(startWidth, endWidth) * widthMultiplier;
            b.Expand(w);
            return b;
        }
    }

    public partial class MeshFilter : Component
    {
        Mesh meshValue;
        public Mesh sharedMesh { get => meshValue; set { meshValue = value; } }
    }

    public partial class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector2[] uv0 = new Vector2[0], uv1 = new Vector2[0];
        Color[] cols = new Color[0];
        List<int[]> subs = new List<int[]> { new int[0] };
        Bounds meshBounds;

        public Mesh() { name = ""; }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        /// <summary>
        /// Assigning vertices recalculates the bounds here. Unity does that when triangles are
        /// assigned instead, so bounds set by hand get replaced at a different point than in Unity.
        /// </summary>
        public Vector3[] vertices { get => Copy(verts); set { verts = Copy(value); RecalculateBounds(); } }
        public Vector2[] uv { get => Copy(uv0); set => uv0 = Copy(value); }
        public Vector2[] uv2 { get => Copy(uv1); set => uv1 = Copy(value); }
        public Color[] colors { get => Copy(cols); set => cols = Copy(value); }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in subs) all.AddRange(s); return all.ToArray(); }
            // All submeshes are replaced by one, and bounds are left as they were. There is no
            // check that indices lie within the vertex count, which Unity makes before it accepts
            // triangles.
            set { subs = new List<int[]> { Copy(value) }; }
        }
        public Bounds bounds { get => meshBounds; set => meshBounds = value; }
        public bool isDynamic { get; private set; }

        public void MarkDynamic() => isDynamic = true;

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { meshBounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            meshBounds = b;
        }
    }
}
