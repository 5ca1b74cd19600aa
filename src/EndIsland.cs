using System.Collections.Generic;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace TheEndMod;

/// <summary>
/// Builds The End from code: an end-stone island with obsidian pillars in a ring, a bedrock
/// fountain at its centre and a star sky, plus the ground nodes and player spawn points the
/// stage needs. Nothing is random, so every peer builds the same island.
/// </summary>
internal static class EndIsland
{
    /// <summary>The built island; null until Build has finished.</summary>
    public static GameObject root;

    /// <summary>Island centre at ground level; the ground's top is at this height.</summary>
    public static readonly Vector3 Origin = Vector3.zero;
    public const float IslandRadius = 100f;

    // The fountain: a bedrock rim around the exit pool (its inner width is EndExitPool's 10.4 m
    // surface) and a bedrock pillar in the middle, whose top is the dragon's perch.
    const float RimOuter = 7f, RimWidth = 1.8f, RimHeight = 0.5f;
    const float FountainHeight = 8f;

    public static Vector3 PerchPoint => Origin + Vector3.up * FountainHeight;
    /// <summary>The exit pool's surface, inside the rim and below its top.</summary>
    public static Vector3 PortalCenter => Origin + Vector3.up * 0.3f;

    public class Pillar
    {
        public Vector3 basePos;      // ground at its foot
        public Vector3 crystalPos;   // middle of its walkable top
        public float radius;         // half its width
    }

    /// <summary>Refilled by each Build.</summary>
    public static readonly List<Pillar> pillars = new List<Pillar>();

    /// <summary>
    /// The pillars that carry the summoning sites, about a quarter turn apart. They end in a wide
    /// crying-obsidian crown, so the roof shulkers 3.2 m from the crystal have a floor, and they
    /// get ground nodes on top. They stand SummonPillarHeight tall, so the ground around one is
    /// within reach of its crystal: nodes 12-18 m from it (teleportnear site), a player beside it
    /// within WakeDistance of the site's foot, and its shatter blast (18 m) on the guard ring.
    /// </summary>
    public static readonly int[] SummonPillars = { 0, 3, 5, 8 };
    const float SummonPillarHeight = 12f;

    // Ten pillars 36° apart on a ring. The first sits at 80°, so the dragon's entrance comes in
    // through the gap at 98° and leaves through the one at 278°, and the gateway 26 m out on +z
    // stays clear of them.
    const int PillarCount = 10;
    const float PillarRing = 40f, FirstPillarAngle = 80f;

    // The ground is rows along x, RowWidth deep, so its outline is stepped like the blocks it is
    // drawn with. Below the top slab, narrower layers give the island its hanging underside.
    const float RowWidth = 5f;
    static readonly (float radius, float top, float bottom)[] Layers =
    {
        (IslandRadius, 0f, -4f), (IslandRadius * 0.8f, -4f, -10f),
        (IslandRadius * 0.55f, -10f, -18f), (IslandRadius * 0.3f, -18f, -30f),
    };

    const float NodeSpacing = 6f;
    const float SkyRadius = 1000f;

