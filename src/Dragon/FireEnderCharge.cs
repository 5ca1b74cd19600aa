/*
 * Runs a charged projectile attack whose timing is chosen on entry. When perched, the windup is at
 * least minPerchedWindup and is followed by a recovery, both scaled by attack speed. Otherwise the
 * whole duration scales by attack speed, and the windup is fireFraction of it. FixedUpdate poses
 * the dragon and calls Fire once fixedAge reaches windup, and the authority ends the state at
 * duration. When perched, a ground ring follows the target during the windup and jumps to a
 * predicted lead point on Fire before fading. Perched and target come from the authority and are
 * serialized to other instances; only the authority spawns the projectile.
 */
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace TheEndMod.Dragon
{
    // Draconic Spit. The dragon charges a ball of ender flame in its mouth and spits it at
    // its target, leading the target's movement. When perched, the windup is longer and a
    // ring on the ground under the target telegraphs the shot.
    internal class FireEnderCharge : DragonState
    {
        /// <summary>
        /// When not perched, at attack speed 1 the state lasts 1.6 s with a windup of 1.6 × 0.45 =
        /// 0.72 s; at attack speed 2 these halve to 0.8 and 0.36.
        /// </summary>
        public static float baseDuration = 1.6f;
        public static float fireFraction = 0.45f;   // windup as a fraction of duration
        public static float perchedWindup = 1.1f;
        public static float perchedRecovery = 0.55f;
        /// <summary>
        /// Floor for the perched windup: at attack speed 2, 1.1/2 = 0.55 is raised to 0.8, and
        /// recovery 0.55/2 = 0.275 gives a duration of 1.075 s.
        /// </summary>
        public static float minPerchedWindup = 0.8f;
        public static float damageCoefficient = 2.5f;
        public static float projectileSpeed = 55f;
        public static float markerRadius = 8f;

        private float duration;
        private float windup;
        private bool fired;
        private bool perched;
        private GameObject target;
        private GameObject chargeFx;

        // The ground ring under the target, only shown for the perched spit.
        private DragonTelegraph marker;
        /// <summary>
        /// Last ground point found under the target; Fire falls back to it when building the lead
        /// point.
        /// </summary>
        private Vector3 markerCenter;

        private float PoseScale
        {
            // Scale passed to every Pose call in this state: 1 when perched, 0.45 otherwise.
            get { return perched ? 1f : 0.45f; }
        }

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority && controller)
            {
                // Other instances get perched and target from OnDeserialize.
                perched = controller.mode == DragonController.Mode.Perched;
                target = controller.targetHealth ? controller.targetHealth.gameObject : null;
            }

            if (perched)
            {
                windup = Mathf.Max(minPerchedWindup, perchedWindup / attackSpeedStat);
                duration = windup + perchedRecovery / attackSpeedStat;
            }
            else
            {
                duration = baseDuration / attackSpeedStat;
                windup = duration * fireFraction;
                // Only the non-perched spit opens the jaw during the windup; Fire closes it.
                Jaw(0.8f);
            }

            Util.PlaySound("Play_lunar_golem_attack1_charge", gameObject);
            if (perched)
                Util.PlaySound("Play_lemurianBruiser_m1_charge", gameObject);

            chargeFx = MouthEffect(DragonAssets.SpitChargeEffect, perched ? 2.4f : 1.4f, windup, true);

            if (perched)
            {
                marker = DragonTelegraph.Create("EnderChargeMarker");
            }

            Pose(DragonAnimator.AttackPose.SpitWindup, 0f, PoseScale);
            // Places the ring before the first Update; does nothing when not perched, because the
            // marker is then null.
            UpdateMarker(0f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!fired)
            {
                // A zero windup counts as already complete instead of dividing by zero.
                float progress = windup > 0f ? fixedAge / windup : 1f;
                Pose(DragonAnimator.AttackPose.SpitWindup, progress, PoseScale);

                if (fixedAge >= windup)
                {
                    Fire();
                }
            }
            else
            {
                // After firing, the release pose holds for 0.45 s past the windup, then the pose
                // returns to none.
                Pose(fixedAge - windup < 0.45f ? DragonAnimator.AttackPose.SpitRelease : DragonAnimator.AttackPose.None, 1f, PoseScale);
            }

            if (isAuthority && fixedAge >= duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void Update()
        {
            base.Update();
            if (!fired)
            {
                // The ring follows the target only until Fire, which then moves it itself.
                UpdateMarker(windup > 0f ? age / windup : 1f);
            }
        }

        // Keeps the ring on the ground under the target, hiding it while there is no target.
        private void UpdateMarker(float progress)
        {
            if (!marker) return;

            CharacterBody targetBody = target ? target.GetComponent<CharacterBody>() : null;
            if (!targetBody)
            {
                marker.SetOpacity(0f);
                return;
            }

            Vector3 corePosition = targetBody.corePosition;
            // The ring sits on ground found within 80 units below the target's core, or else at
            // its feet.
            markerCenter = GroundBelow(corePosition, 80f) ?? targetBody.footPosition;
            marker.UpdateRing(markerCenter, markerRadius, progress, Mathf.Clamp01(age / 0.15f), corePosition.y + 3f);
        }

        private void Fire()
        {
            fired = true;

            if (chargeFx) Destroy(chargeFx);
            MouthEffect(DragonAssets.AttackFlashEffect, perched ? 1.5f : 0.9f, 0f, false);
            Jaw(0f);
            Util.PlaySound("Play_lunar_golem_attack1_launch", gameObject);
            if (perched)
                Util.PlaySound("Play_lemurianBruiser_m1_shoot", gameObject);

            if (marker)
            {
                // Move the ring to where the target is predicted to be when the shot arrives,
                // then fade it out while the projectile travels.
                CharacterBody plannedTarget = target ? target.GetComponent<CharacterBody>() : null;
                // Lead: travel time from the mouth at projectileSpeed, times 60% of the target's
                // velocity, kept flat. A target 55 units away moving 10 units/s gives a travel
                // time of 1 s and a 6-unit shift.
                Vector3 plannedLeadCenter = markerCenter;
                if (plannedTarget && plannedTarget.characterMotor)
                {
                    float travel = Vector3.Distance(Mouth.position, plannedTarget.corePosition) / projectileSpeed;
                    Vector3 drift = plannedTarget.characterMotor.velocity * travel * 0.6f;
                    drift.y = 0f;
                    plannedLeadCenter = GroundBelow(plannedTarget.corePosition + drift, 80f) ?? markerCenter + drift;
                }
                marker.UpdateRing(plannedLeadCenter, markerRadius, 1f, 1f, plannedLeadCenter.y + 4f);
                marker.FadeOutAndDestroy(0.8f);
                // Clearing the reference keeps OnExit from fading the ring a second time.
                marker = null;
            }

            // Effects and the ring run on every instance; only the authority with a controller
            // spawns the projectile.
            if (!isAuthority || !controller)
                return;

            Vector3 m = Mouth.position;
            Vector3 aimPoint = controller.TargetPosition;
            if (controller.targetHealth && controller.targetHealth.body.characterMotor)
            {
                float travel = Vector3.Distance(m, aimPoint) / projectileSpeed;
                // The projectile leads with the same 60% of velocity, but measured to
                // TargetPosition and keeping the vertical part, unlike the ring's flat drift.
                aimPoint += controller.targetHealth.body.characterMotor.velocity * travel * 0.6f;
            }
            Vector3 direction = (aimPoint - m).normalized;

            // The speed override makes the projectile fly at the speed the lead was computed with.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = DragonAssets.EnderChargeProjectile,
                position = m,
                rotation = Util.QuaternionSafeLookRotation(direction),
                owner = gameObject,
                damage = damageStat * damageCoefficient,
                force = 800f,
                crit = RollCrit(),
                speedOverride = projectileSpeed
            });
        }

        public override void OnExit()
        {
            Jaw(0f);
            Pose(DragonAnimator.AttackPose.None, 0f, 1f);
            if (chargeFx) Destroy(chargeFx);
            // Fades the ring if the state ends before Fire has cleared it.
            if (marker)
            {
                marker.FadeOutAndDestroy(0.3f);
            }

            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Perched is written before target; OnDeserialize reads them in the same order.
            writer.Write(perched);
            writer.Write(target);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            perched = reader.ReadBoolean();
            target = reader.ReadGameObject();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only interrupts of Skill priority or higher can replace this state.
            return InterruptPriority.Skill;
        }
    }
}
