/*
 * Defines the enderman's entity states (a timed claw blast, a short invisible blink that snaps to
 * a ground node, and a death with no corpse) plus a server-side component that runs enderman waves
 * during the dragon fight. The slam and the blink both run on a timer in FixedUpdate: each does
 * its one-time effect once fixedAge passes a threshold. Only the authority deals damage or moves
 * the body, and only the authority returns to the main state when the duration ends. EndermanWaves
 * polls every half second for three triggers: the dragon entering its perched mode, its health
 * crossing set fractions, and the crystals running out. On each trigger it calls SpawnWave and
 * SpawnExtras, which record their spawns in two static lists, each capped by player count. When
 * the dragon dies, DespawnAll clears both lists.
 */
using EntityStates;
using EntityStates.ImpMonster;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using TheEndMod.Dragon;
using TheEndMod.Mobs;
using UnityEngine;
using UnityEngine.Networking;

namespace TheEndMod.Enderman
{
    /// <summary>Single claw slam: wind-up, one blast.</summary>
    internal class EndermanSlam : BaseState
    {
        /// <summary>
        /// Divided by attack speed in OnEnter, so at attack speed 1.25 the slam lasts 1.0 s and the
        /// blast lands at 0.55 s.
        /// </summary>
        public static float baseDuration = 1.25f;
        public static float hitFraction = 0.55f;
        public static float damageCoefficient = 2.6f;
        public static float radius = 3.4f;
        /// <summary>
        /// The blast centre sits this far ahead of the core position, so with radius 3.4 the slam
        /// reaches about 5.8 units forward.
        /// </summary>
        public static float reach = 2.4f;