    public static void Build()
    {
        if (root) Object.Destroy(root);
        root = null;
        pillars.Clear();

        var island = new GameObject("EndIsland");
        island.transform.position = Origin;

        // Ground: every layer is drawn, only the top slab is solid.
        var ground = new List<(Vector3, Vector3, bool)>();
        for (int l = 0; l < Layers.Length; l++)
        {
            var (radius, top, bottom) = Layers[l];
            for (float z = -radius; z < radius; z += RowWidth)
            {
                float half = RowHalfWidth(radius, z);
                if (half > 0f)
                    ground.Add((new Vector3(0f, (top + bottom) * 0.5f, z + RowWidth * 0.5f),
                        new Vector3(half * 2f, top - bottom, RowWidth), l == 0));
            }
        }
        Part(island, "Ground", Assets.Lit("matEndStone", PixelTextures.EndStone, Color.white), ground);

        // Pillars: two crossed boxes make each one roughly round.
        var obsidian = new List<(Vector3, Vector3, bool)>();
        var crowns = new List<(Vector3, Vector3, bool)>();
        for (int i = 0; i < PillarCount; i++)
        {
            float a = (FirstPillarAngle + i * 360f / PillarCount) * Mathf.Deg2Rad;
            var foot = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * PillarRing;
            // Radii 3 to 5 m and heights 22 to 38 m, mixed around the ring; summoning pillars lower.
            bool summon = System.Array.IndexOf(SummonPillars, i) >= 0;
            float r = 3f + i % 3;
            float h = summon ? SummonPillarHeight : 22f + 4f * (i * 3 % 5);
            var center = foot + Vector3.up * (h * 0.5f);
            obsidian.Add((center, new Vector3(r * 2f, h, r * 1.2f), true));
            obsidian.Add((center, new Vector3(r * 1.2f, h, r * 2f), true));
            if (summon)
                crowns.Add((foot + Vector3.up * (h - 0.75f), new Vector3(r * 2f + 3f, 1.5f, r * 2f + 3f), true));
            pillars.Add(new Pillar { basePos = Origin + foot, crystalPos = Origin + foot + Vector3.up * h, radius = r });
        }
        Part(island, "Pillars", Assets.Lit("matObsidian", PixelTextures.Obsidian, Color.white, 0.6f), obsidian);
        Part(island, "Crowns", Assets.Lit("matCryingObsidian", PixelTextures.CryingObsidian, Color.white, 0.6f,
            PixelTextures.CryingObsidian, new Color(0.7f, 0.3f, 1f), 1.5f), crowns);

        // Fountain: the rim's four sides and the central pillar.
        float side = RimOuter - RimWidth * 0.5f, inner = RimOuter * 2f - RimWidth * 2f;
        Part(island, "Fountain", Assets.Lit("matBedrock", PixelTextures.Bedrock, Color.white), new List<(Vector3, Vector3, bool)>
        {
            (new Vector3(0f, RimHeight * 0.5f, side), new Vector3(RimOuter * 2f, RimHeight, RimWidth), true),
            (new Vector3(0f, RimHeight * 0.5f, -side), new Vector3(RimOuter * 2f, RimHeight, RimWidth), true),
            (new Vector3(side, RimHeight * 0.5f, 0f), new Vector3(RimWidth, RimHeight, inner), true),
            (new Vector3(-side, RimHeight * 0.5f, 0f), new Vector3(RimWidth, RimHeight, inner), true),
            (new Vector3(0f, FountainHeight * 0.5f, 0f), new Vector3(2f, FountainHeight, 2f), true),
        });

        // Sky: a sphere seen from inside, shown by its own emission.
        var sky = new GameObject("Sky");
        sky.transform.SetParent(island.transform, false);
        sky.AddComponent<MeshFilter>().sharedMesh = SkySphere();
        sky.AddComponent<MeshRenderer>().sharedMaterial = Assets.Lit("matEndSky", PixelTextures.StarSky,
            Color.black, 0f, PixelTextures.StarSky, Color.white, 1f);

        var graph = GroundNodes();
        island.AddComponent<SceneInfo>().groundNodes = graph;

        // Players start on the south edge, facing the fountain.
        for (int i = 0; i < 4; i++)
        {
            var spawn = new GameObject("SpawnPoint");
            spawn.transform.SetParent(island.transform, false);
            spawn.transform.localPosition = new Vector3(-6f + i * 4f, 0f, -72f);
            spawn.transform.localRotation = Quaternion.LookRotation(Vector3.forward);
            spawn.AddComponent<SpawnPoint>();
        }

        root = island;
        TheEndPlugin.log.LogInfo($"The End built: {pillars.Count} pillars, {graph.nodes.Length} ground nodes");
    }

    /// <summary>Half the x extent of a layer's ground row that holds z; 0 past its edge.</summary>
    static float RowHalfWidth(float radius, float z)
    {
        float row = Mathf.Floor(z / RowWidth) * RowWidth + RowWidth * 0.5f;
        float sq = radius * radius - row * row;
        return sq > 0f ? Mathf.Floor(Mathf.Sqrt(sq)) : 0f;
    }

