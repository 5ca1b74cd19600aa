namespace TheEndMod.Skins;

using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

/// <summary>Ender pass on the ORIGINAL texture. Luminance goes through one levelled, monotonic ramp into a dark body
/// band and is tinted by a cool↔warm cloud. A baked, tiled pattern adds scale shading, cracks, veins and stars on
/// top. Saturated accents and eye masks are pushed toward purple albedo and glow.</summary>
internal static class EnderPaint
{
  /// <summary>Pattern strength: -1 = auto (by name/size, see ModeFor).</summary>
  public const int ModeAuto = -1;
  public const int ModeFlat = 0;
  public const int ModeTrim = 1;
  public const int ModeFull = 2;

  /// <summary>Side length of the baked pattern tile in texels.</summary>
  public const int TileN = 512;
  public const int TileMask = 511;
  private const int ScaleCols = 16;
  private const int ScaleRows = 32;
  private const int CrackCells = 5;
  private const int FineCells = 12;

  private static TileTexel[] tile;
  private static string tileKey;
  private static readonly object tileLock = new object();

  public sealed class MatTune
  {
    /// <summary>Multiplier on the bright end of the body ramp.</summary>
    public float Lift = 1f;
    /// <summary>Multiplier on the dark end of the body ramp.</summary>
    public float Floor = 1f;
    /// <summary>Scale-shade strength multiplier.</summary>
    public float Detail = 1f;
    /// <summary>Pattern repeat multiplier.</summary>
    public float Repeat = 1f;
    /// <summary>Vein strength multiplier.</summary>
    public float Veins = 1f;
    /// <summary>Procedural star chance multiplier.</summary>
    public float Stars = 1f;
    /// <summary>Accent mask multiplier.</summary>
    public float Accent = 1f;
    /// <summary>Pattern mode override; ModeAuto picks by texture name/size.</summary>
    public int Mode = ModeAuto;
    public override string ToString() => $"Lift={Lift} Floor={Floor} Detail={Detail} Repeat={Repeat} Veins={Veins} Stars={Stars} Accent={Accent} Mode={Mode}";
  }

  /// <summary>Source material/texture description for one paint pass.</summary>
  public struct Source
  {
    public string material;
    public string texture;
    public Color baseColor;
    /// <summary>Eye mask strength applied from the ORIGINAL emissive.</summary>
    public float eyeAmount;
  }

  private struct TileTexel
  {
    public float tr;
    public float tg;
    public float tb;
    public float shade;
    public float groove;
    public float vein;
    public float star;
    public float starRoll;
  }

  // ---- bodies / bands -----------------------------------------------------------------
  public static float BodyDark = 0.07f;
  public static float BodyLight = 0.42f;
  /// <summary>Contrast curve between the two ends.</summary>
  public static float BodyGamma = 0.9f;
  /// <summary>Blend between source luminance (0) and the percentile-levelled value (1).</summary>
  public static float AutoLevel = 0.7f;
  /// <summary>Percentile clip points — one rogue dark pixel must not stretch the ramp.</summary>
  public static float LevelLo = 0.04f;
  public static float LevelHi = 0.96f;
  /// <summary>Floor on the levelled span (hi-lo), so a flat texture keeps a small real range.</summary>
  public static float LevelMinRange = 0.3f;
  /// <summary>Cloud tints: base colour blends TintCool↔TintWarm by a mid cloud.</summary>
  public static Color TintCool = new Color(0.84f, 0.8f, 0.98f);
  public static Color TintWarm = new Color(1f, 0.82f, 0.95f);
  /// <summary>High-frequency luminance drift per pixel.</summary>
  public static float Mottle = 0.07f;
  /// <summary>Accent mask: gate on saturation (channel spread divided by max).</summary>
  public static float AccSatLo = 0.4f;
  public static float AccSatHi = 0.75f;
  /// <summary>Accent mask: gate on value too, so dark desaturated mixes don't pass.</summary>
  public static float AccValLo = 0.25f;
  public static float AccValHi = 0.6f;
  /// <summary>Accent tint target painted over the source hue.</summary>
  public static Color AccentAlbedo = new Color(0.34f, 0.1f, 0.46f);
  public static float AccentAlbedoMix = 0.75f;
  /// <summary>Additive glow over the accent.</summary>
  public static Color AccentGlowColor = new Color(0.8f, 0.2f, 1f);
  public static float AccentGlow = 0.2f;
  public static Color EyeColor = new Color(1f, 0.32f, 1f);
  public static float EyeLo = 0.08f;
  public static float EyeHi = 0.5f;
  public static float EyeMin = 0.35f;

