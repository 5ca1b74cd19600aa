using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using TheEndMod.Enderman;
using TheEndMod.Mobs;
using UnityEngine;
using Xunit;
using static System.FormattableString;

namespace TheEnd.Tests
{
    // The Enderman, the Shulker and Levitation, the Endermite and the Obsidian Warden in
    // The End as the example enters it; then the rules they rest on.
    public class MobTests
    {
        private static CharacterBody Player => Example.Start.user.cachedBody;

        private static List<CharacterBody> Mobs(string bodyName) =>
            CharacterBody.readOnlyInstancesList.Where(b => b && b.name.StartsWith(bodyName) && b.healthComponent.alive).ToList();

        private static EntityStates.EntityState Weapon(CharacterBody b) => EntityStateMachine.FindByCustomName(b.gameObject, "Weapon").state;

        private static void Wait(float seconds) => World.Type(Invariant($"wait {seconds}"));

        // Steps the game a fixed step at a time for at most that long, until the condition holds.
        private static bool WaitFor(Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds; t += 0.02f)
            {
                if (done()) return true;
                Wait(0.02f);
            }
            return done();
        }

        private static void PutPlayer(Vector3 at) => World.Type(Invariant($"theend teleportplayer {at.x},{at.y},{at.z}"));

        // Mob and player on one open line of ground nodes outside the ring of pillars, so nothing
        // stands between them.
        private static void Face(CharacterBody mob, float distance)
        {
            TeleportHelper.TeleportBody(mob, new Vector3(-18f, 0f, -72f));
            PutPlayer(new Vector3(-18f + distance, 0f, -72f));
        }

        // Hits the mob as the player, with a share of its full health.
        private static void Hit(CharacterBody mob, float fraction) => mob.healthComponent.TakeDamage(new DamageInfo
        {
            attacker = Player.gameObject,
            inflictor = Player.gameObject,
            damage = mob.healthComponent.fullCombinedHealth * fraction,
            position = mob.corePosition,
            damageType = DamageType.BypassArmor,
        });

        // ---- one test a job, as typed on the example's console

        [Fact]
        public void EndermenSpawnNearThePlayerAndSlamIt()
        {
            World.EnterTheEnd();
            string spawned = World.Type("theend spawnmob enderman 2");
            Assert.Contains("spawned 2 enderman", spawned);
            Assert.All(Mobs("EndermanBody"), e => Assert.InRange(Vector3.Distance(e.footPosition, Player.footPosition), 4f, 26f));
            float before = Player.healthComponent.combinedHealth;

            World.Type("wait 5");
            Assert.True(Player.healthComponent.combinedHealth < before);
            string status = World.Type("theend mobstatus", "theend hitnearest 5");
            Assert.Equal(2, status.Split("EndermanBody lvl=").Length - 1);
            Assert.Contains("hit EndermanBody(Clone) x5", status);
        }

        [Fact]
        public void ShulkerBulletLevitatesThePlayer()
        {
            World.EnterTheEnd();
            Assert.Contains("spawned 1 shulker", World.Type("theend spawnmob shulker"));
            bool bulletSeen = false;
            Assert.True(WaitFor(() =>
            {
                bulletSeen |= UnityEngine.Object.FindObjectsOfType<ShulkerBulletTag>().Length > 0;
                return Player.HasBuff(Levitation.buff) && Player.footPosition.y > 1f;
            }, 8f));
            Assert.True(bulletSeen);
            Assert.Contains("buffs=[bdTheEndLevitation]", World.Type("theend playerstatus"));

            WaitFor(() => !Player.HasBuff(Levitation.buff) && Player.characterMotor.isGrounded, 8f);
            float ground = Player.footPosition.y;
            Assert.Contains("levitating;", World.Type("theend levitate"));
            Wait(1f);
            Assert.True(Player.footPosition.y > ground + 3f);
        }

        [Fact]
        public void EndermitesHopAndBiteThePlayer()
        {
            World.EnterTheEnd();
            Assert.Contains("spawned 3 endermite", World.Type("theend spawnmob endermite 3"));
            float before = Player.healthComponent.combinedHealth;
            bool hopped = false;
            WaitFor(() =>
            {
                hopped |= Mobs("EndermiteBody").Any(m => Weapon(m) is EndermiteBite && m.characterMotor.velocity.y > 0f && !m.characterMotor.isGrounded);
                return false;
            }, 5f);
            Assert.True(hopped);
            Assert.True(Player.healthComponent.combinedHealth < before);
        }

