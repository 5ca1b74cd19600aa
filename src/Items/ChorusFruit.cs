/*
 * Gives a lunar item that, on the server, can cancel an incoming hit by teleporting the holder to
 * a random ground node 8 to 18 units away, then crippling them. Init builds the materials, pickup
 * model, icon and text, hooks damage processing and clears per-run state at each run start. The
 * damage hook filters hits and calls TryBlink, which checks a per-body cooldown, rolls a
 * stack-scaled chance and looks up nodes before moving the body. A true result marks the hit
 * rejected before the original damage code runs.
 */
using R2API;
using RoR2;
using System.Collections.Generic;
using TheEndMod.Mobs;
using UnityEngine;
using UnityEngine.Networking;

namespace TheEndMod.Items
{
    // On-hit blink that negates the damage but leaves the holder crippled.
    // The blink target is a random ground node nearby.
    internal static class ChorusFruit
    {
        public const string Name = "ChorusFruit";
        /// <summary>
        /// Per-stack chance p, fed into the stacked formula in TryBlink.
        /// </summary>
        public const float Chance = 0.25f;
        public const float CrippleDuration = 3f;

        // Diminishing chance per stack: 1-(1-p)^stack (25/44/58/68%).
        public const float InternalCooldown = 0.75f;

        public static ItemDef itemDef;
        /// <summary>
        /// Counts successful blinks; TryBlink increments it and it goes back to zero when a run
        /// starts.
        /// </summary>
        public static int blinksThisRun;
        /// <summary>
        /// Maps each body to the Time.fixedTime before which it cannot blink again; entries are
        /// written only on a successful blink, and the whole map is cleared at run start.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> nextBlink = new Dictionary<CharacterBody, float>();

        public static void Init()
        {
            var fruit = Assets.Lit("matChorusFruit", PixelTextures.Chorus,
                Color.white, 0.3f, PixelTextures.Chorus,
                new Color(0.5f, 0.25f, 0.55f), 0.4f);
            var stem = Assets.Lit("matChorusStem", PixelTextures.White,
                new Color(0.35f, 0.25f, 0.4f), 0.1f);
            // Pickup model at 0.08 scale: overlapping boxes centred two units down, crossed along
            // all three axes with two small lumps, plus a thin stem box on top.
            var pickup = EndItems.PickupModel("PickupChorusFruit", 0.08f, mdl =>
            {
                EndItems.Mesh(mdl, "Fruit", fruit, b =>
                {
                    b.Box(new Vector3(0f, -2f, 0f), new Vector3(9f, 9f, 9f));
                    b.Box(new Vector3(0f, -2f, 0f), new Vector3(11f, 5f, 5f));
                    b.Box(new Vector3(0f, -2f, 0f), new Vector3(5f, 5f, 11f));
                    b.Box(new Vector3(0f, -2f, 0f), new Vector3(5f, 11f, 5f));
                    b.Box(new Vector3(3f, 2f, 3f), new Vector3(3f, 3f, 3f));
                    b.Box(new Vector3(-3f, -6f, -2f), new Vector3(3f, 3f, 3f));
                });
                EndItems.Mesh(mdl, "Stem", stem, b =>
                {
                    b.Box(new Vector3(0f, 5f, 0f), new Vector3(1.5f, 4f, 1.5f));
                });
            }, new Color(0.8f, 0.5f, 1f));

            itemDef = EndItems.MakeItem(Name, EndItems.Lunar,
                new[] { ItemTag.Utility }, Icon(), pickup);
            EndItems.Tokens(Name, "Chorus Fruit",
                "Blink away from incoming hits... <color=#FF7F7F>but every blink leaves you crippled.</color>",
                "<style=cIsUtility>25%</style> <style=cStack>(+25% per stack)</style> chance to <style=cIsUtility>blink</style> to a random spot nearby when hit, <style=cIsUtility>negating the damage</style>. Every blink leaves you <style=cIsHealth>Crippled</style> for <style=cIsHealth>3</style> seconds.",
                "<style=cMono>// Taste test, day 3 //</style>\n\nBit into it. Was somewhere else. Bit again. Somewhere else again, upside down this time, and nowhere near my pack.\n\nCan't stop eating them. Can't stop being somewhere else.");

            // Both hooks are registered once here, so Init must run only once.
            On.RoR2.HealthComponent.TakeDamageProcess += TakeDamageProcess;
            Run.onRunStartGlobal += _ =>
            {
                nextBlink.Clear();
                blinksThisRun = 0;
            };
        }

