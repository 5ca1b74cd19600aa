// The items (jobs 13-19) through the plug-in as the example starts it: each job as typed in The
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

        private static DamageInfo Hit(CharacterBody victim, GameObject attacker, float damage, float proc = 1f)
        {
            var info = new DamageInfo { attacker = attacker, inflictor = attacker, damage = damage, position = victim.corePosition, procCoefficient = proc };
            victim.healthComponent.TakeDamage(info);
            return info;
        }

        // Job 13: wings on the body, a gliding fall at the item's speed and sink.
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

        // Job 14: some hits fire the shulker's bullet from above the holder, homing on the victim,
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

        // Job 15: a kill by a holder leaves a breath pool under the victim.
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

        // Job 16: a hit on a holder is sometimes negated: the player blinks to a ground node, crippled.
        [Fact]
        public void ChorusFruitBlinksAwayFromAHit()
        {
            World.EnterTheEnd();
            World.Type("theend giveenditem ChorusFruit 4", "theend spawnmob enderman");
            string text = "";
            int landed = 0;
            System.Action<DamageReport> count = r => landed += r.victimBody == Player ? 1 : 0;
            GlobalEventManager.onServerDamageDealt += count;
            for (int i = 0; i < 5 && !text.Contains("blinks=1"); i++)
            {
                landed = 0;
                text = World.Type("wait 0.8", "theend hurtplayer 5");
            }
            GlobalEventManager.onServerDamageDealt -= count;
            Assert.Contains("blinks=1", text);
            Assert.Contains("cripple=True", text);
            // Five hits, the one that blinked rejected.
            Assert.Equal(4, landed);
            var graph = SceneInfo.instance.groundNodes;
            var near = graph.FindNodesInRange(Player.footPosition, 0f, 0.1f, (HullMask)(1 << (int)Player.hullClassification));
            Assert.NotEmpty(near);
        }

        // Job 17: the pearl is thrown; where it lands the player is teleported; then it cools down.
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

        // Job 18: the hatchling hovers by the player and its charges hit the enemy.
        [Fact]
        public void DragonEggHatchlingFollowsAndFires()
        {
            World.EnterTheEnd();
            Assert.Contains("hatchling=True", World.Type("theend giveegg 1"));
            World.Type("theend spawnmob enderman");
            var enemy = Mobs("EndermanBody").Single();
            int hits = 0;
            System.Action<DamageReport> count = r => hits += r.victimBody == enemy && r.damageInfo.inflictor && r.damageInfo.inflictor.name.StartsWith("Hatchling") ? 1 : 0;
            GlobalEventManager.onServerDamageDealt += count;
            World.Type("wait 6");
            GlobalEventManager.onServerDamageDealt -= count;
            Assert.True(hits > 0);
            var hatchling = GameObject.Find("DragonHatchling").transform;
            Assert.True(Vector3.Distance(hatchling.position, Player.corePosition) < 6f);
            Assert.NotNull(hatchling.GetComponentInChildren<TheEndMod.Dragon.DragonAnimator>());
        }

        // Job 19: the mod's items as droplets that land as pickups, and a shulker's or an enderman's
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
    }
}
