/*
 * These tests drive a run through the World and Start helpers and check The End's stage flow. A
 * charged stage-5 teleporter opens one portal to The End, but only when the portalAfterStage5
 * setting is on, and walking into it changes the scene; entering The End leaves everything active
 * in the scene except its stage, the character bodies and the built island, whose SceneInfo,
 * ground nodes and spawn points it owns. Teleports and typed spawns are checked against those
 * ground nodes through OnGroundNode. The summoning test follows the four crystal sites from
 * Dormant to Shattered and ends with the dragon awakening.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using RoR2;
using RoR2.Navigation;
using TheEndMod;
using TheEndMod.Awakening;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace TheEnd.Tests
{
    public class StageTests
    {
        // The charged stage-5 teleporter opens a portal beside it, and using it takes the
        // player (as the start walks it in) to The End.
        [Fact]
        public void Stage5TeleporterOpensThePortalToTheEnd()
        {
            string run = World.NewRun(5);
            Assert.Contains("An ancient portal hums open", run);
            var portal = Object.FindObjectsOfType<SceneExitController>().Single();
            Assert.StartsWith("PortalTheEnd", portal.name);
            // The portal must stand 14 units from the teleporter once both distances are rounded
            // to two decimals.
            Assert.Equal(14f, Vector3.Distance(portal.transform.position, TeleporterInteraction.instance.transform.position), 2);
            Assert.Contains("portals=[PortalTheEnd", World.Type("theend portalstatus"));

            // Start.EnterTheEnd walks the player into the portal; arriving is shown by the most
            // recent scene being The End's and by the island root existing.
            Start.EnterTheEnd();
            Assert.Same(EndStage.sceneDef, SceneCatalog.mostRecentSceneDef);
            Assert.True(EndIsland.root);
        }

        // No portal after a stage-4 teleporter, nor after a stage-5 one with the setting off.
        [Theory]
        [InlineData(4, true)]
        [InlineData(5, false)]
        public void NoPortalOffStage5OrWhenTurnedOff(int stage, bool setting)
        {
            string run;
            World.Boot();
            // The setting is a shared static value, so it is set before the run starts and always
            // restored in finally; a failing NewRun would otherwise leave it off for later tests.
            TheEndPlugin.portalAfterStage5.Value = setting;
            try
            {
                run = World.NewRun(stage);
            }
            finally
            {
                TheEndPlugin.portalAfterStage5.Value = true;
            }
            // The teleporter must still reach Charged, so a missing portal cannot be explained by
            // the charge never finishing.
            Assert.Equal(TeleporterInteraction.ActivationState.Charged, TeleporterInteraction.instance.activationState);
            Assert.DoesNotContain("portal hums open", run);
            Assert.Contains("portals=[]", World.Type("theend portalstatus"));
            var stageDef = SceneCatalog.mostRecentSceneDef;
            // With no portal, walking the entry path changes nothing: the stage-4 or stage-5 scene
            // stays the most recent.
            Start.EnterTheEnd();
            Assert.Same(stageDef, SceneCatalog.mostRecentSceneDef);
        }

        // Entering "space" switches off what the scene loads with and builds the island,
        // where the player starts; the typed commands answer from it.
        [Fact]
        public void EnteringSpaceBuildsTheIsland()
        {
            Assert.Contains("The End built: 10 pillars", World.EnterTheEnd());
            var roots = SceneManager.GetActiveScene().GetRootGameObjects();
            Assert.Contains(EndIsland.root, roots);
            // Every other root must be inactive; the root's name is the failure message, so an
            // unexpected active object is named.
            Assert.All(roots.Where(r => r != EndIsland.root && !r.GetComponent<Stage>() && !r.GetComponent<CharacterBody>()), r => Assert.False(r.activeSelf, r.name));
            foreach (var part in new[] { "Ground", "Pillars", "Crowns", "Fountain", "Sky" })
                Assert.NotNull(EndIsland.root.transform.Find(part));
            Assert.Same(SceneInfo.instance, EndIsland.root.GetComponent<SceneInfo>());
            Assert.NotEmpty(SceneInfo.instance.groundNodes.nodes);
            Assert.All(SpawnPoint.readOnlyInstancesList, p => Assert.Same(EndIsland.root.transform, p.transform.parent));
            // The player starts on the island at a fixed foot position.
            Assert.Equal(new Vector3(-6f, 0f, -72f), Start.user.cachedBody.footPosition);

            Assert.Contains("portals=[]", World.Type("theend portalstatus"));
            // The printed destination has whole coordinates and a height of 0, the island's ground
            // level.
            Assert.Matches(@"teleported to \(-?\d+, 0, -?\d+\)", World.Type("theend teleportnear island"));
            var at = Start.user.cachedBody.footPosition;
            Assert.True(OnGroundNode(at));
            // teleportnear island puts the player on a ground node 12 to 18 units from the
            // island's origin.
            Assert.InRange(Vector3.Distance(at, EndIsland.Origin), 12f, 18f);
        }

        // Typed spawns find ground nodes on the island near the spot ahead of the player.
        [Fact]
        public void SpawnedMobsStandOnTheIsland()
        {
            World.EnterTheEnd();
            Assert.Contains("spawned 2 enderman", World.Type("theend spawnmob enderman 2"));
            var endermen = CharacterBody.readOnlyInstancesList.Where(b => b.name.StartsWith("EndermanBody")).ToList();
            Assert.Equal(2, endermen.Count);
            Assert.All(endermen, b => Assert.True(OnGroundNode(b.footPosition), b.footPosition.ToString()));
        }

        // The four sites on the summoning pillars go Dormant, Guarded, Exposed, Shattered,
        // with their broadcasts and the HUD's count; the warden guards the last one.
        [Fact]
        public void TheSummoningSitesAwakenAndShatter()
        {
            World.EnterTheEnd();
            string start = World.Type("wait 5", "theend awakenstatus");
            Assert.Contains("Four Summoning Crystals hum", start);
            Assert.Contains("shatter the Summoning Crystals (0/4)", start);
            // Before any site wakes, all four report Dormant with 1000 hp and immunity and no
            // guards.
            Assert.Equal(4, Regex.Matches(start, @"Dormant guards=0 hp=1000 immune=True").Count);
            foreach (int idx in EndIsland.SummonPillars)
            {
                var pillar = EndIsland.pillars[idx];
                // Each site is printed at its pillar base formatted with F0, and a crystal body
                // stands within 0.2 units of that pillar's crystal spot.
                Assert.Contains($"at {pillar.basePos:F0}", start);
                Assert.Contains(CharacterBody.readOnlyInstancesList, b => b.name.StartsWith("SummoningCrystalBody") && Vector3.Distance(b.transform.position, pillar.crystalPos) < 0.2f);
            }

            // The player lands on the ground near the nearest crystal, and that site wakes.
            World.Type("theend teleportnear site");
            var player = Start.user.cachedBody;
            // The site nearest the player after the teleport is the one expected to wake.
            var crystal = EndAwakening.instance.SitePositions.OrderBy(p => Vector3.Distance(p, player.footPosition)).First();
            Assert.True(OnGroundNode(player.footPosition));
            Assert.InRange(Vector3.Distance(player.footPosition, crystal), 12f, 18f);
            string woke = World.Type("wait 1", "theend awakenstatus");
            Assert.Contains("A Summoning Crystal awakens and calls its guardians", woke);
            var site = EndIsland.pillars.First(p => p.crystalPos == crystal).basePos;
            Assert.Matches(@"Guarded guards=[1-9]\d* hp=1000 immune=True at " + Regex.Escape(site.ToString("F0")), woke);

            string log = "";
            // Each pass takes one awakening step and waits 0.5 s until the warden's broadcast
            // appears; the cap of 60 passes bounds the loop at 30 s of game time if it never does.
            for (int i = 0; i < 60 && !log.Contains("Obsidian Warden rises"); i++)
                log += World.Type("theend awakenstep", "wait 0.5");
            Assert.Contains("A ward breaks", log);
            Assert.Contains("immune=False", log);
            // Three crystals are shattered by the time the warden rises, leaving one site.
            Assert.Contains("A Summoning Crystal shatters (3/4)", log);
            Assert.Contains("shatter the Summoning Crystals (3/4)", log);
            string last = World.Type("theend awakenstatus");
            // The captured group is the warden site's position as printed; Single then requires
            // exactly one summoning pillar base whose F0 text matches it.
            var warden = Regex.Match(last, @"Guarded\(warden\) guards=[1-9]\d* hp=1000 immune=True at (\([^)]*\))");
            var lastSite = EndIsland.SummonPillars.Select(i => EndIsland.pillars[i].basePos).Single(p => p.ToString("F0") == warden.Groups[1].Value);
            Assert.Contains(CharacterBody.readOnlyInstancesList, b => b.name.StartsWith("ObsidianWarden") && Vector3.Distance(b.footPosition, lastSite) < 25f);

            // skipawakening shatters the remaining site, giving 4/4, the dragon's broadcast and
            // the Summoning phase.
            string end = World.Type("theend skipawakening", "wait 1", "theend awakenstatus");
            Assert.Contains("The last Summoning Crystal shatters (4/4)", end);
            Assert.Contains("THE ENDER DRAGON AWAKENS", end);
            Assert.Contains("phase=Summoning shattered=4/4", end);
        }

        // The typed awakening commands before The End is reached.
        [Theory]
        [InlineData("theend awakenstatus", "no awakening controller")]
        [InlineData("theend awakenstep", "no awakening controller")]
        [InlineData("theend skipawakening", "no awakening controller")]
        [InlineData("theend teleportnear site", "no awakening")]
        public void AwakeningCommandsNeedTheEnd(string line, string answer)
        {
            // A stage-5 run leaves the player outside The End, where no awakening has begun.
            World.NewRun(5);
            Assert.Contains(answer, World.Type(line));
        }

        /// <summary>
        /// A point counts as standing on the island when it lies within 0.5 units of any ground
        /// node.
        /// </summary>
        private static bool OnGroundNode(Vector3 at) =>
            SceneInfo.instance.groundNodes.nodes.Any(n => Vector3.Distance(n.position, at) < 0.5f);
    }
}
