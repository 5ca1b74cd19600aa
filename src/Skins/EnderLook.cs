/*
 * Turns a material into the dragon look in two steps. Begin, on the main thread, reads the
 * material's colour and emission properties and copies its main and emission textures back to CPU
 * arrays at a capped size. It then runs EnderPaint.Paint on the thread pool, or inline when
 * Threaded is off. Finish waits for that work, builds textures from the painted arrays, assigns
 * them to the target material, raises smoothness and specular, and turns on a fresnel rim that
 * uses the lazily built RimRamp. The public static tuning fields are read during Begin and Finish,
 * and Tune can change them by reflection.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheEndMod.Skins
{
    internal static class EnderLook
    {
        public const string HGStandardName = "Hopoo Games/Deferred/Standard";

        /// <summary>
        /// Built once by RimRamp and reused afterwards.
        /// </summary>
        private static Texture2D rimRamp;

        /// <summary>
        /// Limit on the longer side of the copied textures; textures are only shrunk, never
        /// enlarged.
        /// </summary>
        public static int MaxTexSize = 1024;
        public static bool Compress = true;
        /// <summary>
        /// Emission power on the textured path, and a multiplier on the accent glow on the flat
        /// path.
        /// </summary>
        public static float EmBoost = 3f;
        /// <summary>
        /// Smoothness and Specular act as lower limits: Finish keeps the source value when it is
        /// higher.
        /// </summary>
        public static float Smoothness = 0.5f;
        public static float Specular = 0.38f;
        public static float RimPower = 2f;
        public static float RimBoost = 2f;
        public static bool Threaded = true;

        // background-thread build of a dragonized material: capture main thread state, paint in a task, apply when done
        public sealed class Job
        {
            internal Material src; internal Texture mainTex, emTex;
            internal Color baseColor;
            internal float eyeAmount, emStrength;
            internal int w, h;
            internal Color32[] main, alb, emis;
            /// <summary>
            /// Stays null when Begin had no main texture or ran Paint inline.
            /// </summary>
            internal System.Threading.Tasks.Task paint;
            public bool IsDone => paint == null || paint.IsCompleted;
        }

        public static Job Begin(Material src)
        {
            var j = new Job { src = src };
            j.baseColor = src.HasProperty("_Color") ? src.GetColor("_Color") : Color.white;
            j.mainTex = src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
            j.emTex = src.HasProperty("_EmTex") ? src.GetTexture("_EmTex") : null;
            var emCol = src.HasProperty("_EmColor") ? src.GetColor("_EmColor") : Color.black;
            float em = src.HasProperty("_EmPower") ? src.GetFloat("_EmPower") : 0f;
            // Example: _EmPower 2 with _EmColor (0.3,0.1,0) gives emStrength 0.6; clamp01(1.2) is
            // 1, so eyeAmount becomes the larger of EyeMin and 1. Anything at or below 0.02 gives
            // no eyes.
            j.emStrength = em * emCol.maxColorComponent;
            j.eyeAmount = j.emStrength > 0.02f ? Mathf.Max(EnderPaint.EyeMin, Mathf.Clamp01(j.emStrength * 2f)) : 0f;
            // Without a main texture the arrays stay null and the sizes stay 0; Finish then takes
            // its flat-colour branch.
            if (!j.mainTex) return j;

            int w = j.mainTex.width, h = j.mainTex.height;
            // Example: 2048x1024 with MaxTexSize 1024 gives scale 0.5 and 1024x512, while 512x256
            // keeps scale 1. For 8192x2, 2*0.125 rounds to 0, so Max(1, ...) keeps the height at
            // one pixel.
            float scale = Mathf.Min(1f, MaxTexSize / (float)Mathf.Max(w, h));
            j.w = w = Mathf.Max(1, Mathf.RoundToInt(w * scale));
            j.h = h = Mathf.Max(1, Mathf.RoundToInt(h * scale));
            j.main = ReadBack(j.mainTex, w, h);
            // The emission texture is read only when eyes are wanted. Because it is read into the
            // same w×h as the main texture, both arrays line up pixel for pixel whatever its own
            // size.
            var emPixels = j.emTex && j.eyeAmount > 0f ? ReadBack(j.emTex, w, h) : null;
            var alb = j.alb = new Color32[w * h];
            var emis = j.emis = new Color32[w * h];
            // Material and texture names are read here, before the task starts, so the painting
            // receives plain values and arrays.
            var info = new EnderPaint.Source { material = src.name, texture = j.mainTex.name,
                baseColor = j.baseColor, eyeAmount = j.eyeAmount };
            var main = j.main;
            if (Threaded)
                // paint on the thread pool; Finish waits for it
                j.paint = System.Threading.Tasks.Task.Run(() => EnderPaint.Paint(info, main, emPixels, w, h, alb, emis));
            else
                EnderPaint.Paint(info, main, emPixels, w, h, alb, emis);
            return j;
        }

        public static void Finish(Job j, Material m, List<Texture2D> generated)
        {
            if (j.paint != null)
            {
                // Blocks the calling thread until painting ends; callers can poll IsDone first to
                // avoid the stall.
                j.paint.Wait();
                if (j.paint.Exception != null) throw j.paint.Exception;
            }
            var src = j.src;
            var baseColor = j.baseColor;
            if (j.mainTex)
            {
                int w = j.w, h = j.h;
                bool mips = j.mainTex.mipmapCount > 1;
                // Alpha is judged from the source pixels, not the painted albedo; one pixel below
                // 250 is enough to choose RGBA32.
                bool alpha = HasAlpha(j.main);
                var tex = NewTexture(src.name + "_EnderAlbedo", w, h, mips, j.mainTex, j.alb, alpha);
                var em = NewTexture(src.name + "_EnderEmission", w, h, mips, j.mainTex, j.emis, false);
                // Both new textures are added to the caller's list; nothing here destroys them.
                generated.Add(tex);
                generated.Add(em);
                m.SetTexture("_MainTex", tex);
                // Tint is reset to white and keeps only the source alpha; the base colour already
                // reached Paint through info.
                m.SetColor("_Color", new Color(1f, 1f, 1f, baseColor.a));
                // wire emission even where the source had none
                m.SetTexture("_EmTex", em);
                m.SetColor("_EmColor", Color.white);
                m.SetFloat("_EmPower", EmBoost);
            }
            else
            {
                // no main texture: flat dragon colour for the whole material
                float glow;
                var col = EnderPaint.Flat(src.name, baseColor, out glow);
                m.SetColor("_Color", new Color(col.r, col.g, col.b, baseColor.a));
                if (j.eyeAmount > 0f)
                {
                    // A white texture is substituted only when the source had no emission map, so
                    // _EmColor shows evenly.
                    if (!j.emTex) m.SetTexture("_EmTex", Texture2D.whiteTexture);
                    m.SetColor("_EmColor", EnderPaint.EyeColor);
                    // Example: emStrength 3 clamps to 2, and with eyeAmount 1 the power is 2.
                    m.SetFloat("_EmPower", Mathf.Clamp(j.emStrength, 0.5f, 2f) * j.eyeAmount);
                }
                else
                {
                    // This branch always replaces the emission map with white and uses the accent
                    // colour, scaled by the glow that Flat returned.
                    m.SetTexture("_EmTex", Texture2D.whiteTexture);
                    m.SetColor("_EmColor", EnderPaint.AccentGlowColor);
                    m.SetFloat("_EmPower", glow * EnderPaint.AccentGlow * EmBoost);
                }
            }
            // Example: a source smoothness of 0.2 becomes 0.5, while 0.8 stays 0.8.
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", Mathf.Max(src.GetFloat("_Smoothness"), Smoothness));
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", Mathf.Max(src.GetFloat("_SpecularStrength"), Specular));
            ApplyRim(m);
            // The flow ramp is swapped only when the FLOWMAP keyword is on and a ramp is already
            // assigned.
            if (m.IsKeywordEnabled("FLOWMAP") && m.HasProperty("_FlowHeightRamp")
                && m.GetTexture("_FlowHeightRamp"))
                m.SetTexture("_FlowHeightRamp", RimRamp);
        }

        /// <summary>
        /// Runs the whole conversion synchronously; with Threaded on, the task is started and then
        /// awaited at once.
        /// </summary>
        public static void Dragonize(Material m, Material src, List<Texture2D> generated)
            => Finish(Begin(src), m, generated);

        public static void ApplyRim(Material m)
        {
            // A material that already has the keyword skips the variant check and only gets new
            // rim settings.
            if (!m.IsKeywordEnabled("FRESNEL_EMISSION"))
            {
                if (!FresnelVariantExists(m)) return;    // no compiled variant with fresnel emission
                m.EnableKeyword("FRESNEL_EMISSION");
                m.SetFloat("_FEON", 1f);
            }
            m.SetTexture("_FresnelRamp", RimRamp);
            m.SetTexture("_FresnelMask", Texture2D.whiteTexture);
            m.SetFloat("_FresnelPower", RimPower);
            m.SetFloat("_FresnelBoost", RimBoost);
        }

        private static Color32[] ReadBack(Texture tex, int w, int h)
        {
            // Blitting into a render target of the requested size both rescales the texture and
            // makes it readable, whatever the source's import settings.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            try
            {
                Graphics.Blit(tex, rt);
                // ReadPixels copies from the active render texture; the finally block restores the
                // previous one and frees the temporary.
                RenderTexture.active = rt;
                var copy = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
                copy.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                var px = copy.GetPixels32();
                // The temporary CPU texture is only a vehicle for GetPixels32 and is destroyed
                // once the pixels are copied.
                Object.Destroy(copy);
                return px;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        private static Texture2D NewTexture(string name, int w, int h, bool mips, Texture like, Color32[] px, bool alpha)
        {
            // Example: 1024x512 qualifies for block compression; 1022x512 does not (1022 % 4 = 2),
            // nor does 32x32 (below 64).
            bool block = Compress && w % 4 == 0 && h % 4 == 0 && w >= 64 && h >= 64;
            var t = new Texture2D(w, h, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, mips, false);
            t.name = name;
            // Filtering, wrapping and anisotropy are copied from the source texture so the
            // replacement samples the same way.
            t.filterMode = like.filterMode; t.wrapModeU = like.wrapModeU; t.wrapModeV = like.wrapModeV;
            t.anisoLevel = like.anisoLevel;
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            t.SetPixels32(px);
            // stay readable until after compressing
            t.Apply(mips, makeNoLongerReadable: !block);
            // Mipmaps were built before compressing; Apply(false, true) uploads the compressed
            // data without rebuilding them and frees the CPU copy.
            if (block) { t.Compress(false); t.Apply(false, true); }
            return t;
        }

        private static bool HasAlpha(Color32[] px)
        {
            // Values of 250 to 255 count as opaque; an empty array gives false.
            for (int i = 0; i < px.Length; i++) if (px[i].a < 250) return true;
            return false;
        }

        // Rim ramp: black -> deep purple -> magenta -> pink
        private static Color RampColor(float t)
        {
            var deep = new Color(0.16f, 0.04f, 0.28f);
            var mag = new Color(0.82f, 0.26f, 1.0f);
            // Example: t=0.5 falls in the middle segment at (0.5-0.35)/0.4 = 0.375 of the way from
            // deep purple to magenta.
            if (t < 0.35f) return Color.Lerp(Color.black, deep, t / 0.35f);
            if (t < 0.75f) return Color.Lerp(deep, mag, (t - 0.35f) / 0.4f);
            return Color.Lerp(mag, new Color(1f, 0.75f, 1f), (t - 0.75f) / 0.25f);
        }

        public static Texture2D RimRamp
        {
            get
            {
                // The Unity null test also catches a texture that was destroyed, which is then
                // rebuilt.
                if (rimRamp) return rimRamp;
                var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                t.name = "texEnderDragonRimRamp";
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Bilinear;
                t.hideFlags = HideFlags.DontUnloadUnusedAsset;
                var px = new Color[64 * 64];
                for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // The ramp input grows along the diagonal: pixels whose x and y fractions add
                    // up to less than 0.5 get 0 (black), and the far corner (63,63) clamps to 1
                    // (pink).
                    float s = Mathf.Clamp01((x + 0.5f) / 64f + (y + 0.5f) / 64f - 0.5f);
                    var c = RampColor(s);
                    c.a = 1f;
                    px[y * 64 + x] = c;
                }
                t.SetPixels(px);
                t.Apply(false, false);
                return rimRamp = t;
            }
        }

        public static float Hash01(int x, int y) => EnderPaint.Hash01(x, y);

        // sets public static fields of the given types from "name=value,name=value"
        public static string Tune(string args, params System.Type[] types)
        {
            if (string.IsNullOrEmpty(args)) return "nothing to set";
            var results = new List<string>();
            foreach (var pair in args.Split(','))
            {
                // A pair such as "a=b=c" splits into three parts and is reported as bad.
                var kv = pair.Split('=');
                if (kv.Length != 2) { results.Add("bad '" + pair + "'"); continue; }
                System.Reflection.FieldInfo field = null;
                // The first type in argument order that has a public static field of that name
                // wins.
                foreach (var type in types)
                    if ((field = type.GetField(kv[0].Trim(), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)) != null)
                        break;
                // Constants and readonly fields are reported as unknown, because they cannot be
                // set.
                if (field == null || field.IsLiteral || field.IsInitOnly) { results.Add("unknown " + kv[0]); continue; }
                string value = kv[1].Trim();
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                if (field.FieldType == typeof(float))
                    field.SetValue(null, float.Parse(value, inv));
                else if (field.FieldType == typeof(int))
                    field.SetValue(null, int.Parse(value, inv));
                else if (field.FieldType == typeof(bool))
                    field.SetValue(null, value == "1" || value.Equals("true", System.StringComparison.OrdinalIgnoreCase));
                else if (field.FieldType == typeof(Vector3))
                {
                    var v = value.Split(';');
                    // Vector and colour parts are separated by ';', because ',' already separates
                    // the pairs; a colour with three parts gets alpha 1.
                    field.SetValue(null, new Vector3(float.Parse(v[0], inv), float.Parse(v[1], inv), float.Parse(v[2], inv)));
                }
                else if (field.FieldType == typeof(Color))
                {
                    var v = value.Split(';');
                    field.SetValue(null, new Color(float.Parse(v[0], inv), float.Parse(v[1], inv), float.Parse(v[2], inv),
                        v.Length > 3 ? float.Parse(v[3], inv) : 1f));
                }
                else { results.Add("unsupported " + kv[0]); continue; }
                // Example: "RimPower=3,Threaded=0" returns "set RimPower=3, Threaded=0".
                results.Add(kv[0].Trim() + "=" + value);
            }
            return "set " + string.Join(", ", results);
        }

        // variant keywords of the standard shader; FresnelCombos lists the combinations that have a fresnel emission variant
        private static readonly string[] MaterialKeywords = { "CUTOUT", "DITHER", "FLOWMAP", "FORCE_SPEC", "LIMBREMOVAL",
            "PRINT_CUTOFF", "SPLATMAP", "USE_VERTEX_COLORS", "USE_VERTEX_COLORS_FOR_FRESNEL_EMISSION_AND_FLOWMAP" };
        /// <summary>
        /// Each entry is a keyword set, sorted in ordinal order and joined by single spaces, that
        /// has a compiled fresnel emission variant.
        /// </summary>
        private static readonly HashSet<string> FresnelCombos = new HashSet<string>
        {
            "", "CUTOUT", "CUTOUT DITHER", "CUTOUT DITHER FLOWMAP FORCE_SPEC SPLATMAP USE_VERTEX_COLORS",
            "CUTOUT DITHER FORCE_SPEC", "CUTOUT DITHER FORCE_SPEC LIMBREMOVAL", "CUTOUT DITHER FORCE_SPEC PRINT_CUTOFF SPLATMAP USE_VERTEX_COLORS",
            "CUTOUT DITHER LIMBREMOVAL", "CUTOUT FLOWMAP FORCE_SPEC", "CUTOUT FLOWMAP FORCE_SPEC PRINT_CUTOFF SPLATMAP USE_VERTEX_COLORS",
            "CUTOUT FORCE_SPEC", "CUTOUT PRINT_CUTOFF", "CUTOUT SPLATMAP USE_VERTEX_COLORS", "DITHER",
            "DITHER FLOWMAP", "DITHER FLOWMAP FORCE_SPEC", "DITHER FLOWMAP FORCE_SPEC PRINT_CUTOFF", "DITHER FLOWMAP FORCE_SPEC PRINT_CUTOFF SPLATMAP",
            "DITHER FLOWMAP FORCE_SPEC PRINT_CUTOFF USE_VERTEX_COLORS", "DITHER FLOWMAP FORCE_SPEC SPLATMAP", "DITHER FLOWMAP FORCE_SPEC SPLATMAP USE_VERTEX_COLORS", "DITHER FLOWMAP LIMBREMOVAL",
            "DITHER FLOWMAP SPLATMAP USE_VERTEX_COLORS", "DITHER FORCE_SPEC", "DITHER FORCE_SPEC LIMBREMOVAL", "DITHER FORCE_SPEC PRINT_CUTOFF",
            "DITHER FORCE_SPEC PRINT_CUTOFF SPLATMAP", "DITHER FORCE_SPEC PRINT_CUTOFF SPLATMAP USE_VERTEX_COLORS", "DITHER FORCE_SPEC PRINT_CUTOFF USE_VERTEX_COLORS", "DITHER FORCE_SPEC SPLATMAP",
            "DITHER FORCE_SPEC SPLATMAP USE_VERTEX_COLORS", "DITHER FORCE_SPEC USE_VERTEX_COLORS", "DITHER LIMBREMOVAL", "DITHER LIMBREMOVAL USE_VERTEX_COLORS",
            "DITHER PRINT_CUTOFF", "DITHER SPLATMAP", "DITHER SPLATMAP USE_VERTEX_COLORS", "FLOWMAP",
            "FLOWMAP FORCE_SPEC", "FLOWMAP FORCE_SPEC PRINT_CUTOFF", "FLOWMAP FORCE_SPEC PRINT_CUTOFF SPLATMAP USE_VERTEX_COLORS", "FLOWMAP FORCE_SPEC SPLATMAP USE_VERTEX_COLORS",
            "FLOWMAP LIMBREMOVAL", "FLOWMAP PRINT_CUTOFF", "FLOWMAP SPLATMAP USE_VERTEX_COLORS", "FORCE_SPEC",
            "FORCE_SPEC LIMBREMOVAL", "FORCE_SPEC PRINT_CUTOFF", "FORCE_SPEC PRINT_CUTOFF SPLATMAP USE_VERTEX_COLORS", "FORCE_SPEC PRINT_CUTOFF USE_VERTEX_COLORS",
            "FORCE_SPEC SPLATMAP", "FORCE_SPEC SPLATMAP USE_VERTEX_COLORS", "FORCE_SPEC USE_VERTEX_COLORS", "LIMBREMOVAL",
            "PRINT_CUTOFF", "PRINT_CUTOFF SPLATMAP", "SPLATMAP", "SPLATMAP USE_VERTEX_COLORS",
            "USE_VERTEX_COLORS"
        };
        private static bool FresnelVariantExists(Material m)
        {
            // A null keyword array counts as no keywords, and keywords not in MaterialKeywords are
            // ignored.
            var active = new HashSet<string>(m.shaderKeywords ?? System.Array.Empty<string>());
            var kept = new List<string>();
            foreach (var k in MaterialKeywords) if (active.Contains(k)) kept.Add(k);
            // Ordinal sorting makes the joined text match the entry order: CUTOUT plus DITHER
            // gives "CUTOUT DITHER", which is listed, while CUTOUT, FLOWMAP and LIMBREMOVAL give
            // "CUTOUT FLOWMAP LIMBREMOVAL", which is not.
            kept.Sort(System.StringComparer.Ordinal);
            return FresnelCombos.Contains(string.Join(" ", kept));
        }
    }
}
