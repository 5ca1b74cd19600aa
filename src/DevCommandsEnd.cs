/*
 * Console debug helpers for the mod's custom content. Each public static method performs one
 * action on the running game, such as spawning, killing, hitting, teleporting, giving items or
 * overriding music, and returns a one-line text report. Several reports append another status
 * method's output so one command shows both the action and its result. The methods share the
 * Player property, which is the first local user's body, and the devMusic field, which keeps the
 * music override object alive between calls. Most actions return "no player" early when no local
 * body exists, and name-prefix filters pick the mod's mobs and crystals out of all live bodies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.ConVar;
using RoR2.Projectile;
using TheEndMod.Awakening;
using TheEndMod.Enderman;
using TheEndMod.Items;
using TheEndMod.Mobs;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TheEndMod
{
    public static class DevCommandsEnd
    {
        /// <summary>
        /// For each crystal body, finds a child transform named Outer or Core as the visual and
        /// measures how far each enabled hurtbox collider's centre sits from it. For example, two
        /// boxes 0.1 m and 0.35 m away report as "offset 0.10/0.35 m".
        /// </summary>
        public static string CrystalProbe()
        {
            var lines = new List<string>();
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                // The check on body skips destroyed Unity objects. StartsWith is used because
                // spawned instances carry a "(Clone)" suffix after the prefab name.
                if (!body || !(body.name.StartsWith("EndCrystalBody") || body.name.StartsWith("SummoningCrystalBody")))
                    continue;
                Transform vis = null;
                // Stops at the first match in the order GetComponentsInChildren returns, which
                // includes the root transform itself.
                foreach (var t in body.GetComponentsInChildren<Transform>())
                    if (t.name == "Outer" || t.name == "Core") { vis = t; break; }
                // Disabled colliders are left out, so the count and offsets describe only boxes
                // that can currently be hit.
                var boxes = body.GetComponentsInChildren<HurtBox>().Where(h => h.collider && h.collider.enabled).ToList();
                string offset = vis
                    ? string.Join("/", boxes.Select(h => Vector3.Distance(h.collider.bounds.center, vis.position).ToString("F2")))
                    : "no visual";
                lines.Add(string.Format("{0} at {1:F0}: {2} hurtbox(es), offset {3} m", body.name.Replace("(Clone)", ""), body.transform.position, boxes.Count, offset));
            }
            // With no crystals present this yields "0 crystals: " followed by an empty list.
            return lines.Count + " crystals: " + string.Join(" | ", lines);
        }

        public static string AwakenStatus()
        {
            return EndAwakening.instance ? EndAwakening.instance.Status() : "no awakening controller";
        }

        public static string AwakenStep()
        {
            if (!EndAwakening.instance)
                return "no awakening controller";
            // DevStep's own message is followed by the status so the caller sees the state after
            // the step.
            string result = EndAwakening.instance.DevStep();
            return result + "; " + AwakenStatus();
        }

        public static string SkipAwakening()
        {
            if (!EndAwakening.instance)
                return "no awakening controller";
            // Like AwakenStep, the status is read after the shatter request, so it shows the state
            // immediately after the call.
            EndAwakening.instance.DevShatterAll();
            return "shattering all; " + AwakenStatus();
        }

        // Spawns mob(s) in front of the player. Usage: spawnmob <enderman|shulker|endermite|warden> [count]
        public static string SpawnMob(string arg)
        {
            var player = Player;
            if (!player)
                return "no player";
            // A null argument becomes an empty mob name, which falls through to the enderman
            // prefab below. A non-numeric count makes int.Parse throw.
            string[] parts = (arg ?? "").Split(' ');
            int count = parts.Length > 1 ? int.Parse(parts[1]) : 1;
            Vector3 dir = player.inputBank ? player.inputBank.aimDirection : player.transform.forward;
            dir.y = 0f;
            // Aim is flattened onto the ground plane. If the horizontal part is shorter than 0.1
            // (squared length 0.01), as when looking almost straight up or down, the code falls
            // back to world forward.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
            // The spawn point is 18 units ahead of the feet. With dir (0.6, 0, 0.8) the offset is
            // (10.8, 0, 14.4).
            var where = player.footPosition + dir * 18f;
            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                CharacterMaster m = null;
                // Names are compared in lower case, so "Warden" and "warden" both pick the boss
                // path. Every iteration starts from the same where, so repeated spawns cluster
                // around one point.
                if (parts[0].ToLowerInvariant() == "warden")
                {
                    EndSpawner.FindGround(where, 0f, 10f, out var pos, HullClassification.Human);
                    m = Warden.SpawnBoss(pos, player.footPosition);
                }
                else
                {
                    // Any name other than shulker or endermite, including typos, spawns an
                    // enderman.
                    var prefab = parts[0].ToLowerInvariant() == "shulker" ? Shulker.masterPrefab
                               : parts[0].ToLowerInvariant() == "endermite" ? Endermite.masterPrefab
                               : EndermanBody.masterPrefab;
                    EndSpawner.FindGround(where, 0f, 8f, out var pos, HullClassification.Human);
                    m = EndSpawner.Spawn(prefab, pos, player.footPosition);
                }
                // Only spawns that returned a live master are counted, so the report can be lower
                // than the requested count.
                if (m)
                    spawned++;
            }
            // The echoed name is exactly as typed, not lower-cased.
            return $"spawned {spawned} {parts[0]}; " + MobStatus();
        }

        public static string MobStatus()
        {
            // Dead bodies are included here, unlike in MobProbe, as long as the object still
            // exists and its name matches one of the four prefixes.
            var lines = CharacterBody.readOnlyInstancesList
                .Where(b => b && (b.name.StartsWith("Shulker") || b.name.StartsWith("Endermite") || b.name.StartsWith("ObsidianWarden") || b.name.StartsWith("EndermanBody")))
                .Select(b =>
                {
                    // Looks up state machines by their custom names. A missing machine prints "?"
                    // in the line below.
                    var weapon = EntityStateMachine.FindByCustomName(b.gameObject, "Weapon");
                    var body = EntityStateMachine.FindByCustomName(b.gameObject, "Body");
                    var ai = b.master ? b.master.GetComponent<BaseAI>() : null;
                    // AI details are added only when the master has a BaseAI. The move field is
                    // the length of the current input move vector, so 0.00 means the AI is not
                    // steering.
                    string aiInfo = ai ? $" ai[enemy={(ai.currentEnemy != null && ai.currentEnemy.characterBody ? ai.currentEnemy.characterBody.name.Replace("(Clone)", "") : "none")} los={(ai.currentEnemy != null && ai.currentEnemy.hasLoS)} driver={(ai.skillDriverEvaluation.dominantSkillDriver ? ai.skillDriverEvaluation.dominantSkillDriver.customName : "none")} state={(ai.stateMachine && ai.stateMachine.state != null ? ai.stateMachine.state.GetType().Name : "?")} move={(b.inputBank ? b.inputBank.moveVector.magnitude : 0f):F2}]" : "";
                    // Tests every buff index from 0 to buffCount-1 and keeps the names of those
                    // the body has.
                    var buffs = string.Join(",", Enumerable.Range(0, BuffCatalog.buffCount).Where(i => b.HasBuff((BuffIndex)i))
                        .Select(i => BuffCatalog.GetBuffDef((BuffIndex)i).name));
                    return $"{b.name.Replace("(Clone)", "")} lvl={b.level:F0} hp={b.healthComponent.combinedHealth:F0}/{b.healthComponent.fullCombinedHealth:F0} armor={b.armor:F0} elite={b.isElite} body={(body ? body.state.GetType().Name : "?")} weapon={(weapon ? weapon.state.GetType().Name : "?")} @{b.footPosition:F0} buffs=[{buffs}]{aiInfo}";
                });
            // Prints "mobs []" when nothing matches.
            return "mobs [" + string.Join("; ", lines) + "]";
        }

        // Reports model, core and hurtbox heights relative to the feet for each kind of living mob.
        public static string MobProbe()
        {
            // Living bodies are grouped by their name without the clone suffix, so several copies
            // of one kind share a line that measures only the first of them.
            var groups = CharacterBody.readOnlyInstancesList
                .Where(b => b && b.healthComponent && b.healthComponent.alive
                            && (b.name.StartsWith("Shulker") || b.name.StartsWith("Endermite") || b.name.StartsWith("ObsidianWarden") || b.name.StartsWith("EndermanBody")))
                .GroupBy(b => b.name.Replace("(Clone)", ""));
            var lines = groups.Select(g =>
            {
                var body = g.First();
                // Every height is reported relative to this foot height. With feet at y=10 and
                // renderer bounds 10.2 to 13.1, the model reads "0.2..3.1".
                float foot = body.footPosition.y;
                // model height from rendered visuals
                var visuals = body.GetComponentsInChildren<MeshRenderer>().Where(r => r.enabled).ToList();
                string model = visuals.Count > 0
                    ? $"{visuals.Min(r => r.bounds.min.y) - foot:F1}..{visuals.Max(r => r.bounds.max.y) - foot:F1}" : "none";
                // "main" marks the bullseye hurtbox. Aim is the transform's height, and off is the
                // distance between the transform and its collider's bounds centre.
                var boxes = body.GetComponentsInChildren<HurtBox>().Where(h => h.collider)
                    .Select(h => $"{(h.isBullseye ? "main" : "hb")} y {h.collider.bounds.min.y - foot:F1}..{h.collider.bounds.max.y - foot:F1} aim {(h.transform.position.y - foot):F1} off {Vector3.Distance(h.transform.position, h.collider.bounds.center):F2}");
                return $"{g.Key} x{g.Count()} hp={body.maxHealth:F0} lvl={body.level:F0} model y {model} core {(body.corePosition.y - foot):F1} [{string.Join(", ", boxes)}]";
            });
            return "probe: " + string.Join(" | ", lines);
        }

        public static string MusicList()
        {
            // Null entries are dropped so the track lookups below can read scene fields without
            // null checks.
            var scenes = SceneCatalog.allSceneDefs.Where(s => s).ToList();
            return string.Join(" | ", ContentManager.musicTrackDefs.Where(t => t).Select(t =>
            {
                // Each track lists the scenes that use it as main or boss track. Tracks used by no
                // scene still appear, with only their name and comment.
                string mainScenes = string.Join(",", scenes.Where(s => s.mainTrack == t).Select(s => s.cachedName));
                string bossScenes = string.Join(",", scenes.Where(s => s.bossTrack == t).Select(s => s.cachedName));
                return t.cachedName + " '" + t.comment + "'" + (mainScenes != "" ? " main:" + mainScenes : "") + (bossScenes != "" ? " boss:" + bossScenes : "");
            }));
        }

        /// <summary>
        /// Holds the single override object created by PlayMusic. Replacing it on every call keeps
        /// at most one override from these commands alive.
        /// </summary>
        private static GameObject devMusic;

        // Usage: playmusic <trackname> | <main|boss>:<scene> | none
        public static string PlayMusic(string name)
        {
            // The old override is destroyed before anything else, so "none" only needs to return.
            if (devMusic)
                UnityEngine.Object.Destroy(devMusic);
            // The local clock time is included so a report can be matched with when the music
            // changes.
            string time = DateTime.Now.ToString("HH:mm:ss.fff");
            if (name == "none")
                return "music override off at " + time;
            // "boss:scene" picks that scene's boss track, and any other prefix before the colon
            // picks its main track. Text with no colon, or with more than one, goes to
            // EndMusic.Find as a whole.
            string[] parts = name.Split(':');
            var scene = parts.Length == 2 ? SceneCatalog.FindSceneDef(parts[1]) : null;
            var track = parts.Length == 2
                ? (scene ? (parts[0] == "boss" ? scene.bossTrack : scene.mainTrack) : null)
                : EndMusic.Find(name);
            if (!track)
                return "no track " + name;
            // The reply shows the requested name alongside the resolved track's cachedName.
            name = name + " (" + track.cachedName + ")";
            devMusic = new GameObject("DevMusicOverride");
            var over = devMusic.AddComponent<MusicTrackOverride>();
            over.track = track;
            over.priority = 1000;
            return "playing " + name + " at " + time;
        }

        public static string MusicStatus()
        {
            var controller = MusicController.Instance;
            // currentTrack is not public, so it is read by reflection. The result is null if the
            // property is not found or holds no MusicTrackDef.
            var current = controller
                ? typeof(MusicController).GetProperty("currentTrack", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(controller) as MusicTrackDef
                : null;
            return $"music: {(current ? current.cachedName : "none")} at {DateTime.Now:HH:mm:ss.fff}";
        }

        public static string KillMobs()
        {
            int n = 0;
            // The loop walks a copy, so changes to the instance list while killing do not disturb
            // it.
            foreach (var body in CharacterBody.readOnlyInstancesList.ToList())
            {
                // Skips non-monsters, bodies already dead and the dragon, so only ordinary
                // monsters are killed.
                if (!body || body.teamComponent.teamIndex != TeamIndex.Monster || body.name.StartsWith("EnderDragonBody") || !body.healthComponent.alive)
                    continue;
                body.healthComponent.Suicide();
                n++;
            }
            return "killed " + n;
        }

        /// <summary>
        /// Null when no local user exists. The body check in each method also covers a dead or not
        /// yet spawned player.
        /// </summary>
        private static CharacterBody Player => LocalUserManager.GetFirstLocalUser()?.cachedBody;

        // Outgoing damage math: hits the monster nearest the player with a fraction of its max HP.
        public static string HitNearest(string arg)
        {
            var player = Player;
            if (!player)
                return "no player";
            // Without an argument this is one hit. "5 0.1" means five hits, each for 10% of full
            // combined health.
            string[] parts = (arg ?? "1").Split(' ');
            int hits = int.Parse(parts[0]);
            // The invariant culture makes "0.5" parse the same whatever the system locale is.
            float fraction = parts.Length > 1 ? float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) : 0.01f;
            var monster = CharacterBody.readOnlyInstancesList
                .Where(b => b && b.teamComponent.teamIndex == TeamIndex.Monster && b.healthComponent.alive && !b.name.StartsWith("EnderDragonBody"))
                .OrderBy(b => Vector3.Distance(b.corePosition, player.corePosition))
                .FirstOrDefault();
            if (!monster)
                return "no target";
            // The loop stops early once the target dies, but the reply still reports the requested
            // hit count.
            for (int i = 0; i < hits && monster.healthComponent.alive; i++)
            {
                // Damage is based on full combined health, not current health, so every hit is the
                // same size. For example, 2000 health at 0.01 gives 20 per hit.
                var info = new DamageInfo
                {
                    attacker = player.gameObject,
                    inflictor = player.gameObject,
                    damage = monster.healthComponent.fullCombinedHealth * fraction,
                    position = monster.corePosition,
                    procCoefficient = 1f
                };
                monster.healthComponent.TakeDamage(info);
                // Calling these global hooks lets on-hit and on-any-hit effects run as they would
                // for a normal attack.
                GlobalEventManager.instance.OnHitEnemy(info, monster.gameObject);
                GlobalEventManager.instance.OnHitAll(info, monster.gameObject);
            }
            // Projectile counts are appended so projectiles spawned by on-hit effects can be seen.
            return $"hit {monster.name} x{hits}; " + ProjectileCount();
        }

        // Tests the levitation status: applies it to the player for 1.6 seconds.
        public static string Levitate()
        {
            var player = Player;
            if (!player)
                return "no player";
            player.AddTimedBuff(Levitation.buff, Levitation.Duration);
            return "levitating; " + PlayerStatus();
        }

        public static string ProjectileCount()
        {
            // Scans the whole scene for projectile controllers and groups them by cleaned name,
            // giving entries like "Namex3".
            var counts = UnityEngine.Object.FindObjectsOfType<ProjectileController>()
                .Select(p => p.name.Replace("(Clone)", ""))
                .GroupBy(n => n)
                .Select(g => g.Key + "x" + g.Count());
            return "projectiles [" + string.Join(", ", counts) + "]";
        }

        // Tests the chorus fruit by hurting the player.
        public static string HurtPlayer(string count)
        {
            var player = Player;
            if (!player)
                return "no player";
            // The first living monster serves only as the attacker, so damage is credited to an
            // enemy.
            var monster = CharacterBody.readOnlyInstancesList
                .FirstOrDefault(b => b && b.teamComponent.teamIndex == TeamIndex.Monster && b.healthComponent.alive);
            if (!monster)
                return "no monster to attack with";
            Vector3 from = player.footPosition;
            int before = ChorusFruit.blinksThisRun;
            // The count string is parsed on every loop check, and a null or non-numeric value
            // throws.
            for (int i = 0; i < int.Parse(count); i++)
                player.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = monster.gameObject,
                    inflictor = monster.gameObject,
                    damage = 1f,
                    position = player.corePosition,
                    procCoefficient = 0f
                });
            // Blinks are the counter's change since the start. Moved is the straight-line distance
            // the feet travelled.
            return $"blinks={ChorusFruit.blinksThisRun - before} moved={Vector3.Distance(from, player.footPosition):F1}m cripple={player.HasBuff(RoR2Content.Buffs.Cripple)}";
        }

        // Lifts the player and forces the glide for a number of seconds.
        public static string GlideTest(string arg)
        {
            var player = Player;
            if (!player)
                return "no player";
            // Without an argument the lift is 40 units and the glide lasts 6 seconds.
            string[] parts = (arg ?? "40 6").Split(' ');
            float lift = float.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
            float seconds = parts.Length > 1 ? float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) : 6f;
            TeleportHelper.TeleportBody(player, player.footPosition + Vector3.up * lift, false);
            // forceGlideUntil stores an absolute Time.time deadline, not a duration.
            Elytra.forceGlideUntil = Time.time + seconds;
            return $"lifted {lift}m, gliding for {seconds}s";
        }

        public static string PlayerStatus()
        {
            var player = Player;
            if (!player)
                return "no player";
            var motor = player.characterMotor;
            var buffs = string.Join(",", Enumerable.Range(0, BuffCatalog.buffCount)
                .Where(i => player.HasBuff((BuffIndex)i)).Select(i => BuffCatalog.GetBuffDef((BuffIndex)i).name));
            // Also reports the chorus and pearl counters and whether an ElytraBehavior is
            // attached.
            return $"{player.name.Replace("(Clone)", "")} pos={player.footPosition:F1} vel={(motor ? motor.velocity : Vector3.zero):F1} grounded={(motor ? motor.isGrounded : false)} speed={player.moveSpeed:F1} buffs=[{buffs}] elytra={player.GetComponent<ElytraBehavior>() != null} chorusBlinks={ChorusFruit.blinksThisRun} pearlTeleports={EnderPearl.teleports}";
        }

        public static string TeleportNear(string what)
        {
            var player = Player;
            if (!player)
                return "no player";
            Vector3 target;
            // "site" in any case picks the nearest awakening site. Anything else, including null,
            // targets the island origin.
            if ((what ?? "").ToLowerInvariant() == "site")
            {
                var awakening = EndAwakening.instance;
                if (!awakening)
                    return "no awakening";
                // First throws if SitePositions is empty.
                target = awakening.SitePositions.OrderBy(p => Vector3.Distance(p, player.footPosition)).First();
            }
            else
            {
                target = EndIsland.Origin;
            }
            EndSpawner.FindGround(target, 12f, 18f, out var pos);
            TeleportHelper.TeleportBody(player, pos, false);
            return "teleported to " + pos.ToString("F0");
        }

        // Drops every custom item in front of the player for testing.
        public static string DropEndItems()
        {
            var player = Player;
            if (!player)
                return "no player";
            var forward = player.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            // The cross product gives a horizontal vector perpendicular to forward. With (i - 2) *
            // 3, the five items sit at -6, -3, 0, 3 and 6 units to the side.
            var sideways = Vector3.Cross(Vector3.up, forward);
            PickupIndex[] items = {
                PickupCatalog.FindPickupIndex(Elytra.itemDef.itemIndex),
                PickupCatalog.FindPickupIndex(ShulkerShell.itemDef.itemIndex),
                PickupCatalog.FindPickupIndex(DragonsBreath.itemDef.itemIndex),
                PickupCatalog.FindPickupIndex(ChorusFruit.itemDef.itemIndex),
                PickupCatalog.FindPickupIndex(EnderPearl.equipmentDef.equipmentIndex)
            };
            // Each droplet starts 7 units ahead and 2 units up, then is launched upward at 5 units
            // per second.
            for (int i = 0; i < items.Length; i++)
                PickupDropletController.CreatePickupDroplet(new UniquePickup(items[i]),
                    player.corePosition + forward * 7f + sideways * ((i - 2) * 3f) + Vector3.up * 2f, Vector3.up * 5f);
            return "dropped " + items.Length;
        }

        // Executes the player's equipment directly.
        public static string UseEquipment()
        {
            var player = Player;
            if (!player || !player.equipmentSlot)
                return "no player";
            var from = player.footPosition;
            // The foot position is taken before execution so the report can be compared with the
            // pearl's recorded teleport.
            bool executed = player.equipmentSlot.ExecuteIfReady();
            return $"executed={executed} teleports={EnderPearl.teleports} last={EnderPearl.lastTeleport:F0} from={from:F0}";
        }

        public static string GiveEndItem(string arg)
        {
            var player = Player;
            if (!player || !player.inventory)
                return "no player";
            string[] parts = (arg ?? "").Split(' ');
            int count = parts.Length > 1 ? int.Parse(parts[1]) : 1;
            // The exact name "EnderPearl" sets equipment instead of giving an item, and any count
            // is ignored.
            if (parts[0] == "EnderPearl")
            {
                player.inventory.SetEquipmentIndex(EnderPearl.equipmentDef.equipmentIndex, false);
                return "equipment=" + player.inventory.GetEquipmentIndex();
            }
            // Looks the item up by its catalog name. Unrecognised names end in the "unknown item"
            // reply.
            var itemDef = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(parts[0]));
            if (!itemDef)
                return "unknown item " + parts[0];
            player.inventory.GiveItemPermanent(itemDef, count);
            // Reports the effective count after the grant, which can differ from the number just
            // given.
            return $"{itemDef.name}={player.inventory.GetItemCountEffective(itemDef)}";
        }
    }
}
