/*
 * Builds small pixel-art textures procedurally and caches them for reuse. Each public property
 * creates its texture on first access and stores it in a static field. Most go through Make, which
 * fills a square grid row by row from a per-pixel lambda that draws from an Rng seeded with a
 * fixed number, so a given seed gives the same pattern on every run. StarSky builds its own
 * 1024x512 texture instead, mixing Cloud noise with random stars. Each lambda consumes random
 * values in pixel order, so changing how many values one pixel draws shifts the pattern of every
 * pixel after it.
 */
using UnityEngine;

namespace TheEndMod
{
    internal static class PixelTextures
    {
        /// <summary>
        /// Cached results. Unity's implicit bool test on these is false for null or destroyed
        /// textures, so a destroyed texture is rebuilt on the next access.
        /// </summary>
        private static Texture2D endStone, obsidian, bedrock, dragonScales, portalStars, starSky;
        private static Texture2D crystal, white, endermanSkin, dragonEgg, purpur;
        private static Texture2D cryingObsidian, shulkerHead, endermiteSkin, chorus, pearl, membrane;

        /// <summary>
        /// One draw per pixel picks a shade: below 0.12 is darkest (about 12%), 0.12 to 0.30 is mid
        /// (18%), above 0.93 is light (7%), and the remaining 63% is the base colour.
        /// </summary>
        public static Texture2D EndStone => endStone ? endStone : (endStone = Make(16, 101,
            (x, y, r) =>
            {
                float n = r.Range(0f, 1f);
                var c = new Color32(221, 223, 165, 255);
                if (n < 0.12f) return new Color32(181, 180, 128, 255);
                if (n < 0.30f) return new Color32(205, 206, 148, 255);
                if (n > 0.93f) return new Color32(236, 238, 186, 255);
                return c;
            }));

        public static Texture2D Obsidian => obsidian ? obsidian : (obsidian = Make(16, 202,
            (x, y, r) =>
            {
                float n = r.Range(0f, 1f);
                if (n < 0.08f) return new Color32(72, 52, 110, 255);
                if (n < 0.25f) return new Color32(38, 28, 58, 255);
                if (n > 0.95f) return new Color32(100, 76, 140, 255);
                return new Color32(24, 17, 38, 255);
            }));

        public static Texture2D Bedrock => bedrock ? bedrock : (bedrock = Make(16, 303,
            (x, y, r) =>
            {
                float n = r.Range(0f, 1f);
                // Cumulative thresholds give four grey levels: 30% at 40, 30% at 85, 25% at 120
                // and 15% at 160.
                byte v = (byte)(n < 0.3f ? 40 : n < 0.6f ? 85 : n < 0.85f ? 120 : 160);
                return new Color32(v, v, v, 255);
            }));

        public static Texture2D DragonScales => dragonScales ? dragonScales : (dragonScales = Make(16, 404,
            (x, y, r) =>
            {
                float n = r.Range(0f, 1f);
                // Every fourth row is a seam. Vertical seams repeat every 8 columns and shift by 2
                // per 4-row band, e.g. rows 1-3 have seams at x=0 and 8, and rows 5-7 have them at
                // x=6 and 14, since (6+2)%8 is 0.
                bool edge = (y % 4 == 0) || ((x + (y / 4) * 2) % 8 == 0);
                if (edge) return new Color32(24, 22, 28, 255);
                if (n < 0.2f) return new Color32(78, 74, 88, 255);
                if (n > 0.9f) return new Color32(104, 98, 118, 255);
                return new Color32(52, 49, 60, 255);
            }));

        public static Texture2D PortalStars => portalStars ? portalStars : (portalStars = Make(64, 505,
            (x, y, r) =>
            {
                float n = r.Range(0f, 1f);
                // About 1.5% of pixels are bright stars and 2.5% are dim ones. The rest are
                // near-black.
                if (n > 0.985f) return new Color(0.75f, 1f, 0.9f);
                if (n > 0.96f) return new Color(0.2f, 0.45f, 0.4f);
                return new Color(0.02f, 0.03f, 0.05f);
            }, FilterMode.Point));

