/*
 * Checks two things about the plug-in's start. First, after boot, its content appears in the
 * game's catalogs and its scene and ending are reachable. Second, a separate process, given a
 * fresh BepInEx root, leaves the settings file in the expected state for each starting file.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using RoR2;
using RoR2.ContentManagement;
using TheEndMod;
using Xunit;

namespace TheEnd.Tests
{
    public class StartTests
    {
        // BepInEx creates the plug-in, its Awake runs every Init and the content reaches the game.
        [Fact]
        public void PluginStartRegistersItsContent()
        {
            World.Boot();
            // The static instance must be the very object found in the scene, not a second copy.
            Assert.Same(TheEndPlugin.instance, UnityEngine.Object.FindObjectOfType<TheEndPlugin>());
            string[] bodies = ContentManager.bodyPrefabs.Select(b => b.name).ToArray();
            Assert.Contains("EnderDragonBody", bodies);
            Assert.Contains(ContentManager.masterPrefabs, m => m.name == "EnderDragonMaster");
            Assert.Contains(ContentManager.itemDefs, i => i == TheEndMod.Items.DragonEgg.itemDef);
            Assert.NotEmpty(ContentManager.equipmentDefs);
            Assert.NotEmpty(ContentManager.buffDefs);
            Assert.Contains(typeof(TheEndMod.Dragon.DragonDeath), ContentManager.entityStateTypes);
            Assert.Contains(ContentManager.skillDefs, s => s.skillName == "EnderDragonPrimary");
            Assert.NotEmpty(ContentManager.projectilePrefabs);
            Assert.NotEmpty(ContentManager.effectDefs);
            Assert.Same(EndStage.sceneDef, SceneCatalog.FindSceneDef("space"));
            Assert.Contains(EndEncounter.ending, ContentManager.gameEndingDefs);
            Assert.NotEmpty(ContentManager.unlockableDefs);
        }

        // The settings file as the start leaves it, from no file, from a file still on the old
        // default, from a file with a value of the user's own and from one already updated.
        [Theory]
        [InlineData(null, "1.5")]
        [InlineData("[Dragon]\nHealthMultiplier = 3\n[Internal]\nConfigVersion = 1\n", "1.5")]
        [InlineData("[Dragon]\nHealthMultiplier = 2.5\n[Internal]\nConfigVersion = 1\n", "2.5")]
        [InlineData("[Dragon]\nHealthMultiplier = 3\n[Internal]\nConfigVersion = 2\n", "3")]
        public void SettingsAreWrittenAndTheOldDefaultUpdatedOnce(string before, string health)
        {
            // A random folder per run keeps theory cases and reruns from sharing a settings file.
            string root = Path.Combine(Path.GetTempPath(), "theend-settings-" + Path.GetRandomFileName(), "BepInEx");
            string cfg = Path.Combine(root, "config", TheEndPlugin.GUID + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            if (before != null)
                File.WriteAllText(cfg, before);

            // The built assembly of Example.Start runs under dotnet, with the BepInEx root as its
            // only argument.
            var start = Process.Start(new ProcessStartInfo("dotnet", $"\"{typeof(Example.Start).Assembly.Location}\" \"{root}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            // Closing input and reading all output before waiting keeps the child from blocking on
            // input or on a full output pipe.
            start.StandardInput.Close();
            start.StandardOutput.ReadToEnd();
            start.WaitForExit();

            string after = File.ReadAllText(cfg);
            Assert.Contains("PortalAfterStage5 = true", after);
            // Version 1 with 3 becomes 1.5, 2.5 stays as the user's own, and version 2 keeps 3
            // untouched.
            Assert.Contains("HealthMultiplier = " + health, after);
            Assert.Contains("ItemScaling = 0.015", after);
            // Every case, even no file at all, must end on version 2 so the update runs only once.
            Assert.Contains("ConfigVersion = 2", after);
        }
    }
}
