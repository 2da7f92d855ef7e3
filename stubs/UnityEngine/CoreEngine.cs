// Stand-in for the rest of Unity's engine statics (Time, Application, Debug, PlayerPrefs, Screen, Cursor, LayerMask): simulated time, console logging, prefs in a text file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum Space { World = 0, Self = 1 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum UserAuthorization { WebCam = 1, Microphone = 2 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    /// <summary>Simulated time: the loop sets it; each frame is 1/60 s.</summary>
    public partial class Time
    {
        public static float time { get; internal set; }
        public static double timeAsDouble { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static double unscaledTimeAsDouble { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static double realtimeSinceStartupAsDouble { get; internal set; }
    }

    public partial class Application
    {
        public static bool runInBackground { get; set; }
        /// <summary>
        /// Both calls report success at once in this stub. Unity reports or asks for the real
        /// permission.
        /// </summary>
        public static bool HasUserAuthorization(UserAuthorization mode) => true;
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode) => AsyncOperation.Completed();
        public static void Quit()
        {
            if (EngineLoop.QuitRequested) return;
            EngineLoop.QuitRequested = true;
            EngineLoop.SendQuitMessages();
        }
        internal static void ResetStatics() { runInBackground = false; }
    }

    /// <summary>Debug output goes to stdout, one line per message.</summary>
    public partial class Debug
    {
        static readonly object gate = new object();
        /// <summary>Host hook: every logged line also goes here (tests may capture).</summary>
        public static event Action<LogType, string> Logged;
        internal static void Write(LogType type, string text)
        {
            string prefix = type == LogType.Warning ? "[warning] " : type == LogType.Error || type == LogType.Assert ? "[error] " : type == LogType.Exception ? "[exception] " : "";
            lock (gate) Console.Out.WriteLine(prefix + text);
            Logged?.Invoke(type, text);
        }
        static string S(object m) => m == null ? "Null" : m is float || m is double || m is decimal ? ((IFormattable)m).ToString(null, CultureInfo.InvariantCulture) : m.ToString();
        public static void Log(object message) => Write(LogType.Log, S(message));
        public static void LogWarning(object message) => Write(LogType.Warning, S(message));
        public static void LogError(object message) => Write(LogType.Error, S(message));
        /// <summary>
        /// The context argument is ignored here. Unity uses it to link the console message to that
        /// object in the Editor.
        /// </summary>
        public static void LogError(object message, Object context) => Write(LogType.Error, S(message));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception == null ? "Null" : exception.ToString());
    }

    /// <summary>Preferences kept in a text file "prefs.txt" under StorageFolder; loaded lazily, written on every Set and Save.</summary>
    public partial class PlayerPrefs
    {
        static string folder;
        static Dictionary<string, (char kind, string value)> data;
        /// <summary>Host: the folder of the prefs file (tests set a temporary one). Setting it drops the loaded values.</summary>
        public static string StorageFolder
        {
            get => folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "courtyard-yard");
            set { folder = value; data = null; }
        }
        static string FilePath => Path.Combine(StorageFolder, "prefs.txt");
        static string Esc(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        static string Unesc(string s)
        {
            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length) { char c = s[++i]; b.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c); }
                else b.Append(s[i]);
            }
            return b.ToString();
        }
        static Dictionary<string, (char kind, string value)> D
        {
            get
            {
                if (data != null) return data;
                data = new Dictionary<string, (char, string)>();
                try
                {
                    if (File.Exists(FilePath))
                        foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                        {
                            string[] p = line.Split('\t');
                            if (p.Length == 3 && p[1].Length == 1) data[Unesc(p[0])] = (p[1][0], Unesc(p[2]));
                        }
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: cannot read " + FilePath + ": " + e.Message); }
                return data;
            }
        }
        public static void Save()
        {
            var d = D;
            try
            {
                Directory.CreateDirectory(StorageFolder);
                var b = new StringBuilder();
                foreach (var kv in d) b.Append(Esc(kv.Key)).Append('\t').Append(kv.Value.kind).Append('\t').Append(Esc(kv.Value.value)).Append('\n');
                File.WriteAllText(FilePath, b.ToString(), new UTF8Encoding(false));
            }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs: cannot write " + FilePath + ": " + e.Message); }
        }
        public static void SetInt(string key, int value) { D[key] = ('i', value.ToString(CultureInfo.InvariantCulture)); Save(); }
        public static void SetFloat(string key, float value) { D[key] = ('f', value.ToString("R", CultureInfo.InvariantCulture)); Save(); }
        public static void SetString(string key, string value) { D[key] = ('s', value ?? ""); Save(); }
        public static int GetInt(string key, int defaultValue) => D.TryGetValue(key, out var v) && v.kind == 'i' && int.TryParse(v.value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) ? r : defaultValue;
        public static float GetFloat(string key, float defaultValue) => D.TryGetValue(key, out var v) && v.kind == 'f' && float.TryParse(v.value, NumberStyles.Float, CultureInfo.InvariantCulture, out float r) ? r : defaultValue;
        public static string GetString(string key, string defaultValue) => D.TryGetValue(key, out var v) && v.kind == 's' ? v.value : defaultValue;
    }

    public partial class Screen
    {
        /// <summary>
        /// Fixed values that only the engine loop can change. In Unity they report the real screen
        /// or window size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public partial class Cursor
    {
        /// <summary>
        /// Setting these only stores the value in this stub. Unity also applies it to the system
        /// cursor.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public partial struct LayerMask
    {
        int mask;
        public static implicit operator LayerMask(int i) => new LayerMask { mask = i };
        public override string ToString() => mask.ToString(CultureInfo.InvariantCulture);
    }
}