        // equirectangular background sphere: deep purple/black starfield with nebula
        // wisps and occasional bright stars
        public static Texture2D StarSky
        {
            get
            {
                if (starSky) return starSky;
                var r = new Rng(606);
                // No mipmaps are created. Repeat wrapping lets the u direction tile across the
                // seam.
                var t = new Texture2D(1024, 512, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
                var px = new Color[1024 * 512];
                var purpleA = new Color(0.20f, 0.09f, 0.30f);
                var purpleB = new Color(0.045f, 0.022f, 0.080f);
                var magenta = new Color(0.05f, 0.022f, 0.085f);
                for (int y = 0; y < 512; y++)
                {
                    float v = (y + 0.5f) / 512f;
                    // For example, row 384 gives v about 0.75 and dist about 0.5. Dividing by 0.55
                    // gives 0.91, which smoothstep maps close to the pole colour.
                    float dist = Mathf.Abs(v - 0.5f) * 2f;   // 0 at horizon, 1 at poles
                    // Rows with v above 0.5 fade toward purpleB and the others toward magenta. The
                    // blend is complete once dist reaches 0.55.
                    Color baseC = Color.Lerp(purpleA, v > 0.5f ? purpleB : magenta, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(dist / 0.55f)));
                    for (int x = 0; x < 1024; x++)
                    {
                        // nebula wisps: two seamless noise octaves tiled in u
                        float n = Cloud(x / 64f, y / 64f, 16) * 0.65f + Cloud(x * 42 / 1024f, y / 24f, 42) * 0.35f;
                        // Tint appears only where n exceeds 0.375: n=0.375 gives 0 and n=1 gives
                        // 1. The tint is scaled down by up to 40% toward the poles.
                        Color col = baseC + new Color(0.06f, 0.02f, 0.09f) * Mathf.Clamp01(n * 1.6f - 0.6f) * (1f - dist * 0.6f);
                        // A star value is drawn for every pixel, including those that stay dark.
                        // About 0.12% become white and 0.23% lavender.
                        float st = r.Range(0f, 1f);
                        if (st > 0.9988f) col = new Color(1f, 1f, 1f);
                        else if (st > 0.9965f) col = new Color(0.6f, 0.52f, 0.8f);
                        px[y * 1024 + x] = col;
                    }
                }
                t.SetPixels(px);
                // Uploads without mipmaps and drops the CPU-side copy, so the pixels can no longer
                // be read back from the texture.
                t.Apply(false, true);
                return starSky = t;
            }
        }

        // seamless value-noise (bilinear over a period-wrapped lattice), 0..1
        private static float Cloud(float x, float y, int period)
        {
            float H(int a, int h)
            {
                // Only the x lattice coordinate is wrapped into 0..period-1, so the noise tiles
                // horizontally only. Negative inputs wrap too, e.g. -1 with period 16 gives 15.
                a = ((a % period) + period) % period;
                int v = a * 374761393 + h * 668265263 + 777;
                v = (v ^ (int)((uint)v >> 13)) * 1274126177;
                // Keeps the low 16 bits of the mixed hash and scales them into 0..1 inclusive.
                return ((uint)(v ^ (int)((uint)v >> 16)) & 0xffff) / 65535f;
            }
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float tx = x - x0, ty = y - y0;
            // Smoothstep fade 3t²−2t³. For example, t=0.25 gives 0.15625, which softens the grid
            // corners of plain linear blending.
            float fx = tx * tx * (3 - 2 * tx), fy = ty * ty * (3 - 2 * ty);
            // Bilinear blend of the four surrounding lattice values, first along x and then along
            // y.
            return Mathf.Lerp(Mathf.Lerp(H(x0, y0), H(x0 + 1, y0), fx), Mathf.Lerp(H(x0, y0 + 1), H(x0 + 1, y0 + 1), fx), fy);
        }

