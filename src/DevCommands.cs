/*
 * Debug commands that each return a one-line string for the caller to show. The dragon and the
 * first local user's body are looked up fresh on every call, and a short message comes back when
 * either is missing. Arguments arrive as strings and go straight to Parse calls, so malformed
 * input throws rather than returning a message. DumpPrefab walks a prefab's hierarchy recursively
 * and writes the text to a file under the BepInEx root.
 */
using System;
using System.Linq;
using System.Text;
using BepInEx;
using RoR2;
using TheEndMod.Dragon;
using TheEndMod.Enderman;
using UnityEngine;

namespace TheEndMod
{
    /// <summary>
    /// Debug commands for testing the encounter.
    /// </summary>
    public static class DevCommands
    {
        /// <summary>
        /// Takes the first live body whose object name starts with "EnderDragonBody", so names with
        /// a suffix also match. Returns null when no such body exists.
        /// </summary>
        static CharacterBody FindDragon()
        {
            foreach (var b in CharacterBody.readOnlyInstancesList)
                if (b && b.name.StartsWith("EnderDragonBody"))
                    return b;
            return null;
        }

        public static string DragonStatus()
        {
            var b = FindDragon();
            if (!b) return "no dragon";
            var dc = b.GetComponent<DragonController>();
            // Position and health are printed with F0, so they are rounded to whole numbers.
            return $"dragon pos={b.transform.position:F0} hp={b.healthComponent.combinedHealth:F0}/{b.healthComponent.fullCombinedHealth:F0} mode={dc.mode} crystals={EndCrystals.AliveCount} level={b.level}";
        }

        public static string SpawnDragonHere()
        {
            var p = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (!p) return "no player";
            // Places the dragon 50 units ahead of the player and 30 up, facing back toward the
            // player. A player at the origin facing +z gets a dragon at (0,30,50) looking along
            // -z.
            var d = DragonBody.Spawn(p.transform.position + p.transform.forward * 50f + Vector3.up * 30f, Quaternion.LookRotation(-p.transform.forward), p.transform.position);
            return d ? "spawned" : "failed";
        }

        public static string DamageDragon(string fraction)
        {
            var b = FindDragon();
            if (!b) return "no dragon";
            // The argument is a fraction of full combined health, so "0.5" deals half. Invariant
            // culture makes "." the decimal point whatever the machine's locale.
            float f = float.Parse(fraction, System.Globalization.CultureInfo.InvariantCulture);
            // procCoefficient 0 to avoid proc chains.
            b.healthComponent.TakeDamage(new DamageInfo
            {
                damage = b.healthComponent.fullCombinedHealth * f,
                position = b.corePosition,
                damageType = DamageType.BypassArmor | DamageType.BypassOneShotProtection,
                procCoefficient = 0f
            });
            return DragonStatus();
        }

        public static string KillCrystals()
        {
            int n = 0;
            // Iterates a copy of Alive, so the loop does not depend on Alive changing while
            // crystals die. n counts Suicide calls.
            foreach (var c in EndCrystals.Alive.ToList()) { c.healthComponent.Suicide(); n++; }
            return $"killed {n}";
        }

        public static string SpawnEndermen(string count)
        {
            // Reports the count SpawnWave returns, which can differ from the count requested.
            int n = Enderman.EndermanWaves.SpawnWave(int.Parse(count), "THEEND_ENDERMEN_WAVE1");
            return $"spawned {n} endermen; {EndermanStatus()}";
        }

        public static string EndermanStatus()
        {
            // Masters that are destroyed or have no body are dropped from the list. The header
            // still uses alive.Count, so with 3 masters and one bodiless, it shows alive=3 but
            // lists two entries.
            var bodies = EndermanWaves.alive.Select(m => m ? m.GetBody() : null).Where(b => b).Select(b =>
            {
                // Shows the type name of the state in the body's "Weapon" state machine, or "?"
                // when it has none.
                var fsm = EntityStateMachine.FindByCustomName(b.gameObject, "Weapon");
                return $"{b.transform.position:F0} hp={b.healthComponent.combinedHealth:F0} state={(fsm ? fsm.state.GetType().Name : "?")}";
            });
            return $"endermen alive={EndermanWaves.alive.Count} [{string.Join("; ", bodies)}]";
        }