  // ---- paint pass ---------------------------------------------------------------------
  /// <summary>Pattern repeats across the larger texture side.</summary>
  public static float DetailRepeat = 3f;
  public static float ScaleShade = 1f;
  public static float Groove = 0.45f;
  public static float VeinGlow = 0.85f;
  public static float VeinDensity = 0.3f;
  public static float VeinAlbedo = 0.55f;
  public static float FineCracks = 0.55f;
  public static Color VeinColor = new Color(0.85f, 0.22f, 1f);
  public static float StarChance = 0.004f;
  public static float StarGlow = 1f;
  public static Color StarColorA = new Color(0.68f, 0.95f, 1f);
  public static Color StarColorB = new Color(0.92f, 0.72f, 1f);
  /// <summary>Textures smaller than this on either side get no pattern.</summary>
  public static int MinPatternSize = 256;
  /// <summary>Colour used for untextured materials.</summary>
  public static Color NoTexColor = new Color(0.32f, 0.29f, 0.38f);

  /// <summary>Per-material tunes; a key ending in '*' matches by ordinal prefix.</summary>
  public static readonly Dictionary<string, MatTune> PerMaterial = new Dictionary<string, MatTune>(StringComparer.Ordinal)
  {
    { "matCaptain", new MatTune { Lift = 1.25f, Floor = 1.4f } },
    { "matCaptainJacket", new MatTune { Lift = 1.2f, Floor = 1.4f, Repeat = 0.8f } },
    { "matCaptainArmor", new MatTune { Lift = 1.15f } },
    { "matBandit2", new MatTune { Lift = 1.15f, Floor = 1.3f } },
    { "matBandit2Coat", new MatTune { Lift = 1.2f, Floor = 1.4f } },
    { "matRailGunnerBase", new MatTune { Lift = 1.2f, Floor = 1.3f } },
    { "matRailgunnerTrim", new MatTune { Lift = 1.15f } },
    { "Dronetech_body_mtl", new MatTune { Lift = 1.2f, Floor = 1.3f } },
    { "matToolbot", new MatTune { Lift = 1.15f, Floor = 1.3f } },
    { "matTreebotMetal", new MatTune { Lift = 1.15f } },
    { "matCroco", new MatTune { Lift = 1.1f, Floor = 1.2f, Repeat = 0.8f } },
    { "matMerc", new MatTune { Lift = 1.1f, Floor = 1.2f, Repeat = 1.3f } },
    { "matEngi", new MatTune { Repeat = 1.3f } },
    { "matRasputin", new MatTune { Repeat = 1.4f } },
    { "matVoidSurvivor*", new MatTune { Lift = 1.1f, Floor = 1.2f } },
    { "matLoaderPilotDiffuse", new MatTune { Mode = ModeFlat, Lift = 1.1f } },
    { "matMage", new MatTune { Mode = ModeTrim, Lift = 0.9f, Veins = 0.7f } },
    { "matChef", new MatTune { Lift = 0.92f } },
  };
  private static readonly MatTune Default = new MatTune();

  /// <summary>Scale radius as a fraction of the scale column pitch.</summary>
  public static float TileScaleRadius = 0.64f;
  /// <summary>Vein/crack wall width (tile px).</summary>
  public static float TileVeinWidth = 1.8f;
  /// <summary>Hairline crack width on the finer grid.</summary>
  public static float TileFineWidth = 1.1f;
  /// <summary>Outer halo width as a multiple of TileVeinWidth.</summary>
  public static float TileHalo = 3.2f;
  /// <summary>Cloud warp amplitude (tile px) applied to the crack lookups.</summary>
  public static float TileWarp = 20f;
  /// <summary>Share of non-vein crack walls that still get a groove.</summary>
  public static float GrooveShare = 0.5f;

