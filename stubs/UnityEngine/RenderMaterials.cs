// Stand-in for Unity's materials, shaders and textures (Material, Shader, MaterialPropertyBlock, Texture, Texture2D, RenderTexture): they keep their values; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    /// <summary>Named shader values (floats, vectors/colours, textures), shared by Material, MaterialPropertyBlock and shader defaults.</summary>
    internal sealed class ShaderValues
    {
        public readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        public readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        public readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();
        public bool Has(int id) => Floats.ContainsKey(id) || Vectors.ContainsKey(id) || Textures.ContainsKey(id);
        public void Clear() { Floats.Clear(); Vectors.Clear(); Textures.Clear(); }
        public void CopyFrom(ShaderValues o)
        {
            foreach (var p in o.Floats) Floats[p.Key] = p.Value;
            foreach (var p in o.Vectors) Vectors[p.Key] = p.Value;
            foreach (var p in o.Textures) Textures[p.Key] = p.Value;
        }
        public float GetFloat(int id) => Floats.TryGetValue(id, out var f) ? f : 0f;
        public Vector4 GetVector(int id) => Vectors.TryGetValue(id, out var v) ? v : Vector4.zero;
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
            // Here every other name yields a shader, whereas Unity's Find returns null for a
            // shader it cannot find.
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

        /// <summary>
        /// This stub always reports true, whereas Unity returns false when the shader cannot run on
        /// the current hardware.
        /// </summary>
        public bool isSupported => true;

        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int id, float value) { lock (ids) globals.Floats[id] = value; }
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
        public static void SetGlobalVector(int id, Vector4 value) { lock (ids) globals.Vectors[id] = value; }
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static float GetGlobalFloat(int id) { lock (ids) return globals.GetFloat(id); }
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

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// This also counts any value set on the material, so SetFloat on a name the shader lacks
        /// makes HasProperty true here, whereas Unity checks only the properties the shader
        /// declares.
        /// </summary>
        public bool HasProperty(int id) => Values.Has(id) || (_shader != null && _shader.Defaults.Has(id));

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => Values.Floats[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => Values.GetFloat(id);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => Values.Vectors[id] = ShaderValues.V(value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => ShaderValues.C(Values.GetVector(id));
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => Values.Vectors[id] = value;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        public void SetOverrideTag(string tag, string value) { if (string.IsNullOrEmpty(value)) tags.Remove(tag); else tags[tag] = value; }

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
    }

    public partial class MaterialPropertyBlock
    {
        internal readonly ShaderValues Values = new ShaderValues();
        public void SetFloat(int id, float value) => Values.Floats[id] = value;
        public void SetVector(int id, Vector4 value) => Values.Vectors[id] = value;
    }

    public partial class Texture : Object
    {
        protected int texWidth, texHeight;
        public virtual int width { get => texWidth; set => texWidth = value; }
        public virtual int height { get => texHeight; set => texHeight = value; }
        public TextureWrapMode wrapMode { get; set; }
        public virtual int mipmapCount => 1;
    }

    public partial class Texture2D : Texture
    {
        Color[] pixels;
        readonly bool mips;
        public int updateCount { get; private set; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            name = "";
            texWidth = Math.Max(1, width); texHeight = Math.Max(1, height);
            mips = mipChain;
            pixels = new Color[texWidth * texHeight];
            // A fresh Unity texture reads as opaque white-ish grey; plain white keeps tints readable.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(1f, 1f, 1f, 1f);
        }

        public override int mipmapCount
        {
            get { if (!mips) return 1; int n = 1, s = Math.Max(texWidth, texHeight); while (s > 1) { s >>= 1; n++; } return n; }
        }

        static Texture2D white;
        static Texture2D Solid(ref Texture2D cache, string n, Color c)
        {
            if (cache != null) return cache;
            cache = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
            for (int i = 0; i < cache.pixels.Length; i++) cache.pixels[i] = c;
            return cache;
        }
        public static Texture2D whiteTexture => Solid(ref white, "UnityWhite", new Color(1f, 1f, 1f, 1f));

        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % texWidth) + texWidth) % texWidth; y = ((y % texHeight) + texHeight) % texHeight; }
            else { x = Math.Clamp(x, 0, texWidth - 1); y = Math.Clamp(y, 0, texHeight - 1); }
            return y * texWidth + x;
        }

        public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = color;
        public void SetPixels(Color[] colors) { if (colors != null) Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        /// <summary>
        /// This only counts calls in updateCount, whereas Unity uploads the changed pixels to the
        /// graphics card.
        /// </summary>
        public void Apply() => updateCount++;
    }

    public partial class RenderTexture : Texture
    {
        /// <summary>
        /// The depth argument is ignored and nothing is allocated; unlike Texture2D, the size is
        /// not raised to at least 1.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { name = ""; texWidth = width; texHeight = height; }
        /// <summary>
        /// This stub does nothing here, whereas Unity frees the render texture's hardware
        /// resources.
        /// </summary>
        public void Release() { }
    }
}