        public static Texture2D DragonEgg => dragonEgg ? dragonEgg : (dragonEgg = Make(16, 909,
            (x, y, r) =>
            {
                float n = r.Range(0f, 1f);
                if (n > 0.93f) return new Color32(150, 70, 200, 255);
                if (n > 0.82f) return new Color32(84, 36, 120, 255);
                if (n < 0.2f) return new Color32(10, 6, 14, 255);
                return new Color32(22, 14, 30, 255);
            }));

        public static Texture2D EndermanSkin => endermanSkin ? endermanSkin : (endermanSkin = Make(16, 808,
            (x, y, r) =>
            {
                float n = r.Range(0f, 1f);
                if (n < 0.15f) return new Color32(16, 14, 20, 255);
                if (n > 0.88f) return new Color32(48, 42, 58, 255);
                return new Color32(30, 27, 36, 255);
            }));

        public static Texture2D Crystal => crystal ? crystal : (crystal = Make(16, 707,
            (x, y, r) =>
            {
                // The one-pixel border assumes size 16. A value is still drawn for border pixels,
                // so the random sequence stays aligned.
                bool edge = x == 0 || y == 0 || x == 15 || y == 15;
                float n = r.Range(0f, 1f);
                if (edge) return new Color32(255, 214, 255, 255);
                return n < 0.5f ? new Color32(220, 120, 230, 255) : new Color32(180, 80, 200, 255);
            }));

        /// <summary>
        /// A 4x4 texture whose lambda ignores the Rng.
        /// </summary>
        public static Texture2D White => white ? white : (white = Make(4, 1,
            (x, y, r) => Color.white, FilterMode.Point));

        // purpur block: smooth lavender with subtle seams
        public static Texture2D Purpur => purpur ? purpur : (purpur = Make(16, 1111,
            (x, y, r) =>
            {
                float n = r.Range(0f, 1f);
                // Seams run on every eighth row and every eighth column, with the columns offset
                // by 4 per 8-row band: x=0 and 8 in rows 1-7, and x=4 and 12 in rows 9-15.
                if (y % 8 == 0 || ((x + (y / 8) * 4) % 8 == 0)) return new Color32(118, 78, 118, 255);
                if (n < 0.2f) return new Color32(150, 104, 150, 255);
                if (n > 0.9f) return new Color32(188, 142, 188, 255);
                return new Color32(168, 122, 168, 255);
            }));

        // crying obsidian: dark obsidian speckled with bright glowing-purple motes
        public static Texture2D CryingObsidian => cryingObsidian ? cryingObsidian : (cryingObsidian = Make(16, 1818,
            (x, y, r) =>
            {
                float n = r.Range(0f, 1f);
                // Pixels on the first lattice always glow, e.g. (0,0) or (1,6) where 7+18=25...
                // The second lattice glows only when n is below 0.6. The same n then picks between
                // the two glow colours.
                if (((x * 7 + y * 3) % 11 == 0) || ((x * 5 + y * 13) % 17 == 0 && n < 0.6f))
                    return n < 0.5f ? new Color32(176, 84, 255, 255) : new Color32(132, 46, 222, 255);
                if (n < 0.08f) return new Color32(72, 52, 110, 255);
                if (n < 0.25f) return new Color32(38, 28, 58, 255);
                return new Color32(24, 17, 38, 255);
            }));

        // shulker palette
        public static Texture2D ShulkerHead => shulkerHead ? shulkerHead : (shulkerHead = Make(16, 1212,
            (x, y, r) =>
            {
                float n = r.Range(0f, 1f);
                if (n < 0.2f) return new Color32(196, 206, 120, 255);
                if (n > 0.9f) return new Color32(236, 240, 170, 255);
                return new Color32(218, 226, 146, 255);
            }));

