using UnityEngine;
using UnityEngine.UI;

namespace MIBENIX.UI
{
    /// <summary>
    /// The comic-book skin: a black outset border, a halftone fill, a slanted panel,
    /// a hard shadow and thick outlined lettering. Applied here, in code, so no extra
    /// assets are needed and every overlay and menu picks it up from UiFactory.
    ///
    /// The sprites are generated, not imported: the halftone is a dot screen, the
    /// slant is a sheared rectangle, the star is a burst, and each is built once on
    /// first use and then cached.
    /// </summary>
    public static class Ink
    {
        /// <summary>Fonts for the comic style, loaded lazily from Resources; the
        /// built-in font stands in for any that is missing.</summary>
        static Font _headline, _numbers, _body;
        /// <summary>
        /// The ??= caches whichever font results, the built-in fallback included, so a missing font
        /// costs one Resources lookup and not one per access.
        /// </summary>
        public static Font Headline => _headline ??= Resources.Load<Font>("Fonts/Bangers-Regular") ?? UiFactory.Builtin;
        public static Font Numbers => _numbers ??= Resources.Load<Font>("Fonts/BarlowCondensed-ExtraBoldItalic") ?? UiFactory.Builtin;
        public static Font Body => _body ??= Resources.Load<Font>("Fonts/BarlowCondensed-Bold") ?? UiFactory.Builtin;

        public static readonly Color Paper     = new(0.96f, 0.92f, 0.83f);
        public static readonly Color PaperShade = new(0.80f, 0.74f, 0.63f);
        public static readonly Color Black     = new(0.07f, 0.06f, 0.07f);
        public static readonly Color Hazard    = new(1.00f, 0.79f, 0.13f);
        public static readonly Color Signal    = new(0.90f, 0.20f, 0.17f);
        public static readonly Color Cyan      = new(0.27f, 0.86f, 0.96f);
        public static readonly Color Steel     = new(0.20f, 0.29f, 0.40f);
        public static readonly Color Night     = new(0.08f, 0.10f, 0.14f, 0.92f);

        /// Paint a label in the comic style: two black outlines pulled in opposite
        /// directions for the inked weight, plus a hard drop shadow further out.
        public static Text Letter(Text t, float weight = 3f)
        {
            var outer = t.gameObject.AddComponent<Outline>();
            outer.effectColor = Black;
            // The two outlines sit on opposite diagonals, the second at 70% reach. At weight 3
            // they are (3,-3) and (-2.1,2.1), and the drop shadow lands at (4.8,-4.8).
            outer.effectDistance = new Vector2(weight, -weight);
            var inner = t.gameObject.AddComponent<Outline>();
            inner.effectColor = Black;
            inner.effectDistance = new Vector2(-weight * 0.7f, weight * 0.7f);
            var drop = t.gameObject.AddComponent<Shadow>();
            drop.effectColor = new Color(0f, 0f, 0f, 0.9f);
            drop.effectDistance = new Vector2(weight * 1.6f, -weight * 1.6f);
            return t;
        }

        /// A label built through UiFactory.Label, then switched to the given font
        /// with a normal style.
        public static Text Text(Transform parent, string name, string text, Font font, int size, Color colour,
                                TextAnchor align, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 rect)
        {
            // UiFactory.Label is given Bold, and the style is reset to Normal here because the
            // comic fonts carry their own weight.
            var t = UiFactory.Label(parent, name, text, size, colour, align, anchor, anchor, pivot, pos, rect, FontStyle.Bold);
            t.font = font;
            t.fontStyle = FontStyle.Normal;
            return t;
        }

        /// A comic panel: black border, colour fill, hard outset shadow. `slant` cuts
        /// the corners top-left/bottom-right like a drag strip. `halftone` screens the
        /// fill with a dot pattern (square panels only).
        public class Box
        {
            public RectTransform root;
            public Image shadow, border, fill;
            public Image tone;
        }

        public static Box Panel(Transform parent, string name, Vector2 anchor, Vector2 pivot, Vector2 pos,
                                Vector2 size, Color fill, bool slant = false, float border = 5f, float shadow = 8f,
                                bool halftone = false)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;

            // Every layer shares one sprite, so the shadow and border take the same cut outline as
            // the fill.
            var sprite = slant ? Slant() : UiFactory.White;

            var box = new Box { root = rt };
            // Shadow sits down-right of the box, behind the border.
            if (shadow > 0f)
                box.shadow = Layer(rt, "Shadow", sprite, new Vector2(shadow, -shadow), size + Vector2.one * (border * 2f), new Color(0f, 0f, 0f, 0.85f));
            // Creation order is draw order: shadow, then border, fill and tone. The border is size
            // plus twice the border on each axis, so a 700x26 bar with border 4 gets a 708x34
            // black rim showing 4px all round.
            box.border = Layer(rt, "Border", sprite, Vector2.zero, size + Vector2.one * (border * 2f), Black);
            box.fill = Layer(rt, "Fill", sprite, Vector2.zero, size, fill);

            // The tone layer is a plain rectangle, so on a slanted panel it would cover the cut
            // corners. That is why it is only added to square panels.
            if (halftone && !slant)
            {
                box.tone = Layer(rt, "Tone", Halftone(), Vector2.zero, size, new Color(0f, 0f, 0f, 0.13f));
                box.tone.type = Image.Type.Tiled;
                // A multiplier of 2 draws each 16px dot tile at half its size, giving a finer
                // screen.
                box.tone.pixelsPerUnitMultiplier = 2f;
            }
            return box;
        }