  /// <summary>Per-material tune: exact key first, then "prefix*" keys, else the default.</summary>
  public static MatTune TuneFor(string materialName)
  {
    if (string.IsNullOrEmpty(materialName)) return Default;
    if (PerMaterial.TryGetValue(materialName, out var t)) return t;
    foreach (var kv in PerMaterial)
      if (kv.Key.EndsWith("*") && materialName.StartsWith(kv.Key.Substring(0, kv.Key.Length - 1), StringComparison.Ordinal))
        return kv.Value;
    return Default;
  }

  /// <summary>
  ///   0 = FLAT — no structure, tint and accent only
  ///   1 = TRIM — grooves, veins and stars, no scale shading
  ///   2 = FULL — scale shading, grooves, veins and stars
  /// An explicit tune wins. Otherwise palette textures and small textures are flat, trim sheets are trim, the rest full.
  /// </summary>
  public static int ModeFor(string textureName, int w, int h, MatTune tune)
  {
    if (tune.Mode != ModeAuto) return tune.Mode;
    var n = textureName ?? "";
    if (n.IndexOf("Palette", StringComparison.OrdinalIgnoreCase) >= 0) return ModeFlat;
    if (Math.Min(w, h) < MinPatternSize) return ModeFlat;
    if (n.IndexOf("TrimSheet", StringComparison.OrdinalIgnoreCase) >= 0) return ModeTrim;
    return ModeFull;
  }

