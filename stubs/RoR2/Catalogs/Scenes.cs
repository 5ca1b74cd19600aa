// Stand-in for the game's scenes: SceneDef (a stage's name, order, tokens, music and where its
// exits lead), SceneCollection (weighted scene choices) and SceneCatalog (the registered scenes,
// and the scene the run is on now).
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum SceneType
    {
        Stage
    }

    public partial class SceneDef : ScriptableObject
    {
        public string cachedName;
        public AssetReferenceScene sceneAddress;
        public SceneType sceneType = SceneType.Stage;
        public int stageOrder;
        public string nameToken;
        public string subtitleToken;
        public string loreToken;
        public Color environmentColor = Color.white;
        public bool validForRandomSelection = true;
        public bool shouldIncludeInLogbook = true;
        public bool blockOrbitalSkills;
        public SceneCollection destinationsGroup;
        public MusicTrackDef mainTrack;
        public MusicTrackDef bossTrack;
        public Material portalMaterial;
    }

    public partial class SceneCollection : ScriptableObject
    {
        [Serializable]
        public partial struct SceneEntry
        {
            public SceneDef sceneDef;
            public float weight;
        }

        public SceneEntry[] sceneEntries = new SceneEntry[0];

        // A scene drawn by weight; null when the collection holds none.
        internal SceneDef PickScene()
        {
            var entries = sceneEntries.Where(e => e.sceneDef && e.weight > 0f).ToArray();
            float roll = UnityEngine.Random.value * entries.Sum(e => e.weight);
            foreach (var entry in entries)
            {
                roll -= entry.weight;
                if (roll <= 0f)
                    return entry.sceneDef;
            }
            return entries.Length > 0 ? entries[entries.Length - 1].sceneDef : null;
        }
    }

    public static partial class SceneCatalog
    {
        public static IEnumerable<SceneDef> allSceneDefs => ContentManager.sceneDefs;

        // The scene of the stage the run entered last.
        public static SceneDef mostRecentSceneDef { get; internal set; }

        public static SceneDef FindSceneDef(string sceneName) =>
            ContentManager.sceneDefs.FirstOrDefault(s => s && s.cachedName == sceneName);
    }
}
