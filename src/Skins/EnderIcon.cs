/*
 * Builds a 128-pixel round icon sprite at runtime: a dark purple disc with sparse specks, a violet
 * glow around two eye blocks, a 20x20 cell art drawn through Pal, and a purple border ring. Create
 * works out every pixel in one pass, uploads them to a mipmapped texture, keeps that texture in
 * the static field and wraps it in a sprite. DistToCells feeds the glow distance and
 * EnderLook.Hash01 the speck pattern.
 */
using UnityEngine;

namespace TheEndMod.Skins
{
    internal static class EnderIcon
    {
        public static Texture2D texture;

        // 20x20 cell art, 5px per cell
        private static readonly string[] Art =
        {
           "....................",
           "....................",
           "...LL..........LL...", //                       horns
           "...LLL........LLL...",
           "..KKKKKKKKKKKKKKKK..",
           "..KBGBBBBGBBBBGBBK..",
           "..KBBBBBBBBBBBBBBK..",
           "..KEEEPKBBBBKPEEEK..", //                       eyes
           "..KBBBBBBBBBBBBBBK..",
           "..KBBGKKKKKKKKGBBK..",
           "..KBBBKBBGBBBBKBBK..",
           "..KKKKKBBBBBBBKKKK..",
           "......KBNBBBNBK.....", //                       dark maw
           "......KBBBBBBBK.....",
           "......KTKTKTKTK.....", //                       teeth above the gullet
           "......KDDDDDDDK.....", //                       purple gullet
           "......KBBBBGBBK.....",
           "......KKKKKKKKK.....",
           "....................",
           "...................."
        };

        /// <summary>
        /// Any character without a case comes back fully transparent; Create never passes '.' here.
        /// </summary>
        private static Color32 Pal(char c)
        {
            switch (c)
            {
                case 'K': return new Color32(10, 9, 13, 255);      // outline
                case 'B': return new Color32(34, 31, 40, 255);     // basalt
                case 'G': return new Color32(54, 50, 64, 255);     // worn edge
                case 'L': return new Color32(80, 74, 92, 255);     // lit edge
                case 'E': return new Color32(204, 51, 255, 255);   // bright eye
                case 'P': return new Color32(255, 196, 255, 255);  // glint
                case 'N': return new Color32(5, 4, 7, 255);        // maw inside
                case 'T': return new Color32(205, 200, 214, 255);  // teeth
                case 'D': return new Color32(64, 10, 86, 255);     // gullet
                default: return new Color32(0, 0, 0, 0);
            }
        }

        public static Sprite Create()
        {
            // Round disc with a purple ring; violet glow around the eye cells at (3,7) and (13,7).
            const int S = 128;
            const int C = 14;                          // offset of the cell art inside the disc
            var px = new Color[S * S];
            var eyeGlow = new Color(0.72f, 0.25f, 1.0f);
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    float r = Mathf.Sqrt((x + 0.5f - S / 2f) * (x + 0.5f - S / 2f)
                                       + (y + 0.5f - S / 2f) * (y + 0.5f - S / 2f));
                    if (r > 62f) { px[(S - 1 - y) * S + x] = new Color(0f, 0f, 0f, 0f); continue; }
                    float t = r / 62f;
                    // Background fades from lighter purple at the centre (t=0) to near black at
                    // the edge (t=1).
                    Color c = Color.Lerp(new Color(0.11f, 0.03f, 0.19f), new Color(0.025f, 0.01f, 0.045f), t);
                    // Hashing 4x4 pixel blocks makes block-sized specks; only blocks whose hash
                    // exceeds 0.985 get the added purple.
                    if (EnderLook.Hash01(x / 4 + 17, y / 4 + 29) > 0.985f) c += new Color(0.30f, 0.18f, 0.42f);
                    // Each eye block is 4 cells wide and 1 high, at cells 3..6 and 13..16 of row
                    // 7, which are the E and P cells of the art; the nearer block sets the glow.
                    float eye = Mathf.Min(DistToCells(x, y, 3, 7, 4, 1, 5, C), DistToCells(x, y, 13, 7, 4, 1, 5, C));
                    // At distance 0 the glow adds 0.55 of eyeGlow, and at 5 pixels about 0.20.
                    c += eyeGlow * (0.55f * Mathf.Exp(-eye / 5f));     // glow around the eyes
                    // Pixel 64 gives cell (64-14)/5 = 10, so the art spans pixels 14 to 113.
                    int cx = (x - C) / 5, cy = (y - C) / 5;
                    bool ring = r > 57f;
                    // The x >= C and y >= C tests matter because integer division truncates toward
                    // zero: pixel 10 would otherwise give cell 0 and draw art outside its area.
                    if (!ring && x >= C && y >= C && cx < 20 && cy < 20 && Art[cy][cx] != '.') c = Pal(Art[cy][cx]);
                    if (ring) c = Color.Lerp(new Color(0.78f, 0.32f, 1f), new Color(0.42f, 0.12f, 0.7f), (r - 57f) / 5f);
                    // Alpha is 1 up to r=61.5 and 0.5 at r=62, which softens the disc edge.
                    c.a = Mathf.Clamp01(62.5f - r);
                    // flip vertically: texture rows start at the bottom
                    px[(S - 1 - y) * S + x] = c;
                }
            }
            var t2d = new Texture2D(S, S, TextureFormat.RGBA32, true);
            t2d.name = "texEnderDragonSkinIcon";
            t2d.wrapMode = TextureWrapMode.Clamp;
            t2d.filterMode = FilterMode.Bilinear;
            t2d.hideFlags = HideFlags.DontUnloadUnusedAsset;
            t2d.SetPixels(px);
            t2d.Apply(true);
            texture = t2d;
            var sprite = Sprite.Create(t2d, new Rect(0f, 0f, S, S), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "texEnderDragonSkinIcon";
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        // distance from the pixel centre to a block of cells
        private static float DistToCells(int x, int y, int cx, int cy, int w, int h, int cell, int off)
        {
            float x0 = off + cx * cell, x1 = x0 + w * cell, y0 = off + cy * cell, y1 = y0 + h * cell;
            // dx is zero while the pixel centre lies within the block's x range, otherwise the
            // distance to the nearer side; for the left eye (x0=29), pixel x=20 gives 8.5.
            float dx = Mathf.Max(Mathf.Max(x0 - (x + 0.5f), 0f), x + 0.5f - x1);
            float dy = Mathf.Max(Mathf.Max(y0 - (y + 0.5f), 0f), y + 0.5f - y1);
            return Mathf.Sqrt(dx * dx + dy * dy);
        }
    }
}
