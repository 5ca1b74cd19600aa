// The Ender Dragon skin and the look the plug-in builds from code: box meshes, pixel-art
// portraits and icons.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Example;
using RoR2;
using RoR2.ContentManagement;
using TheEndMod;
using TheEndMod.Skins;
using UnityEngine;
using Xunit;

namespace TheEnd.Tests
{
    public class SkinTests
    {
        // The skin catalog's set-up gave the survivor the skin, locked behind its unlock;
        // applying it paints the survivor's own textures purple and adds the aura and the wings;
        // the icon is saved as a PNG.
        [Fact]
        public void DragonSkinIsAddedLockedAndApplyingItPaintsTheSurvivorWithAuraAndWings()
        {
            World.EnterTheEnd();
            var user = Start.user.currentNetworkUser;
            user.unlockables.Remove(DragonSkins.unlockable);
            Assert.Contains("StandInSurvivorBody(mdlStandInSurvivor,skin,chest)", World.Type("theend devsurvivors"));
            Assert.Contains("1:skinStandInSurvivorBodyEnderDragon 'Ender Dragon' icon=texEnderDragonSkinIcon unlock=Skins.TheEnd.EnderDragon",
                World.Type("theend devskins"));

            var model = Start.user.cachedBody.modelLocator.modelTransform;
            var skin = model.GetComponent<ModelSkinController>().skins[1];
            Assert.Same(DragonSkins.unlockable, skin.unlockableDef);
            Assert.DoesNotContain(DragonSkins.unlockable, user.unlockables);

            Assert.Contains("applying skinStandInSurvivorBodyEnderDragon (skin 1 of 2) to mdlStandInSurvivor", World.Type("theend devapply"));
            // The paint runs on a worker thread: the game goes on until the skin is on.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!model.Find("EnderDragonAura") && clock.Elapsed.TotalSeconds < 60)
                World.Type("wait 0.1");
            Assert.Contains("pending=0", World.Type("theend devstatus"));

            var torso = model.Find("Torso").GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal("matStandInSurvivorTorso_EnderDragon", torso.name);
            var painted = torso.GetTexture("_MainTex");
            Assert.Equal("matStandInSurvivorTorso_EnderAlbedo", painted.name);
            Color mean = Mean(Pixels(painted));
            Assert.True(mean.r > mean.g && mean.b > mean.g, "not purple: " + mean);
            // The survivor's own material keeps its look for the default skin.
            Assert.Equal("texStandInSurvivorTorso", skin.baseSkins[0].rendererInfos[0].defaultMaterial.GetTexture("_MainTex").name);

            var aura = model.Find("EnderDragonAura");
            Assert.NotNull(aura.GetComponentInChildren<ParticleSystem>());
            foreach (var wing in new[] { "WingL", "WingR" })
            {
                var w = model.GetComponentsInChildren<Transform>().Single(t => t.name == wing && t.parent.name == "EnderDragonWings");
                AssertFaces(w.Find("Bones").GetComponent<MeshFilter>().sharedMesh, 10f, 24);
                AssertFaces(w.Find("Membrane").GetComponent<MeshFilter>().sharedMesh, 6f, 8);
            }
            Assert.Contains("mdlStandInSurvivor: h=1.25 chest=", World.Type("theend devaurainfo"));

            string png = Path.Combine(World.Root, "devout", "skin_icon.png");
            if (File.Exists(png)) File.Delete(png);
            Assert.Contains("saved skin_icon.png", World.Type("theend devsaveicon"));
            var icon = ReadPng(File.ReadAllBytes(png), out int width);
            Assert.Equal(128, width);
            Assert.Equal(new Color32(0, 0, 0, 0), icon[0, 0]);
            Assert.Equal(new Color32(204, 51, 255, 255), icon[31, 51]); // an eye
            Assert.Equal(new Color32(205, 200, 214, 255), icon[51, 86]); // a tooth, below it

            DragonSkins.GrantUnlock();
            Assert.Contains(DragonSkins.unlockable, user.unlockables);
        }