        private static void TakeDamageProcess(On.RoR2.HealthComponent.orig_TakeDamageProcess orig,
            HealthComponent self, DamageInfo di)
        {
            // Ignore DoTs, self-damage and hits that are already rejected.
            if (NetworkServer.active && self && self.body && self.body.inventory
                && di != null && !di.rejected && di.damage > 0f
                && di.attacker && di.attacker != self.gameObject
                && (di.damageType.damageType & DamageType.DoT) == 0)
            {
                int n = self.body.inventory.GetItemCountEffective(itemDef);
                // Setting rejected before calling orig lets the original damage code treat the hit
                // as blocked.
                if (n > 0 && TryBlink(self.body, n)) di.rejected = true;
            }
            orig(self, di);
        }

        private static bool TryBlink(CharacterBody body, int n)
        {
            if (nextBlink.TryGetValue(body, out float t) && Time.fixedTime < t) return false;
            // The stacked chance is a fraction and CheckRoll takes a percent, hence the factor of
            // 100; two stacks give 1 - 0.75^2 = 0.4375, a roll of 43.75.
            if (!Util.CheckRoll((1f - Mathf.Pow(1f - Chance, n)) * 100f, body.master)) return false;
            var graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            // Flying bodies are skipped because only ground nodes are searched.
            if (!graph || body.isFlying) return false;
            // Only nodes usable by the body's hull size count, selected with a one-bit mask built
            // from its hull classification.
            var nodes = graph.FindNodesInRange(body.footPosition, 8f, 18f,
                (HullMask)(1 << (int)body.hullClassification));
            if (nodes.Count == 0) return false;
            graph.GetNodePosition(nodes[Random.Range(0, nodes.Count)], out Vector3 dest);

            // The cooldown starts only on an actual blink, so failed rolls or empty node lists
            // leave the body free to try again on the next hit.
            nextBlink[body] = Time.fixedTime + InternalCooldown;
            blinksThisRun++;
            EndSpawner.Poof(body.corePosition, 2f);
            TeleportHelper.TeleportBody(body, dest, false);
            // The arrival puff is raised one unit above the node position.
            EndSpawner.Poof(dest + Vector3.up, 2f);
            Util.PlaySound("Play_imp_attack_blink", body.gameObject);
            body.AddTimedBuff(RoR2Content.Buffs.Cripple, CrippleDuration);
            return true;
        }

        private static Sprite Icon()
        {
            // Builds the 16x16 icon from character rows, with each letter mapped to an RGB colour
            // by the palette.
            return PixelArt.Icon(new[]
            {
                "................",
                ".......SS.......",
                ".......S........",
                "......KKKK......",
                "....KKPPLPKK....",
                "...KPPLPPPPPK...",
                "..KPLPPDPPLPPK..",
                "..KPPPPPPPPDPK..",
                "..KPDPPLPPPPPK..",
                "..KPPPPPPDPPLK..",
                "...KPLPPPPPPK...",
                "...KPPPDPLPPK...",
                "....KKPPPPKK....",
                "......KKKK......",
                "................",
                "................",
            }, EndItems.Pal(
                ('K', 54, 30, 60),
                ('P', 150, 96, 156),
                ('L', 220, 176, 226),
                ('D', 96, 54, 104),
                ('S', 96, 74, 100)),
                new Color(0.4f, 0.75f, 1f, 0.9f));
        }
    }
}
