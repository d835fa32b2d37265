// Stand-in for Unity's engine (UnityEngine): immediate-mode GUI; labels are recorded in Engine.GuiLabels, nothing is drawn. Written from the game's calls; not Unity's code.
namespace UnityEngine
{
    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            richText = other.richText;
            alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; } = "";
    }

    public static class GUI
    {
        static GUISkin s_Skin;
        public static GUISkin skin { get => s_Skin ??= ScriptableObject.CreateInstance<GUISkin>(); set => s_Skin = value; }
    }

    /// <summary>Layout is not computed; each Label adds its text (without rich-text tags when the style has richText) to Engine.GuiLabels.</summary>
    public static class GUILayout
    {
        public static void Label(string text, GUIStyle style)
            => Engine.GuiLabels.Add(style != null && style.richText ? UI.ScreenReader.StripTags(text) : text ?? "");
        /// <summary>
        /// Unity's GUILayout.Space adds a gap to the current layout, and BeginArea/EndArea confine
        /// the layout to a screen rectangle; here all three do nothing, so where a label would sit
        /// never affects what gets recorded.
        /// </summary>
        public static void Space(float pixels) { }
        public static void BeginArea(Rect screenRect, GUIContent content, GUIStyle style) { }
        public static void EndArea() { }
    }
}