        // The paint: the pattern tile meets itself at its edges, so where a texture repeats
        // it the hairline cracks run on and no seam shows. At DetailRepeat 3, 1536 texels take one
        // tile texel each; the cracks are widened and the other grooves off to make them plain.
        [Fact]
        public void PaintedCracksShowNoSeamWhereTheTileRepeats()
        {
            const int w = 1536, h = 512;
            float veins = EnderPaint.VeinDensity, grooves = EnderPaint.GrooveShare, width = EnderPaint.TileFineWidth, groove = EnderPaint.Groove, fine = EnderPaint.FineCracks;
            var albedo = new Color32[w * h];
            try
            {
                EnderPaint.VeinDensity = 0; EnderPaint.GrooveShare = 0; EnderPaint.TileFineWidth = 4; EnderPaint.Groove = 1; EnderPaint.FineCracks = 1;
                var grey = Enumerable.Repeat(new Color32(128, 128, 128, 255), w * h).ToArray();
                EnderPaint.Paint(new EnderPaint.Source { material = "mat", texture = "TrimSheet", baseColor = Color.white }, grey, null, w, h, albedo, new Color32[w * h]);
            }
            finally
            {
                EnderPaint.VeinDensity = veins; EnderPaint.GrooveShare = grooves; EnderPaint.TileFineWidth = width; EnderPaint.Groove = groove; EnderPaint.FineCracks = fine;
            }
            // How much the shade changes from one column to the next, over all rows.
            double Step(int x) => Enumerable.Range(0, h).Sum(y => Math.Abs(albedo[y * w + x].g - albedo[y * w + x + 1].g));
            Assert.InRange(Step(EnderPaint.TileN - 1), 0, 1.5 * Enumerable.Range(0, w - 1).Average(Step));
        }

        // Boxes: a mob's parts are boxes of 6 outward faces at the size given, their UVs
        // tiled one texture per 16 units.
        [Fact]
        public void MobModelPartsAreOutwardBoxesOfTheGivenSizeTiledPerPixel()
        {
            World.Boot();
            var body = ContentManager.bodyPrefabs.Single(b => b.name == "EndermiteBody");
            var meshes = body.GetComponentsInChildren<MeshFilter>(true).ToDictionary(f => f.name, f => f.sharedMesh);
            foreach (var mesh in meshes.Values)
                AssertFaces(mesh, 1f / 16f, 24);
            Assert.Equal(new Vector3(0f, 0.5f, 1f), meshes["Head"].bounds.center);
            Assert.Equal(new Vector3(4f, 3f, 3f), meshes["Head"].bounds.size);
            Assert.Equal(48, meshes["Eyes"].vertices.Length);
        }

        // Portraits: the first string is the top row, empty cells take the background.
        [Fact]
        public void PortraitHasItsFirstStringOnTop()
        {
            World.Boot();
            var portrait = (Texture2D)ContentManager.bodyPrefabs.Single(b => b.name == "EndermiteBody").GetComponent<CharacterBody>().portraitIcon;
            Assert.Equal(FilterMode.Point, portrait.filterMode);
            Color32 legs = portrait.GetPixel(1, 2), back = portrait.GetPixel(1, 13);
            Assert.Equal(new Color32(30, 22, 38, 255), legs);          // row 13: ".D..D......D..D."
            Assert.Equal((Color32)new Color(0.1f, 0.06f, 0.14f), back); // row 2 is empty: the background
            Assert.Equal(new Color32(200, 80, 255, 255), (Color32)portrait.GetPixel(4, 8)); // an eye, row 7
        }

        // Icons: 128x128, each cell 8x8, empty cells beside a filled one (diagonals too)
        // take the outline, the rest of the ground is clear.
        [Fact]
        public void ItemIconIsOutlinedOnAClearGround()
        {
            World.Boot();
            var sprite = ContentManager.itemDefs.Single(i => i.name == "Elytra").pickupIconSprite;
            var tex = sprite.texture;
            Assert.Equal(128, tex.width);
            Assert.Equal(FilterMode.Point, tex.filterMode);
            // Row 1 is "......K..K......": cell (6, 14) is filled; row 0 is empty.
            Color32 Cell(int cx, int cy) => tex.GetPixel(cx * 8 + 3, cy * 8 + 4);
            var outline = (Color32)new Color(0.75f, 0.55f, 1f, 0.9f);
            Assert.Equal(new Color32(30, 26, 40, 255), Cell(6, 14));
            Assert.Equal(outline, Cell(5, 14));
            Assert.Equal(outline, Cell(5, 15));
            Assert.Equal(new Color32(0, 0, 0, 0), Cell(3, 15));
            Assert.Equal(new Color32(0, 0, 0, 0), Cell(0, 0));
        }

