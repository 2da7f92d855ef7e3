// Stand-in for Unity's materials, shaders and textures (Material, Shader, MaterialPropertyBlock, Texture, Texture2D, RenderTexture): they keep their values; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    /// <summary>Named shader values (floats, vectors/colours, textures), shared by Material, MaterialPropertyBlock and shader defaults.</summary>
    internal sealed class ShaderValues
    {
        public readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        public readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        public readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();
        public bool Has(int id) => Floats.ContainsKey(id) || Vectors.ContainsKey(id) || Textures.ContainsKey(id);
        public bool IsEmpty => Floats.Count == 0 && Vectors.Count == 0 && Textures.Count == 0;
        public void Clear() { Floats.Clear(); Vectors.Clear(); Textures.Clear(); }
        public void CopyFrom(ShaderValues o)
        {
            foreach (var p in o.Floats) Floats[p.Key] = p.Value;
            foreach (var p in o.Vectors) Vectors[p.Key] = p.Value;
            foreach (var p in o.Textures) Textures[p.Key] = p.Value;
        }
        public float GetFloat(int id) => Floats.TryGetValue(id, out var f) ? f : 0f;
        public Vector4 GetVector(int id) => Vectors.TryGetValue(id, out var v) ? v : Vector4.zero;
        public Texture GetTexture(int id) => Textures.TryGetValue(id, out var t) ? t : null;
        public static Vector4 V(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static Color C(Vector4 v) => new Color(v.x, v.y, v.z, v.w);

        /// <summary>Reads lines "float: _Name 1", "int: _Name 2", "color: _Name r g b [a]", "vector: _Name x y [z w]", "keyword: NAME", "queue: 2000".</summary>
        public bool ParseLine(string line, HashSet<string> keywords, ref int queue)
        {
            int colon = line.IndexOf(':');
            if (colon <= 0) return false;
            string key = line.Substring(0, colon).Trim().ToLowerInvariant();
            string[] parts = line.Substring(colon + 1).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            float N(int i, float fallback) => parts.Length > i && float.TryParse(parts[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : fallback;
            switch (key)
            {
                case "float": case "int": case "range":
                    if (parts.Length < 1) return false; Floats[Shader.PropertyToID(parts[0])] = N(1, 0f); return true;
                case "color":
                    if (parts.Length < 1) return false; Vectors[Shader.PropertyToID(parts[0])] = new Vector4(N(1, 1f), N(2, 1f), N(3, 1f), N(4, 1f)); return true;
                case "vector":
                    if (parts.Length < 1) return false; Vectors[Shader.PropertyToID(parts[0])] = new Vector4(N(1, 0f), N(2, 0f), N(3, 0f), N(4, 0f)); return true;
                case "texture":
                    if (parts.Length < 1) return false; Textures[Shader.PropertyToID(parts[0])] = null; return true;
                case "keyword":
                    if (keywords == null) return false; foreach (var k in parts) keywords.Add(k); return true;
                case "queue":
                    queue = (int)N(0, queue); return true;
            }
            return false;
        }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        static readonly ShaderValues globals = new ShaderValues();
        static readonly HashSet<string> globalKeywords = new HashSet<string>();
        internal readonly ShaderValues Defaults = new ShaderValues();
        internal readonly HashSet<string> DefaultKeywords = new HashSet<string>();
        internal int DefaultQueue = 2000;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void HookShaders()
        {
            EngineLoop.Resetting += () => { lock (ids) { byName.Clear(); globals.Clear(); globalKeywords.Clear(); } };
        }

        internal Shader(string shaderName)
        {
            name = shaderName;
            // Well-known pipeline shaders declare their usual main properties.
            if (shaderName.StartsWith("Universal Render Pipeline/") || shaderName.StartsWith("URP/"))
            {
                Defaults.Vectors[PropertyToID("_BaseColor")] = new Vector4(1, 1, 1, 1);
                Defaults.Textures[PropertyToID("_BaseMap")] = null;
                Defaults.Floats[PropertyToID("_Surface")] = 0f;
                Defaults.Floats[PropertyToID("_Cutoff")] = 0.5f;
                if (!shaderName.Contains("Unlit")) Defaults.Vectors[PropertyToID("_EmissionColor")] = new Vector4(0, 0, 0, 1);
            }
            else if (shaderName == "Standard" || shaderName.StartsWith("Legacy Shaders/") || shaderName == "Unlit/Color" || shaderName == "Sprites/Default")
            {
                Defaults.Vectors[PropertyToID("_Color")] = new Vector4(1, 1, 1, 1);
                Defaults.Textures[PropertyToID("_MainTex")] = null;
                if (shaderName == "Standard") Defaults.Vectors[PropertyToID("_EmissionColor")] = new Vector4(0, 0, 0, 1);
            }
        }

        /// <summary>A shader for any name (the same object for the same name); nothing is compiled.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (ids)
            {
                if (byName.TryGetValue(name, out var s) && s != null) return s;
                s = new Shader(name);
                byName[name] = s;
                return s;
            }
        }

        /// <summary>Registers a shader read from a Resources file under its name, unless Find already made one.</summary>
        internal static Shader Register(Shader s)
        {
            lock (ids)
            {
                if (!byName.TryGetValue(s.name, out var old) || old == null) byName[s.name] = s;
                return s;
            }
        }

        /// <summary>Stable for the whole process: the same name always gives the same id.</summary>
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (ids.TryGetValue(name ?? "", out int id)) return id;
                id = idNames.Count + 1;
                ids[name ?? ""] = id;
                idNames.Add(name ?? "");
                return id;
            }
        }

        internal static string IDToName(int id) { lock (ids) return id > 0 && id <= idNames.Count ? idNames[id - 1] : null; }

        public bool isSupported => true;
        public int renderQueue => DefaultQueue;
        public int FindPropertyIndex(string propertyName) { int i = 0; int id = PropertyToID(propertyName); foreach (var k in AllIds()) { if (k == id) return i; i++; } return -1; }
        public int GetPropertyCount() { int n = 0; foreach (var _ in AllIds()) n++; return n; }
        IEnumerable<int> AllIds() { foreach (var k in Defaults.Floats.Keys) yield return k; foreach (var k in Defaults.Vectors.Keys) yield return k; foreach (var k in Defaults.Textures.Keys) yield return k; }

        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int id, float value) { lock (ids) globals.Floats[id] = value; }
        public static void SetGlobalInt(string name, int value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalInt(int id, int value) => SetGlobalFloat(id, value);
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
        public static void SetGlobalVector(int id, Vector4 value) { lock (ids) globals.Vectors[id] = value; }
        public static void SetGlobalColor(string name, Color value) => SetGlobalVector(PropertyToID(name), ShaderValues.V(value));
        public static void SetGlobalColor(int id, Color value) => SetGlobalVector(id, ShaderValues.V(value));
        public static void SetGlobalTexture(string name, Texture value) => SetGlobalTexture(PropertyToID(name), value);
        public static void SetGlobalTexture(int id, Texture value) { lock (ids) globals.Textures[id] = value; }
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static float GetGlobalFloat(int id) { lock (ids) return globals.GetFloat(id); }
        public static int GetGlobalInt(string name) => (int)GetGlobalFloat(name);
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int id) { lock (ids) return globals.GetVector(id); }
        public static Color GetGlobalColor(string name) => ShaderValues.C(GetGlobalVector(name));
        public static Texture GetGlobalTexture(string name) { lock (ids) return globals.GetTexture(PropertyToID(name)); }
        public static void EnableKeyword(string keyword) { lock (ids) globalKeywords.Add(keyword); }
        public static void DisableKeyword(string keyword) { lock (ids) globalKeywords.Remove(keyword); }
        public static bool IsKeywordEnabled(string keyword) { lock (ids) return globalKeywords.Contains(keyword); }
    }

    public partial class Material : Object
    {
        Shader _shader;
        internal readonly ShaderValues Values = new ShaderValues();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        int queue = -1;

        public Material(Shader shader)
        {
            name = "";
            _shader = shader;
            if (shader != null) { Values.CopyFrom(shader.Defaults); foreach (var k in shader.DefaultKeywords) keywords.Add(k); }
        }

        /// <summary>A copy of the source: name, shader, values, keywords, tags and queue.</summary>
        public Material(Material source)
        {
            name = source != null ? source.name : "";
            if (source == null) return;
            _shader = source._shader;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader
        {
            get => _shader;
            set
            {
                _shader = value;
                // Properties the new shader declares but the material lacks take the shader's defaults.
                if (value != null)
                {
                    foreach (var p in value.Defaults.Floats) if (!Values.Has(p.Key)) Values.Floats[p.Key] = p.Value;
                    foreach (var p in value.Defaults.Vectors) if (!Values.Has(p.Key)) Values.Vectors[p.Key] = p.Value;
                    foreach (var p in value.Defaults.Textures) if (!Values.Has(p.Key)) Values.Textures[p.Key] = p.Value;
                }
            }
        }

        public int renderQueue { get => queue >= 0 ? queue : (_shader != null ? _shader.DefaultQueue : 2000); set => queue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public int passCount => 1;

        string MainColorName => HasProperty("_BaseColor") || !HasProperty("_Color") && _shader != null && _shader.name.StartsWith("Universal") ? "_BaseColor" : "_Color";
        string MainTexName => HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
        public Color color { get => GetColor(MainColorName); set => SetColor(MainColorName, value); }
        public Texture mainTexture { get => GetTexture(MainTexName); set => SetTexture(MainTexName, value); }
        public Vector2 mainTextureScale { get { var v = GetVector(MainTexName + "_ST"); return v == Vector4.zero ? Vector2.one : new Vector2(v.x, v.y); } set { var v = GetVector(MainTexName + "_ST"); SetVector(MainTexName + "_ST", new Vector4(value.x, value.y, v.z, v.w)); } }
        public Vector2 mainTextureOffset { get { var v = GetVector(MainTexName + "_ST"); return new Vector2(v.z, v.w); } set { var v = GetVector(MainTexName + "_ST"); SetVector(MainTexName + "_ST", new Vector4(v == Vector4.zero ? 1 : v.x, v == Vector4.zero ? 1 : v.y, value.x, value.y)); } }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => Values.Has(id) || (_shader != null && _shader.Defaults.Has(id));
        public bool HasFloat(string name) => Values.Floats.ContainsKey(Shader.PropertyToID(name));
        public bool HasColor(string name) => Values.Vectors.ContainsKey(Shader.PropertyToID(name));
        public bool HasVector(string name) => HasColor(name);
        public bool HasTexture(string name) => Values.Textures.ContainsKey(Shader.PropertyToID(name));
        public bool HasInt(string name) => HasFloat(name);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => Values.Floats[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => Values.GetFloat(id);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int id, int value) => SetFloat(id, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int id) => (int)GetFloat(id);
        public void SetInteger(string name, int value) => SetFloat(name, value);
        public void SetInteger(int id, int value) => SetFloat(id, value);
        public int GetInteger(string name) => (int)GetFloat(name);
        public int GetInteger(int id) => (int)GetFloat(id);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => Values.Vectors[id] = ShaderValues.V(value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => ShaderValues.C(Values.GetVector(id));
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => Values.Vectors[id] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => Values.GetVector(id);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => Values.Textures[id] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => Values.GetTexture(id);

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public string[] shaderKeywords
        {
            get { var a = new string[keywords.Count]; keywords.CopyTo(a); Array.Sort(a, StringComparer.Ordinal); return a; }
            set { keywords.Clear(); if (value != null) foreach (var k in value) keywords.Add(k); }
        }

        public void SetOverrideTag(string tag, string value) { if (string.IsNullOrEmpty(value)) tags.Remove(tag); else tags[tag] = value; }
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => tags.TryGetValue(tag, out var v) ? v : defaultValue;
        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, "");

        public void CopyPropertiesFromMaterial(Material source)
        {
            if (source == null) return;
            Values.CopyFrom(source.Values);
            keywords.Clear(); foreach (var k in source.keywords) keywords.Add(k);
            tags.Clear(); foreach (var t in source.tags) tags[t.Key] = t.Value;
            queue = source.queue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            enableInstancing = source.enableInstancing;
        }

        internal HashSet<string> Keywords => keywords;
        internal int QueueOverride { get => queue; set => queue = value; }
    }

    public partial class MaterialPropertyBlock
    {
        internal readonly ShaderValues Values = new ShaderValues();
        public bool isEmpty => Values.IsEmpty;
        public void Clear() => Values.Clear();
        public bool HasProperty(string name) => Values.Has(Shader.PropertyToID(name));
        public bool HasProperty(int id) => Values.Has(id);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => Values.Floats[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => Values.GetFloat(id);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int id, int value) => SetFloat(id, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int id) => (int)GetFloat(id);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => Values.Vectors[id] = ShaderValues.V(value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => ShaderValues.C(Values.GetVector(id));
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => Values.Vectors[id] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => Values.GetVector(id);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => Values.Textures[id] = value;
        public Texture GetTexture(string name) => Values.GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => Values.GetTexture(id);
    }

    public partial class Texture : Object
    {
        protected int texWidth, texHeight;
        public virtual int width { get => texWidth; set => texWidth = value; }
        public virtual int height { get => texHeight; set => texHeight = value; }
        public TextureWrapMode wrapMode { get; set; }
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual int mipmapCount => 1;
        public Vector2 texelSize => new Vector2(texWidth > 0 ? 1f / texWidth : 0f, texHeight > 0 ? 1f / texHeight : 0f);
    }

    public partial class Texture2D : Texture
    {
        Color[] pixels;
        readonly bool mips;
        public TextureFormat format { get; }
        public int updateCount { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            name = "";
            texWidth = Math.Max(1, width); texHeight = Math.Max(1, height);
            format = textureFormat; mips = mipChain;
            pixels = new Color[texWidth * texHeight];
            // A fresh Unity texture reads as opaque white-ish grey; plain white keeps tints readable.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(1f, 1f, 1f, 1f);
        }

        public override int mipmapCount
        {
            get { if (!mips) return 1; int n = 1, s = Math.Max(texWidth, texHeight); while (s > 1) { s >>= 1; n++; } return n; }
        }

        static Texture2D white, black, gray, clear;
        static Texture2D Solid(ref Texture2D cache, string n, Color c)
        {
            if (cache != null) return cache;
            cache = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
            for (int i = 0; i < cache.pixels.Length; i++) cache.pixels[i] = c;
            return cache;
        }
        public static Texture2D whiteTexture => Solid(ref white, "UnityWhite", new Color(1f, 1f, 1f, 1f));
        public static Texture2D blackTexture => Solid(ref black, "UnityBlack", new Color(0f, 0f, 0f, 1f));
        public static Texture2D grayTexture => Solid(ref gray, "UnityGrey", new Color(0.5f, 0.5f, 0.5f, 1f));
        public static Texture2D normalTexture => Solid(ref clear, "UnityNormalMap", new Color(0.5f, 0.5f, 1f, 0.5f));

        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % texWidth) + texWidth) % texWidth; y = ((y % texHeight) + texHeight) % texHeight; }
            else { x = Math.Clamp(x, 0, texWidth - 1); y = Math.Clamp(y, 0, texHeight - 1); }
            return y * texWidth + x;
        }

        public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = color;
        public Color GetPixel(int x, int y) => pixels[Index(x, y)];
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * texWidth - 0.5f, fy = v * texHeight - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx), b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(a, b, ty);
        }
        public void SetPixels(Color[] colors) { if (colors != null) Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) pixels[Index(x + i, y + j)] = colors[j * blockWidth + i];
        }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void Apply() => updateCount++;
        public void Apply(bool updateMipmaps) => updateCount++;
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => updateCount++;
        public bool Reinitialize(int width, int height)
        {
            texWidth = Math.Max(1, width); texHeight = Math.Max(1, height);
            pixels = new Color[texWidth * texHeight];
            return true;
        }
    }

    public partial class RenderTexture : Texture
    {
        public int depth { get; set; }
        bool created;
        public RenderTexture(int width, int height, int depth) { name = ""; texWidth = width; texHeight = height; this.depth = depth; }
        public bool Create() { created = true; return true; }
        public void Release() => created = false;
        public bool IsCreated() => created;
        public static RenderTexture active { get; set; }
    }
}