    /// <summary>
    /// One mesh of boxes (position, size, solid) under the island; each solid box also gets its
    /// own child with a collider on the world layer.
    /// </summary>
    static void Part(GameObject island, string name, Material material, List<(Vector3 center, Vector3 size, bool solid)> boxes)
    {
        var go = new GameObject(name);
        go.transform.SetParent(island.transform, false);
        // One 16-pixel texture every 2 m, so the blocks read 2 m wide.
        var mesh = new MeshUtil.BoxBuilder(0.5f);
        foreach (var (center, size, solid) in boxes)
        {
            mesh.Box(center, size);
            if (!solid) continue;
            var col = new GameObject("Collider") { layer = LayerIndex.world.intVal };
            col.transform.SetParent(go.transform, false);
            col.transform.localPosition = center;
            col.AddComponent<BoxCollider>().size = size;
        }
        go.AddComponent<MeshFilter>().sharedMesh = mesh.ToMesh(name);
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>
    /// A grid of ground nodes on the top slab, 2 m in from its edge, out of the fountain and the
    /// pillars; four more on each summoning pillar's crown, too small for the bigger hulls.
    /// </summary>
    static NodeGraph GroundNodes()
    {
        var nodes = new List<NodeGraph.Node>();
        int steps = Mathf.FloorToInt(IslandRadius / NodeSpacing);
        for (int zi = -steps; zi <= steps; zi++)
        {
            for (int xi = -steps; xi <= steps; xi++)
            {
                var p = new Vector3(xi * NodeSpacing, 0f, zi * NodeSpacing);
                if (Mathf.Abs(p.x) > RowHalfWidth(IslandRadius, p.z) - 2f) continue;
                if (Mathf.Abs(p.x) < RimOuter + 1f && Mathf.Abs(p.z) < RimOuter + 1f) continue;
                if (pillars.Exists(q => Vector3.Distance(q.basePos - Origin, p) < q.radius * 1.2f + 1f)) continue;
                nodes.Add(new NodeGraph.Node { position = Origin + p });
            }
        }
        foreach (int idx in SummonPillars)
        {
            var top = pillars[idx].crystalPos;
            foreach (var d in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
                nodes.Add(new NodeGraph.Node { position = top + d * 2.5f, forbiddenHulls = HullMask.Golem | HullMask.BeetleQueen });
        }
        var graph = ScriptableObject.CreateInstance<NodeGraph>();
        graph.name = "EndIslandGroundNodes";
        graph.nodes = nodes.ToArray();
        return graph;
    }

    /// <summary>A latitude-longitude sphere facing inward, UVs matching the equirectangular StarSky.</summary>
    static Mesh SkySphere()
    {
        const int slices = 32, stacks = 16;
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        for (int j = 0; j <= stacks; j++)
        {
            float lat = Mathf.PI * ((float)j / stacks - 0.5f);
            for (int i = 0; i <= slices; i++)
            {
                float lon = 2f * Mathf.PI * i / slices;
                var dir = new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Sin(lon));
                verts.Add(dir * SkyRadius);
                normals.Add(-dir);
                // Seen from inside, longitude runs right to left, so u runs backwards to keep the
                // sky unmirrored.
                uvs.Add(new Vector2(1f - (float)i / slices, (float)j / stacks));
            }
        }
        for (int j = 0; j < stacks; j++)
        {
            for (int i = 0; i < slices; i++)
            {
                int a = j * (slices + 1) + i, b = a + 1, c = b + slices + 1, d = a + slices + 1;
                // Clockwise seen from the centre, which is the side Unity draws.
                tris.Add(a); tris.Add(b); tris.Add(c);
                tris.Add(a); tris.Add(c); tris.Add(d);
            }
        }
        var mesh = new Mesh { name = "EndSky" };
        mesh.SetVertices(verts);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        return mesh;
    }
}
