/*
 * Entity states for the Warden's spawn, Bedrock Slam and Ender Volley, plus the shared blast
 * helper. Each attack state sets a pose target on WardenAnimator when it enters, clears the target
 * when its hit happens and again on exit, and runs a timer in FixedUpdate. Sounds, shakes and
 * poses run on every machine, but damage and the return to the main state happen only on the
 * authority.
 */
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using TheEndMod.Dragon;
using UnityEngine;
using UnityEngine.Networking;

namespace TheEndMod.Mobs
{
    // Rises out of the bed over ~2.4 s — this is an arena boss, not an ambush.
    internal class WardenSpawn : BaseState
    {
        /// <summary>
        /// Slightly longer than the model's roughly 2.2 s rise in WardenAnimator, so the Warden is
        /// fully up before it can act.
        /// </summary>
        public static float duration = 2.4f;

        public override void OnEnter()
        {
            base.OnEnter();
            MobFx.Sound("Play_boss_spawn_rumble", gameObject);
            MobFx.Sound("Play_titanboss_spawn", gameObject);
            MobFx.Poof(transform.position, 6f);
            ShakeEmitter.CreateSimpleShakeEmitter(transform.position, new Wave { amplitude = 5f, frequency = 14f }, 2f, 70f, true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority changes state; other machines follow the network-synced state
            // machine.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Only a Death-priority state can interrupt the rise.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // CLOBBER — both fists through the ground. Huge AoE and a big knockup.
    internal static class WardenAttack
    {
        public static void Slam(EntityState s, CharacterBody body, Vector3 pos, float damage, float radius, bool crit)
        {
            // SweetSpot falloff, radial force and a fixed upward bonus together launch anything
            // near the centre.
            BlastAttack a = new BlastAttack
            {
                attacker = body.gameObject,
                inflictor = body.gameObject,
                teamIndex = body.teamComponent.teamIndex,
                baseDamage = damage,
                baseForce = 1600f,
                bonusForce = Vector3.up * 1400f,
                radius = radius,
                position = pos,
                falloffModel = BlastAttack.FalloffModel.SweetSpot,
                procCoefficient = 1f,
                crit = crit,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            };
            a.Fire();

            // The effect is skipped if the dragon asset did not load; the damage still applies.
            if (DragonAssets.DeathExplosionEffect)
                EffectManager.SpawnEffect(DragonAssets.DeathExplosionEffect,
                    new EffectData { origin = pos, scale = radius }, true);
        }
    }

    internal class WardenSlam : BaseState
    {
        public static float duration = 1.6f;
        /// <summary>
        /// The fists reach full raise after about 0.33 s and are held overhead until the hit at
        /// 0.85 s.
        /// </summary>
        public static float hitTime = 0.85f;
        public static float damageCoefficient = 4.5f;
        public static float radius = 9f;

        bool fired;
        WardenAnimator rig;

        public override void OnEnter()
        {
            base.OnEnter();
            rig = MobFx.Rig<WardenAnimator>(this);
            if (rig) rig.slam = 1f;
            // Cuts walking to a tenth of normal speed for the whole slam; OnExit restores it.
            if (characterMotor) characterMotor.walkSpeedPenaltyCoefficient = 0.1f;
            if (characterBody) characterBody.SetAimTimer(duration + 0.5f);
            MobFx.Sound("Play_golem_clap", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= hitTime)
            {
                fired = true;
                if (rig) rig.slam = 0f;
                MobFx.Sound("Play_parent_attack1_slam", gameObject);
                Vector3 ahead = characterDirection ? characterDirection.forward : transform.forward;
                // With the 9-unit radius, a blast centred 3.5 units ahead of the feet still
                // reaches behind the Warden.
                Vector3 pos = characterBody.footPosition + ahead * 3.5f + Vector3.up * 0.5f;
                ShakeEmitter.CreateSimpleShakeEmitter(pos, new Wave { amplitude = 4f, frequency = 18f }, 0.6f, 40f, true);
                if (isAuthority)
                    WardenAttack.Slam(this, characterBody, pos, damageStat * damageCoefficient, radius, RollCrit());
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Clears the pose and speed penalty even when the state is interrupted before its hit.
            if (rig) rig.slam = 0f;
            if (characterMotor) characterMotor.walkSpeedPenaltyCoefficient = 1f;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    // ENDER VOLLEY — three charges on a slight fan.
    internal class WardenVolley : BaseState
    {
        public static float duration = 1.3f;
        public static float fireTime = 0.55f;
        public static float damageCoefficient = 1.8f;
        public static float spread = 11f;

        bool fired;
        WardenAnimator rig;

        public override void OnEnter()
        {
            base.OnEnter();
            rig = MobFx.Rig<WardenAnimator>(this);
            if (rig) rig.throwPose = 1f;
            if (characterBody) characterBody.SetAimTimer(duration + 0.5f);
            MobFx.Sound("Play_lunar_golem_attack1_charge", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= fireTime)
            {
                fired = true;
                if (rig) rig.throwPose = 0f;
                MobFx.Sound("Play_lunar_golem_attack1_launch", gameObject);
                if (isAuthority) Fire();
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Runs only on the authority. The three shots are rotated −11°, 0° and +11° around world
        /// up from the aim ray, and each rolls its own crit.
        /// </summary>
        void Fire()
        {
            Ray ray = GetAimRay();
            // Projectiles leave 2.5 units above the body's core.
            Vector3 muzzle = characterBody.corePosition + Vector3.up * 2.5f;
            for (int i = -1; i <= 1; i++)
            {
                Vector3 dir = Quaternion.AngleAxis(i * spread, Vector3.up) * ray.direction;
                FireProjectileInfo info = new FireProjectileInfo
                {
                    projectilePrefab = DragonAssets.EnderChargeProjectile,
                    position = muzzle,
                    rotation = Util.QuaternionSafeLookRotation(dir),
                    owner = gameObject,
                    damage = damageStat * damageCoefficient,
                    force = 600f,
                    crit = RollCrit(),
                    speedOverride = 45f
                };
                ProjectileManager.instance.FireProjectile(info);
            }
        }

        public override void OnExit()
        {
            if (rig) rig.throwPose = 0f;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