        // endermite skin: dark chitin speckled with purple-gray highlights
        public static Texture2D EndermiteSkin => endermiteSkin ? endermiteSkin : (endermiteSkin = Make(16, 1313,
            (x, y, r) =>
            {
                float n = r.Range(0f, 1f);
                if (n < 0.12f) return new Color32(122, 84, 150, 255);
                if (n < 0.40f) return new Color32(52, 40, 64, 255);
                return new Color32(70, 54, 86, 255);
            }));

        // chorus fruit: pale lavender fruit block
        public static Texture2D Chorus => chorus ? chorus : (chorus = Make(16, 1414,
            (x, y, r) =>
            {
                float n = r.Range(0f, 1f);
                if (n < 0.15f) return new Color32(214, 170, 220, 255);
                if (n < 0.5f) return new Color32(134, 82, 140, 255);
                return new Color32(156, 104, 160, 255);
            }));

        // ender pearl: dark teal with brighter diagonal seams
        public static Texture2D Pearl => pearl ? pearl : (pearl = Make(16, 1515,
            (x, y, r) =>
            {
                float n = r.Range(0f, 1f);
                // Diagonal seams fall where x+y is a multiple of 7, e.g. (3,4). About 8% of the
                // other pixels light up at random.
                if ((x + y) % 7 == 0 || n > 0.92f) return new Color32(84, 210, 160, 255);
                if (n < 0.30f) return new Color32(12, 52, 48, 255);
                return new Color32(22, 80, 70, 255);
            }));

        // wing membrane: mottled grey sail with darker ribs
        public static Texture2D Membrane => membrane ? membrane : (membrane = Make(16, 1616,
            (x, y, r) =>
            {
                float n = r.Range(0f, 1f);
                // Ribs fall at columns 0, 5, 10 and 15.
                if (x % 5 == 0) return new Color32(96, 92, 112, 255);
                if (n < 0.25f) return new Color32(140, 136, 158, 255);
                if (n > 0.9f) return new Color32(176, 160, 196, 255);
                return new Color32(156, 152, 172, 255);
            }));

        /// <summary>
        /// Lambdas that return Color32 convert implicitly to Color.
        /// </summary>
        private delegate Color Pixel(int x, int y, Rng r);

        /// <summary>
        /// Creates a mipmapped texture with 4x anisotropic filtering. The filter defaults to Point,
        /// so callers that pass Point get the same result.
        /// </summary>
        private static Texture2D Make(int size, int seed, Pixel f, FilterMode filter = FilterMode.Point)
        {
            var r = new Rng(seed);
            var t = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                filterMode = filter,
                wrapMode = TextureWrapMode.Repeat,
                anisoLevel = 4,
            };
            // Filled at index y*size+x, the row layout SetPixels expects.
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    px[y * size + x] = f(x, y, r);
            t.SetPixels(px);
            // Generates mipmaps from the pixels and makes the texture non-readable.
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Xorshift generator whose whole state is a single 32-bit value.
        /// </summary>
        internal class Rng
        {
            private uint s;

            /// <summary>
            /// Scrambles the seed so nearby seeds such as 101 and 202 start from unrelated states.
            /// </summary>
            public Rng(int seed) { s = unchecked((uint)seed * 0x9E3779B1u + 1u); }

            public uint Next()
            {
                // Three shift-xor steps (13, 17, 5) advance the state.
                s ^= s << 13;
                s ^= s >> 17;
                s ^= s << 5;
                return s;
            }

            /// <summary>
            /// Uses the low 24 bits over 2^24, so the result lies in [a, b). For example,
            /// Range(0,1) never returns 1.
            /// </summary>
            public float Range(float a, float b) => a + (b - a) * ((Next() & 0xFFFFFF) / 16777216f);

            /// <summary>
            /// For b greater than a the result lies in [a, b), taken by modulo of the raw value.
            /// </summary>
            public int Range(int a, int b) => a + (int)(Next() % (uint)(b - a));
        }
    }
}