  /// <summary>Paints the source texture into an albedo and an emission buffer of the same size.</summary>
  public static void Paint(Source src, Color32[] main, Color32[] em, int w, int h, Color32[] alb, Color32[] emis)
  {
    var tune = TuneFor(src.material);
    var mode = ModeFor(src.texture, w, h, tune);
    var baseColor = src.baseColor;
    Levels(main, baseColor, out var lo, out var hi);
    var ramp = ValueRamp(lo, hi, tune);
    EnsureTile();

    // tile step per texture pixel, 16.16 fixed point
    var step = (int)(Mathf.Max(0.1f, DetailRepeat * tune.Repeat) * TileN / Mathf.Max(w, h) * 65536f);
    var full = mode == ModeFull;
    var flat = mode == ModeFlat;
    var shadeAmount = ScaleShade * tune.Detail;
    var veinAmount = tune.Veins * (full ? 1f : 0.7f);
    var starChance = StarChance * tune.Stars;
    var invLight = 1f / Mathf.Max(0.05f, BodyLight * tune.Lift);
    var satScale = 1f / (AccSatHi - AccSatLo);
    var valScale = 1f / (AccValHi - AccValLo);
    var eyeScale = 1f / (EyeHi - EyeLo);
    var eyeAmount = src.eyeAmount;
    var eyes = em != null && eyeAmount > 0f;
    var baseR = baseColor.r / 255f;
    var baseG = baseColor.g / 255f;
    var baseB = baseColor.b / 255f;

    for (var y = 0; y < h; y++)
    {
      // The multiply is done in long so y*step can't overflow int on large textures. Masking with
      // TileMask wraps the row so the tile repeats seamlessly.
      var tileRow = ((int)((long)y * step >> 16) & TileMask) * TileN;
      for (var x = 0; x < w; x++)
      {
        var idx = y * w + x;
        var c = main[idx];
        // Channels stay in 0..255 here, tinted by the 0..1 base colour, so lum, max and min are on
        // the 0..255 scale. That is the scale the ramp index and the accent gates below are
        // compared against.
        float r = c.r * baseR, g = c.g * baseG, b = c.b * baseB;
        var lum = 0.299f * r + 0.587f * g + 0.114f * b;
        var max = Mathf.Max(r, Mathf.Max(g, b));
        var min = Mathf.Min(r, Mathf.Min(g, b));

        var accent = 0f;
        // Pre-gate on the low thresholds, so max is known to be above zero before dividing by it.
        // Pixels failing either gate keep accent at 0.
        if (max > AccValLo && max - min > AccSatLo * max)
        {
          var sat = Mathf.Min(1f, ((max - min) / max - AccSatLo) * satScale);
          var val = Mathf.Min(1f, (max - AccValLo) * valScale);
          // Smoothstep on both gates, each already clamped to at most 1, then scaled by the
          // per-material Accent. The final Min keeps the mask in 0..1 when Accent is above 1.
          accent = Mathf.Min(1f, sat * sat * (3f - 2f * sat) * val * val * (3f - 2f * val) * tune.Accent);
        }

        var li = (int)(lum * 255f + 0.5f);
        // The ramp has 256 entries. Rounding can push li to 256 for full white, so it is clamped
        // to 255.
        var v = ramp[li > 255 ? 255 : li];
        var tx = tile[tileRow + ((int)((long)x * step >> 16) & TileMask)];
        float ar = v * tx.tr, ag = v * tx.tg, ab = v * tx.tb;
        float er = AccentGlowColor.r * AccentGlow * accent;
        float eg = AccentGlowColor.g * AccentGlow * accent;
        float eb = AccentGlowColor.b * AccentGlow * accent;

        if (!flat)
        {
          // Accented pixels keep only 40% of the scale and groove structure at full accent, so
          // purple trim is not covered by pattern.
          var keep = 1f - accent * 0.6f;
          // tx.shade is the scale multiplier minus 1, so around 0, and k stays 1 when there is no
          // shading. TRIM mode skips this term but still applies grooves.
          var k = full ? 1f + tx.shade * shadeAmount * keep : 1f;
          k *= 1f - Groove * tx.groove * keep;
          ar *= k; ag *= k; ab *= k;

          if (tx.vein > 0f)
          {
            var vs = tx.vein * veinAmount;
            // Veins pull albedo toward a dimmed vein colour, capped at full replacement. Their
            // glow is added to emission without a cap; ToByte clamps it at the end.
            var vm = Mathf.Min(1f, vs * VeinAlbedo);
            ar += (VeinColor.r * 0.6f - ar) * vm;
            ag += (VeinColor.g * 0.6f - ag) * vm;
            ab += (VeinColor.b * 0.6f - ab) * vm;
            er += VeinColor.r * VeinGlow * vs;
            eg += VeinColor.g * VeinGlow * vs;
            eb += VeinColor.b * VeinGlow * vs;
          }

          if (tx.star > 0f)
          {
            // stars favour the dark end of the body band and skip accents
            var dark = 1f - v * invLight;
            // starRoll is under 0.05 wherever star is set, so a star chance of 0.05 or more lights
            // every star texel.
            if (tx.starRoll < starChance * dark * dark * (1f - accent))
            {
              // The tile stores 1 or 2 for the two star colours, so 1.5 splits them.
              var sc = tx.star > 1.5f ? StarColorB : StarColorA;
              er += sc.r * StarGlow;
              eg += sc.g * StarGlow;
              eb += sc.b * StarGlow;
              ar = (ar + sc.r * 0.6f) * 0.5f;
              ag = (ag + sc.g * 0.6f) * 0.5f;
              ab = (ab + sc.b * 0.6f) * 0.5f;
            }
          }
        }

        if (accent > 0f)
        {
          // Accent colour brightness follows source luminance. At lum 0 the target is
          // 0.65×AccentAlbedo; at lum 0.5 it is 0.95×.
          var tone = 0.65f + 0.6f * lum;
          var mix = accent * AccentAlbedoMix;
          ar += (AccentAlbedo.r * tone - ar) * mix;
          ag += (AccentAlbedo.g * tone - ag) * mix;
          ab += (AccentAlbedo.b * tone - ab) * mix;
        }

        if (eyes)
        {
          var e = em[idx];
          // The eye mask reads the original emissive's brightest channel, remapped so EyeLo maps
          // to 0 and EyeHi to 1.
          var eyeV = (Math.Max(e.r, Math.Max(e.g, e.b)) / 255f - EyeLo) * eyeScale;
          if (eyeV > 0f)
          {
            eyeV = Mathf.Min(1f, eyeV);
            var m = eyeV * eyeV * (3f - 2f * eyeV) * eyeAmount;
            er += (EyeColor.r - er) * m;
            eg += (EyeColor.g - eg) * m;
            eb += (EyeColor.b - eb) * m;
            var half = m * 0.5f;
            // Eyes also push albedo halfway toward a fixed purple, so the eye stays coloured where
            // emission is weak.
            ar += (0.6f - ar) * half;
            ag += (0.25f - ag) * half;
            ab += (0.8f - ab) * half;
          }
        }

        // Source alpha is carried through unchanged. Emission is always opaque.
        alb[idx] = new Color32(ToByte(ar), ToByte(ag), ToByte(ab), c.a);
        emis[idx] = new Color32(ToByte(er), ToByte(eg), ToByte(eb), 255);
      }
    }
  }

