/*
 * Adds a tier-2 damage item whose effect runs entirely in a server-side damage listener. For each
 * hit that can proc, the listener rolls a chance scaled by the hit's proc coefficient, and on
 * success it fires the Shulker mob's bullet prefab at the victim. The bullet's damage grows
 * linearly with the attacker's stack count. Hits whose inflictor carries ShulkerBulletTag are
 * skipped, so a bullet never chains into more bullets.
 */
using BepInEx;
using HG;
using R2API;
using RoR2;
using RoR2.Projectile;
using TheEndMod.Mobs;
using UnityEngine;
using UnityEngine.Networking;
using static TheEndMod.Items.EndItems;

namespace TheEndMod.Items
{
    // Shulker Shell: your 10% chance on hit fires the shulker's own projectile; the number of shells sets its damage.
    internal static class ShulkerShell
    {
        public const string Name = "ShulkerShell";

        /// <summary>
        /// This is a percentage for Util.CheckRoll, scaled by proc coefficient: a 0.5-coefficient
        /// hit rolls at 5%.
        /// </summary>
        public const float Chance = 10f;

        // Bullet damage per stack, as a multiple of the hit's damage.
        public const float DamagePerStack = 2f;

        /// <summary>
        /// Built by MakeItem in Init and read on every damage event for the stack count.
        /// </summary>
        public static ItemDef itemDef;

        public static void Init()
        {
            // --- Item ---
            var shell = Assets.Lit("matShulkerShellItem", PixelTextures.Purpur, Color.white, 0.35f, PixelTextures.Purpur, new Color(0.35f, 0.15f, 0.35f), 0.3f);
            var head = Assets.Lit("matShulkerShellItemHead", PixelTextures.ShulkerHead, Color.white, 0.2f);
            // At 0.075 scale the 14-unit base is about 1.05 world units wide.
            var model = PickupModel("PickupShulkerShell", 0.075f, mdl =>
            {
                Mesh(mdl, "Base", shell, b => b.Box(new Vector3(0f, -4f, 0f), new Vector3(14f, 6f, 14f)));
                // The lid sits 4 units up and is tilted back and turned, so the shell looks
                // propped open.
                Mesh(mdl, "Lid", shell, b => b.Box(new Vector3(0f, 0f, 0f), new Vector3(14f, 6f, 14f)), new Vector3(0f, 4f, 0f), Quaternion.Euler(-25f, 15f, 0f));
                // The 5-unit head cube sits 1 unit forward, between the base and the lid.
                Mesh(mdl, "Head", head, b => b.Box(Vector3.zero, new Vector3(5f, 5f, 5f)), new Vector3(0f, 0f, 1f));
            }, new Color(1f, 0.85f, 0.6f));

            // MakeItem builds its tokens from Name, and Tokens below derives the same keys, so
            // both must use the same Name.
            itemDef = MakeItem(Name, Tier2, new[] { ItemTag.Damage }, Icon(), model);
            Tokens(Name, "Shulker Shell",
                "Chance on hit to fire a homing shulker bullet that makes enemies levitate.",
                "<style=cIsDamage>10%</style> chance on hit to fire a homing <style=cIsDamage>shulker bullet</style> "
                + "for <style=cIsDamage>200%</style> "
                + "<style=cStack>(+200% per stack)</style> "
                + "TOTAL damage. Enemies it hits <style=cIsUtility>levitate</style> for <style=cIsUtility>1.6s</style>.",
                "<style=cMono>// Field note, purpur ruins //</style>\n\n"
                + "Knock on it and it knocks back. Open it, and something pale and patient looks out at you, decides you are a problem, and solves you upward.");

            // This listener sees every damage event, so the checks below decide which hits count.
            GlobalEventManager.onServerDamageDealt += OnDamageDealt;
        }

        private static void OnDamageDealt(DamageReport report)
        {
            if (!NetworkServer.active) return;
            var info = report.damageInfo;
            var attacker = report.attackerBody;
            // Hits with no proc coefficient and rejected hits never roll.
            if (info == null || !attacker || !attacker.inventory || !report.victimBody || info.procCoefficient <= 0f || info.rejected) return;
            var stacks = attacker.inventory.GetItemCountEffective(itemDef);
            if (stacks <= 0) return;
            if (info.inflictor && info.inflictor.GetComponent<ShulkerBulletTag>()) return; // that IS a shulker bullet; it is not allowed to have one of its own
            // The roll uses the attacker's master, so that master's luck applies.
            if (!Util.CheckRoll(Chance * info.procCoefficient, attacker.master)) return;

            // For example, a 50-damage hit with 3 stacks fires a bullet for 50 × 2 × 3 = 300, and
            // it keeps the hit's crit.
            Fire(attacker, report.victimBody, info.damage * DamagePerStack * stacks, info.crit);
        }

        // Fires a shulker bullet upward from the attacker, homing in on the victim.
        public static void Fire(CharacterBody attacker, CharacterBody victim, float damage, bool crit)
        {
            // The bullet launches straight up from 1.2 units above the attacker's core at speed
            // 15.4, with the victim set as its target to home on.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = Shulker.bulletPrefab,
                position = attacker.corePosition + Vector3.up * 1.2f,
                rotation = Quaternion.LookRotation(Vector3.up),
                owner = attacker.gameObject,
                damage = damage,
                force = 200f,
                crit = crit,
                target = victim.gameObject,
                speedOverride = 15.4f,
                damageColorIndex = DamageColorIndex.Item
            });
        }

        // --- Icon ----------------------------------------------------------

        private static Sprite Icon()
        {
            // This is the same 16-by-16 letter grid as the pearl icon, keyed to this item's own
            // palette.
            return PixelArt.Icon(new[]
            {
                "................",
                "................",
                "..KKKKKKKKKKKK..",
                "..KLLLLLLLLLLK..",
                "..KLPPPPPPPPLK..",
                "..KPPPPPPPPPPK..",
                "..KKKKKKKKKKKK..",
                "..KDDDYYYYDDDK..",
                "..KDDDYKYKDDDK..",
                "..KKKKKKKKKKKK..",
                "..KLLLLLLLLLLK..",
                "..KLPPPPPPPPLK..",
                "..KPPPPPPPPPPK..",
                "..KPPPPPPPPPPK..",
                "..KKKKKKKKKKKK..",
                "................"
            }, Pal(('K', 70, 40, 72), ('L', 190, 146, 190), ('P', 160, 112, 160), ('D', 34, 18, 36), ('Y', 222, 228, 150)), new Color(1f, 0.85f, 0.55f, 0.9f));
        }
    }
}
