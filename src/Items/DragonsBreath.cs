/*
 * Adds a tier-1 on-kill item: when a killer carries it, the server drops a damaging pool where the
 * victim died. Init builds the materials and pickup model, registers the item and its text, clones
 * and tunes the pool projectile, then subscribes OnDeath to global character deaths. OnDeath reads
 * both itemDef and poolPrefab, so the subscription has to come after both are set.
 */
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace TheEndMod.Items
{
    internal static class DragonsBreath
    {
        public const string Name = "DragonsBreath";

        /// <summary>
        /// Damage per second for one stack, as a fraction of the damage fired with the pool;
        /// BuildPool turns it into a per-tick coefficient.
        /// </summary>
        public const float BaseDps = 1f;
        /// <summary>
        /// Extra damage per stack beyond the first, added in OnDeath; BuildPool also multiplies the
        /// pool's scale by this value.
        /// </summary>
        public const float StackDps = 0.75f;
        public const float Lifetime = 3f;

        public static ItemDef itemDef;
        public static GameObject poolPrefab;

        public static void Init()
        {
            var glass = Assets.Lit("matBreathBottleGlass", PixelTextures.White,
                new Color(0.75f, 0.70f, 0.80f), 0.9f);
            var liquid = Assets.Lit("matBreathBottleLiquid", PixelTextures.White,
                new Color(0.9f, 0.40f, 0.85f), 0.6f, PixelTextures.White,
                new Color(1f, 0.40f, 0.9f), 2.5f);
            var cork = Assets.Lit("matBreathBottleCork", PixelTextures.White,
                new Color(0.45f, 0.30f, 0.18f), 0.1f);

            var model = EndItems.PickupModel("PickupDragonsBreath", 0.08f, mdl =>
            {
                EndItems.Mesh(mdl, "Liquid", liquid, b =>
                {
                    b.Box(new Vector3(0, -4, 0), new Vector3(9, 7, 9));
                    b.Box(new Vector3(0, +1, 0), new Vector3(3, 3, 3));
                });
                EndItems.Mesh(mdl, "Glass", glass, b =>
                {
                    b.Box(new Vector3(0, -8, 0), new Vector3(10, 1, 10));
                    b.Box(new Vector3(-5, -3, 0), new Vector3(1, 10, 10));
                    b.Box(new Vector3(+5, -3, 0), new Vector3(1, 10, 10));
                    b.Box(new Vector3(0, -3, -5), new Vector3(9, 10, 1));
                    b.Box(new Vector3(0, -3, +5), new Vector3(9, 10, 1));
                    b.Box(new Vector3(0, +3.5f, 0), new Vector3(5, 3, 5));
                });
                EndItems.Mesh(mdl, "Cork", cork, b => b.Box(new Vector3(0, +6, 0), new Vector3(3, 2, 3)));
            }, new Color(1f, 0.45f, 0.9f));

            itemDef = EndItems.MakeItem(Name, EndItems.Tier1,
                new[] { ItemTag.Damage, ItemTag.OnKillEffect },
                Icon(), model);
            EndItems.Tokens(Name, "Bottled Dragon's Breath",
                "Killing an enemy leaves a lingering pool of dragon's breath.",
                "Killing an enemy uncorks a pool of <style=cIsDamage>dragon's breath</style> where it fell, " +
                "dealing <style=cIsDamage>100%</style> <style=cStack>(+75% per stack)</style> base damage per second " +
                "to enemies inside for <style=cIsDamage>3</style> seconds.",
                "<style=cMono>// Label, scrawled in a careful hand //</style>\n\n" +
                "DO NOT SNIFF.\n\n" +
                "Collected from the air above the fountain while the great beast slept. It still moves in the bottle, " +
                "slow and purple, as if it remembers being a breath and would like to be one again.");

            BuildPool();
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
        }

        private static void BuildPool()
        {
            // A named clone of the dragon's breath pool, so the settings below apply only to this
            // item's pool.
            poolPrefab = PrefabAPI.InstantiateClone(Dragon.DragonAssets.BreathPoolProjectile, "BottledBreathPool", true);
            poolPrefab.transform.localScale = Dragon.DragonAssets.BreathPoolProjectile.transform.localScale * StackDps;
            var dot = poolPrefab.GetComponent<ProjectileDotZone>();
            // The clone is tuned only when it has a dot zone; otherwise it keeps the source's
            // settings.
            if (dot)
            {
                dot.lifetime = Lifetime;
                // coefficient is per applied tick, rate is independent of fire frequency
                float ticks = Mathf.Max(0.5f, Mathf.Min(dot.fireFrequency, dot.resetFrequency));
                // With fireFrequency 5 and resetFrequency 2, ticks is 2 and each application deals
                // 0.5 times the fired damage. The 0.5 floor keeps the divisor above zero and caps
                // the coefficient at 2.
                dot.damageCoefficient = BaseDps / ticks;
                dot.overlapProcCoefficient = 0.25f;
            }
            // Registered so ProjectileManager can fire it in OnDeath.
            ContentAddition.AddProjectile(poolPrefab);
        }

        private static void OnDeath(DamageReport report)
        {
            // Only the server fires the pool; clients return here.
            if (!NetworkServer.active) return;
            var attacker = report.attackerBody;
            // Nothing drops for a kill with no attacker body, a killer without an inventory, or a
            // missing victim body.
            if (!attacker || !attacker.inventory || !report.victimBody) return;
            int stack = attacker.inventory.GetItemCountEffective(itemDef);
            if (stack <= 0) return;

            Vector3 at = report.victimBody.footPosition;
            // The pool lands on the ground under the victim, found by a 30-unit downward ray from
            // its core against world geometry. If nothing is hit, as with a flyer killed over a
            // pit, it falls back to the victim's feet. It is then lifted 0.2.
            if (Physics.Raycast(report.victimBody.corePosition, Vector3.down, out var hit, 30f, LayerIndex.world.mask))
                at = hit.point;

            // Damage grows linearly with stacks: at 3 stacks it is 1 + 0.75 × 2 = 2.5 times the
            // attacker's damage, which the per-tick coefficient then scales. Crit is rolled once
            // per pool.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = poolPrefab,
                position = at + Vector3.up * 0.2f,
                rotation = Quaternion.identity,
                owner = attacker.gameObject,
                damage = attacker.damage * (1f + StackDps * (stack - 1)),
                crit = attacker.RollCrit(),
                damageColorIndex = DamageColorIndex.Bleed,
            });
        }

        private static Sprite Icon()
        {
            return PixelArt.Icon(new[]
            {
                "................",
                "......KKKK......",
                "......KCCK......",
                "......KKKK......",
                ".......KK.......",
                "......KGGK......",
                ".....KGPPGK.....",
                "....KGPPPPGK....",
                "...KGPLPPPPGK...",
                "...KGPLPPPPGK...",
                "...KGPPPPPPGK...",
                "...KGPPPPPPGK...",
                "....KGPPPPGK....",
                ".....KKKKKK.....",
                "................",
                "................",
            }, EndItems.Pal(('K', 60, 40, 70), ('C', 140, 96, 60), ('G', 200, 196, 214),
                ('P', 220, 90, 210), ('L', 255, 190, 250)), new Color(1f, 0.5f, 0.95f, 0.9f));
        }
    }
}