  /// <summary>Single colour for untextured materials; also reports the accent strength.</summary>
  public static Color Flat(string material, Color c, out float accent)
  {
    var tune = TuneFor(material);
    var lum = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
    var max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
    var min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
    // Guards the division for black, which counts as fully desaturated.
    var sat = max > 0.001f ? (max - min) / max : 0f;
    accent = Mathf.Min(1f, Smooth(AccSatLo, AccSatHi, sat) * Smooth(AccValLo, AccValHi, max) * tune.Accent);
    // Untextured materials have no histogram, so luminance goes straight through gamma into the
    // band with no levelling.
    var v = Mathf.Lerp(BodyDark * tune.Floor, BodyLight * tune.Lift, Mathf.Pow(Mathf.Clamp01(lum), BodyGamma));
    // With no tile to sample, the midpoint of the cool and warm tints stands in for the cloud.
    var tint = Color.Lerp(TintCool, TintWarm, 0.5f);
    var body = new Color(v * tint.r, v * tint.g, v * tint.b);
    var accentColor = AccentAlbedo * (0.65f + 0.6f * lum);
    var painted = Color.Lerp(body, accentColor, accent * AccentAlbedoMix);
    // Keeps untextured parts 40% toward NoTexColor, so they stay close to a shared tone.
    return Color.Lerp(NoTexColor, painted, 0.6f);
  }

  /// <summary>Percentile levels of the opaque pixels' luminance, span floored to LevelMinRange.</summary>
  private static void Levels(Color32[] px, Color bc, out float lo, out float hi)
  {
    var hist = new int[256];
    var count = 0;
    // Base colour is folded into the luminance weights once. Because px channels are 0..255, the
    // index lands directly on the 0..255 histogram scale.
    var wr = 0.299f * bc.r;
    var wg = 0.587f * bc.g;
    var wb = 0.114f * bc.b;
    for (var i = 0; i < px.Length; i++)
    {
      var p = px[i];
      // Only mostly-opaque pixels count, so transparent cut-out areas don't skew the levels.
      if (p.a >= 128)
      {
        var l = (int)(p.r * wr + p.g * wg + p.b * wb + 0.5f);
        hist[l > 255 ? 255 : l]++;
        count++;
      }
    }
    // Fully transparent or empty input falls back to the identity range.
    if (count == 0) { lo = 0f; hi = 1f; return; }

    var loCount = (int)(count * LevelLo);
    var hiCount = (int)(count * LevelHi);
    int sum = 0, loIndex = 0, hiIndex = 255;
    var foundLo = false;
    for (var i = 0; i < 256; i++)
    {
      sum += hist[i];
      // The first bin whose running count passes the LevelLo share is lo. The loop stops at the
      // LevelHi share, and hiIndex stays 255 if it is never reached.
      if (!foundLo && sum > loCount) { loIndex = i; foundLo = true; }
      if (sum > hiCount) { hiIndex = i; break; }
    }
    lo = loIndex / 255f;
    hi = hiIndex / 255f;
    if (hi - lo < LevelMinRange)
    {
      // Widens a too-narrow span around its centre while keeping it inside 0..1. For lo 0.9 and hi
      // 0.95: mid 0.925, lo 0.775, hi 1.0 clipped, then lo is reset to 0.7 so the span is exactly
      // 0.3.
      var mid = (lo + hi) * 0.5f;
      lo = Mathf.Max(0f, mid - LevelMinRange * 0.5f);
      hi = Mathf.Min(1f, lo + LevelMinRange);
      lo = hi - LevelMinRange;
    }
  }