        static Image Layer(RectTransform parent, string name, Sprite sprite, Vector2 offset, Vector2 size, Color colour)
        {
            var c = new Vector2(0.5f, 0.5f);
            var img = UiFactory.Panel(parent, name, c, c, c, offset, size, colour, sprite).GetComponent<Image>();
            // This is a reference check against the cached slant sprite, so any other sprite keeps
            // the default Simple type.
            if (sprite == _slant)
            {
                // sliced, so the cut corners keep their size however wide the panel is
                img.type = Image.Type.Sliced;
            }
            return img;
        }

        static Sprite _slant;
        static Sprite _halftone;
        static Sprite _star;
        static Sprite _tri;
        static Sprite _grain;

        /// A parallelogram: the left edge leans in at the bottom, the right edge at
        /// the top. The 18px slopes are the slice borders.
        public static Sprite Slant()
        {
            if (_slant != null) return _slant;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // v is the row's height fraction. At row 32, v is about 0.508, so the left cut
                    // is about 9.1px and the right edge about 55.1px. Clamp01 softens each edge
                    // over one pixel.
                    float v = (y + 0.5f) / 64f;
                    float left = v * 18f;
                    float right = 64f - (1f - v) * 18f;
                    float a = Mathf.Clamp01(x + 0.5f - left) * Mathf.Clamp01(right - (x + 0.5f));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            tex.Apply();
            _slant = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f, 0u,
                                   SpriteMeshType.FullRect, new Vector4(18f, 0f, 18f, 0f));
            return _slant;
        }

        /// A burst/star: a ring of jittered spokes, like the explosion backing on the
        /// HUD tiles. Anchored at a point rather than a rect, since it is about
        /// attention, not layout.
        public static (Image, Image) Burst(Transform parent, string name, Vector2 anchor, Vector2 pos,
                                           float size, Color colour)
        {
            var c = new Vector2(0.5f, 0.5f);
            // The rim is 8% larger and is created first, so it shows as a black edge behind the
            // coloured star.
            var rim = UiFactory.Panel(parent, name + "Rim", anchor, anchor, c, pos, Vector2.one * size * 1.08f, Black, StarSprite()).GetComponent<Image>();
            var fill = UiFactory.Panel(parent, name, anchor, anchor, c, pos, Vector2.one * size, colour, StarSprite()).GetComponent<Image>();
            return (rim, fill);
        }

        /// One soft dot per 16px tile, for tiling as a halftone screen.
        public static Sprite Halftone()
        {
            if (_halftone != null) return _halftone;
            var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear
            };
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    float dx = x + 0.5f - 8f;
                    float dy = y + 0.5f - 8f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // The dot is solid out to a radius of 3.28px and fades to nothing at 4.48px,
                    // leaving clear paper between tiles.
                    float a = Mathf.Clamp01((4.48f - r) / 1.2f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            tex.Apply();
            _halftone = Sprite.Create(tex, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
            return _halftone;
        }

        /// Twelve spokes with slightly varied reach, seeded so the star is the same
        /// every run.
        public static Sprite StarSprite()
        {
            if (_star != null) return _star;
            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            // A fixed seed means the spoke lengths, and so the star, are identical on every run.
            var rng = new System.Random(7);
            var reach = new float[12];
            // Each tip reaches 0.9 to 1.0 of the half-width, so no spoke is clipped at the texture
            // edge.
            for (int i = 0; i < 12; i++) reach[i] = 0.9f + (float)rng.NextDouble() * 0.1f;
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float u = (x + 0.5f) / 256f * 2f - 1f;
                    float v = (y + 0.5f) / 256f * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // The angle is mapped onto 0..12, one unit per spoke sector, with negatives
                    // wrapped into range.
                    float spoke = Mathf.Atan2(v, u) / (Mathf.PI * 2f) * 12f;
                    if (spoke < 0f) spoke += 12f;
                    // The % 12 keeps an index of 12 from float rounding inside the array.
                    int index = Mathf.FloorToInt(spoke) % 12;
                    float edge = Mathf.Abs(spoke - Mathf.Floor(spoke) - 0.5f) * 2f;
                    // Radius runs from 0.62 at a sector's middle to that sector's reach at its
                    // boundary, which makes the points. The factor of 128 is one texel in the
                    // -1..1 range, so the edge is antialiased over about a pixel.
                    float a = Mathf.Clamp01((Mathf.Lerp(0.62f, reach[index], edge) - r) * 256f * 0.5f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            tex.Apply();
            _star = Sprite.Create(tex, new Rect(0f, 0f, 256f, 256f), new Vector2(0.5f, 0.5f));
            return _star;
        }

        /// A triangle pointing left, with its base on the left edge.
        public static Sprite Triangle()
        {
            if (_tri != null) return _tri;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float u = (x + 0.5f) / 64f;
                    float v = (y + 0.5f) / 64f;
                    // Half-height shrinks from 0.5 at the left edge to 0 at the right. The factor
                    // of 64 gives a one-pixel soft edge.
                    float a = Mathf.Clamp01(((1f - u) * 0.5f - Mathf.Abs(v - 0.5f)) * 64f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            tex.Apply();
            _tri = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            return _tri;
        }

        /// Tiling black noise, seeded so it is the same every run.
        public static Sprite Grain()
        {
            if (_grain != null) return _grain;
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat };
            var rng = new System.Random(3);
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                    tex.SetPixel(x, y, new Color(0f, 0f, 0f, (float)rng.NextDouble() * 0.5f));
            tex.Apply();
            _grain = Sprite.Create(tex, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
            return _grain;
        }
    }
}
