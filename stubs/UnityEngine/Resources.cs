// Stand-in for Unity's Resources: Load/LoadAll read placeholder files under "Resources" beside the program (.wav → AudioClip, .shader → Shader, .mat → Material, .anim → AnimationClip).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static partial class Resources
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        static string folder;

        /// <summary>Host-side: where the placeholder files are read (default: Resources beside the program).</summary>
        public static string Folder
        {
            get => folder ?? Path.Combine(AppContext.BaseDirectory, "Resources");
            set { lock (cache) { folder = value; cache.Clear(); } }
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void HookResources() => EngineLoop.Resetting += () => { lock (cache) cache.Clear(); };

        static Type TypeOf(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".wav": return typeof(AudioClip);
                case ".shader": return typeof(Shader);
                case ".mat": return typeof(Material);
                case ".anim": return typeof(AnimationClip);
                default: return null;
            }
        }

        static bool Fits(string file, Type type) { var t = TypeOf(file); return t != null && type.IsAssignableFrom(t); }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        /// <summary>The asset at path (relative to Resources, without extension) of the given type, or null.</summary>
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string full = Path.Combine(Folder, path.Replace('\\', '/'));
            string dir = Path.GetDirectoryName(full), stem = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return null;
            var files = Directory.GetFiles(dir);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var f in files)
                if (string.Equals(Path.GetFileNameWithoutExtension(f), stem, StringComparison.OrdinalIgnoreCase) && Fits(f, systemTypeInstance))
                    return Read(f);
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var list = new List<T>();
            foreach (var o in LoadAll(path, typeof(T))) list.Add((T)o);
            return list.ToArray();
        }

        /// <summary>Every asset of the type in the folder and its subfolders, by path.</summary>
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            // Only a folder is searched here, so a path that names a single asset gives an empty
            // array; Unity's LoadAll returns that one asset in this case.
            string dir = Path.Combine(Folder, (path ?? "").Replace('\\', '/'));
            var list = new List<Object>();
            if (!Directory.Exists(dir)) return list.ToArray();
            var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var f in files)
                if (Fits(f, systemTypeInstance)) { var o = Read(f); if (o != null) list.Add(o); }
            return list.ToArray();
        }

        /// <summary>The same object for the same file until it is destroyed or the engine resets.</summary>
        static Object Read(string file)
        {
            lock (cache)
            {
                if (cache.TryGetValue(file, out var o) && o != null) return o;
            }
            Object made;
            try { made = Parse(file); }
            catch (Exception e) { Debug.LogWarning("Resources: can't read " + file + ": " + e.Message); made = null; }
            if (made == null) return null;
            lock (cache) cache[file] = made;
            return made;
        }

        static Object Parse(string file)
        {
            string stem = Path.GetFileNameWithoutExtension(file);
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".wav": return ReadWav(file, stem);
                case ".shader": return ReadShader(file, stem);
                case ".mat": return ReadMaterial(file, stem);
                case ".anim": return ReadClip(file, stem);
            }
            return null;
        }

        static string[] Lines(string file) => File.ReadAllText(file, Encoding.UTF8).Replace("\r", "").Split('\n');
        static bool IsProperty(string line)
        {
            int c = line.IndexOf(':');
            if (c <= 0) return false;
            switch (line.Substring(0, c).Trim().ToLowerInvariant())
            {
                case "float": case "int": case "range": case "color": case "vector": case "texture": case "keyword": case "queue": case "shader": return true;
            }
            return false;
        }

        /// <summary>First line: the shader name (else the file name); other lines declare properties with defaults.</summary>
        static Shader ReadShader(string file, string stem)
        {
            var lines = Lines(file);
            string first = lines.Length > 0 ? lines[0].Trim() : "";
            string shaderName = first.Length > 0 && !IsProperty(first) ? first : stem;
            // Unity's own header line: Shader "Group/Name" { ... }
            int q1 = shaderName.IndexOf('"'), q2 = q1 >= 0 ? shaderName.IndexOf('"', q1 + 1) : -1;
            if (shaderName.StartsWith("Shader", StringComparison.Ordinal) && q2 > q1 + 1) shaderName = shaderName.Substring(q1 + 1, q2 - q1 - 1);
            var s = new Shader(shaderName);
            int queue = s.DefaultQueue;
            foreach (var l in lines) s.Defaults.ParseLine(l.Trim(), s.DefaultKeywords, ref queue);
            s.DefaultQueue = queue;
            return Shader.Register(s);
        }

        /// <summary>"shader: NAME" (a Resources .shader path or any shader name), then property, keyword and queue lines.</summary>
        static Material ReadMaterial(string file, string stem)
        {
            var lines = Lines(file);
            Shader shader = null;
            foreach (var raw in lines)
            {
                var l = raw.Trim();
                if (!l.StartsWith("shader:", StringComparison.OrdinalIgnoreCase)) continue;
                string n = l.Substring(7).Trim();
                shader = Load<Shader>(n) ?? Shader.Find(n);
                break;
            }
            var m = new Material(shader ?? Shader.Find("Universal Render Pipeline/Lit")) { name = stem };
            int queue = -1;
            foreach (var raw in lines) m.Values.ParseLine(raw.Trim(), m.Keywords, ref queue);
            if (queue >= 0) m.renderQueue = queue;
            return m;
        }

        /// <summary>"length: 2", "framerate: 30", "loop: true", and "event: 1.5 FunctionName [parameter]" lines.</summary>
        static AnimationClip ReadClip(string file, string stem)
        {
            var clip = new AnimationClip { name = stem };
            foreach (var raw in Lines(file))
            {
                var l = raw.Trim();
                int c = l.IndexOf(':');
                if (c <= 0) continue;
                string key = l.Substring(0, c).Trim().ToLowerInvariant();
                string[] parts = l.Substring(c + 1).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                switch (key)
                {
                    case "length": clip.length = F(parts[0]); break;
                    case "framerate": case "frame rate": clip.frameRate = F(parts[0]); break;
                    case "loop": clip.isLooping = parts[0].Equals("true", StringComparison.OrdinalIgnoreCase) || parts[0] == "1"; if (clip.isLooping) clip.wrapMode = WrapMode.Loop; break;
                    case "legacy": clip.legacy = parts[0].Equals("true", StringComparison.OrdinalIgnoreCase) || parts[0] == "1"; break;
                    case "event":
                        if (parts.Length < 2) break;
                        var e = new AnimationEvent { time = F(parts[0]), functionName = parts[1] };
                        if (parts.Length > 2)
                        {
                            string arg = string.Join(" ", parts, 2, parts.Length - 2);
                            if (float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float fv)) { e.floatParameter = fv; e.intParameter = (int)fv; }
                            else e.stringParameter = arg;
                        }
                        clip.AddEvent(e);
                        break;
                }
            }
            return clip;
        }

        static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>A RIFF/WAVE file: 8-, 16-, 24- or 32-bit PCM, or 32-bit float.</summary>
        static AudioClip ReadWav(string file, string stem)
        {
            byte[] b = File.ReadAllBytes(file);
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidDataException("not a RIFF/WAVE file");
            int format = 0, channels = 0, rate = 0, bits = 0, dataAt = -1, dataLen = 0;
            int p = 12;
            while (p + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, p, 4);
                int len = BitConverter.ToInt32(b, p + 4);
                int body = p + 8;
                if (id == "fmt " && body + 16 <= b.Length)
                {
                    format = BitConverter.ToUInt16(b, body); channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4); bits = BitConverter.ToUInt16(b, body + 14);
                    if (format == 0xFFFE && len >= 26) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data") { dataAt = body; dataLen = Math.Max(0, Math.Min(len < 0 ? int.MaxValue : len, b.Length - body)); break; }
                p = body + Math.Max(0, len) + (len & 1);
            }
            if (channels <= 0 || rate <= 0 || bits <= 0 || dataAt < 0) throw new InvalidDataException("missing fmt or data chunk");
            int bytes = bits / 8;
            if (!(format == 1 && (bytes >= 1 && bytes <= 4)) && !(format == 3 && bytes == 4)) throw new InvalidDataException("unsupported WAVE format " + format + "/" + bits + " bits");
            int frames = dataLen / (bytes * channels);
            var samples = new float[Math.Max(1, frames) * channels];
            for (int i = 0; i < frames * channels; i++)
            {
                int o = dataAt + i * bytes;
                float v;
                if (format == 3) v = BitConverter.ToSingle(b, o);
                else if (bytes == 1) v = (b[o] - 128) / 128f;
                else if (bytes == 2) v = BitConverter.ToInt16(b, o) / 32768f;
                else if (bytes == 3) v = ((b[o] << 8 | b[o + 1] << 16 | b[o + 2] << 24) >> 8) / 8388608f;
                else v = BitConverter.ToInt32(b, o) / 2147483648f;
                samples[i] = v;
            }
            // A clip needs at least one sample frame; an empty data chunk gives one silent frame.
            var clip = AudioClip.Create(stem, Math.Max(1, frames), channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