        public static string GiveEgg(string count)
        {
            var p = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (!p || !p.inventory) return "no player";
            p.inventory.GiveItem(Items.DragonEgg.itemDef, int.Parse(count));
            // Reports the effective egg count after the grant, and whether a DragonHatchling
            // component is now on the body.
            return $"eggs={p.inventory.GetItemCountEffective(Items.DragonEgg.itemDef)} hatchling={p.GetComponent<Items.DragonHatchling>() != null}";
        }

        public static string PortalStatus()
        {
            // Every GenericInteraction is listed as name@position. The next stage scene is shown
            // by name, or "null" when there is no run.
            var interactions = UnityEngine.Object.FindObjectsOfType<GenericInteraction>().Select(g => g.name + "@" + g.transform.position.ToString("F0"));
            var next = Run.instance ? Run.instance.nextStageScene : null;
            var pickups = UnityEngine.Object.FindObjectsOfType<GenericPickupController>().Select(p => p.pickupIndex.GetPickupNameToken());
            int carriers = UnityEngine.Object.FindObjectsOfType<PickupDropletController>().Length;
            return $"portals=[{string.Join(", ", interactions)}] next={(next ? next.cachedName : "null")} pickups=[{string.Join(", ", pickups)}] droplets={carriers}";
        }

        public static string ForceMode(string mode)
        {
            var b = FindDragon();
            if (!b) return "no dragon";
            // Enum.Parse is case-sensitive and throws on a name that is not a Mode member.
            b.GetComponent<DragonController>().DebugForceMode((DragonController.Mode)Enum.Parse(typeof(DragonController.Mode), mode));
            return DragonStatus();
        }

        public static string TeleportPlayer(string xyz)
        {
            var p = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (!p) return "no player";
            // Expects "x,y,z" with "." decimals, for example "10,5,-3" becomes (10,5,-3). Fewer
            // than three parts throws when indexing.
            var a = Array.ConvertAll(xyz.Split(','), x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture));
            TeleportHelper.TeleportBody(p, new Vector3(a[0], a[1], a[2]));
            return "teleported";
        }

        public static string DumpPrefab(string address)
        {
            var root = Assets.Load<GameObject>(address);
            if (!root) return "not found: " + address;
            var sb = new StringBuilder();
            Dump(root.transform, 0, sb);
            System.IO.File.WriteAllText(System.IO.Path.Combine(Paths.BepInExRootPath, "devout", "prefab_" + root.name + ".txt"), sb.ToString());
            return "dumped " + root.name;
        }

        /// <summary>
        /// Each depth level adds two spaces of indent. Every component except Transform goes under
        /// its node, and MonoBehaviours also list their public instance fields.
        /// </summary>
        static void Dump(Transform t, int depth, StringBuilder sb)
        {
            var pad = new string(' ', depth * 2);
            sb.AppendLine($"{pad}{t.name} layer={LayerMask.LayerToName(t.gameObject.layer)} pos={t.localPosition:F2} scale={t.localScale:F2}{(t.gameObject.activeSelf ? "" : " (inactive)")}");
            foreach (var c in t.GetComponents<Component>())
            {
                if (!c || c is Transform) continue;
                sb.Append(pad).Append("  - ").AppendLine(c.GetType().FullName);
                if (c is MonoBehaviour)
                {
                    foreach (var f in c.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                    {
                        object v;
                        // A field whose read throws is skipped so one bad getter cannot stop the
                        // dump.
                        try { v = f.GetValue(c); } catch { continue; }
                        // A Unity object shows as its name and type, or "null" if destroyed. An
                        // array shows at most 8 elements, so a 10-element array prints 8 and then
                        // ", ...".
                        string s = v is UnityEngine.Object o ? (o ? $"{o.name} ({o.GetType().Name})" : "null")
                            : v is Array arr ? "[" + string.Join(", ", arr.Cast<object>().Take(8).Select(x => x is UnityEngine.Object ux ? (ux ? ux.name : "null") : x?.ToString())) + (arr.Length > 8 ? ", ..." : "") + "]"
                            : v?.ToString();
                        sb.Append(pad).Append("      ").Append(f.Name).Append(" = ").AppendLine(s);
                    }
                }
            }
            // Recurses in child order, which makes the dump depth-first.
            for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), depth + 1, sb);
        }
    }
}