        [Fact]
        public void WardenFightsUnderABossBar()
        {
            World.EnterTheEnd();
            Assert.Contains("spawned 1 warden", World.Type("theend spawnmob warden"));
            var warden = Mobs("ObsidianWardenBody").Single();
            var group = UnityEngine.Object.FindObjectsOfType<BossGroup>().Single();
            Assert.True(group.shouldDisplayHealthBarOnHud);
            Assert.Same(TheEndMod.Items.EndItems.wardenDropTable, group.dropTable);
            var player = Player;
            float before = player.healthComponent.combinedHealth;

            World.Type("wait 10");
            Assert.True(!player || player.healthComponent.combinedHealth < before);
            Assert.Contains("ObsidianWardenBody lvl=", World.Type("theend mobstatus"));
            Assert.True(warden.healthComponent.alive);
        }

        // ---- the rules the jobs rest on

        // Each mob dies through its own death state: a poof where it stood, its model gone at once
        // and the body removed a moment later.
        [Theory]
        [InlineData("enderman", "EndermanBody", typeof(EndermanDeath))]
        [InlineData("shulker", "ShulkerBody", typeof(ShulkerDeath))]
        [InlineData("endermite", "EndermiteBody", typeof(EndermiteDeath))]
        [InlineData("warden", "ObsidianWardenBody", typeof(WardenDeath))]
        public void EachMobDiesThroughItsOwnDeathStateWithAPoof(string mob, string bodyName, Type deathState)
        {
            World.EnterTheEnd();
            World.Type("theend spawnmob " + mob, "wait 3");
            var body = Mobs(bodyName).Single();
            var model = body.GetComponent<ModelLocator>().modelTransform;
            int poofs = Poofs();

            Hit(body, 1f);
            Assert.IsType(deathState, EntityStateMachine.FindByCustomName(body.gameObject, "Body").state);
            Assert.True(Poofs() > poofs);
            Wait(0.02f);
            Assert.True(!model);
            Wait(1.1f);
            Assert.True(!body);
        }

