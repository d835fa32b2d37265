// Stand-in for Unity's engine (UnityEngine.UI): graphics, images, texts, fonts and effects. Written from the game's calls; not Unity's code.
using System;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    /// <summary>A font asset: a name only (nothing is drawn).</summary>
    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname);
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "");
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        float m_FillAmount = 1f;

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    /// <summary>Keeps its settings; the preferred size is estimated from the font size and the length of the text.</summary>
    public class Text : MaskableGraphic
    {
        string m_Text = "";

        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public float lineSpacing { get; set; } = 1f;
        public bool supportRichText { get; set; } = true;

        /// <summary>Half the font size per character of the longest line.</summary>
        public virtual float preferredWidth
        {
            get
            {
                int longest = 0;
                foreach (var line in Lines()) longest = Math.Max(longest, line.Length);
                return longest * fontSize * 0.5f;
            }
        }

        /// <summary>1.15 font sizes per line, counting the lines that wrapping to the rect's width makes.</summary>
        public virtual float preferredHeight
        {
            get
            {
                float width = horizontalOverflow == HorizontalWrapMode.Wrap && rectTransform != null ? rectTransform.rect.width : 0f;
                int lines = 0;
                foreach (var line in Lines())
                    lines += width > 0f ? Math.Max(1, (int)Math.Ceiling(line.Length * fontSize * 0.5f / width)) : 1;
                return lines * fontSize * 1.15f * lineSpacing;
            }
        }

        string[] Lines() => (supportRichText ? ScreenReader.StripTags(m_Text) : m_Text).Replace("\r", "").Split('\n');
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    /// <summary>Clips its children to its rect (shrunk by padding: left, bottom, right, top); the stand-in player hides texts wholly outside it.</summary>
    public class RectMask2D : MonoBehaviour
    {
        public Vector4 padding { get; set; }
    }
}
