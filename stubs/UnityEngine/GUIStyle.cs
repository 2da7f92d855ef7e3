// Stand-in for Unity's IMGUI styles (GUIStyle, GUIStyleState, GUIContent, GUISkin and their enums): plain values, sizes estimated from the font size.

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }

    public partial class GUIStyleState
    {
        public Color textColor = new Color(0f, 0f, 0f, 1f);
        public Texture2D background;
        public GUIStyleState() { }
        public GUIStyleState(GUIStyleState other) { textColor = other.textColor; background = other.background; }
    }

    public partial class GUIStyle
    {
        public string name = "";
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public TextClipping clipping;
        public float fixedWidth, fixedHeight;
        public Vector2 contentOffset;
        public ImagePosition imagePosition;
        public RectOffset padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0),
            border = new RectOffset(0, 0, 0, 0), overflow = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(),
            focused = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState(),
            onActive = new GUIStyleState(), onFocused = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            clipping = other.clipping; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            contentOffset = other.contentOffset; imagePosition = other.imagePosition;
            padding = Copy(other.padding); margin = Copy(other.margin); border = Copy(other.border); overflow = Copy(other.overflow);
            normal = new GUIStyleState(other.normal); hover = new GUIStyleState(other.hover); active = new GUIStyleState(other.active);
            focused = new GUIStyleState(other.focused); onNormal = new GUIStyleState(other.onNormal); onHover = new GUIStyleState(other.onHover);
            onActive = new GUIStyleState(other.onActive); onFocused = new GUIStyleState(other.onFocused);
        }

        static RectOffset Copy(RectOffset o) => o == null ? new RectOffset(0, 0, 0, 0) : new RectOffset(o.left, o.right, o.top, o.bottom);

        /// <summary>
        /// This stub returns the bare style name, while Unity's GUIStyle.ToString wraps it as
        /// GUIStyle 'name'.
        /// </summary>
        public override string ToString() => name;
    }

    public partial class GUISkin
    {
        public GUIStyle box, button, toggle, label, textField, textArea, horizontalSlider, horizontalSliderThumb,
            verticalSlider, verticalSliderThumb;

        public GUISkin()
        {
            var light = new Color(0.9f, 0.9f, 0.9f, 1f);
            label = Make("label", TextAnchor.UpperLeft, 3, 3, 3, 3, light); label.wordWrap = true;
            box = Make("box", TextAnchor.UpperCenter, 4, 4, 4, 4, light);
            button = Make("button", TextAnchor.MiddleCenter, 6, 6, 3, 3, light);
            toggle = Make("toggle", TextAnchor.UpperLeft, 15, 0, 3, 0, light);
            textField = Make("textfield", TextAnchor.UpperLeft, 3, 3, 3, 3, light); textField.clipping = TextClipping.Clip;
            textArea = Make("textarea", TextAnchor.UpperLeft, 3, 3, 3, 3, light); textArea.wordWrap = true;
            horizontalSlider = Make("horizontalslider", TextAnchor.MiddleLeft, 0, 0, 0, 0, light); horizontalSlider.fixedHeight = 12;
            horizontalSliderThumb = Make("horizontalsliderthumb", TextAnchor.MiddleCenter, 0, 0, 0, 0, light); horizontalSliderThumb.fixedWidth = 12;
            verticalSlider = Make("verticalslider", TextAnchor.MiddleCenter, 0, 0, 0, 0, light); verticalSlider.fixedWidth = 12;
            verticalSliderThumb = Make("verticalsliderthumb", TextAnchor.MiddleCenter, 0, 0, 0, 0, light); verticalSliderThumb.fixedHeight = 12;
        }

        static GUIStyle Make(string name, TextAnchor anchor, int l, int r, int t, int b, Color text)
        {
            var s = new GUIStyle { name = name, alignment = anchor, padding = new RectOffset(l, r, t, b), margin = new RectOffset(4, 4, 2, 2) };
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = text;
            s.onNormal.textColor = s.onHover.textColor = s.onActive.textColor = s.onFocused.textColor = text;
            return s;
        }
    }
}
