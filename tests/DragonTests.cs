using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using RoR2;
using TheEndMod;
using TheEndMod.Awakening;
using TheEndMod.Dragon;
using TheEndMod.Skins;
using UnityEngine;
using Console = System.Console;
using Xunit;

namespace TheEnd.Tests
{
    // The Ender Dragon: its arrival after the awakening, its fight and its defeat, and
    // its body, model and states as a typed spawn gives them.
    public class DragonTests
    {
        private static CharacterBody Dragon() =>
            CharacterBody.readOnlyInstancesList.FirstOrDefault(b => b && b.name.StartsWith("EnderDragonBody"));

        private static string Token(string token) => RoR2.Language.GetString(token);

        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        // The End entered and its four sites shattered at once; the dragon comes 6 s later.
        private static string Awaken() => World.EnterTheEnd() + World.Type("wait 5", "theend skipawakening");

        // Beams from the sites, an End Crystal on every pillar, the dragon flying its
        // entrance, shielded, and the shield broadcast.
        [Fact]
        public void DragonArrivesAfterTheLastShatter()
        {
            string shown = Awaken() + World.Type("wait 1");
            Assert.Contains(Token("THEEND_DRAGON_AWAKENS"), shown);
            Assert.Equal(EndAwakening.SiteCount, UnityEngine.Object.FindObjectOfType<SummonBeams>().GetComponentsInChildren<LineRenderer>().Length);

            shown = World.Type("wait 12", "theend dragonstatus", "theend crystalprobe");
            Assert.Contains("mode=Entrance crystals=" + EndIsland.pillars.Count, shown);
            Assert.Contains(EndIsland.pillars.Count + " crystals: ", shown);
            foreach (var pillar in EndIsland.pillars)
                Assert.Contains(EndCrystals.Alive, c => Vector3.Distance(c.transform.position, pillar.crystalPos) < 0.1f);
            Assert.True(Dragon().HasBuff(RoR2Content.Buffs.Immune));
            Assert.Contains(Token("THEEND_SHIELD_UP"), shown);
        }

        // The crystals shield it until the last is killed; the endermen come when they
        // fall, when it lands and as its health passes two thirds and one third.
        [Fact]
        public void CrystalsShieldTheDragonAndEndermenComeAtItsMarks()
        {
            Awaken();
            World.Type("wait 13");
            var health = Dragon().healthComponent;
            World.Type("theend damagedragon 0.4");
            Assert.Equal(health.fullCombinedHealth, health.combinedHealth);

            string shown = World.Type("theend killcrystals", "wait 1");
            Assert.Contains(Token("THEEND_SHIELD_DOWN"), shown);
            Assert.Contains(Token("THEEND_ENDERMEN_CRYSTALS"), shown);
            Assert.False(Dragon().HasBuff(RoR2Content.Buffs.Immune));

            shown = World.Type("theend killmobs", "theend forcemode Perched", "wait 1");
            Assert.Contains(Token("THEEND_ENDERMEN_PERCH"), shown);

            shown = World.Type("theend killmobs", "theend damagedragon 0.4", "wait 1");
            Assert.Equal(0.6f, health.combinedHealthFraction, 3);
            Assert.Contains(Token("THEEND_ENDERMEN_WAVE1"), shown);
            Assert.DoesNotContain(Token("THEEND_ENDERMEN_WAVE2"), shown);

            shown = World.Type("theend killmobs", "theend damagedragon 0.3", "wait 1");
            Assert.Contains(Token("THEEND_ENDERMEN_WAVE2"), shown);
            Assert.NotEmpty(TheEndMod.Enderman.EndermanWaves.alive);
        }

        // A living crystal heals the dragon only within range, but shields it wherever it is.
        [Theory]
        [InlineData(30f, true)]
        [InlineData(200f, false)]
        public void CrystalsHealTheDragonOnlyInRange(float distance, bool heals)
        {
            World.EnterTheEnd();
            World.Type("theend spawndragonhere", "wait 1", "theend damagedragon 0.5");
            var health = Dragon().healthComponent;
            float hurt = health.combinedHealth;
            EndCrystals.SpawnOne(Dragon().corePosition + Vector3.forward * distance);
            World.Type("wait 1");
            Assert.True(Dragon().HasBuff(RoR2Content.Buffs.Immune));
            if (heals)
                Assert.InRange(health.combinedHealth - hurt, 0.01f * health.fullHealth, 0.013f * health.fullHealth);
            else
                Assert.Equal(hurt, health.combinedHealth);
            World.Type("theend killcrystals", "wait 0.1");
            Assert.False(Dragon().HasBuff(RoR2Content.Buffs.Immune));
        }

        // It flies its spawn, then circles; a forced perch lands it, and a fifth of its health
        // lost there lifts it off again (once an attack begun there ends), less does not.
        [Fact]
        public void DragonChangesModes()
        {
            World.EnterTheEnd();
            Assert.Contains("mode=Spawning", World.Type("theend spawndragonhere", "wait 0.1", "theend dragonstatus"));
            Assert.Contains("mode=Circling", World.Type("wait 4", "theend dragonstatus"));
            World.Type("theend forcemode Perched", "theend damagedragon 0.15", "wait 5");
            Assert.Contains("mode=Perched", World.Type("theend dragonstatus"));
            World.Type("theend forcemode Perched", "theend damagedragon 0.25", "wait 5");
            Assert.DoesNotContain("mode=Perched", World.Type("theend dragonstatus"));
        }

