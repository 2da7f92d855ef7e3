// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIUtility): every control drawn in a frame is recorded as text, and clicks, typing and slides come from the host (GUIHost).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine
{
    /// <summary>Host side of the IMGUI stand-in: what the last frame drew, and input queued for the next GUI pass.</summary>
    public static partial class GUIHost
    {
        public sealed partial class Control
        {
            /// <summary>"label", "box", "button", "toggle", "toolbar", "field", "slider" or "texture".</summary>
            public string Kind;
            /// <summary>The text (toolbar: the items joined by " | "; field: its text; texture: the texture name).</summary>
            public string Text;
            /// <summary>GUI.enabled when drawn.</summary>
            public bool Enabled;
            /// <summary>Returned value as text: toggle "true"/"false", toolbar the selected index, field its text, slider "0.50"; "" otherwise.</summary>
            public string Value;
            /// <summary>Number among the fields (or the sliders) of the frame, from 1; 0 for other kinds.</summary>
            public int Index;
            /// <summary>Toolbar items; slider range.</summary>
            public string[] Items;
            public float Min, Max;
            /// <summary>The control returned a host click this pass.</summary>
            public override string ToString() => Line(this);
        }

        static List<Control> current = new List<Control>();
        static List<Control> last = new List<Control>();
        static readonly List<string> pendingClicks = new List<string>(), activeClicks = new List<string>();
        static readonly Dictionary<int, string> pendingTypes = new Dictionary<int, string>(), activeTypes = new Dictionary<int, string>();
        static readonly Dictionary<int, float> pendingSlides = new Dictionary<int, float>(), activeSlides = new Dictionary<int, float>();
        static int fields, sliders;


        /// <summary>Next GUI pass: the first enabled button, toggle or toolbar item whose text contains textPart is clicked.</summary>
        public static void QueueClick(string textPart) => pendingClicks.Add(textPart ?? "");
        /// <summary>Next GUI pass: the n-th text field (from 1, draw order) returns text (cut to its maxLength), if enabled.</summary>
        public static void QueueType(int n, string text) => pendingTypes[n] = text ?? "";
        /// <summary>Next GUI pass: the n-th horizontal slider (from 1, draw order) returns value (clamped to its range), if enabled.</summary>
        public static void QueueSlide(int n, float value) => pendingSlides[n] = value;

        /// <summary>The last frame's controls, one per line (textures left out).</summary>
        public static string Screen()
        {
            var sb = new StringBuilder();
            foreach (var c in last) if (c.Kind != "texture") sb.Append(Line(c)).Append('\n');
            return sb.ToString();
        }

        static string Flat(string s) => (s ?? "").Replace("\r", "").Replace("\n", " / ");

        public static string Line(Control c)
        {
            string text;
            switch (c.Kind)
            {
                case "toggle": text = "toggle " + (c.Value == "true" ? "[x]" : "[ ]") + "  " + Flat(c.Text); break;
                case "toolbar":
                    var parts = new string[c.Items.Length];
                    for (int i = 0; i < parts.Length; i++) parts[i] = c.Value == i.ToString(CultureInfo.InvariantCulture) ? "[" + Flat(c.Items[i]) + "]" : Flat(c.Items[i]);
                    text = "toolbar  " + string.Join(" | ", parts); break;
                case "field": text = "field " + c.Index + "  " + Flat(c.Text); break;
                case "slider":
                    text = "slider " + c.Index + "  " + c.Value + "  [" + c.Min.ToString("0.###", CultureInfo.InvariantCulture) + ".."
                        + c.Max.ToString("0.###", CultureInfo.InvariantCulture) + "]"; break;
                default: text = c.Kind + "  " + Flat(c.Text); break;
            }
            return c.Enabled ? text : text + " (disabled)";
        }

        internal static void Begin()
        {
            current = new List<Control>();
            fields = sliders = 0;
            activeClicks.Clear(); activeClicks.AddRange(pendingClicks); pendingClicks.Clear();
            activeTypes.Clear(); foreach (var kv in pendingTypes) activeTypes[kv.Key] = kv.Value; pendingTypes.Clear();
            activeSlides.Clear(); foreach (var kv in pendingSlides) activeSlides[kv.Key] = kv.Value; pendingSlides.Clear();
            GUI.BeginPass();
        }

        internal static void End()
        {
            activeClicks.Clear(); activeTypes.Clear(); activeSlides.Clear();
            last = current;
        }

        internal static void Clear()
        {
            current = new List<Control>(); last = new List<Control>();
            pendingClicks.Clear(); activeClicks.Clear(); pendingTypes.Clear(); activeTypes.Clear(); pendingSlides.Clear(); activeSlides.Clear();
            fields = sliders = 0;
        }

        /// <summary>
        /// The rect is not stored, so a control has no position here: a click is matched by its
        /// text, while Unity hit-tests the mouse against the control's rect.
        /// </summary>
        internal static Control Add(string kind, string text, Rect rect, string value = "")
        {
            var c = new Control { Kind = kind, Text = text ?? "", Enabled = GUI.enabled, Value = value };
            current.Add(c);
            return c;
        }

        /// <summary>Takes a queued click whose text part is in text, if the control is enabled.</summary>
        internal static bool TakeClick(string text)
        {
            if (!GUI.enabled || activeClicks.Count == 0) return false;
            text = text ?? "";
            for (int i = 0; i < activeClicks.Count; i++)
                if (text.Contains(activeClicks[i], StringComparison.Ordinal)) { activeClicks.RemoveAt(i); return true; }
            return false;
        }

        internal static string Field(Rect rect, string text, int maxLength)
        {
            int n = ++fields;
            if (GUI.enabled && activeTypes.TryGetValue(n, out var typed))
            {
                activeTypes.Remove(n);
                text = maxLength >= 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
            }
            text ??= "";
            var c = Add("field", text, rect, text); c.Index = n;
            return text;
        }

        internal static float Slider(Rect rect, float value, float left, float right)
        {
            int n = ++sliders;
            float min = Math.Min(left, right), max = Math.Max(left, right);
            if (GUI.enabled && activeSlides.TryGetValue(n, out var slid)) { activeSlides.Remove(n); value = Mathf.Clamp(slid, min, max); }
            var c = Add("slider", "", rect, value.ToString("0.00", CultureInfo.InvariantCulture));
            c.Index = n; c.Min = left; c.Max = right;
            return value;
        }

        internal static bool Toggle(Rect rect, bool value, string text)
        {
            bool clicked = TakeClick(text);
            if (clicked) value = !value;
            Add("toggle", text, rect, value ? "true" : "false");
            return value;
        }

        internal static bool Button(Rect rect, string text)
        {
            bool clicked = TakeClick(text);
            Add("button", text, rect);
            return clicked;
        }

        internal static int Toolbar(Rect rect, int selected, string[] items)
        {
            items ??= new string[0];
            bool clicked = false;
            for (int i = 0; i < items.Length && !clicked; i++)
                if (TakeClick(items[i])) { selected = i; clicked = true; }
            var c = Add("toolbar", string.Join(" | ", items), rect, selected.ToString(CultureInfo.InvariantCulture));
            c.Items = (string[])items.Clone();
            return selected;
        }

        internal static void Text(string kind, Rect rect, string text)
        {
            if (!string.IsNullOrEmpty(text)) Add(kind, text, rect);
        }
    }

    public partial class GUI
    {
        static GUISkin defaultSkin, currentSkin;
        /// <summary>
        /// These colors are kept but tint nothing in this stub; in Unity they tint the controls
        /// drawn after them.
        /// </summary>
        public static Color color = Color.white, backgroundColor = Color.white;
        public static bool enabled = true, changed;
        public static Matrix4x4 matrix = Matrix4x4.identity;

        public static GUISkin skin
        {
            get => currentSkin ??= defaultSkin ??= new GUISkin();
            set => currentSkin = value;
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook()
        {
            EngineLoop.GuiBegin += GUIHost.Begin;
            EngineLoop.GuiEnd += GUIHost.End;
            EngineLoop.Resetting += () =>
            {
                GUIHost.Clear(); BeginPass(); defaultSkin = currentSkin = null;
            };
        }

        internal static void BeginPass()
        {
            color = backgroundColor = Color.white;
            enabled = true; changed = false; matrix = Matrix4x4.identity; currentSkin = null;
            GUILayout.ResetLayout();
        }

        public static void Label(Rect position, string text) => GUIHost.Text("label", position, text);
        /// <summary>
        /// The style is ignored in this stub (the Box and Button overloads do the same); Unity
        /// draws and sizes the control with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => GUIHost.Text("label", position, text);

        public static void Box(Rect position, string text) => GUIHost.Text("box", position, text);
        public static void Box(Rect position, string text, GUIStyle style) => GUIHost.Text("box", position, text);

        public static bool Button(Rect position, string text) => GUIHost.Button(position, text);
        public static bool Button(Rect position, string text, GUIStyle style) => GUIHost.Button(position, text);

        public static bool Toggle(Rect position, bool value, string text) => Changed(value, GUIHost.Toggle(position, value, text));

        public static int Toolbar(Rect position, int selected, string[] texts) => Changed(selected, GUIHost.Toolbar(position, selected, texts));

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Changed(text, GUIHost.Field(position, text, maxLength));

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
            => Changed(value, GUIHost.Slider(position, value, leftValue, rightValue));

        /// <summary>Recorded as a "texture" control (not shown by Screen()).</summary>
        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
            if (image != null) GUIHost.Add("texture", image.name, position);
        }

        static T Changed<T>(T before, T after)
        {
            if (!EqualityComparer<T>.Default.Equals(before, after)) changed = true;
            return after;
        }
    }

    public sealed partial class GUILayoutOption
    {
        /// <summary>
        /// Kind and value are dropped, so Width and Height have no effect here; in Unity they size
        /// the control within its layout group.
        /// </summary>
        internal GUILayoutOption(string kind, float value) { }
    }

    /// <summary>Automatic layout: controls are recorded like GUI's, with an empty rect (no layout is computed).</summary>
    public partial class GUILayout
    {
        static int areas, groups;
        internal static void ResetLayout() { areas = groups = 0; }

        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);

        static Rect None => new Rect(0, 0, 0, 0);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUIHost.Text("label", None, text);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUIHost.Button(None, text);

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggle(None, value, text);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
            => GUI.HorizontalSlider(None, value, leftValue, rightValue);

        /// <summary>
        /// Adds nothing in this stub; Unity inserts that many pixels of space into the current
        /// layout group.
        /// </summary>
        public static void Space(float pixels) { }

        /// <summary>
        /// Only counted here; Unity starts a layout area at that screen rect.
        /// </summary>
        public static void BeginArea(Rect screenRect) { areas++; }
        public static void EndArea() { if (areas > 0) areas--; }
        public static void BeginHorizontal(params GUILayoutOption[] options) { groups++; }
        public static void EndHorizontal() { if (groups > 0) groups--; }
        /// <summary>Returns the scroll position unchanged: everything inside is recorded (nothing is clipped).</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { groups++; return scrollPosition; }
        public static void EndScrollView() { if (groups > 0) groups--; }
    }

    public partial class GUIUtility
    {
        static string copyBuffer = "";

        /// <summary>Setting it prints "[clipboard] TEXT" on stdout.</summary>
        public static string systemCopyBuffer
        {
            get => copyBuffer;
            // The operating system clipboard is not touched, unlike Unity, which writes to it; a
            // null value is stored as an empty string here.
            set { copyBuffer = value ?? ""; Console.Out.WriteLine("[clipboard] " + copyBuffer); Console.Out.Flush(); }
        }
    }
}
