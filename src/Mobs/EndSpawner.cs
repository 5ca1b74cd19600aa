/*
 * Server-side helpers for spawning and managing monsters. Spawn summons a master, gives elite
 * equipment, and turns health and damage multipliers into BoostHp and BoostDamage stacks. It then
 * sets gold and experience rewards for monster-team spawns. RandomElite picks an elite that is
 * currently available, and FindGround picks a ground-node position in a ring around a point. Poof,
 * Alive and Kill are small wrappers that check for null before they touch a master's body or
 * effect prefab.
 */
using EntityStates;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.Navigation;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace TheEndMod.Mobs
{

    internal static class EndSpawner
    {
        /// <summary>
        /// Divisor for the gold and experience of non-elite monster spawns in Spawn; elites keep
        /// the full difficulty-scaled reward.
        /// </summary>
        public const int CountMultiplier = 2;

        /// <summary>
        /// Never below 1, and 1 when no run exists.
        /// </summary>
        public static int Players => Run.instance ? Mathf.Max(1, Run.instance.participatingPlayerCount) : 1;

        public static List<CharacterBody> PlayerBodies()
        {
            // Players without a master map to null, and the Where then drops null bodies, bodies
            // without a health component and dead ones.
            return RoR2.PlayerCharacterMasterController.instances.Select(p =>
            {
                if (!p || !p.master) return null;
                return p.master.GetBody();
            }).Where(b => b && b.healthComponent && b.healthComponent.alive).ToList();
        }

        /// <summary>
        /// Example: an average item score of 5 with a scaling of 1 gives 1 + 5 × 1 × 0.6 = 4. A
        /// negative config value is clamped to 0, which gives exactly 1.
        /// </summary>
        public static float ItemHealthMultiplier() => 1f + Dragon.DragonBody.AverageItemScore() * Mathf.Max(0f, TheEndPlugin.dragonItemScaling.Value) * 0.6f;

        public static CharacterMaster Spawn(GameObject masterPrefab, Vector3 pos, Vector3 lookAt, EliteDef elite = null, float healthMultiplier = 1f, uint goldCost = 6, TeamIndex team = TeamIndex.Monster)
        {
            // Spawning is server-only; a client or a missing prefab gets null.
            if (!NetworkServer.active || !masterPrefab) return null;
            // The facing is flattened to the horizontal. If lookAt lies almost straight above or
            // below pos, the vector is near zero and the rotation falls back to identity.
            Vector3 f = lookAt - pos; f.y = 0f;
            // Only monster-team spawns get the item-score scaling; other teams use the given
            // multiplier alone.
            float hp = healthMultiplier * (team == TeamIndex.Monster ? ItemHealthMultiplier() : 1f);
            CharacterMaster spawned = new MasterSummon
            {
                masterPrefab = masterPrefab, position = pos + Vector3.up * 0.3f,
                rotation = f.sqrMagnitude > 0.01f ? Quaternion.LookRotation(f) : Quaternion.identity,
                teamIndexOverride = team, ignoreTeamMemberLimit = true, useAmbientLevel = true,
                preSpawnSetupCallback = m =>
                {
                    // The elite coefficients multiply on top of the passed-in health multiplier.
                    float hpBoost = hp; float damageBoost = 1f;
                    if (elite && elite.eliteEquipmentDef) { m.inventory.SetEquipmentIndex(elite.eliteEquipmentDef.equipmentIndex, false); hpBoost *= elite.healthBoostCoefficient; damageBoost *= elite.damageBoostCoefficient; }
                    // Multipliers become 10% item stacks. For example, hpBoost 2.5 gives (2.5 − 1)
                    // × 10 = 15 BoostHp. Multipliers of 1 or less give no items, so they never
                    // lower stats.
                    int extraHp = Mathf.RoundToInt((hpBoost - 1f) * 10f);
                    int extraDamage = Mathf.RoundToInt((damageBoost - 1f) * 10f);
                    if (extraHp > 0) m.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, extraHp); // 10% each
                    if (extraDamage > 0) m.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, extraDamage); // 10% each
                },
            }.Perform();
            // Perform can fail, in which case no master exists to set up.
            if (!spawned) return null;
            CharacterBody body = spawned.GetBody();
            DeathRewards rewards = body ? body.GetComponent<DeathRewards>() : null;
            // Example: a scaled cost of 13 gives a non-elite 13 / 2 = 6 gold (integer division),
            // while an elite gets 13. Experience is set equal to gold.
            if (rewards && Run.instance && team == TeamIndex.Monster) { rewards.goldReward = (uint)Run.instance.GetDifficultyScaledCost((int)goldCost) / (uint)(elite ? 1 : CountMultiplier); rewards.expReward = rewards.goldReward; }
            return spawned;
        }

        public static EliteDef RandomElite()
        {
            // These four are the base pool; Poison and Haunted join only after at least one loop.
            List<EliteDef> list = new List<EliteDef> { RoR2Content.Elites.Fire, RoR2Content.Elites.Lightning, RoR2Content.Elites.Ice, DLC1Content.Elites.Earth };
            if (Run.instance && Run.instance.loopClearCount > 0) list.AddRange(new[] { RoR2Content.Elites.Poison, RoR2Content.Elites.Haunted });
            // Drops entries that are null or not available in this run, so this may return null
            // when nothing remains.
            list.RemoveAll(e => !e || !e.IsAvailable());
            return list.Count > 0 ? list[Random.Range(0, list.Count)] : null;
        }

        /// <summary>
        /// Returns false, with pos left at center, only when there is no ground graph or no node in
        /// the ring. Otherwise it always returns true.
        /// </summary>
        public static bool FindGround(Vector3 center, float minR, float maxR, out Vector3 pos, HullClassification hull = HullClassification.Human, float minPlayerDistance = 0f)
        {
            pos = center;
            NodeGraph ground = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (!ground) return false;
            // A single-bit mask for the requested hull size, so only nodes that hull can stand on
            // are returned.
            HullMask mask = (HullMask)(1 << (int)hull);
            List<NodeGraph.NodeIndex> nodes = ground.FindNodesInRange(center, minR, maxR, mask);
            if (nodes.Count == 0) return false;
            // Player bodies are gathered only when a minimum distance is requested.
            List<CharacterBody> players = minPlayerDistance > 0f ? PlayerBodies() : null;
            // Up to 24 random nodes are tried. Each is rejected if it lies within 9 units of
            // EndIsland.Origin or within minPlayerDistance of any living player.
            for (int i = 0; i < 24; i++)
            {
                Vector3 candidate;
                ground.GetNodePosition(nodes[Random.Range(0, nodes.Count)], out candidate);
                if (Vector3.Distance(candidate, EndIsland.Origin) < 9f) continue;
                if (players == null || !players.Any(b => Vector3.Distance(b.footPosition, candidate) < minPlayerDistance)) { pos = candidate; return true; }
            }
            // If every try fails, it falls back to the first node without checking distance to
            // players or the origin.
            ground.GetNodePosition(nodes[0], out pos); return true;
        }

        public static void Poof(Vector3 at, float scale = 2f)
        {
            // Does nothing when the blink effect prefab is not set. The final true sends the
            // effect to clients.
            if (Enderman.EndermanBody.blinkEffect) EffectManager.SpawnEffect(Enderman.EndermanBody.blinkEffect, new EffectData { origin = at, scale = scale }, true);
        }
        public static bool Alive(CharacterMaster m)
        {
            CharacterBody body = m ? m.GetBody() : null;
            return body && body.healthComponent && body.healthComponent.alive;
        }
        public static void Kill(CharacterMaster m)
        {
            CharacterBody body = m ? m.GetBody() : null;
            // Only a living body is killed, so calling this twice or on a dead master does
            // nothing.
            if (body && body.healthComponent && body.healthComponent.alive) body.healthComponent.Suicide();
        }
    }

}