        // The dragon's states: each attack swells at the mouth and comes out of it (the
        // spit's ball, the breath's flame), hurts the player in front, leaves burning pools (the
        // spit bursts into one) and is captured to PNGs.
        [Theory]
        [InlineData("spit", "weapon=FireEnderCharge pose=SpitWindup", "DragonSpitCharge", "EnderChargeProjectile")]
        [InlineData("breath", "weapon=DragonBreath pose=BreathWindup", "DragonBreathCharge", "DragonBreathFire")]
        public void DragonAttacksFromItsMouthAndHurts(string attack, string windup, string charge, string release)
        {
            World.EnterTheEnd();
            World.Type("theend spawndragonhere", "theend perchhold", "theend teleportplayer 0,1,-30", "wait 0.5");
            try
            {
                var player = Start.user.cachedBody.healthComponent;
                var mouth = Dragon().modelLocator.modelTransform.GetComponent<ChildLocator>().FindChild("Mouth");
                Assert.Contains(windup, World.Type("theend capture " + attack, "wait 0.5", "theend status"));
                Assert.Contains(mouth.GetComponentsInChildren<Transform>(), t => t.name.StartsWith(charge));

                Transform released = null;
                Vector3 at = default;
                for (int i = 0; i < 60 && !released; i++)
                {
                    at = mouth.position;
                    World.Type("wait 0.02");
                    released = UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name.StartsWith(release));
                }
                Assert.InRange(Vector3.Distance(released.position, at), 0f, 3f);

                Assert.Contains("DragonBreathPool", World.Type("wait 1.5", "theend projectilecount"));
                Assert.True(player.combinedHealth < player.fullCombinedHealth);
                Assert.True(File.Exists(Path.Combine(World.Root, "devout", attack + "_0050_side.png")));
            }
            finally
            {
                World.Type("theend releasehold");
            }
        }

        // Its health follows the players' items (white 1, red 4 a stack).
        [Fact]
        public void DragonHealthScalesWithThePlayersItems()
        {
            World.NewRun();
            Assert.Contains("item score 0,", World.Type("theend spawndragonhere", "wait 0.1"));
            float plain = Dragon().healthComponent.fullHealth;
            World.Type("theend damagedragon 1", "wait 3");
            string shown = World.Type("theend giveenditem DragonsBreath 10", "theend giveenditem Elytra 5", "theend spawndragonhere", "wait 0.1");
            Assert.Contains("item score 30,", shown);
            Assert.InRange(Dragon().healthComponent.fullHealth / plain, 1.4f, 1.5f);
        }

        // The slain broadcast, the dragon gone, its egg, the exit and the gateway to the
        // next stage; the exit, used twice, ends the run in victory and grants the skin once.
        [Fact]
        public void DragonDefeatOpensTheExitsAndTheExitWinsOnce()
        {
            Awaken();
            World.Type("wait 7", "theend killcrystals", "wait 0.1");
            string shown = World.Type("theend damagedragon 1", "wait 3", "theend dragonstatus", "theend portalstatus", "theend musicstatus");
            Assert.Contains(Token("THEEND_DRAGON_SLAIN"), shown);
            Assert.Contains("no dragon", shown);
            Assert.Contains("portals=[PortalTheEndExit(Clone)@", shown);
            Assert.Contains("PortalTheEndGateway(Clone)@", shown);
            Assert.DoesNotContain("next=null", shown);
            Assert.Contains("music: " + EndStage.sceneDef.mainTrack.cachedName, shown);
            Assert.Contains("pickups=[THEEND_ITEM_DRAGONEGG_NAME]", World.Type("wait 3", "theend portalstatus"));

            var exit = UnityEngine.Object.FindObjectsOfType<GenericInteraction>().First(g => g.name.StartsWith("PortalTheEndExit"));
            var user = Start.user.currentNetworkUser;
            user.unlockables.Remove(DragonSkins.unlockable);
            var old = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                var interactor = Start.user.cachedBody.GetComponent<Interactor>();
                interactor.AttemptInteraction(exit.gameObject);
                interactor.AttemptInteraction(exit.gameObject);
            }
            finally
            {
                Console.SetOut(old);
            }
            Assert.Same(EndEncounter.ending, Run.instance.gameOverEnding);
            Assert.Equal(1, Count(output.ToString(), "Game over (won)"));
            Assert.Equal(1, Count(output.ToString(), " unlocked "));
            Assert.Contains(DragonSkins.unlockable, user.unlockables);
        }

        // The dragon's own parts: a spawned dragon's model is built and animated, the status shows
        // its mode and pose, and its death state plays and removes it.
        [Fact]
        public void SpawnedDragonIsAnimatedAndItsDeathRemovesIt()
        {
            World.EnterTheEnd();
            string shown = World.Type("theend spawndragonhere", "wait 0.5", "theend status");
            Assert.Contains("mode=Spawning weapon=Idle pose=None", shown);
            var dragon = Dragon();
            var rig = dragon.modelLocator.modelTransform.GetComponent<DragonAnimator>();
            Assert.NotNull(dragon.modelLocator.modelTransform.GetComponent<ChildLocator>().FindChild("Head"));
            Assert.NotEmpty(dragon.modelLocator.modelTransform.GetComponent<HurtBoxGroup>().hurtBoxes);
            var wing = rig.wingL.localRotation;
            World.Type("wait 0.2");
            Assert.NotEqual(wing, rig.wingL.localRotation);

            shown = World.Type("theend damagedragon 1", "wait 0.5", "theend status");
            Assert.Contains("mode=Dead", shown);
            Assert.True(rig.dying);
            Assert.Contains("no dragon", World.Type("wait 2", "theend dragonstatus"));
            Assert.False(dragon);
        }
    }
}
