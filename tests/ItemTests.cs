// The items through the plug-in as the example starts it: each job as typed in The
// End, then the rules they rest on (chance rolls, stacking, cooldowns, the Chorus Fruit's rejection).
using System.Collections.Generic;
using System.Linq;
using Example;
using RoR2;
using RoR2.Projectile;
using TheEndMod.Items;
using TheEndMod.Mobs;
using UnityEngine;
using Xunit;

namespace TheEnd.Tests
{
    public class ItemTests
    {
        private static CharacterBody Player => Start.user.cachedBody;

        private static List<CharacterBody> Mobs(string name) => CharacterBody.readOnlyInstancesList
            .Where(b => b && b.name.StartsWith(name) && b.healthComponent.alive).ToList();

        private static List<T> All<T>(string name) where T : Component =>
            Object.FindObjectsOfType<T>().Where(c => c.name.StartsWith(name)).ToList();

        private static void Hit(CharacterBody victim, GameObject attacker, float damage, float proc = 1f, GameObject inflictor = null, DamageType type = 0)
        {
            victim.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = attacker, inflictor = inflictor ?? attacker, damage = damage,
                position = victim.corePosition, procCoefficient = proc, damageType = type
            });
        }

        // Counts the hits that land on the body while the action runs (by inflictors of that name).
        private static int Landed(CharacterBody victim, System.Action action, string by = "")
        {
            int landed = 0;
            System.Action<DamageReport> count = r => landed += r.victimBody == victim && (by == "" || r.damageInfo.inflictor && r.damageInfo.inflictor.name.StartsWith(by)) ? 1 : 0;
            GlobalEventManager.onServerDamageDealt += count;
            try { action(); }
            finally { GlobalEventManager.onServerDamageDealt -= count; }
            return landed;
        }

        // Wings on the body, a gliding fall at the item's speed and sink.
        [Fact]
        public void ElytraGlidesWithWingsOpen()
        {
            World.EnterTheEnd();
            string status = World.Type("theend giveenditem Elytra", "theend glidetest 40 6", "wait 3", "theend playerstatus");
            Assert.Contains("elytra=True", status);
            Assert.Contains("grounded=False", status);
            var v = Player.characterMotor.velocity;
            Assert.Equal(-Elytra.BaseSink, v.y, 2);
            // Looking level, holding nothing: 90% of the glide speed.
            Assert.Equal(Mathf.Max(Player.moveSpeed, 7f) * Elytra.BaseSpeedMult * 0.86f, new Vector2(v.x, v.z).magnitude, 1);
            var wings = GameObject.Find("ElytraWings").transform;
            Assert.True(Vector3.Distance(wings.position, Player.corePosition) < 2f);
            // Spread: 78 degrees out, give or take the 3-degree flap.
            Assert.True(Quaternion.Angle(wings.Find("WingR").localRotation, Quaternion.Euler(18f, 0f, 78f)) < 3.5f);
        }

        // Some hits fire the shulker's bullet from above the holder, homing on the victim,
        // for twice the hit per shell.
        [Fact]
        public void ShulkerShellFiresHomingBullets()
        {
            World.EnterTheEnd();
            World.Type("theend giveenditem ShulkerShell 3", "theend spawnmob enderman");
            var victim = Mobs("EndermanBody").Single();
            float hit = victim.healthComponent.fullCombinedHealth * 0.01f;
            string text = "";
            for (int i = 0; i < 4 && !text.Contains("ShulkerBulletProjectile"); i++)
                text = World.Type("theend hitnearest 20");
            Assert.Contains("ShulkerBulletProjectilex", text);
            var bullet = All<ProjectileController>("ShulkerBulletProjectile").First();
            Assert.Same(victim.transform, bullet.GetComponent<ProjectileTargetComponent>().target);
            Assert.Same(Player.gameObject, bullet.owner);
            Assert.Equal(hit * ShulkerShell.DamagePerStack * 3, bullet.GetComponent<ProjectileDamage>().damage, 2);
        }

        // A kill by a holder leaves a breath pool under the victim.
        [Fact]
        public void DragonsBreathLeavesAPoolUnderTheKill()
        {
            World.EnterTheEnd();
            World.Type("theend giveenditem DragonsBreath", "theend spawnmob endermite");
            var victim = Mobs("EndermiteBody").Single();
            Vector3 at = victim.footPosition;
            Assert.Contains("BottledBreathPoolx1", World.Type("theend hitnearest 1 1"));
            Assert.False(victim.healthComponent.alive);
            var pool = All<ProjectileController>("BottledBreathPool").Single();
            Assert.True(Vector3.Distance(at, pool.transform.position) < 0.5f);
            Assert.Same(Player.gameObject, pool.owner);
        }

        // A hit on a holder is sometimes negated: the player blinks to a ground node, crippled.
        [Fact]
        public void ChorusFruitBlinksAwayFromAHit()
        {
            World.EnterTheEnd();
            World.Type("theend giveenditem ChorusFruit 4", "theend spawnmob enderman");
            string text = "";
            int landed = 0;
            for (int i = 0; i < 5 && !text.Contains("blinks=1"); i++)
                landed = Landed(Player, () => text = World.Type("wait 0.8", "theend hurtplayer 5"));
            Assert.Contains("blinks=1", text);
            Assert.Contains("cripple=True", text);
            // Five hits, the one that blinked rejected.
            Assert.Equal(4, landed);
            var graph = SceneInfo.instance.groundNodes;
            var near = graph.FindNodesInRange(Player.footPosition, 0f, 0.1f, (HullMask)(1 << (int)Player.hullClassification));
            Assert.NotEmpty(near);
        }

        // The pearl is thrown; where it lands the player is teleported; then it cools down.
        [Fact]
        public void EnderPearlTeleportsToWhereItLands()
        {
            World.EnterTheEnd();
            int before = EnderPearl.teleports;
            Vector3 from = Player.footPosition;
            Assert.Contains("executed=True", World.Type("theend giveenditem EnderPearl", "theend useequipment"));
            Assert.Single(All<ProjectileController>("EnderPearlProjectile"));
            Assert.Contains($"pearlTeleports={before + 1}", World.Type("wait 3", "theend playerstatus"));
            Assert.Equal(EnderPearl.lastTeleport, Player.footPosition);
            Assert.True(Vector3.Distance(from, Player.footPosition) > 10f);
            Assert.Contains("executed=False", World.Type("theend useequipment"));
        }

        // The hatchling hovers by the player and its charges hit the enemy.
        [Fact]
        public void DragonEggHatchlingFollowsAndFires()
        {
            World.EnterTheEnd();
            Assert.Contains("hatchling=True", World.Type("theend giveegg 1"));
            World.Type("theend spawnmob enderman");
            var enemy = Mobs("EndermanBody").Single();
            Assert.True(Landed(enemy, () => World.Type("wait 6"), "Hatchling") > 0);
            var hatchling = GameObject.Find("DragonHatchling").transform;
            Assert.True(Vector3.Distance(hatchling.position, Player.corePosition) < 6f);
            Assert.NotNull(hatchling.GetComponentInChildren<TheEndMod.Dragon.DragonAnimator>());
        }

        // The mod's items as droplets that land as pickups, and a shulker's or an enderman's
        // loot when the player kills enough of them.
        [Theory]
        [InlineData("shulker", "ShulkerBody", "THEEND_ITEM_SHULKERSHELL_NAME", 150)]
        [InlineData("enderman", "EndermanBody", "THEEND_EQUIP_ENDERPEARL_NAME", 300)]
        public void EndItemsDropAsPickups(string mob, string body, string loot, int kills)
        {
            World.EnterTheEnd();
            Assert.Contains("dropped 5", World.Type("theend dropenditems"));
            World.Type("wait 3");
            var names = All<GenericPickupController>("").Select(p => p.pickupIndex.GetPickupNameToken()).ToList();
            Assert.Equal(new[] { "THEEND_ITEM_ELYTRA_NAME", "THEEND_ITEM_SHULKERSHELL_NAME", "THEEND_ITEM_DRAGONSBREATH_NAME", "THEEND_ITEM_CHORUSFRUIT_NAME", "THEEND_EQUIP_ENDERPEARL_NAME" }.OrderBy(n => n), names.OrderBy(n => n));

            Random.InitState(19);
            int n = 0;
            while (n < kills && All<PickupDropletController>("").Count == 0)
            {
                World.Type("theend spawnmob " + mob);
                Hit(Mobs(body).First(), Player.gameObject, 1e6f);
                n++;
            }
            var drop = Assert.Single(All<PickupDropletController>(""));
            Assert.Equal(loot, drop.pickup.pickupIndex.GetPickupNameToken());
        }

        // --- The rules the jobs rest on -----------------------------------------------------

        // Each stack adds 0.3 of the speed multiplier and slows the sink by a fifth.
        [Fact]
        public void ElytraStacksGlideFasterAndSinkSlower()
        {
            World.EnterTheEnd();
            World.Type("theend giveenditem Elytra 3", "theend glidetest 40 6", "wait 3");
            Assert.True((Player.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0);
            var v = Player.characterMotor.velocity;
            Assert.Equal(-Elytra.BaseSink / 1.4f, v.y, 2);
            Assert.Equal(Mathf.Max(Player.moveSpeed, 7f) * (Elytra.BaseSpeedMult + 2 * Elytra.StackSpeedMult) * 0.86f, new Vector2(v.x, v.z).magnitude, 1);
        }

        // 10% a hit, times its proc coefficient; never off a hit with no coefficient, nor off a
        // shulker bullet's own hit.
        [Theory]
        [InlineData(1f, false, 150, 250)]
        [InlineData(0.5f, false, 65, 135)]
        [InlineData(0f, false, 0, 0)]
        [InlineData(1f, true, 0, 0)]
        public void ShulkerShellRollsPerHit(float proc, bool byBullet, int least, int most)
        {
            World.EnterTheEnd();
            World.Type("theend giveenditem ShulkerShell", "theend spawnmob endermite");
            var victim = Mobs("EndermiteBody").Single();
            Random.InitState(14);
            for (int i = 0; i < 2000; i++)
                Hit(victim, Player.gameObject, 0.001f, proc, byBullet ? Shulker.bulletPrefab : null);
            Assert.InRange(All<ProjectileController>("ShulkerBulletProjectile").Count, least, most);
        }

        // Kills by a holder only; the pool drops to the ground under an airborne victim, and each
        // extra stack adds 75% of the holder's damage.
        [Fact]
        public void DragonsBreathPoolLandsUnderAirborneKillsAndStacks()
        {
            World.EnterTheEnd();
            World.Type("theend spawnmob endermite", "theend hitnearest 1 1");
            Assert.Empty(All<ProjectileController>("BottledBreathPool"));

            World.Type("theend giveenditem DragonsBreath 3", "theend spawnmob endermite");
            var victim = Mobs("EndermiteBody").Single();
            TeleportHelper.TeleportBody(victim, victim.footPosition + Vector3.up * 6f, false);
            World.Type("theend hitnearest 1 1");
            var pool = All<ProjectileController>("BottledBreathPool").Single();
            // The island's ground is at height 0 there.
            Assert.Equal(new Vector3(victim.footPosition.x, 0.2f, victim.footPosition.z), pool.transform.position);
            Assert.Equal(Player.damage * 2.5f, pool.GetComponent<ProjectileDamage>().damage, 3);
        }

        // The chance grows with stacks as 1 - 0.75^n, and a blink rejects the hit: 120 holders hit once each.
        [Theory]
        [InlineData(1, 14, 46)]
        [InlineData(4, 64, 99)]
        public void ChorusFruitChanceGrowsWithStacksAndRejectsTheHit(int stacks, int least, int most)
        {
            World.EnterTheEnd();
            World.Type("theend spawnmob endermite 120");
            var holders = Mobs("EndermiteBody");
            Random.InitState(16);
            int before = ChorusFruit.blinksThisRun, landed = 0;
            foreach (var mite in holders)
            {
                mite.inventory.GiveItemPermanent(ChorusFruit.itemDef, stacks);
                landed += Landed(mite, () => Hit(mite, Player.gameObject, 1f));
            }
            int blinks = ChorusFruit.blinksThisRun - before;
            Assert.InRange(blinks, least, most);
            Assert.Equal(holders.Count, blinks + landed);
            Assert.Equal(blinks, holders.Count(m => m.HasBuff(RoR2Content.Buffs.Cripple)));
        }

        // After a blink, hits land for 0.75 s; damage over time and self-inflicted hits never blink.
        [Theory]
        [InlineData("cooldown")]
        [InlineData("dot")]
        [InlineData("self")]
        public void ChorusFruitLetsSomeHitsThrough(string hit)
        {
            World.EnterTheEnd();
            World.Type("theend giveenditem ChorusFruit 30", "theend spawnmob enderman");
            var enemy = Mobs("EndermanBody").Single().gameObject;
            Random.InitState(16);
            if (hit == "cooldown")
                Assert.Contains("blinks=1", World.Type("theend hurtplayer 1"));
            int before = ChorusFruit.blinksThisRun;
            Assert.Equal(1, Landed(Player, () => Hit(Player, hit == "self" ? Player.gameObject : enemy, 1f, 0f, null, hit == "dot" ? DamageType.DoT : 0)));
            Assert.Equal(before, ChorusFruit.blinksThisRun);
            if (hit == "cooldown")
                Assert.Contains("blinks=1", World.Type("wait 0.8", "theend hurtplayer 1"));
        }

        // On a floor the player stands just off it; off a wall, on the ground below.
        [Theory]
        [InlineData(0f, 0f, 1f, 0f, 0.6f)]
        [InlineData(5f, 1f, 0f, 1.5f, 0f)]
        public void EnderPearlLandsOnFloorsAndDropsOffWalls(float height, float nx, float ny, float dx, float feet)
        {
            World.EnterTheEnd();
            World.Type("theend giveenditem EnderPearl", "theend useequipment");
            var pearl = All<ProjectileController>("EnderPearlProjectile").Single().gameObject;
            Vector3 at = Player.footPosition + Player.transform.forward * 6f;
            EnderPearl.Land(pearl, at + Vector3.up * height, new Vector3(nx, ny, 0f));
            Assert.Equal(at + new Vector3(dx, feet, 0f), Player.footPosition);
        }

        // About one landing in twelve brings a friendly Endermite, on the thrower's team for 30 s.
        [Fact]
        public void EnderPearlSometimesBringsAnEndermite()
        {
            World.EnterTheEnd();
            World.Type("theend giveenditem EnderPearl", "theend useequipment");
            var pearl = All<ProjectileController>("EnderPearlProjectile").Single().gameObject;
            Vector3 at = Player.footPosition + Player.transform.forward * 6f;
            Random.InitState(17);
            for (int i = 0; i < 200; i++)
                EnderPearl.Land(pearl, at, Vector3.up);
            var mites = Mobs("EndermiteBody");
            Assert.InRange(mites.Count, 4, 30);
            Assert.All(mites, m => Assert.Equal(TeamIndex.Player, m.teamComponent.teamIndex));
            Assert.All(mites, m => Assert.Equal(30f, m.master.GetComponent<MasterSuicideOnTimer>().lifeTimer));
        }

        // Each egg adds 350% to a charge; attack speed shortens the 2 s between shots.
        [Fact]
        public void DragonEggStacksDamageAndFiresFasterWithAttackSpeed()
        {
            World.EnterTheEnd();
            Player.baseDamage = 1f;
            Player.baseAttackSpeed = 2f;
            World.Type("theend giveegg 2", "theend spawnmob shulker");
            var charges = new Dictionary<ProjectileController, float>();
            for (float end = Time.time + 4f; Time.time < end;)
            {
                World.Type("wait 0.05");
                foreach (var charge in All<ProjectileController>("HatchlingChargeProjectile"))
                    charges[charge] = charge.GetComponent<ProjectileDamage>().damage;
            }
            // Shots at 1.5, 2.5 and 3.5 s.
            Assert.Equal(3, charges.Count);
            Assert.All(charges.Values, damage => Assert.Equal(Player.damage * 7f, damage, 3));
        }
    }
}