        // Every 4 vertices are one flat face: one normal, its triangles wound to face it, UVs the
        // face-plane position at the tiling, not mirrored. Boxes (groups of 24) face out from their
        // centre; quads (groups of 8) are seen from both sides.
        private static void AssertFaces(Mesh mesh, float tiling, int group)
        {
            Vector3[] v = mesh.vertices, n = mesh.normals;
            Vector2[] uv = mesh.uv;
            int[] tris = mesh.triangles;
            Assert.True(v.Length > 0 && v.Length % group == 0, mesh.name + ": " + v.Length + " vertices");
            Assert.Equal(v.Length / 4 * 6, tris.Length);
            foreach (var p in v)
                Assert.True(mesh.bounds.SqrDistance(p) < 1e-8f, mesh.name + " bounds");
            for (int f = 0; f < v.Length; f += 4)
            {
                for (int k = 0; k < 4; k++)
                {
                    Assert.True((n[f + k] - n[f]).magnitude < 1e-4f && Mathf.Abs(n[f].magnitude - 1f) < 1e-4f, mesh.name + " normals");
                    for (int j = 0; j < 4; j++)
                        Assert.True(Mathf.Abs((uv[f + k] - uv[f + j]).magnitude - (v[f + k] - v[f + j]).magnitude * tiling) < 1e-3f * Mathf.Max(1f, tiling), mesh.name + " uv");
                }
                for (int t = f / 4 * 6; t < f / 4 * 6 + 6; t += 3)
                {
                    int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                    Assert.True(a >= f && a < f + 4 && b >= f && b < f + 4 && c >= f && c < f + 4, mesh.name + " triangle outside its face");
                    Assert.True(Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), n[f]) > 0f, mesh.name + " winding");
                    Vector2 du = uv[b] - uv[a], dv = uv[c] - uv[a];
                    if (group == 24)
                        Assert.True(du.x * dv.y - du.y * dv.x < 0f, mesh.name + " mirrored uv");
                }
                int start = f - f % group;
                if (group == 24)
                {
                    Vector3 centre = Vector3.zero, face = Vector3.zero;
                    for (int k = 0; k < 24; k++) centre += v[start + k] / 24f;
                    for (int k = 0; k < 4; k++) face += v[f + k] / 4f;
                    Assert.True(Vector3.Dot(face - centre, n[f]) > 0f, mesh.name + " inward face");
                }
                else if (f % 8 == 4)
                {
                    Assert.True((n[f] + n[f - 4]).magnitude < 1e-4f, mesh.name + " one-sided quad");
                    for (int k = 0; k < 4; k++)
                        Assert.Contains(v[f + k], v.Skip(f - 4).Take(4));
                }
            }
        }

        // Any texture's pixels, read back through a render texture as the plug-in does.
        private static Color[] Pixels(Texture tex)
        {
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(tex, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            return copy.GetPixels();
        }

        private static Color Mean(Color[] px) =>
            px.Aggregate(Color.clear, (s, c) => s + c) / px.Length;

        // An 8-bit RGBA PNG, as [x, y] with y counted from the top.
        private static Color32[,] ReadPng(byte[] file, out int width)
        {
            var data = new MemoryStream();
            width = 0;
            int height = 0;
            for (int at = 8; at < file.Length;)
            {
                int length = (file[at] << 24) | (file[at + 1] << 16) | (file[at + 2] << 8) | file[at + 3];
                string type = System.Text.Encoding.ASCII.GetString(file, at + 4, 4);
                if (type == "IHDR")
                {
                    width = (file[at + 10] << 8) | file[at + 11];
                    height = (file[at + 14] << 8) | file[at + 15];
                    Assert.Equal(new byte[] { 8, 6 }, file.Skip(at + 16).Take(2));
                }
                if (type == "IDAT")
                    data.Write(file, at + 8, length);
                at += length + 12;
            }
            data.Position = 0;
            var raw = new MemoryStream();
            new ZLibStream(data, CompressionMode.Decompress).CopyTo(raw);
            byte[] r = raw.ToArray();
            var px = new Color32[width, height];
            int stride = width * 4 + 1;
            for (int y = 0; y < height; y++)
            {
                Assert.Equal(0, r[y * stride]);
                for (int x = 0; x < width; x++)
                {
                    int i = y * stride + 1 + x * 4;
                    px[x, y] = new Color32(r[i], r[i + 1], r[i + 2], r[i + 3]);
                }
            }
            return px;
        }
    }
}