        private static int Poofs() => UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name.StartsWith("EndermanBlinkEffect"));

        // Out of reach of their slam, Endermen use Ender Step and land behind their target, off to
        // a side at most: never in front of where it aims.
        [Fact]
        public void EndermenStepBehindAFarTarget()
        {
            World.EnterTheEnd();
            World.Type("theend spawnmob enderman 5");
            var endermen = Mobs("EndermanBody");
            foreach (var e in endermen)
                Face(e, 42f);
            Player.inputBank.aimDirection = Vector3.right;

            Assert.True(WaitFor(() => endermen.All(e => Weapon(e) is EndermanTeleport { fixedAge: > 0.3f }), 2f));
            var rel = endermen.Select(e => e.footPosition - Player.footPosition).ToList();
            Assert.All(rel, r => Assert.InRange(r.magnitude, 0f, 9f));
            Assert.All(rel, r => Assert.True(r.x <= 0.1f, "landed in front: " + r));
            Assert.Contains(rel, r => r.x < -3f);
        }

        // Now and then a hit makes the Enderman blink away (a dodge, not at its target), and not
        // again until its dodge cooldown has passed.
        [Fact]
        public void EndermanDodgesSomeHitsButNotTwiceWithinItsCooldown()
        {
            World.EnterTheEnd();
            World.Type("theend spawnmob enderman", "wait 1");
            var enderman = Mobs("EndermanBody").Single();
            WaitFor(() => Weapon(enderman) is EntityStates.Idle, 1f);
            Face(enderman, 14f);
            Vector3 from = enderman.footPosition;

            for (int i = 0; i < 30 && !(Weapon(enderman) is EndermanTeleport); i++)
            {
                Hit(enderman, 0.001f);
                Wait(0.02f);
            }
            var dodge = Assert.IsType<EndermanTeleport>(Weapon(enderman));
            Assert.True(dodge.dodge);

            WaitFor(() => !(Weapon(enderman) is EndermanTeleport), 1f);
            Assert.True(Vector3.Distance(from, enderman.footPosition) > 6f);
            for (int i = 0; i < 30; i++)
            {
                Hit(enderman, 0.001f);
                Assert.False(Weapon(enderman) is EndermanTeleport { dodge: true });
                Wait(0.02f);
            }
        }

        // The shell is armoured while closed and loses the armour while open to fire.
        [Fact]
        public void ShulkerIsArmouredOnlyWhileItsShellIsClosed()
        {
            World.EnterTheEnd();
            World.Type("theend spawnmob shulker", "wait 1");
            var shulker = Mobs("ShulkerBody").Single();
            Assert.True(WaitFor(() => Weapon(shulker) is EntityStates.Idle, 3f));
            Wait(0.04f);
            float closed = shulker.armor;
            Assert.True(shulker.HasBuff(RoR2Content.Buffs.SmallArmorBoost));

            Assert.True(WaitFor(() => Weapon(shulker) is ShulkerFire fire && fire.Openness > 0.5f, 5f));
            Wait(0.04f);
            Assert.False(shulker.HasBuff(RoR2Content.Buffs.SmallArmorBoost));
            Assert.True(shulker.armor < closed);

            Assert.True(WaitFor(() => !(Weapon(shulker) is ShulkerFire), 3f));
            Wait(0.04f);
            Assert.True(shulker.HasBuff(RoR2Content.Buffs.SmallArmorBoost));
        }

        // Above half health the Shulker stays put; at half or below some hits make it blink to
        // other ground, once per cooldown.
        [Fact]
        public void ShulkerBlinksAwayOnlyWhenLow()
        {
            World.EnterTheEnd();
            World.Type("theend spawnmob shulker", "wait 1");
            var shulker = Mobs("ShulkerBody").Single();
            Vector3 home = shulker.footPosition;

            for (int i = 0; i < 40; i++) Hit(shulker, 0.01f);
            Assert.Equal(home, shulker.footPosition);

            Hit(shulker, 0.1f);
            for (int i = 0; i < 40 && shulker.footPosition == home; i++) Hit(shulker, 0.001f);
            Vector3 blinked = shulker.footPosition;
            Assert.InRange(Vector3.Distance(home, blinked), 8f, 22f);
            for (int i = 0; i < 40; i++) Hit(shulker, 0.001f);
            Assert.Equal(blinked, shulker.footPosition);
        }

        // Only a Shulker bullet levitates, and never a champion.
        [Theory]
        [InlineData(false, true, true)]
        [InlineData(false, false, false)]
        [InlineData(true, true, false)]
        public void LevitationComesOnlyFromABulletAndSparesChampions(bool champion, bool byBullet, bool lifted)
        {
            World.EnterTheEnd();
            World.Type("theend spawnmob shulker", champion ? "theend spawnmob warden" : "", "wait 3");
            var shulker = Mobs("ShulkerBody").Single();
            var victim = champion ? Mobs("ObsidianWardenBody").Single() : Player;
            var bullet = UnityEngine.Object.Instantiate(Shulker.bulletPrefab);

            victim.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = shulker.gameObject,
                inflictor = byBullet ? bullet : shulker.gameObject,
                damage = 1f,
                position = victim.corePosition,
            });
            UnityEngine.Object.DestroyImmediate(bullet);
            Assert.Equal(lifted, victim.HasBuff(Levitation.buff));
        }

        // The Warden's first move depends on how far its target stands: slam up close, volley at
        // middle range, leap at a distant one; each of them hurts the player.
        [Theory]
        [InlineData(6f, typeof(WardenSlam))]
        [InlineData(16f, typeof(WardenVolley))]
        [InlineData(40f, typeof(WardenLeap))]
        public void WardenPicksItsSkillByRange(float distance, Type skill)
        {
            World.EnterTheEnd();
            World.Type("theend spawnmob warden");
            var warden = Mobs("ObsidianWardenBody").Single();
            Face(warden, distance);
            var health = Player.healthComponent;
            float before = health.combinedHealth;

            Assert.True(WaitFor(() => Weapon(warden) is WardenSlam or WardenVolley or WardenLeap, 4f));
            Assert.IsType(skill, Weapon(warden));
            Assert.True(WaitFor(() => health.combinedHealth < before, 3f));
        }

        // On defeat the encounter drops one of the End's loot items from the Warden's table.
        [Fact]
        public void WardenDropsFromItsTableOnDefeat()
        {
            World.EnterTheEnd();
            World.Type("theend spawnmob warden", "wait 1");
            Hit(Mobs("ObsidianWardenBody").Single(), 1f);
            Assert.True(WaitFor(() => UnityEngine.Object.FindObjectsOfType<GenericPickupController>().Length > 0, 8f));
            var pickup = UnityEngine.Object.FindObjectsOfType<GenericPickupController>().Single();
            var loot = new[] { TheEndMod.Items.Elytra.itemDef, TheEndMod.Items.ShulkerShell.itemDef, TheEndMod.Items.DragonsBreath.itemDef };
            Assert.Contains(loot, i => PickupCatalog.FindPickupIndex(i.itemIndex).Equals(pickup.pickupIndex));
        }
    }
}
