// Stand-in for Unity's renderers and meshes (Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer, MeshFilter, Mesh): they keep their values and compute world bounds; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bones2 = 2, Bones4 = 4 }

    public partial class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool instanced;
        Renderer blockOwner;
        ShaderValues block;
        Bounds? local;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public bool staticShadowCaster { get; set; }
        public int lightmapIndex { get; set; } = -1;
        /// <summary>Enabled, on an active object and not forced off (nothing is culled).</summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject != null && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { if (shared.Length == 0) shared = new Material[1]; else shared = (Material[])shared.Clone(); shared[0] = value; instanced = false; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set { shared = value == null ? new Material[0] : (Material[])value.Clone(); instanced = false; }
        }

        /// <summary>As in Unity: the first access gives this renderer its own copies of its materials.</summary>
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set { sharedMaterial = value; instanced = true; }
        }

        public Material[] materials
        {
            get { Instance(); return sharedMaterials; }
            set { sharedMaterials = value; instanced = true; }
        }

        void Instance()
        {
            if (instanced) return;
            var copies = new Material[shared.Length];
            for (int i = 0; i < shared.Length; i++)
                if (shared[i] != null) copies[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
            shared = copies;
            instanced = true;
        }

        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(shared); }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(materials); }
        public void SetSharedMaterials(List<Material> m) => sharedMaterials = m.ToArray();
        public void SetMaterials(List<Material> m) => materials = m.ToArray();

        // The block belongs to this renderer; a copied component makes its own block on first use.
        ShaderValues Block { get { if (block == null || blockOwner != this) { var b = new ShaderValues(); if (block != null) b.CopyFrom(block); block = b; blockOwner = this; } return block; } }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { Block.Clear(); if (properties != null) Block.CopyFrom(properties.Values); }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Values.Clear(); dest.Values.CopyFrom(Block); }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);
        public bool HasPropertyBlock() => !Block.IsEmpty;

        /// <summary>Bounds in the renderer's own space: set here, or the mesh's, or else a unit cube at the origin.</summary>
        public Bounds localBounds
        {
            get => local ?? DefaultLocalBounds();
            set => local = value;
        }
        public void ResetLocalBounds() => local = null;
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
        public void ResetBounds() => local = null;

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

    public partial class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneList = new Transform[0];
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        readonly Dictionary<int, float> blendWeights = new Dictionary<int, float>();
        public float GetBlendShapeWeight(int index) => blendWeights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => blendWeights[index] = value;
        protected override Bounds DefaultLocalBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
        /// <summary>Nothing is skinned: the baked mesh is a copy of the shared mesh.</summary>
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale) { if (mesh == null) return; mesh.Clear(); if (sharedMesh != null) mesh.CopyFrom(sharedMesh); }
    }

    public partial class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        LineRenderer pointsOwner;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool generateLightingData { get; set; }

        Vector3[] Points { get { if (pointsOwner != this) { points = (Vector3[])points.Clone(); pointsOwner = this; } return points; } }
        public int positionCount
        {
            get => Points.Length;
            set { var p = Points; var n = new Vector3[Math.Max(0, value)]; Array.Copy(p, n, Math.Min(p.Length, n.Length)); points = n; }
        }
        public void SetPosition(int index, Vector3 position) => Points[index] = position;
        public Vector3 GetPosition(int index) => Points[index];
        public void SetPositions(Vector3[] positions) { var p = Points; Array.Copy(positions, p, Math.Min(p.Length, positions.Length)); }
        public int GetPositions(Vector3[] positions) { var p = Points; int n = Math.Min(p.Length, positions.Length); Array.Copy(p, positions, n); return n; }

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
        bool instanced;
        public Mesh sharedMesh { get => meshValue; set { meshValue = value; instanced = false; } }
        /// <summary>As in Unity: the first access gives this filter its own copy of the mesh.</summary>
        public Mesh mesh
        {
            get
            {
                if (!instanced && meshValue != null) { var copy = new Mesh { name = meshValue.name + " Instance" }; copy.CopyFrom(meshValue); meshValue = copy; }
                instanced = true;
                return meshValue;
            }
            set { meshValue = value; instanced = true; }
        }
    }

    public partial class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector4[] tangs = new Vector4[0];
        Vector2[] uv0 = new Vector2[0], uv1 = new Vector2[0], uv2v = new Vector2[0], uv3v = new Vector2[0];
        Color[] cols = new Color[0];
        List<int[]> subs = new List<int[]> { new int[0] };
        Bounds meshBounds;

        public Mesh() { name = ""; }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        public Vector3[] vertices { get => Copy(verts); set { verts = Copy(value); RecalculateBounds(); } }
        public Vector3[] normals { get => Copy(norms); set => norms = Copy(value); }
        public Vector4[] tangents { get => Copy(tangs); set => tangs = Copy(value); }
        public Vector2[] uv { get => Copy(uv0); set => uv0 = Copy(value); }
        public Vector2[] uv2 { get => Copy(uv1); set => uv1 = Copy(value); }
        public Vector2[] uv3 { get => Copy(uv2v); set => uv2v = Copy(value); }
        public Vector2[] uv4 { get => Copy(uv3v); set => uv3v = Copy(value); }
        public Color[] colors { get => Copy(cols); set => cols = Copy(value); }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in subs) all.AddRange(s); return all.ToArray(); }
            set { subs = new List<int[]> { Copy(value) }; }
        }
        public int vertexCount => verts.Length;
        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count < value) subs.Add(new int[0]); if (value >= 1 && subs.Count > value) subs.RemoveRange(value, subs.Count - value); }
        }
        public Bounds bounds { get => meshBounds; set => meshBounds = value; }
        public bool isReadable => true;
        public bool isDynamic { get; private set; }

        public void MarkDynamic() => isDynamic = true;
        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tangs = new Vector4[0];
            uv0 = new Vector2[0]; uv1 = new Vector2[0]; uv2v = new Vector2[0]; uv3v = new Vector2[0]; cols = new Color[0];
            subs = new List<int[]> { new int[0] };
            meshBounds = new Bounds(Vector3.zero, Vector3.zero);
        }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(verts); }
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetNormals(Vector3[] n) => normals = n;
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void SetUVs(int channel, List<Vector2> u) { var a = u.ToArray(); if (channel == 0) uv = a; else if (channel == 1) uv2 = a; else if (channel == 2) uv3 = a; else uv4 = a; }
        public void SetUVs(int channel, Vector2[] u) { if (channel == 0) uv = u; else if (channel == 1) uv2 = u; else if (channel == 2) uv3 = u; else uv4 = u; }
        public void SetTriangles(int[] tris, int submesh) => SetTriangles(tris, submesh, true);
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds) { subMeshCount = Math.Max(subMeshCount, submesh + 1); subs[submesh] = Copy(tris); if (calculateBounds) RecalculateBounds(); }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);
        public int[] GetTriangles(int submesh) => Copy(subs[submesh]);
        public int[] GetIndices(int submesh) => GetTriangles(submesh);

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { meshBounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            meshBounds = b;
        }

        /// <summary>Area-weighted face normals summed at each vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 a = verts[s[i]], b = verts[s[i + 1]], c = verts[s[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
        public void RecalculateTangents() => tangs = new Vector4[verts.Length];

        internal void CopyFrom(Mesh o)
        {
            verts = Copy(o.verts); norms = Copy(o.norms); tangs = Copy(o.tangs);
            uv0 = Copy(o.uv0); uv1 = Copy(o.uv1); uv2v = Copy(o.uv2v); uv3v = Copy(o.uv3v); cols = Copy(o.cols);
            subs = new List<int[]>(); foreach (var s in o.subs) subs.Add(Copy(s));
            meshBounds = o.meshBounds;
        }
    }
}
