// Stand-in for Unity's engine (UnityEngine): textures with real pixels, and sprites. Written from the game's calls; not Unity's code.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        public int width => m_Width;
        public int height => m_Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>Keeps its pixels (a new texture is clear); GetPixel outside the texture follows wrapMode.</summary>
    public sealed class Texture2D : Texture
    {
        Color[] m_Pixels;

        Texture2D() { m_Pixels = Array.Empty<Color>(); }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The mipChain argument is ignored: this stub keeps one level of pixels, while Unity also
        /// allocates the smaller mip levels when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must not be negative.");
            m_Width = width;
            m_Height = height;
            format = textureFormat;
            m_Pixels = new Color[width * height];
        }

        public TextureFormat format { get; private set; }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y)
        {
            if (width == 0 || height == 0) return Color.clear;
            return m_Pixels[Wrap(y, height) * width + Wrap(x, width)];
        }

        int Wrap(int i, int n)
        {
            switch (wrapMode)
            {
                case TextureWrapMode.Repeat: return ((i % n) + n) % n;
                case TextureWrapMode.Mirror: { int m = ((i % (2 * n)) + 2 * n) % (2 * n); return m < n ? m : 2 * n - 1 - m; }
                case TextureWrapMode.MirrorOnce: return Math.Min(i < 0 ? -i - 1 : i, n - 1);
                default: return Math.Clamp(i, 0, n - 1);
            }
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height.");
            Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height.");
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = colors[i];
        }

        /// <summary>
        /// Does nothing in this stub, so pixels set earlier read back at once; Unity uploads them
        /// to the GPU here.
        /// </summary>
        public void Apply() { }
        /// <summary>
        /// Both flags are ignored here; in Unity, makeNoLongerReadable set to true drops the CPU
        /// copy and later GetPixel calls fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's lower-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        /// <summary>Left, bottom, right, top, in pixels.</summary>
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
                                    SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite
            {
                texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit, border = border,
            };
        }
    }
}