        float duration;
        bool fired;
        EndermanAnimator rig;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            Transform model = GetModelTransform();
            // rig stays null when the model or component is missing, and every later use checks
            // it.
            rig = model ? model.GetComponent<EndermanAnimator>() : null;
            // attack is 1 during the wind-up and goes back to 0 at the hit and again in OnExit, so
            // an interrupted slam does not leave it set.
            if (rig) rig.attack = 1f;
            // The aim timer runs one second past the state's end.
            if (characterBody) characterBody.SetAimTimer(duration + 1f);
            // Movement is slowed to a quarter during the slam; OnExit puts it back to 1.
            if (characterMotor) characterMotor.walkSpeedPenaltyCoefficient = 0.25f;
            EndermanFx.Sound(DoubleSlash.enterSoundString, gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The fired flag makes the hit happen once. The sound and rig reset run on every
            // instance, but only the authority fires the blast.
            if (!fired && fixedAge >= duration * hitFraction)
            {
                fired = true;
                if (rig) rig.attack = 0f;
                EndermanFx.Sound(DoubleSlash.slashSoundString, gameObject);
                if (isAuthority) Fire();
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        void Fire()
        {
            // Falls back to the transform's forward when there is no CharacterDirection.
            Vector3 forward = characterDirection ? characterDirection.forward : transform.forward;
            Vector3 pos = characterBody.corePosition + forward * reach;
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                baseDamage = damageStat * damageCoefficient,
                baseForce = 1400f,
                bonusForce = Vector3.up * 600f,
                radius = radius,
                position = pos,
                falloffModel = BlastAttack.FalloffModel.None,
                procCoefficient = 1f,
                crit = RollCrit(),
                damageType = DamageType.Generic,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                impactEffect = EffectCatalog.FindEffectIndexFromPrefab(EndermanBody.hitEffect)
            }.Fire();
        }

        public override void OnExit()
        {
            // Restores the animator and walk speed even when the state is interrupted before the
            // hit.
            if (rig) rig.attack = 0f;
            if (characterMotor) characterMotor.walkSpeedPenaltyCoefficient = 1f;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    /// <summary>Blink: brief vanish, pick a destination, reappear.</summary>
    internal class EndermanTeleport : BaseState
    {
        public static float duration = 0.5f;
        public static float vanishTime = 0.22f;

        /// <summary>
        /// Set by whoever queues the state; true forces the random-spot destination even when there
        /// is a target.
        /// </summary>
        public bool dodge;

        bool moved;
        CharacterModel characterModel;
        HurtBoxGroup hurtBoxGroup;

        public override void OnEnter()
        {
            base.OnEnter();
            Transform model = GetModelTransform();
            characterModel = model ? model.GetComponent<CharacterModel>() : null;
            hurtBoxGroup = model ? model.GetComponent<HurtBoxGroup>() : null;
            // These counters go up here and down in OnExit, so the body is hidden and cannot be
            // hit for exactly as long as the state runs.
            if (characterModel) characterModel.invisibilityCount++;
            if (hurtBoxGroup) hurtBoxGroup.hurtBoxesDeactivatorCounter++;
            EndermanFx.Poof(characterBody.corePosition, 2f);
            EndermanFx.Sound(BlinkState.beginSoundString, gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Velocity is zeroed every tick so the hidden body does not drift before or after the
            // jump.
            if (characterMotor) characterMotor.velocity = Vector3.zero;
            if (!moved && fixedAge >= vanishTime)
            {
                moved = true;
                if (isAuthority) Teleport();
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        void Teleport()
        {
            NodeGraph ground = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (!ground || !characterBody) return;
            Vector3 dest = PickDestination();
            // Snaps the destination to the nearest ground node for this hull within 30 units. If
            // none is found, Teleport returns and the blink ends where it began.
            NodeGraph.NodeIndex node = ground.FindClosestNode(dest, characterBody.hullClassification, 30f);
            Vector3 pos;
            if (node == NodeGraph.NodeIndex.invalid || !ground.GetNodePosition(node, out pos)) return;
            TeleportHelper.TeleportBody(characterBody, pos, false);
        }

        /// <summary>
        /// Ordinary blinks land behind the target, off to one side of its aim. Dodges, or blinks without a
        /// target, go to a random spot some distance away. Snapping to a ground node happens in Teleport.
        /// </summary>
        Vector3 PickDestination()
        {
            BaseAI ai = characterBody.master ? characterBody.master.GetComponent<BaseAI>() : null;
            CharacterBody target = ai && ai.currentEnemy != null ? ai.currentEnemy.characterBody : null;
            if (target && !dodge)
            {
                // The target's aim is flattened onto the ground plane. A nearly vertical aim
                // leaves almost nothing, so it is replaced by world forward.
                Vector3 aim = target.inputBank ? target.inputBank.aimDirection : target.transform.forward;
                aim.y = 0f;
                if (aim.sqrMagnitude < 0.01f) aim = Vector3.forward;
                float side = UnityEngine.Random.Range(-70f, 70f);
                // Turns the reverse of the target's aim by up to 70° either way. With side 0 the
                // point is straight behind the target, 4–7 units back.
                Vector3 flank = Quaternion.Euler(0f, side, 0f) * -aim.normalized;
                return target.footPosition + flank * UnityEngine.Random.Range(4f, 7f);
            }
            // With no target, or on a dodge, picks a random heading 12–22 units from the
            // enderman's own feet.
            return characterBody.footPosition + (Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward) * UnityEngine.Random.Range(12f, 22f);
        }

        public override void OnExit()
        {
            // Runs after the move, so the second puff appears at the arrival point.
            EndermanFx.Poof(characterBody ? characterBody.corePosition : transform.position, 2f);
            EndermanFx.Sound(BlinkState.endSoundString, gameObject);
            if (characterModel) characterModel.invisibilityCount--;
            if (hurtBoxGroup) hurtBoxGroup.hurtBoxesDeactivatorCounter--;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>No corpse — just a vanish.</summary>
    internal class EndermanDeath : GenericCharacterDeath
    {
        public override void OnEnter()
        {
            base.OnEnter();
            EndermanFx.Poof(characterBody ? characterBody.corePosition : transform.position, 4f);
            // The model is removed straight away, and the empty PlayDeathAnimation override below
            // means no death animation plays first.
            DestroyModel();
        }

        public override void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }
    }

    /// <summary>
    /// World phases. At dragon landing an initial wave steps out; then the dragon's health gates trigger
    /// reinforcement waves, and destroying all crystals sends one more. Scaled to player count. On dragon death
    /// the survivors are banished.
    /// </summary>
    internal class EndermanWaves : MonoBehaviour
    {
        /// <summary>
        /// Endermen from SpawnOne. It is static and shared by all callers of the spawn methods, and
        /// dead or missing entries are pruned before each count.
        /// </summary>
        public static readonly List<CharacterMaster> alive = new List<CharacterMaster>();
        /// <summary>
        /// Shulkers and endermites from SpawnExtras, capped separately from the endermen.
        /// </summary>
        public static readonly List<CharacterMaster> extras = new List<CharacterMaster>();

        DragonController dragon;
        DragonController.Mode lastMode;
        /// <summary>
        /// One-shot flags, so each health gate and the crystal wave fire at most once per
        /// component.
        /// </summary>
        bool wave66, wave33, crystalWave, hadCrystals, done;
        float tick;

        const int PerPlayer = 2; // endermen per player at base wave size

        public static void Init()
        {
            LanguageAPI.Add("THEEND_ENDERMEN_PERCH", "<style=cWorldEvent>The dragon lands, and Endermen answer its call...</style>");
            LanguageAPI.Add("THEEND_ENDERMEN_WAVE1", "<style=cWorldEvent>Endermen step out of the void.</style>");
            LanguageAPI.Add("THEEND_ENDERMEN_WAVE2", "<style=cWorldEvent>The End grows restless. More Endermen arrive!</style>");
            LanguageAPI.Add("THEEND_ENDERMEN_CRYSTALS", "<style=cWorldEvent>The crystals are shattered... the Endermen are furious.</style>");
        }

        /// <summary>
        /// Never below 1, so the wave formulas still give a base size when there is no run.
        /// </summary>
        static int Players => Run.instance ? Mathf.Max(1, Run.instance.participatingPlayerCount) : 1;

        void FixedUpdate()
        {
            // Runs on the server only, and stops for good once done is set at dragon death.
            if (!NetworkServer.active || done) return;
            tick -= Time.fixedDeltaTime;
            if (tick > 0f) return;
            tick = 0.5f;

            alive.RemoveAll(m => !m || !m.GetBody() || !m.GetBody().healthComponent.alive);

            if (!dragon)
            {
                // The dragon is looked up lazily and retried every tick until it exists. lastMode
                // starts at its current mode, so a dragon that is already perched when found does
                // not trigger the perch wave.
                dragon = FindObjectOfType<DragonController>();
                if (!dragon) return;
                lastMode = dragon.mode;
            }
            HealthComponent h = dragon.body ? dragon.body.healthComponent : null;
            if (!h || !h.alive || dragon.mode == DragonController.Mode.Dead)
            {
                done = true;
                DespawnAll();
                return;
            }

            // Fires only on the change into Perched. With 2 players it asks for (1+2)*2 = 6
            // endermen and 6 endermites.
            if (dragon.mode == DragonController.Mode.Perched && lastMode != DragonController.Mode.Perched)
            {
                SpawnWave((1 + Players) * PerPlayer, "THEEND_ENDERMEN_PERCH");
                SpawnExtras(Endermite.masterPrefab, (1 + Players) * PerPlayer);
            }
            lastMode = dragon.mode;

            float f = h.combinedHealthFraction;
            // Both gates are checked in the same tick, so a drop from 0.7 to 0.3 releases both
            // waves at once.
            if (!wave66 && f < 0.66f)
            {
                wave66 = true;
                SpawnWave((2 + Players) * PerPlayer, "THEEND_ENDERMEN_WAVE1");
                SpawnExtras(Shulker.masterPrefab, 2);
            }
            if (!wave33 && f < 0.33f)
            {
                wave33 = true;
                SpawnWave((3 + Players) * PerPlayer, "THEEND_ENDERMEN_WAVE2");
                SpawnExtras(Shulker.masterPrefab, 2);
                SpawnExtras(Endermite.masterPrefab, (2 + Players) * PerPlayer);
            }

            // The crystal wave needs crystals to have been seen alive at least once; a fight that
            // starts with none never triggers it.
            if (EndCrystals.AliveCount > 0) hadCrystals = true;
            else if (hadCrystals && !crystalWave)
            {
                crystalWave = true;
                SpawnWave((2 + Players) * PerPlayer, "THEEND_ENDERMEN_CRYSTALS");
            }
        }

        /// <summary>
        /// Spawns endermen on ground nodes away from the island centre and at a distance from the players,
        /// facing the first player. Capped at a world limit of living endermen. Returns how many were spawned.
        /// </summary>
        public static int SpawnWave(int count, string chatToken = null)
        {
            alive.RemoveAll(m => !m || !m.GetBody() || !m.GetBody().healthComponent.alive);
            // With 2 players the cap is (4+4)*2 = 16 living endermen. With 10 alive, a request for
            // 8 spawns at most 6; a negative difference skips the loop.
            int worldCap = (4 + 2 * Players) * PerPlayer;
            int n = Mathf.Min(count, worldCap - alive.Count);
            int spawned = 0;
            for (int i = 0; i < n; i++)
                if (SpawnOne()) spawned++;
            // The chat message goes out only if at least one enderman actually appeared.
            if (spawned > 0 && chatToken != null)
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = chatToken });
            return spawned;
        }

        static CharacterMaster SpawnOne()
        {
            if (!NetworkServer.active || !SceneInfo.instance || !SceneInfo.instance.groundNodes) return null;
            NodeGraph g = SceneInfo.instance.groundNodes;
            var nodes = g.GetActiveNodesForHullMask(HullMask.Human);
            if (nodes.Count == 0) return null;
            var players = PlayerCharacterMasterController.instances.Select(p => !p || !p.master ? null : p.master.GetBody())
                .Where(b => b).ToList();

            Vector3 pos = Vector3.zero;
            bool found = false;
            // Tries up to 40 random nodes. It rejects any within 12 units of the island origin and
            // keeps one whose nearest player is between 14 and 60 units away.
            for (int k = 0; k < 40 && !found; k++)
            {
                g.GetNodePosition(nodes[UnityEngine.Random.Range(0, nodes.Count)], out pos);
                if (Vector3.Distance(pos, EndIsland.Origin) < 12f) continue;
                if (players.Count == 0) { found = true; break; } // nobody on this stage yet
                float nearest = players.Min(b => Vector3.Distance(b.footPosition, pos));
                if (nearest > 14f && nearest < 60f) found = true;
            }
            if (!found) return null;

            // Faces the first player, or with no players faces the world origin. A near-zero
            // direction falls back to identity rotation below.
            Vector3 toPlayer = players.Count > 0 ? players[0].footPosition - pos : -pos;
            toPlayer.y = 0f;
            // Lifted half a unit so the summon does not start inside the ground.
            Vector3 ground = pos + Vector3.up * 0.5f;
            CharacterMaster m = new MasterSummon
            {
                masterPrefab = EndermanBody.masterPrefab,
                position = ground,
                rotation = toPlayer.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toPlayer) : Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = true
            }.Perform();
            if (!m) return null;
            alive.Add(m);
            CharacterBody b = m.GetBody();
            DeathRewards r = b ? b.GetComponent<DeathRewards>() : null;
            if (r && Run.instance)
            {
                // Gold is the difficulty-scaled cost of 7, and experience is set equal to it.
                r.goldReward = (uint)Run.instance.GetDifficultyScaledCost(7);
                r.expReward = r.goldReward;
            }
            return m;
        }

        /// <summary>Spawns shulkers or endermites on ground near a random player, under their own cap.</summary>
        public static int SpawnExtras(GameObject masterPrefab, int count)
        {
            extras.RemoveAll(m => !EndSpawner.Alive(m));
            var players = EndSpawner.PlayerBodies();
            if (players.Count == 0) return 0;
            // With 2 players the extras cap is (3+4)*2 = 14.
            int worldCap = (3 + 2 * Players) * PerPlayer;
            int n = Mathf.Min(count, worldCap - extras.Count);
            int spawned = 0;
            for (int i = 0; i < n; i++)
            {
                CharacterBody anchor = players[UnityEngine.Random.Range(0, players.Count)];
                // Each spawn is anchored on a random player. A failed ground search skips that
                // slot without retrying, so fewer than n may spawn.
                if (!EndSpawner.FindGround(anchor.footPosition, 18f, 40f, out Vector3 p, HullClassification.Human, 14f)) continue;
                CharacterMaster m = EndSpawner.Spawn(masterPrefab, p, anchor.footPosition, null, 1f, 6u, TeamIndex.Monster);
                if (m) { extras.Add(m); spawned++; }
            }
            return spawned;
        }

        public static void DespawnAll()
        {
            // Iterates a copy of each list, then clears the list itself.
            foreach (CharacterMaster m in extras.ToList()) EndSpawner.Kill(m);
            extras.Clear();
            foreach (CharacterMaster m in alive.ToList())
            {
                CharacterBody b = m ? m.GetBody() : null;
                // Only bodies still alive are killed; dead or missing masters are just dropped
                // when the list is cleared.
                if (b && b.healthComponent && b.healthComponent.alive)
                    b.healthComponent.Suicide();
            }
            alive.Clear();
        }
    }
}
