/*
 * Sets up a BepInEx plugin that binds its settings, upgrades one stored setting once, then calls
 * each subsystem's Init in a fixed order. It also defines an extra stage at runtime by pointing a
 * new SceneDef at an existing scene address and registering it with the content system. Whenever a
 * scene named "space" loads, every root object it came with is hidden and the island is built in
 * its place; any failure during that build is logged.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HG;
using MonoMod.Cil;
using R2API;
using R2API.ContentManagement;
using R2API.Utils;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using TheEndMod.Dragon;
using TheEndMod.Enderman;
using TheEndMod.Mobs;
using TheEndMod.Awakening;
using TheEndMod.Items;
using TheEndMod.Skins;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Playables;
using UnityEngine.Networking;
using RoR2.Networking;
using UnityEngine.SceneManagement;

namespace TheEndMod
{
    /// <summary>
    /// Hard dependencies stop this plugin from loading unless these plugins are present, and the
    /// network attribute requires every player to run the same mod version.
    /// </summary>
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(R2API.LanguageAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(R2API.PrefabAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]

    [BepInPlugin(GUID, NAME, VERSION)]
    public class TheEndPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.quarinia.theend";
        public const string NAME = "TheEnd";
        public const string VERSION = "0.1.3";

        /// <summary>
        /// Both are assigned first thing in Awake; EndStage's scene handler logs through log, so it
        /// relies on Awake having run.
        /// </summary>
        internal static TheEndPlugin instance;
        internal static ManualLogSource log;
        /// <summary>
        /// Kept static so other classes can read each entry's Value after Awake has bound it.
        /// </summary>
        internal static ConfigEntry<bool> portalAfterStage5;
        internal static ConfigEntry<float> dragonHealthMultiplier;
        internal static ConfigEntry<float> dragonItemScaling;

        void Awake()
        {
            instance = this;
            log = Logger;
            portalAfterStage5 = Config.Bind("General", "PortalAfterStage5", true,
                "Open a portal to The End next to the teleporter once it is charged on a stage-5 map.");
            dragonHealthMultiplier = Config.Bind("Dragon", "HealthMultiplier", 1.5f,
                "Extra multiplier on the Ender Dragon's health, on top of its final-boss scaling " +
                "(difficulty and player count). Only the host's value counts.");
            // For the description's example, 30 whites, 10 greens and 3 reds give 30×1 + 10×2 +
            // 3×4 = 62 points, and 62 × 0.015 = 0.93, matching its "about 1.9x".
            dragonItemScaling = Config.Bind("Dragon", "ItemScaling", 0.015f,
                "Extra dragon health per item the players carry (average per player; whites count 1, " +
                "greens 2, bosses 3, reds 4). 0.015 means a player with 30 whites, 10 greens and 3 reds " +
                "(62 points) makes it about 1.9x tougher. 0 turns it off. " +
                "Only the host's value counts.");
            // The default of 1 is what a config file without this key reads as, so the block below
            // runs once and then stores 2, and later launches skip it.
            ConfigEntry<int> configVersion = Config.Bind("Internal", "ConfigVersion", 1,
                "Used to update old default values. Leave it alone.");
            if (configVersion.Value < 2)
            {
                // Give anyone still on the old default the new one.
                if (Mathf.Approximately(dragonHealthMultiplier.Value, 3f))
                {
                    dragonHealthMultiplier.Value = (float)dragonHealthMultiplier.DefaultValue;
                }
                configVersion.Value = 2;
            }

            // EndMusic is the only subsystem handed the config file; the rest take no arguments.
            EndMusic.Init(Config);
            EndStage.Init();
            DragonBody.Init();
            DragonEgg.Init();
            EndermanBody.Init();
            Shulker.Init();
            Endermite.Init();
            EndItems.Init();
            Warden.Init();
            EndCrystals.Init();
            SummoningCrystal.Init();
            EndAwakening.Init();
            EndEncounter.Init();
            DragonSkins.Init();
            // The typed commands reach the game's console through DevConsole's one command.
            CommandHelper.AddToConsoleWhenReady();
        }
    }

    internal static class EndStage
    {
        public const string SceneName = "space";

        /// <summary>
        /// Address of the existing scene asset that this stage loads.
        /// </summary>
        private const string SpaceSceneGuid = "5d8ea33392b43b94daac86dcf06740ab";

        /// <summary>
        /// Public so other code can reach the registered definition after Init.
        /// </summary>
        public static SceneDef sceneDef;

        public static void Init()
        {
            sceneDef = ScriptableObject.CreateInstance<SceneDef>();
            sceneDef.cachedName = SceneName;
            sceneDef.sceneAddress = new AssetReferenceScene(SpaceSceneGuid);
            sceneDef.sceneType = SceneType.Stage;
            sceneDef.stageOrder = 6;
            sceneDef.nameToken = "THEEND_STAGE_NAME";
            sceneDef.subtitleToken = "THEEND_STAGE_SUBTITLE";
            sceneDef.loreToken = "THEEND_STAGE_LORE";
            sceneDef.environmentColor = new Color(0.45f, 0.2f, 0.6f);
            // Never part of the normal run.
            sceneDef.validForRandomSelection = false;
            // Also hidden from the logbook, so it has no entry there.
            sceneDef.shouldIncludeInLogbook = false;
            sceneDef.blockOrbitalSkills = true;

            // Where you go from the portal back out to the rest of the loop.
            sceneDef.destinationsGroup = Assets.Load<SceneCollection>("RoR2/Base/SceneGroups/loopSgStage1.asset");

            // WaitForCompletion blocks until the asset loads; if it comes back null, the music
            // tracks and portal material stay unset.
            SceneDef moon = Addressables.LoadAssetAsync<SceneDef>("RoR2/Base/moon2/moon2.asset").WaitForCompletion();
            if (moon)
            {
                sceneDef.mainTrack = moon.mainTrack;
                sceneDef.bossTrack = moon.bossTrack;
                // The portal into this stage, used by the stages that lead to it.
                sceneDef.portalMaterial = moon.portalMaterial;
            }

            ContentAddition.AddSceneDef(sceneDef);
            // The handler sees every scene load in the game and filters by name itself.
            SceneManager.sceneLoaded += OnSceneLoaded;

            LanguageAPI.Add("THEEND_STAGE_NAME", "The End");
            LanguageAPI.Add("THEEND_STAGE_SUBTITLE", "Where the Void Sleeps");
            LanguageAPI.Add("THEEND_STAGE_LORE",
                "An island of pale stone, adrift in an endless dark.");
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != SceneName)
            {
                return;
            }

            try
            {
                // The root objects are gathered before Build runs, so anything Build creates
                // afterwards stays active.
                foreach (var stray in scene.GetRootGameObjects())
                {
                    stray.SetActive(false);
                }

                EndIsland.Build();
            }
            catch (Exception exception)
            {
                // The exception is logged and not rethrown, so the scene still finishes loading
                // even if the island is incomplete.
                TheEndPlugin.log.LogError("Failed to build The End: " + exception);
            }
        }
    }
}
