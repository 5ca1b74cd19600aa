/*
 * Runs a two-phase breath attack: a windup of `windup` seconds that grows a ground cone and a
 * mouth charge effect, then `breathDuration` seconds of breath. FixedUpdate switches phases
 * through Release. During the breath only the authority runs a damage tick every tickInterval and
 * drops a burning pool every 0.8 s. Update redraws the cone and points the flame at AimPoint on
 * every instance, so Apex and AimPoint are shared by the visuals, the damage test and pool
 * placement. The target is picked on the authority and sent to other instances through
 * OnSerialize/OnDeserialize, and OnExit removes the effects and clears the turn-rate override.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace TheEndMod.Dragon
{
    // Draconic Breath. After a windup telegraphed by a cone on the ground, the dragon breathes
    // fire ahead of itself while turning slowly. Everything inside the cone takes damage every
    // tick, and burning pools are left where the breath hits the ground.
    internal class DragonBreath : DragonState
    {
        /// <summary>
        /// Windup is also the fixedAge at which the breath starts, so the state lasts windup +
        /// breathDuration, 1.4 + 3.2 = 4.6 s.
        /// </summary>
        public static float windup = 1.4f;
        public static float breathDuration = 3.2f;
        public static float tickInterval = 0.2f;
        /// <summary>
        /// Multiplies damageStat on each tick; with 0.2 s between ticks over 3.2 s, a body that
        /// stays in the cone takes about 16 ticks.
        /// </summary>
        public static float damageCoefficientPerTick = 0.7f;
        public static float range = 42f;
        /// <summary>
        /// Tick rejects bodies whose flat direction from the apex is more than this many degrees
        /// (plus edge slack) off forward; the same value is passed to the telegraph fan.
        /// </summary>
        public static float coneAngle = 24f;
        public static float apexForward = 8f;
        /// <summary>
        /// Given to the controller in Release so the dragon turns slowly while breathing; OnExit
        /// writes -1 back.
        /// </summary>
        public static float sweepTurnRate = 30f;
        public static float fireScale = 2.8f;

        /// <summary>
        /// Both timers start at zero, so the first tick and the first pool happen on the first
        /// authority FixedUpdate after Release.
        /// </summary>
        private float tickTimer;
        private float poolTimer;
        private bool released;
        private GameObject target;
        private GameObject flame;
        private GameObject chargeFx;
        private DragonTelegraph cone;

        public override void OnEnter()
        {
            base.OnEnter();

            // Only the authority picks the target, and it stays null if the controller has no
            // target health; other instances get it from OnDeserialize.
            if (isAuthority && controller)
            {
                target = controller.targetHealth ? controller.targetHealth.gameObject : null;
            }

            Util.PlaySound("Play_magmaWorm_spawn_VO", gameObject);
            Util.PlaySound("Play_grandParent_attack1_windUp", gameObject);
            chargeFx = MouthEffect(DragonAssets.BreathChargeEffect, 2.6f, windup, true);
            cone = DragonTelegraph.Create("DragonBreathCone");
            Pose(DragonAnimator.AttackPose.BreathWindup, 0f, 1f);
            // Draws the cone once at entry so it shows before the first Update.
            UpdateCone();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float deltaTime = GetDeltaTime();

            if (!released)
            {
                // Pose progress runs from 0 to 1 over the windup; Release sets released, so this
                // branch stops once the threshold is passed.
                Pose(DragonAnimator.AttackPose.BreathWindup, fixedAge / windup, 1f);
                if (fixedAge >= windup)
                {
                    Release();
                }
            }
            else
            {
                Pose(DragonAnimator.AttackPose.Breathing, 1f, 1f);
                if (isAuthority && controller)
                {
                    // Timers reset to the full interval and drop any overshoot, so at most one
                    // tick and one pool happen per FixedUpdate.
                    tickTimer -= deltaTime;
                    if (tickTimer <= 0f)
                    {
                        tickTimer = tickInterval;
                        Tick();
                    }

                    poolTimer -= deltaTime;
                    if (poolTimer <= 0f)
                    {
                        poolTimer = 0.8f;
                        LeavePool();
                    }
                }
            }

            // Only the authority ends the state, after windup plus breath, whether or not Release
            // has run.
            if (isAuthority && fixedAge >= windup + breathDuration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void Update()
        {
            base.Update();
            UpdateCone();
            if (flame)
            {
                // The squared-length check skips rotating when the aim point is within 1 unit of
                // the mouth, which avoids a near-zero look direction.
                Vector3 toAim = AimPoint() - Mouth.position;
                if (toAim.sqrMagnitude > 1f)
                {
                    flame.transform.rotation = Quaternion.LookRotation(toAim);
                }
            }
        }

        private void Release()
        {
            released = true;
            if (chargeFx) Destroy(chargeFx);
            MouthEffect(DragonAssets.AttackFlashEffect, 2f, 0f, false);
            Util.PlaySound("Play_mage_R_start", gameObject);

            // BreathFireEffect at fireScale is preferred, and BreathFlameEffect, parented to the
            // mouth, is used only when it is missing; with neither, flame stays null and Update
            // skips aiming.
            if (DragonAssets.BreathFireEffect)
            {
                flame = MouthEffect(DragonAssets.BreathFireEffect, fireScale, 0f, true);
            }
            else if (DragonAssets.BreathFlameEffect)
            {
                flame = UnityEngine.Object.Instantiate(DragonAssets.BreathFlameEffect, Mouth);
                flame.transform.localPosition = Vector3.zero;
                flame.transform.localRotation = Quaternion.identity;
                flame.transform.localScale = Vector3.one * 8.333334f * 2.5f;
            }

            if (isAuthority && controller)
            {
                controller.turnRateOverride = sweepTurnRate;
            }
        }

        // The cone's tip, a little ahead of the dragon.
        private Vector3 Apex()
        {
            return transform.position + FlatForward * apexForward;
        }

        // The ground point the breath is aimed at: along the dragon's forward line, as far out
        // as the target is (clamped to the cone's range).
        private Vector3 AimPoint()
        {
            Vector3 forward = FlatForward;
            Vector3 apex = Apex();
            // Reach used when there is no target body: 22 units past the apex.
            float distance = 22f;
            CharacterBody targetBody = target ? target.GetComponent<CharacterBody>() : null;
            if (targetBody)
            {
                // Projects the target onto the forward line rather than aiming at it: a target 30
                // units ahead and 20 to the side gives 30. The clamp to 8..range means a target
                // behind the apex still gets an aim 8 units out.
                distance = Mathf.Clamp(Vector3.Dot(targetBody.corePosition - apex, forward), 8f, range);
            }

            Vector3 point = apex + forward * distance;
            point.y = transform.position.y;
            // When GroundBelow finds nothing within 80 units, the height falls back to the
            // target's feet, or to 14 units below the dragon if there is no target.
            Vector3? ground = GroundBelow(point, 80f);
            if (!ground.HasValue)
            {
                return new Vector3(point.x, targetBody ? targetBody.footPosition.y : transform.position.y - 14f, point.z);
            }
            return ground.Value;
        }

        private void UpdateCone()
        {
            if (!cone) return;

            // Before release the fan grows with age/windup and fades in over the first 0.2 s;
            // after release it is at full length with 0.55 opacity.
            float progress = released ? 1f : Mathf.Clamp01(age / windup);
            float opacity = released ? 0.55f : Mathf.Clamp01(age / 0.2f);
            cone.UpdateFan(Apex(), FlatForward, coneAngle, range, progress, opacity, transform.position.y);
        }

        private void Tick()
        {
            Vector3 mouthPosition = Mouth.position;
            Vector3 forward = FlatForward;
            Vector3 apex = Apex();

            // The search takes every angle and reaches range + 25 from the mouth; the checks below
            // do the actual cone filtering on the flat plane from the apex.
            BullseyeSearch search = new BullseyeSearch
            {
                searchOrigin = mouthPosition,
                searchDirection = forward,
                maxDistanceFilter = range + 25f,
                maxAngleFilter = 180f,
                teamMaskFilter = TeamMask.GetEnemyTeams(teamComponent.teamIndex),
                filterByLoS = true,
                filterByDistinctEntity = true,
                sortMode = BullseyeSearch.SortMode.Distance
            };
            search.RefreshCandidates();

            foreach (HurtBox hurtBox in search.GetResults())
            {
                Vector3 position = hurtBox.transform.position;
                // Skips bodies more than 6 units above the mouth, so anything high overhead is not
                // hit.
                if (position.y > mouthPosition.y + 6f)
                    continue;

                // Distance and angle are measured on the horizontal plane, from the apex rather
                // than the mouth.
                Vector3 flat = position - apex;
                flat.y = 0f;
                float flatDistance = flat.magnitude;
                if (flatDistance > range + 1f)
                    continue;

                // Widen the cone a little so bodies at its edge still count.
                float edgeSlack = Mathf.Atan2(1.2f, Mathf.Max(flatDistance, 0.1f)) * Mathf.Rad2Deg;
                // Bodies within 1.5 units of the apex count at any angle, since the flat direction
                // is meaningless that close. At 10 units the slack is atan(1.2/10) ≈ 6.8°, for a
                // 30.8° limit; at 40 units it is about 1.7°.
                if (flatDistance > 1.5f && Vector3.Angle(forward, flat) > coneAngle + edgeSlack)
                    continue;

                // Each tick deals damageStat × 0.7 with a 0.4 proc coefficient and pushes along
                // forward, tilted slightly down, with force 300.
                DamageInfo damageInfo = new DamageInfo
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    damage = damageStat * damageCoefficientPerTick,
                    crit = RollCrit(),
                    position = position,
                    force = (forward + Vector3.down * 0.2f).normalized * 300f,
                    procCoefficient = 0.4f,
                    damageType = DamageType.Generic,
                    damageColorIndex = DamageColorIndex.WeakPoint
                };
                // Damage is applied directly, then the global hit events run so on-hit effects
                // trigger for each body hit.
                hurtBox.healthComponent.TakeDamage(damageInfo);
                GlobalEventManager.instance.OnHitEnemy(damageInfo, hurtBox.healthComponent.gameObject);
                GlobalEventManager.instance.OnHitAll(damageInfo, hurtBox.healthComponent.gameObject);
            }
        }

        private void LeavePool()
        {
            Vector3 mouthPosition = Mouth.position;
            Vector3 toAim = AimPoint() - mouthPosition;
            RaycastHit hit;
            // Casts from the mouth toward the aim point, reaching 10 units past it, against world
            // geometry only; if nothing is hit, no pool is made.
            if (Physics.Raycast(mouthPosition, toAim.normalized, out hit, toAim.magnitude + 10f, LayerIndex.world.mask))
            {
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = DragonAssets.BreathPoolProjectile,
                    position = hit.point + Vector3.up * 0.2f,
                    rotation = Quaternion.identity,
                    owner = gameObject,
                    damage = damageStat * 0.6f,
                    crit = false
                });
            }
        }

        public override void OnExit()
        {
            // Jaw and pose are reset even when the state is interrupted during the windup.
            Jaw(0f);
            Pose(DragonAnimator.AttackPose.None, 0f, 1f);
            if (flame) Destroy(flame);
            if (chargeFx) Destroy(chargeFx);
            if (cone)
            {
                // The cone fades out over 0.4 s instead of vanishing at once.
                cone.FadeOutAndDestroy(0.4f);
            }
            if (released)
            {
                // The end sound plays only if the breath actually started.
                Util.PlaySound("Play_mage_R_end", gameObject);
            }
            if (isAuthority && controller)
            {
                controller.turnRateOverride = -1f;
            }

            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Sends the authority's target so other instances aim the flame and cone at the same
            // body; the write order must match OnDeserialize.
            writer.Write(target);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            target = reader.ReadGameObject();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only interrupts of Skill priority or higher can replace this state.
            return InterruptPriority.Skill;
        }
    }
}