  /// <summary>Luminance (0..255) → body value: levelled, blended with the source by AutoLevel, gamma'd into the band.</summary>
  private static float[] ValueRamp(float lo, float hi, MatTune tune)
  {
    var ramp = new float[256];
    var dark = BodyDark * tune.Floor;
    var light = BodyLight * tune.Lift;
    for (var i = 0; i < 256; i++)
    {
      var v = i / 255f;
      // The divisor floor avoids dividing by zero if the span collapses.
      var levelled = Mathf.Clamp01((v - lo) / Mathf.Max(0.01f, hi - lo));
      // Only part of the levelling is applied, so textures keep some of their own overall
      // brightness.
      var mixed = Mathf.Lerp(v, levelled, AutoLevel);
      ramp[i] = Mathf.Lerp(dark, light, Mathf.Pow(Mathf.Clamp01(mixed), BodyGamma));
    }
    return ramp;
  }

  /// <summary>PrewarmAsync — bakes the tile on a pool thread so the first paint doesn't pay for it.</summary>
  public static void PrewarmAsync()
  {
    // Exceptions are swallowed so a failed bake cannot take down a pool thread. The next
    // EnsureTile call retries on the caller's thread.
    ThreadPool.QueueUserWorkItem(_ => { try { EnsureTile(); } catch (Exception) { } });
  }

  /// <summary>Bake the pattern tile. Idempotent — rebuilt only when a tile tunable changes.</summary>
  public static void EnsureTile()
  {
    // The lock makes the prewarm thread and paint callers share one bake. A second caller waits,
    // then returns early on the matching key.
    lock (tileLock) BuildTile();
  }

