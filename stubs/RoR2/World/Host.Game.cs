// Stand-in only (no game counterpart): the game's start-up steps that the start (example/) plays
// and that have no member of their own in the game's API: loading the game's own content and
// running the catalog set-up after it, and adding a local player. Also the game's own stages (a
// loop of five plain stages) and what each stage scene holds when loaded: flat ground on the world
// layer, spawn points, a teleporter and a combat director.
using System.Collections;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static partial class Game
    {
        public const string MoonAddress = "RoR2/Base/moon2/moon2.asset";

        static GameObject holder;

        // The one stand-in survivor.
        public static SurvivorDef survivor { get; private set; }

        // Registers the game's own content, then runs the catalog set-up the game runs once content
        // has loaded (the skin catalog's, with its hooks, run to its end a frame per step).
        public static void LoadContent()
        {
            if (!survivor)
            {
                survivor = BuildSurvivor();
                ContentManager.Add(ref ContentManager.bodyPrefabs, survivor.bodyPrefab);
                ContentManager.Add(ref ContentManager.survivorDefs, survivor);
                var moon = (SceneDef)GameContent.Load(MoonAddress, typeof(SceneDef));
                if (moon)
                    ContentManager.Add(ref ContentManager.sceneDefs, moon);
                foreach (var scene in ContentManager.sceneDefs)
                {
                    if (scene && scene.mainTrack)
                        ContentManager.Add(ref ContentManager.musicTrackDefs, scene.mainTrack);
                    if (scene && scene.bossTrack)
                        ContentManager.Add(ref ContentManager.musicTrackDefs, scene.bossTrack);
                }
            }
            EffectCatalog.Init();
            RunToEnd(SkinCatalog.Init());
        }

        // A player at this machine who will play the given survivor once a run starts.
        public static LocalUser AddLocalPlayer(SurvivorDef survivorDef)
        {
            var go = new GameObject("NetworkUser");
            Object.DontDestroyOnLoad(go);
            var networkUser = go.AddComponent<NetworkUser>();
            networkUser.survivorPreference = survivorDef;
            var localUser = new LocalUser { currentNetworkUser = networkUser };
            networkUser.localUser = localUser;
            LocalUserManager.AddUser(localUser);
            return localUser;
        }

        // Steps a coroutine (and those it yields) to its end, one frame per yield.
        static void RunToEnd(IEnumerator routine)
        {
            while (routine != null && routine.MoveNext())
            {
                if (routine.Current is IEnumerator inner)
                    RunToEnd(inner);
                else
                    Loop.Step();
            }
        }

        // A walking body whose model has two renderers, each with its own textured material, a
        // default skin listing them, and a display copy of the model for the lobby.
        static SurvivorDef BuildSurvivor()
        {
            if (!holder)
            {
                holder = new GameObject("GameStandIns");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }
            var source = (GameObject)GameContent.Load("RoR2/Base/Imp/ImpBody.prefab", typeof(GameObject));
            var body = Object.Instantiate(source, holder.transform);
            body.name = "StandInSurvivorBody";
            body.GetComponent<CharacterBody>().baseNameToken = "STANDIN_SURVIVOR_BODY_NAME";
            body.GetComponent<TeamComponent>().teamIndex = TeamIndex.Player;

            var model = body.GetComponent<ModelLocator>().modelTransform;
            model.name = "mdlStandInSurvivor";
            var characterModel = model.GetComponent<CharacterModel>();
            foreach (var info in characterModel.baseRendererInfos)
                Object.DestroyImmediate(info.renderer.gameObject);
            var torso = Part(model, "Torso", new Vector3(0f, 0.9f, 0f), new Vector3(0.8f, 1.2f, 0.5f),
                Textured("matStandInSurvivorTorso", new Color32(70, 110, 160, 255), new Color32(200, 200, 210, 255), false));
            var head = Part(model, "Head", new Vector3(0f, 1.75f, 0f), new Vector3(0.5f, 0.5f, 0.5f),
                Textured("matStandInSurvivorHead", new Color32(220, 180, 140, 255), new Color32(40, 30, 30, 255), true));
            characterModel.baseRendererInfos = new[]
            {
                new CharacterModel.RendererInfo { renderer = torso, defaultMaterial = torso.sharedMaterial },
                new CharacterModel.RendererInfo { renderer = head, defaultMaterial = head.sharedMaterial }
            };

            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinStandInSurvivorDefault";
            skin.nameToken = "STANDIN_SURVIVOR_SKIN_DEFAULT_NAME";
            skin.rootObject = model.gameObject;
            skin.rendererInfos = (CharacterModel.RendererInfo[])characterModel.baseRendererInfos.Clone();
            model.gameObject.AddComponent<ModelSkinController>().skins = new[] { skin };

            var display = Object.Instantiate(model.gameObject, holder.transform);
            display.name = "StandInSurvivorDisplay";

            var def = ScriptableObject.CreateInstance<SurvivorDef>();
            def.name = "StandInSurvivor";
            def.cachedName = "StandInSurvivor";
            def.bodyPrefab = body;
            def.displayPrefab = display;
            return def;
        }

        static MeshRenderer Part(Transform model, string name, Vector3 center, Vector3 size, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(model, false);
            go.transform.localPosition = center;
            go.AddComponent<MeshFilter>().sharedMesh = Cube(name, size);
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            return renderer;
        }

        static Mesh Cube(string name, Vector3 size)
        {
            var h = size * 0.5f;
            var vertices = new Vector3[8];
            for (int i = 0; i < 8; i++)
                vertices[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            var mesh = new Mesh { name = "mesh" + name, vertices = vertices };
            mesh.triangles = new[]
            {
                0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
                2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        // A standard-shader material whose own 16x16 texture is a checker of two colours; with
        // glow, an emission texture lights its middle rows (eyes).
        static Material Textured(string name, Color32 a, Color32 b, bool glow)
        {
            var material = new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = name };
            material.SetTexture("_MainTex", Texture("tex" + name.Substring(3), (x, y) => ((x / 4 + y / 4) & 1) == 0 ? a : b));
            material.SetColor("_Color", Color.white);
            if (glow)
            {
                material.EnableKeyword("_EMISSION");
                material.SetTexture("_EmTex", Texture("tex" + name.Substring(3) + "Emission",
                    (x, y) => y >= 7 && y <= 8 && (x == 4 || x == 11) ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 255)));
                material.SetColor("_EmColor", Color.white);
                material.SetFloat("_EmPower", 1f);
            }
            return material;
        }

        static Texture2D Texture(string name, System.Func<int, int, Color32> pixel)
        {
            var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = name };
            var pixels = new Color32[16 * 16];
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                    pixels[y * 16 + x] = pixel(x, y);
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }
    }

    internal static class Scenes
    {
        // The game's own stages: a loop of five, each leading to the next.
        internal static SceneDef[] OwnStages()
        {
            var stages = new SceneDef[Run.StagesPerLoop];
            for (int i = 0; i < stages.Length; i++)
            {
                stages[i] = ScriptableObject.CreateInstance<SceneDef>();
                stages[i].name = stages[i].cachedName = "stage" + (i + 1);
                stages[i].stageOrder = i + 1;
                stages[i].nameToken = "STAGE" + (i + 1) + "_NAME";
            }
            for (int i = 0; i < stages.Length; i++)
            {
                var next = ScriptableObject.CreateInstance<SceneCollection>();
                next.name = "sgStage" + (i + 2 > stages.Length ? 1 : i + 2);
                next.sceneEntries = new[] { new SceneCollection.SceneEntry { sceneDef = stages[(i + 1) % stages.Length], weight = 1f } };
                stages[i].destinationsGroup = next;
            }
            return stages;
        }

        // What a loaded stage scene holds of its own (set as SceneManager.populateScene).
        internal static void Populate(Scene scene)
        {
            var sceneDef = SceneCatalog.FindSceneDef(scene.name);
            if (!sceneDef || sceneDef.sceneType != SceneType.Stage)
                return;
            var ground = new GameObject("Ground");
            ground.layer = LayerIndex.world.intVal;
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);

            var spawnPoints = new GameObject("SpawnPoints");
            for (int i = 0; i < 4; i++)
            {
                var point = new GameObject("SpawnPoint" + i);
                point.transform.SetParent(spawnPoints.transform, false);
                point.transform.localPosition = new Vector3(i % 2 == 0 ? -3f : 3f, 0f, i < 2 ? -3f : 3f);
                point.AddComponent<SpawnPoint>();
            }

            var teleporter = new GameObject("Teleporter");
            teleporter.transform.position = new Vector3(0f, 0f, 40f);
            teleporter.AddComponent<TeleporterInteraction>();

            new GameObject("Director").AddComponent<CombatDirector>();
        }
    }
}
