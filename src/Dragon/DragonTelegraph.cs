/*
 * Draws filled ground telegraphs as a dynamic mesh made of stacked layers laid out in polar
 * coordinates around an origin. UpdateFan and UpdateRing set the frame through SetFrame, fill the
 * layer list, set opacity and call Rebuild. Rebuild refreshes a cached grid of surface heights
 * from downward raycasts, samples that grid bilinearly for every vertex, and maps each layer onto
 * one cell of a generated atlas. All instances draw with one lazily built material that remaps
 * atlas brightness through a purple ramp. After FadeOutAndDestroy, Update lowers alpha every
 * frame, rebuilds on the frozen heights and destroys the object once alpha reaches zero.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TheEndMod.Dragon
{
    /// <summary>
    /// Filled ground telegraphs, drawn as fans or rings. They follow the
    /// terrain through a cached grid of downward raycasts.
    /// </summary>
    internal class DragonTelegraph : MonoBehaviour
    {
        /// <summary>
        /// Each atlas region is Cell pixels square, and Regions * Cell gives the 64 that Rebuild
        /// hard-codes as the U divisor, so changing either constant means changing that divisor
        /// too.
        /// </summary>
        const int Cell = 16;
        const int Regions = 4;

        /// <summary>
        /// Built once by SharedMaterial and shared by every telegraph, so OnDestroy leaves it
        /// alone.
        /// </summary>
        static Material sharedMaterial;

        Mesh mesh;
        /// <summary>
        /// Refilled by every UpdateFan or UpdateRing call; while fading, the last set stays and
        /// keeps being redrawn.
        /// </summary>
        readonly List<Layer> layers = new List<Layer>();
        /// <summary>
        /// Reused buffers that Rebuild clears each time, so the lists are not reallocated every
        /// frame.
        /// </summary>
        readonly List<Vector3> verts = new List<Vector3>();
        readonly List<Vector2> uvs = new List<Vector2>();
        readonly List<Color> colors = new List<Color>();
        readonly List<int> tris = new List<int>();

        Vector3 origin;
        Vector3 forward = Vector3.forward;
        float halfAngle;
        float rMax;
        float rayStartY;
        float fallbackY;
        /// <summary>
        /// Angular segment count; each layer gets angular + 1 columns of vertices.
        /// </summary>
        int angular;

        // cached surface heights over the footprint
        float[,] heights;
        /// <summary>
        /// Snapshot of the frame used for the last height refresh; RefreshHeights compares against
        /// it to decide whether to cast again.
        /// </summary>
        float hfTime = -1;
        int hfRadial;
        int hfAngular;
        Vector3 hfOrigin;
        Vector3 hfForward;
        float hfRMax;
        float hfHalf;

        float alpha = 1;
        float fadeSpeed;
        bool fading;

        /// <summary>
        /// The mesh is marked dynamic because Rebuild rewrites it on every update, and shadows are
        /// switched off on the renderer.
        /// </summary>
        public static DragonTelegraph Create(string name)
        {
            var go = new GameObject(name);
            var marker = go.AddComponent<DragonTelegraph>();
            marker.mesh = new Mesh { name = name };
            marker.mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = marker.mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = SharedMaterial;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return marker;
        }

        /// <summary>
        /// A cone fan from the apex. progress (0..1) draws the reach outward
        /// behind a bright leading wall.
        /// </summary>
        public void UpdateFan(Vector3 apex, Vector3 dir, float halfAngleDeg, float radius, float progress, float opacity, float rayFromY)
        {
            // Fans use 14 angular segments, and a ray that hits nothing before the first hit falls
            // back to 14 units below the ray start.
            SetFrame(apex, dir, halfAngleDeg, radius, rayFromY, rayFromY - 14f, 14);
            layers.Clear();

            // a full dim footprint everywhere inside the cone, telegraph or not
            layers.Add(new Layer { region = Region.FanBase, r0 = 0, r1 = radius, radial = 12 });

            // With progress 0.5 and radius 20, reach is 10, so Fill spans 0..10 and Front spans
            // 3..10; below a reach of 0.5 only the base is drawn.
            float reach = Mathf.Clamp01(progress) * radius;
            if (reach > 0.5f)
            {
                // interior fill up to the leading wall
                layers.Add(new Layer { region = Region.Fill, r0 = 0, r1 = reach, radial = 10 });
                // leading wall over the last stretch of the reach
                layers.Add(new Layer { region = Region.Front, r0 = Mathf.Max(0, reach - 7f), r1 = reach, radial = 3 });
            }

            SetOpacity(opacity);
            Rebuild();
        }

        /// <summary>Ring shockwave: a disc on the ground plus a front closing in on it.</summary>
        public void UpdateRing(Vector3 center, float radius, float progress, float opacity, float rayFromY)
        {
            // With radius 10 the wave starts at 24 and closes to 10 as progress goes from 0 to 1;
            // the frame radius follows the larger of the two, plus 0.5, so the height grid always
            // covers the wave, and 180 degrees makes the fan a full circle.
            float wave = Mathf.Lerp(radius * 2.4f, radius, Mathf.Clamp01(progress));
            SetFrame(center, Vector3.forward, 180f, Mathf.Max(radius, wave) + 0.5f, rayFromY, center.y, 32);
            layers.Clear();
            layers.Add(new Layer { region = Region.DiscBase, r0 = 0, r1 = radius, radial = 6 });
            // The closing front is a band 2.2 units wide just inside the wave radius.
            layers.Add(new Layer { region = Region.Front, r0 = Mathf.Max(0, wave - 2.2f), r1 = wave, radial = 2 });
            SetOpacity(opacity);
            Rebuild();
        }

        public void SetOpacity(float opacity)
        {
            alpha = Mathf.Clamp01(opacity);
        }

        public void FadeOutAndDestroy(float seconds)
        {
            if (fading) { return; }
            fading = true;
            // The speed is derived from the current alpha, so the fade takes the given seconds
            // whatever the opacity is; the 0.05 floor avoids dividing by zero, and repeat calls
            // are ignored.
            fadeSpeed = alpha / Mathf.Max(0.05f, seconds);
        }

        void Update()
        {
            // Without a fade nothing runs here, so callers must keep calling UpdateFan or
            // UpdateRing for the pulse to animate.
            if (!fading) { return; }
            alpha -= fadeSpeed * Time.deltaTime;
            if (alpha <= 0)
            {
                Destroy(gameObject);
                return;
            }
            Rebuild();
        }

        void OnDestroy()
        {
            // The mesh belongs to this component and is released with it.
            if (mesh) { Destroy(mesh); }
        }

        void SetFrame(Vector3 o, Vector3 dir, float half, float radius, float fromY, float fallback, int angularSteps)
        {
            origin = o;
            // The direction is flattened onto the ground plane, and a near-vertical or zero
            // direction falls back to world forward.
            dir.y = 0;
            forward = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;
            halfAngle = half;
            // The 0.5 floor keeps HeightAt's division by rMax away from zero.
            rMax = Mathf.Max(0.5f, radius);
            rayStartY = fromY;
            fallbackY = fallback;
            angular = angularSteps;
        }

        Vector3 Polar(float r, float angleDeg)
        {
            // This rotates about world up, so positive angles turn forward towards the right.
            Vector3 d = Quaternion.AngleAxis(angleDeg, Vector3.up) * forward;
            return origin + d * r;
        }

        // ---------------------------------------------------------------- terrain

        void RefreshHeights()
        {
            // A refresh is forced when the origin has moved more than 0.3 units (0.09 is that
            // distance squared), forward has turned more than 1.5 degrees, or the radius or half
            // angle has changed; otherwise the grid is still recast every 0.25 seconds.
            bool needs = heights == null
                || (origin - hfOrigin).sqrMagnitude > 0.09f
                || Vector3.Angle(forward, hfForward) > 1.5f
                || Mathf.Abs(rMax - hfRMax) > 0.4f
                || Mathf.Abs(halfAngle - hfHalf) > 0.1f;
            if (!needs && Time.time - hfTime < 0.25f) { return; }

            hfOrigin = origin;
            hfForward = forward;
            hfRMax = rMax;
            hfHalf = halfAngle;
            hfTime = Time.time;

            // The grid has 13 radial rows and at least 9 angular columns; both callers pass 14 or
            // 32 segments, so its columns line up with the mesh columns.
            hfRadial = 12;
            hfAngular = Mathf.Max(8, angular);
            if (heights == null || heights.GetLength(0) != hfRadial + 1 || heights.GetLength(1) != hfAngular + 1)
            {
                heights = new float[hfRadial + 1, hfAngular + 1];
            }

            // Only world geometry is hit, triggers are ignored, and each ray reaches 80 units
            // below rayStartY.
            int mask = RoR2.LayerIndex.world.mask;
            for (int ai = 0; ai <= hfAngular; ai++)
            {
                // angleDeg sweeps from -halfAngle to +halfAngle across the samples, in degrees off
                // forward.
                float angleDeg = -halfAngle + 2f * halfAngle * ai / hfAngular;
                // The march runs outward along one angle from the centre, so carry holds the
                // nearest hit further in.
                float carry = fallbackY;
                bool hit = false;
                for (int ri = 0; ri <= hfRadial; ri++)
                {
                    Vector3 probe = Polar(rMax * ri / hfRadial, angleDeg);
                    probe.y = rayStartY;
                    float y;
                    if (Physics.Raycast(probe, Vector3.down, out RaycastHit rh, 80f, mask, QueryTriggerInteraction.Ignore))
                    {
                        y = rh.point.y;
                        carry = y;
                        hit = true;
                    }
                    else
                    {
                        // on a miss, carry the last hit height outward;
                        // before any hit, use the fallback height
                        y = hit ? carry : fallbackY;
                    }
                    heights[ri, ai] = y;
                }
            }
        }

        float HeightAt(float r, float angleDeg)
        {
            // Bilinear lookup in grid space. The row index is capped at hfRadial - 1 so r0 + 1
            // stays in range: at r = rMax, fr is 12, r0 is 11 and tr is 1, which yields exactly
            // heights[12, ...]. The lookup uses the current frame, so it may be up to one refresh
            // behind.
            float fr = Mathf.Clamp(r / rMax * hfRadial, 0, hfRadial);
            float fa = Mathf.Clamp((angleDeg + halfAngle) / (2f * halfAngle) * hfAngular, 0, hfAngular);
            int r0 = Mathf.Min((int)fr, hfRadial - 1);
            int a0 = Mathf.Min((int)fa, hfAngular - 1);
            float tr = fr - r0;
            float ta = fa - a0;
            float low = Mathf.Lerp(heights[r0, a0], heights[r0 + 1, a0], tr);
            float high = Mathf.Lerp(heights[r0, a0 + 1], heights[r0 + 1, a0 + 1], tr);
            return Mathf.Lerp(low, high, ta);
        }

        // ---------------------------------------------------------------- mesh

        void Rebuild()
        {
            if (!mesh) { return; }
            // While fading the heights are frozen, so no new raycasts run.
            if (!fading) { RefreshHeights(); }
            // The grid can still be null if a fade began before the first visible update.
            if (heights == null) { return; }

            verts.Clear();
            uvs.Clear();
            colors.Clear();
            tris.Clear();

            // The pulse swings alpha between 0.76 and 1.0 of its value and is held at 1 during the
            // fade.
            float pulse = fading ? 1f : 0.88f + 0.12f * Mathf.Sin(Time.time * 14f);
            Color cellColor = new Color(1f, 1f, 1f, alpha * pulse);

            for (int l = 0; l < layers.Count; l++)
            {
                Layer layer = layers[l];
                // Layers thinner than 0.05 units are skipped rather than drawn as slivers.
                if (layer.r1 - layer.r0 < 0.05f) { continue; }

                // later layers sit slightly higher above the ground
                float lift = 0.12f + 0.05f * l;
                int start = verts.Count;
                for (int ai = 0; ai <= angular; ai++)
                {
                    float fa = (float)ai / angular;
                    float angleDeg = -halfAngle + 2f * halfAngle * fa;
                    for (int ri = 0; ri <= layer.radial; ri++)
                    {
                        float fr = (float)ri / layer.radial;
                        float r = Mathf.Lerp(layer.r0, layer.r1, fr);
                        Vector3 v = Polar(r, angleDeg);
                        v.y = HeightAt(r, angleDeg) + lift;
                        verts.Add(v);
                        // map the layer across its region's cell in the atlas
                        uvs.Add(new Vector2(((int)layer.region * Cell + 0.5f + fr * (Cell - 1)) / 64f,
                                            (0.5f + fa * (Cell - 1)) / Cell));
                        colors.Add(cellColor);
                    }
                }

                // Vertices were added one angle column at a time, each holding layer.radial + 1
                // vertices, so i2 is the same radius one angle step further on.
                int cols = layer.radial + 1;
                for (int a = 0; a < angular; a++)
                {
                    for (int r = 0; r < layer.radial; r++)
                    {
                        int i0 = start + a * cols + r;
                        int i1 = i0 + 1;
                        int i2 = i0 + cols;
                        int i3 = i2 + 1;
                        tris.Add(i0);
                        tris.Add(i2);
                        tris.Add(i1);
                        tris.Add(i1);
                        tris.Add(i2);
                        tris.Add(i3);
                    }
                }
            }

            // The mesh is cleared first, so old triangles cannot index past a vertex list that has
            // shrunk.
            mesh.Clear();
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
        }

        // ---------------------------------------------------------------- art

        static Material SharedMaterial
        {
            get
            {
                // Unity's object check also rebuilds the material if it has been destroyed.
                if (sharedMaterial) { return sharedMaterial; }

                // clone the soft glow material and feed it the atlas,
                // remapped through a purple ramp and tinted by vertex color
                Material source = Assets.Load<Material>("RoR2/Base/Common/VFX/matGlow2Soft.mat");
                // If the glow material fails to load, the fallback sprite shader does without the
                // optional properties set below.
                Material mat = source
                    ? new Material(source)
                    : new Material(Shader.Find("Sprites/Default"));
                mat.name = "matDragonTelegraph";
                mat.mainTexture = Atlas();
                if (mat.HasProperty("_RemapTex")) { mat.SetTexture("_RemapTex", Ramp()); }
                if (mat.HasProperty("_TintColor")) { mat.SetColor("_TintColor", Color.white); }
                if (mat.HasProperty("_Boost")) { mat.SetFloat("_Boost", 1.3f); }
                if (mat.HasProperty("_AlphaBoost")) { mat.SetFloat("_AlphaBoost", 1f); }
                if (mat.HasProperty("_AlphaBias")) { mat.SetFloat("_AlphaBias", 0f); }
                if (mat.HasProperty("_InvFade")) { mat.SetFloat("_InvFade", 30f); }
                if (mat.HasProperty("_SrcBlend")) { mat.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha); }
                if (mat.HasProperty("_DstBlend")) { mat.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha); }
                if (mat.HasProperty("_ZWrite")) { mat.SetFloat("_ZWrite", 0f); }
                if (mat.HasProperty("_Cull")) { mat.SetFloat("_Cull", (float)CullMode.Off); }
                // The flag keeps the generated material from being unloaded as unused.
                mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
                sharedMaterial = mat;
                return sharedMaterial;
            }
        }

        /// <summary>
        /// Each value's ordinal is its atlas cell index, so its order must match the Atlas switch
        /// and the U mapping in Rebuild.
        /// </summary>
        enum Region
        {
            FanBase,
            DiscBase,
            Front,
            Fill
        }

        struct Layer
        {
            public Region region;
            public float r0;
            public float r1;
            public int radial;
        }

        /// <summary>
        /// This is a 64x16 strip with one 16x16 cell per region, storing brightness in all four
        /// channels; cx runs from centre to outer edge and cy across the angle.
        /// </summary>
        static Texture2D Atlas()
        {
            const int width = Regions * Cell;
            Texture2D tex = new Texture2D(width, Cell, TextureFormat.RGBA32, false);
            tex.name = "texDragonTelegraph";
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

            Color[] pixels = new Color[width * Cell];
            for (int y = 0; y < Cell; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Region region = (Region)(x / Cell);
                    int cx = x % Cell;
                    int cy = y;
                    bool checker = ((cx + cy) & 1) == 0;
                    float v;
                    switch (region)
                    {
                        // Rows cy 0 and 15 are the cone's two side edges, and cx 15 is its outer
                        // rim.
                        case Region.FanBase:
                            // bright border on the outer edge and both sides,
                            // a slightly dimmer strip near the apex
                            if (cx == 15 || cy == 0 || cy == 15) { v = 1f; }
                            else if (cx == 14 || cy == 1 || cy == 14) { v = 0.8f; }
                            else { v = (cx < 2 ? 0.34f : 0.46f) + (checker ? 0.04f : 0); }
                            break;
                        case Region.DiscBase:
                            v = cx == 15 ? 1f : (cx == 14 ? 0.8f : 0.44f + (checker ? 0.04f : 0));
                            break;
                        case Region.Front:
                            // The inner half is transparent, and brightness rises from 0.24 at cx
                            // 8 to 1 at cx 15, so the wall is brightest at its leading edge.
                            v = cx >= 8 ? Mathf.Lerp(0.24f, 1f, (cx - 8) / 7f) : 0f;
                            break;
                        default: // Fill
                            // The fill is flat, with a slightly brighter rim where it meets the
                            // front.
                            v = cx == 15 ? 0.62f : 0.5f;
                            break;
                    }
                    pixels[y * width + x] = new Color(v, v, v, v);
                }
            }
            tex.SetPixels(pixels);
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>
        /// This builds a 256x8 gradient by linear interpolation between the stops; for example, x =
        /// 128 gives f of about 0.502, just past the 0.5 stop.
        /// </summary>
        static Texture2D Ramp()
        {
            Texture2D ramp = new Texture2D(256, 8, TextureFormat.RGBA32, false);
            ramp.name = "texDragonTelegraphRamp";
            ramp.wrapMode = TextureWrapMode.Clamp;
            ramp.hideFlags = HideFlags.DontUnloadUnusedAsset;

            (float, Color)[] stops = new[]
            {
                (0.00f, new Color(0.25f, 0.02f, 0.45f, 0f)),
                (0.20f, new Color(0.35f, 0.05f, 0.60f, 0.12f)),
                (0.50f, new Color(0.60f, 0.16f, 0.95f, 0.42f)),
                (0.80f, new Color(0.86f, 0.40f, 1.00f, 0.78f)),
                (1.00f, new Color(1.00f, 0.86f, 1.00f, 0.96f)),
            };
            Color[] pixels = new Color[256 * 8];
            for (int x = 0; x < 256; x++)
            {
                float f = x / 255f;
                // This default is never used in practice, since f never exceeds 1 and so always
                // matches the last segment.
                Color c = stops[stops.Length - 1].Item2;
                for (int s = 0; s < stops.Length - 1; s++)
                {
                    if (f <= stops[s + 1].Item1)
                    {
                        c = Color.Lerp(stops[s].Item2, stops[s + 1].Item2,
                            (f - stops[s].Item1) / (stops[s + 1].Item1 - stops[s].Item1));
                        break;
                    }
                }
                for (int y = 0; y < 8; y++) { pixels[y * 256 + x] = c; }
            }
            ramp.SetPixels(pixels);
            ramp.Apply(false, false);
            return ramp;
        }
    }
}