  private static void BuildTile()
  {
    // The cache key lists every static the tile reads. A new tile tunable must be added here or
    // changes to it will keep the stale tile.
    var key = string.Join("|", new object[] { TileScaleRadius, TileVeinWidth, TileFineWidth, TileHalo, TileWarp, GrooveShare, VeinDensity, FineCracks, Mottle, TintCool.r, TintCool.g, TintCool.b, TintWarm.r, TintWarm.g, TintWarm.b });
    if (tile != null && key == tileKey) return;
    // The key is set before the bake finishes. If the bake throws, a later call with the same key
    // still sees tile null and rebuilds.
    tileKey = key; var N = TileN;
    var t = new TileTexel[N * N];
    var cw = N / (float)ScaleCols; var rh = N / (float)ScaleRows;
    var R = TileScaleRadius * cw;
    for (var row = 0; row < N; row++)
      for (var col = 0; col < N; col++)
      {
        ref var texel = ref t[row * N + col];
        var px = col + .5f; var py = row + .5f;
        texel.shade = ScaleShadeAt(px, py, cw, rh, R) - 1f;

        // cloud-warped crack lattice: one cell = one plate, walls between = cracks
        var cpx = px + (Cloud(px, py, 6, 23) - .5f) * 2f * TileWarp + (Cloud(px, py, 24, 37) - .5f) * 0.8f * TileWarp;
        var cpy = py + (Cloud(px, py, 6, 29) - .5f) * 2f * TileWarp + (Cloud(px, py, 24, 41) - .5f) * 0.8f * TileWarp;
        Crack(cpx, cpy, CrackCells, 1000, out var edgeDist, out var eid);
        var edgeRoll = Hash01(eid, 77);
        var onEdge = 1f - Smooth(TileVeinWidth * .5f, TileVeinWidth, edgeDist);
        var halo = 1f - Smooth(TileVeinWidth, TileVeinWidth * TileHalo, edgeDist);
        var vn = .5f + .5f * Cloud(px, py, 3, 31);
        // VeinDensity is the share of cell walls that become veins, each with a groove and a faint
        // halo. GrooveShare of the remaining walls get a groove only.
        if (edgeRoll < VeinDensity) { texel.groove = onEdge; texel.vein = Mathf.Max(onEdge, halo * .3f) * vn; }
        else if (edgeRoll < VeinDensity + GrooveShare * (1 - VeinDensity)) texel.groove = onEdge * .8f;

        // hairline cracks on a finer grid, sparse and cloud-gated
        Crack(cpx, cpy, FineCells, 2000, out var fe, out var fid);
        var fon = 1f - Smooth(TileFineWidth * .5f, TileFineWidth, fe);
        var fShow = Smooth(.5f, .78f, Cloud(px, py, 6, 47));
        // Only 40% of fine walls show, and 40% of those also glow.
        if (fon > 0 && Hash01(fid, 91) < 0.4f)
        {
          var fine = fon * fShow * FineCracks;
          texel.groove = Mathf.Min(1f, texel.groove + fine * .7f);
          if (Hash01(fid, 92) < .4f) texel.vein = Mathf.Max(texel.vein, fine * .6f * vn);
        }

        // cool/warm tint cloud plus high-frequency mottle
        var warm = Smooth(.25f, .75f, Cloud(px, py, 3, 11) * .7f + Cloud(px, py, 7, 13) * .3f);
        var mottle = 1f + (Cloud(px, py, 32, 17) * .6f + Cloud(px, py, 64, 19) * .4f - .5f) * 2f * Mottle;
        texel.tr = Mathf.LerpUnclamped(TintCool.r, TintWarm.r, warm) * mottle;
        texel.tg = Mathf.LerpUnclamped(TintCool.g, TintWarm.g, warm) * mottle;
        texel.tb = Mathf.LerpUnclamped(TintCool.b, TintWarm.b, warm) * mottle;
        // Per-texel star roll; Paint compares it against the star chance.
        texel.starRoll = Hash01(col * 7 + 3, row * 13 + 5);
        // About 5% of texels are star candidates, each given colour 1 or 2 at even odds.
        texel.star = texel.starRoll < .05f ? (Hash01(col + 101, row + 59) < .5f ? 1f : 2f) : 0f;
      }
    tile = t;
  }

  /// <summary>
  /// Per-texel scale shade on offset rows of discs; returns a multiplier around 1 (0.8 between scales).
  /// </summary>
  private static float ScaleShadeAt(float px, float py, float cw, float rh, float R)
  {
    int row0 = Mathf.FloorToInt(py / rh);
    // Looks at rows above as well, so the shape test below can find a scale from the row above.
    for (int row = row0 - 2; row <= row0 + 1; row++)
    {
      float off = (row & 1) != 0 ? .5f : 0f, cy = row * rh;
      int col0 = Mathf.FloorToInt(px / cw - off);
      float best = float.MaxValue;
      int bestI = 0;
      for (int ci = col0 - 1; ci <= col0 + 2; ci++)
      {
        float cx = (ci + off) * cw;
        float dxp = px - cx,
              dyp = py - cy,
              d = Mathf.Sqrt(dxp * dxp + dyp * dyp);
        if (d < best) { best = d; bestI = ci; }
      }
      // A disc only counts from just above its centre row downward, so later rows overlap earlier
      // ones like shingles. A texel covered by no disc gets 0.8.
      if (best < R && py >= cy - R * .2f)
      {
        float t = best / R;
        // Indices are wrapped to the tile grid so the per-scale roll repeats with the tile.
        int col = (bestI % ScaleCols + ScaleCols) % ScaleCols;
        int row1 = (row % ScaleRows + ScaleRows) % ScaleRows;
        float roll = (Hash01(col, row1 + 300) - .5f) * .16f;             // per-scale luminance spread
        float shade = .9f + .22f * Smooth(.3f, .86f, t) + roll;
        if (t > .9f) shade *= Mathf.Lerp(1f, .6f, Smooth(.9f, .97f, t)); // dark rim
        return shade;
      }
    }
    return .8f;
  }

