using UnityEngine;
using UnityEngine.UI;

namespace MIBENIX.UI
{
    /// <summary>
    /// The plain building blocks every screen is made of: an overlay canvas, an image panel and
    /// a label, all built in code, plus the few generated sprites they share. Ink dresses these
    /// in the comic style.
    /// </summary>
    public static class UiFactory
    {
        static Font _builtin;
        static Sprite _white;

        /// <summary>The font every label starts with, until Ink swaps in a comic one.</summary>
        public static Font Builtin => _builtin ??= Font.CreateDynamicFontFromOSFont("Arial", 16);

        /// <summary>
        /// Layouts are written for 1920x1080 and scale with the screen, matched halfway between
        /// width and height so neither a tall nor a wide window crops the corners.
        /// </summary>
        public static Canvas CreateCanvas(string name, int sortingOrder)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        /// A rectangle with an Image. It takes no pointer events until the caller turns
        /// raycastTarget on, so decoration never swallows clicks meant for what lies under it.
        public static RectTransform Panel(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax,
                                          Vector2 pivot, Vector2 anchoredPosition, Vector2 sizeDelta, Color color,
                                          Sprite sprite = null)
        {
            var rt = Rect(parent, name, anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            img.raycastTarget = false;
            return rt;
        }

        /// A label that overflows its rect rather than wrapping or clipping; a caller that wants
        /// wrapping turns it on.
        public static Text Label(Transform parent, string name, string text, int size, Color colour, TextAnchor align,
                                 Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 pos, Vector2 rect,
                                 FontStyle style)
        {
            var t = Rect(parent, name, anchorMin, anchorMax, pivot, pos, rect).gameObject.AddComponent<Text>();
            t.font = Builtin;
            t.text = text;
            t.fontSize = size;
            t.fontStyle = style;
            t.color = colour;
            t.alignment = align;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            return t;
        }

        static RectTransform Rect(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot,
                                  Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        /// <summary>A plain white sprite, built once, for panels that only want a tint.</summary>
        public static Sprite White
        {
            get
            {
                if (_white != null) return _white;
                var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 4; x++)
                        tex.SetPixel(x, y, Color.white);
                tex.Apply();
                _white = Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
                return _white;
            }
        }

        /// Hazard chevrons: black stripes bent into a V at mid-height, on white so the panel's
        /// colour tints only the light stripes. `k` is the share of each period that is black.
        /// A width that is a multiple of the height tiles seamlessly sideways.
        public static Sprite Chevron(int w, int h, float k)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // One chevron per h pixels across; the bend follows the distance from the
                    // middle row, so the stripes point right.
                    float u = (x + 0.5f - Mathf.Abs(y + 0.5f - h * 0.5f)) / h;
                    float s = Mathf.Repeat(u, 1f) * h;
                    // Distance in pixels inside the black part, softened over one pixel at
                    // both of its edges.
                    float dark = Mathf.Clamp01(Mathf.Min(s + 0.5f, k * h - s + 0.5f));
                    float v = 1f - dark;
                    tex.SetPixel(x, y, new Color(v, v, v, 1f));
                }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
        }
    }
}
