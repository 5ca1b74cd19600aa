// Stand-in for Unity's textures: Texture2D keeps its pixels (EncodeToPNG writes a real PNG),
// RenderTexture keeps pixels too, Graphics.Blit and ReadPixels copy them, Sprite keeps its texture
// and rect, ScreenCapture saves the (empty) screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        RGBAHalf = 17,
        RGBAFloat = 20,
        DXT1 = 10,
        DXT5 = 12
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7
    }

    public enum RenderTextureReadWrite
    {
        Default,
        sRGB
    }

    public partial class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public partial class Texture : Object
    {
        [SerializeField] private FilterMode m_FilterMode = FilterMode.Bilinear;
        [SerializeField] private TextureWrapMode m_WrapU;
        [SerializeField] private TextureWrapMode m_WrapV;
        [SerializeField] private int m_Aniso = 1;
        [NonSerialized] internal Color[] pixels = new Color[0];
        [NonSerialized] internal int m_Width;
        [NonSerialized] internal int m_Height;

        public virtual int width { get { return m_Width; } set { m_Width = value; } }
        public virtual int height { get { return m_Height; } set { m_Height = value; } }
        public FilterMode filterMode { get { return m_FilterMode; } set { m_FilterMode = value; } }
        public TextureWrapMode wrapMode { get { return m_WrapU; } set { m_WrapU = value; m_WrapV = value; } }
        public TextureWrapMode wrapModeU { get { return m_WrapU; } set { m_WrapU = value; } }
        public TextureWrapMode wrapModeV { get { return m_WrapV; } set { m_WrapV = value; } }
        public int anisoLevel { get { return m_Aniso; } set { m_Aniso = value; } }
        public virtual int mipmapCount => 1;

        internal void Allocate(int w, int h)
        {
            m_Width = Math.Max(1, w);
            m_Height = Math.Max(1, h);
            pixels = new Color[m_Width * m_Height];
        }

        private static int Wrap(int i, int n, TextureWrapMode mode)
        {
            if (mode == TextureWrapMode.Clamp) return Mathf.Clamp(i, 0, n - 1);
            i %= n;
            return i < 0 ? i + n : i;
        }

        internal Color Texel(int x, int y) => pixels[Wrap(y, m_Height, m_WrapV) * m_Width + Wrap(x, m_Width, m_WrapU)];

        // Bilinear sample at normalised coordinates (texel centres at (i + 0.5) / size).
        internal Color Sample(float u, float v)
        {
            float fx = u * m_Width - 0.5f, fy = v * m_Height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.LerpUnclamped(Texel(x0, y0), Texel(x0 + 1, y0), tx);
            Color b = Color.LerpUnclamped(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), tx);
            return Color.LerpUnclamped(a, b, ty);
        }

        internal override Object CloneAsset()
        {
            var copy = (Texture)base.CloneAsset();
            copy.m_Width = m_Width;
            copy.m_Height = m_Height;
            copy.pixels = (Color[])pixels.Clone();
            return copy;
        }
    }

    public sealed partial class Texture2D : Texture
    {
        [SerializeField] private TextureFormat m_Format = TextureFormat.RGBA32;
        [SerializeField] private bool m_MipChain = true;
        [SerializeField] private bool m_Readable = true;

        private static Texture2D white;

        private Texture2D() { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Format = textureFormat;
            m_MipChain = mipChain;
            Allocate(width, height);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                    white.Apply();
                }
                return white;
            }
        }

        public override int mipmapCount
        {
            get
            {
                if (!m_MipChain) return 1;
                int n = 1, s = Math.Max(width, height);
                while (s > 1) { s >>= 1; n++; }
                return n;
            }
        }

        private void Readable()
        {
            if (!m_Readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        // What the format keeps of a colour: 8 bits a channel, alpha 1 without an alpha channel.
        private Color Store(Color c)
        {
            switch (m_Format)
            {
                case TextureFormat.RGBAHalf:
                case TextureFormat.RGBAFloat:
                    return c;
                case TextureFormat.RGB24:
                case TextureFormat.DXT1:
                    c = (Color)(Color32)c;
                    c.a = 1f;
                    return c;
                case TextureFormat.Alpha8:
                    return new Color(1f, 1f, 1f, ((Color)(Color32)c).a);
                default:
                    return (Color32)c;
            }
        }

        public Color GetPixel(int x, int y) { Readable(); return Texel(x, y); }
        public Color[] GetPixels() { Readable(); return (Color[])pixels.Clone(); }
        public Color32[] GetPixels32() { Readable(); return pixels.Select(c => (Color32)c).ToArray(); }

        public void SetPixels(Color[] colors) { SetPixels(0, 0, width, height, colors); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            Readable();
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) pixels[(y + j) * width + x + i] = Store(colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors)
        {
            SetPixels(colors.Select(c => (Color)c).ToArray());
        }

        public void Apply() { Apply(true, false); }
        public void Apply(bool updateMipmaps) { Apply(updateMipmaps, false); }
        /// <summary>
        /// Uploads nothing and builds no mip levels, although mipmapCount still reports a full
        /// chain; SetPixels already changes what Blit and EncodeToPNG read here, unlike Unity,
        /// where the GPU copy changes only when Apply is called.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) m_Readable = false;
        }

        /// <summary>
        /// Only the format changes and the pixels keep their exact values, unlike Unity, where
        /// block compression is lossy and alters the stored colours.
        /// </summary>
        public void Compress(bool highQuality)
        {
            bool alpha = pixels.Any(c => c.a < 1f);
            m_Format = alpha ? TextureFormat.DXT5 : TextureFormat.DXT1;
        }

        // Reads from the active render texture into this texture.
        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }
        /// <summary>
        /// With no active render texture every pixel reads as black, unlike Unity, which reads from
        /// the screen in that case.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            Readable();
            RenderTexture from = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y;
            for (int j = 0; j < (int)source.height; j++)
            {
                for (int i = 0; i < (int)source.width; i++)
                {
                    int dx = destX + i, dy = destY + j, x = sx + i, y = sy + j;
                    if (dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    Color c = from != null && x >= 0 && y >= 0 && x < from.width && y < from.height ? from.pixels[y * from.width + x] : Color.black;
                    pixels[dy * width + dx] = Store(c);
                }
            }
        }

        public byte[] EncodeToPNG() { Readable(); return Png.Encode(this); }
    }

    public partial class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> pool = new List<RenderTexture>();
        [NonSerialized] private bool temporaryInUse;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            Allocate(width, height);
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // A pooled texture is reused on width, height and format alone, so depth and readWrite
            // are ignored, unlike Unity, which matches every requested setting.
            pool.RemoveAll(t => !t);
            RenderTexture rt = pool.FirstOrDefault(t => !t.temporaryInUse && t.width == width && t.height == height && t.format == format);
            if (rt == null)
            {
                rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer " + (pool.Count + 1) };
                pool.Add(rt);
            }
            rt.temporaryInUse = true;
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null) temp.temporaryInUse = false;
        }
    }

    public static partial class Graphics
    {
        // Copies the source's pixels into the target, scaled to its size.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null target does nothing here, unlike Unity, which blits to the screen when the
            // destination is null.
            if (dest == null || source == null) return;
            bool point = source.filterMode == FilterMode.Point;
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width, v = (y + 0.5f) / dest.height;
                    dest.pixels[y * dest.width + x] = point
                        ? source.Texel(Math.Min(source.width - 1, (int)(u * source.width)), Math.Min(source.height - 1, (int)(v * source.height)))
                        : source.Sample(u, v);
                }
            }
        }
    }

    public sealed partial class Sprite : Object
    {
        [SerializeField] private Texture2D m_Texture;
        [SerializeField] private Rect m_Rect;
        [SerializeField] private Vector2 m_Pivot;
        [SerializeField] private float m_PixelsPerUnit = 100f;

        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { m_Texture = texture, m_Rect = rect, m_Pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), m_PixelsPerUnit = pixelsPerUnit };

        public Texture2D texture => m_Texture;
        public Rect textureRect => m_Rect;
    }

    public static partial class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, unlike Unity, which reports the current window or
        /// display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static partial class ScreenCapture
    {
        // Nothing is rendered: the saved screen is empty (black).
        public static void CaptureScreenshot(string filename)
        {
            // The file is written before the call returns, unlike Unity, which captures the
            // rendered frame and saves it at the end of the frame.
            var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            t.SetPixels(new Color[Screen.width * Screen.height].Select(_ => Color.black).ToArray());
            File.WriteAllBytes(filename, t.EncodeToPNG());
            Object.DestroyImmediate(t);
        }
    }

    // PNG writer: 8-bit RGBA, rows top first (texture row 0 is the bottom), zlib stream with adler32.
    internal static class Png
    {
        private static uint[] crcTable;

        internal static byte[] Encode(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new byte[h * (w * 4 + 1)];
            int k = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[k++] = 0;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex.pixels[y * w + x];
                    raw[k++] = c.r; raw[k++] = c.g; raw[k++] = c.b; raw[k++] = c.a;
                }
            }

            var z = new MemoryStream();
            z.WriteByte(0x78);
            z.WriteByte(0x9C);
            using (var deflate = new DeflateStream(z, CompressionLevel.Optimal, true)) deflate.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            foreach (byte v in raw)
            {
                a = (a + v) % 65521;
                b = (b + a) % 65521;
            }
            WriteBE(z, (b << 16) | a);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream();
            WriteBE(ihdr, (uint)w);
            WriteBE(ihdr, (uint)h);
            ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteBE(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            WriteBE(s, (uint)data.Length);
            byte[] head = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(head, 0, 4);
            s.Write(data, 0, data.Length);
            uint crc = Crc(Crc(0xFFFFFFFFu, head), data) ^ 0xFFFFFFFFu;
            WriteBE(s, crc);
        }

        private static uint Crc(uint crc, byte[] data)
        {
            if (crcTable == null)
            {
                crcTable = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int i = 0; i < 8; i++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    crcTable[n] = c;
                }
            }
            foreach (byte v in data) crc = crcTable[(crc ^ v) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }
}