  /// <summary>
  /// Worley cells on a cells×cells grid wrapping over the tile: returns the distance to the wall between the nearest
  /// two seeds and an id for that seed pair.
  /// </summary>
  private static void Crack(float px, float py, int cells, int seed, out float edgeDist, out int pairId)
  {
    var size = (float)TileN / cells;
    var fx = px / size;
    var fy = py / size;
    var cx = Mathf.FloorToInt(fx);
    var cy = Mathf.FloorToInt(fy);
    float d1 = float.MaxValue, d2 = float.MaxValue;
    float x1 = 0f, y1 = 0f, x2 = 0f, y2 = 0f;
    int id1 = 0, id2 = 0;
    for (var oy = -1; oy <= 1; oy++)
      for (var ox = -1; ox <= 1; ox++)
      {
        var gx = cx + ox;
        var gy = cy + oy;
        var wx = (gx % cells + cells) % cells;
        // Cell ids wrap modulo cells, so seeds repeat across tile edges and the cracks tile
        // seamlessly. The seed offsets keep the two crack layers from sharing ids.
        var id = (gy % cells + cells) % cells * cells + wx + seed;
        // Seeds stay in the middle 70% of each cell, so one 3×3 neighbourhood always holds the two
        // nearest.
        var sx = (gx + .15f + .7f * Hash01(id, 1)) * size;
        var sy = (gy + .15f + .7f * Hash01(id, 2)) * size;
        float dx = px - sx, dy = py - sy;
        var d = dx * dx + dy * dy;
        if (d < d1)
        {
          d2 = d1; x2 = x1; y2 = y1; id2 = id1;
          d1 = d; x1 = sx; y1 = sy; id1 = id;
        }
        else if (d < d2)
        {
          d2 = d; x2 = sx; y2 = sy; id2 = id;
        }
      }
    var sep = Mathf.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
    // d1 and d2 are squared distances. (d2-d1)/(2·sep) is the exact distance to the bisector
    // between the two seeds.
    edgeDist = sep > .001f ? (d2 - d1) / (2f * sep) : 0f;
    // Ordered so the same pair gives the same id from either side of the wall.
    pairId = Math.Min(id1, id2) * 7919 + Math.Max(id1, id2);
  }

  /// <summary>Smooth value noise with the given period over the tile, wrapping seamlessly.</summary>
  private static float Cloud(float px, float py, int period, int seed)
  {
    // Lattice coordinates wrap by period, so the noise tiles only when period divides the tile
    // evenly.
    float H(int x, int y) => Hash01((x % period + period) % period + seed * 131, (y % period + period) % period + seed * 17);
    var fx = px * period / TileN;
    var fy = py * period / TileN;
    var ix = Mathf.FloorToInt(fx);
    var iy = Mathf.FloorToInt(fy);
    var tx = fx - ix;
    var ty = fy - iy;
    var sx = tx * tx * (3f - 2f * tx);
    var sy = ty * ty * (3f - 2f * ty);
    return Mathf.Lerp(Mathf.Lerp(H(ix, iy), H(ix + 1, iy), sx), Mathf.Lerp(H(ix, iy + 1), H(ix + 1, iy + 1), sx), sy);
  }

  /// <summary>
  /// Rounds to nearest and clamps, so out-of-range HDR sums saturate rather than wrap.
  /// </summary>
  public static byte ToByte(float v) => (byte)Mathf.Clamp((int)(v * 255f + .5f), 0, 255);

  public static float Smooth(float lo, float hi, float x)
  {
    // Callers must pass hi different from lo, or this divides by zero.
    var t = Mathf.Clamp01((x - lo) / (hi - lo));
    return t * t * (3f - 2f * t);
  }

  public static float Hash01(int x, int y)
  {
    // Integer overflow wraps here by design under default unchecked arithmetic. The result is
    // deterministic across runs.
    var a = x * 374761393 + y * 668265263 + 1337;
    var b = (a ^ (int)((uint)a >> 13)) * 1274126177;
    // Only the low 16 bits are kept, so the result is in 0..1 with both ends reachable.
    return ((b ^ (int)((uint)b >> 16)) & 65535) / 65535f;
  }
}
