/*
 * Implements a leap state that crouches, launches on a ballistic arc timed to land on the AI's
 * current enemy, and slams on landing. It also implements a death state that plays effects and
 * removes the model. Sounds, shake and rig poses run everywhere, while the launch, slam damage and
 * the state exit run only on the authority.
 */
using RoR2;
using RoR2.CharacterAI;
using TheEndMod.Dragon;
using UnityEngine;

namespace TheEndMod.Mobs
{
    // Warden mid-fight dive-bomb: crouch, leap at the current enemy, slam on landing.
    internal class WardenLeap : EntityStates.BaseState
    {
        /// <summary>
        /// Timeline: crouch for 0.55 s, fly for a planned 1.25 s, and give up after 3.5 s if the
        /// body never lands.
        /// </summary>
        public static float crouchTime = 0.55f;
        public static float flightTime = 1.25f;
        public static float maxDuration = 3.5f;
        public static float damageCoefficient = 4f;
        public static float radius = 10f;

        private bool launched;
        private bool landed;
        private WardenAnimator rig;

        public override void OnEnter()
        {
            base.OnEnter();
            rig = MobFx.Rig<WardenAnimator>(this);
            if (rig) rig.crouch = 1f;
            MobFx.Sound("Play_boss_spawn_rumble", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Launch runs once, at the first tick at or past the end of the crouch.
            if (!launched && fixedAge >= crouchTime)
            {
                launched = true;
                if (rig)
                {
                    rig.crouch = 0f;
                    rig.slam = 1f;
                }
                if (isAuthority && characterMotor) Launch();
            }

            // The ground check waits 0.3 s after launch so the body is not treated as landed
            // before it has left the ground.
            if (launched && !landed && fixedAge > crouchTime + 0.3f
                && characterMotor && characterMotor.isGrounded)
            {
                landed = true;
                if (rig) rig.slam = 0f;
                MobFx.Sound("Play_beetle_queen_impact", gameObject);
                ShakeEmitter.CreateSimpleShakeEmitter(transform.position,
                    new Wave { amplitude = 5f, frequency = 16f }, 0.7f, 50f, true);
                if (isAuthority)
                    WardenAttack.Slam(this, characterBody,
                        characterBody.footPosition + Vector3.up * 0.5f,
                        damageStat * damageCoefficient, radius, RollCrit());
            }

            // The state ends on the landing tick once it is more than 1.15 s old, or at
            // maxDuration regardless.
            if (isAuthority && ((landed && fixedAge > crouchTime + 0.6f)
                || fixedAge >= maxDuration))
            {
                outer.SetNextStateToMain();
            }
        }

        private void Launch()
        {
            var ai = characterBody.master
                ? characterBody.master.GetComponent<BaseAI>() : null;
            var target = ai && ai.currentEnemy != null ? ai.currentEnemy.characterBody : null;
            // Without a current enemy, the leap aims 25 units straight ahead.
            var dest = target ? target.footPosition
                : transform.position + characterDirection.forward * 25f;
            var delta = dest - characterBody.footPosition;
            var flat = new Vector3(delta.x, 0f, delta.z);
            float g = -Physics.gravity.y;
            // The vertical speed is solved so that, under gravity, the body rises or falls by
            // delta.y in exactly flightTime. Dividing the horizontal offset by that same time
            // makes it arrive on target; a 25-unit jump moves at 20 units per second sideways.
            float vy = Trajectory.CalculateInitialYSpeed(flightTime, delta.y, -g);
            // Forced off the ground so the motor does not keep the body stuck to the floor.
            characterMotor.Motor.ForceUnground();
            characterMotor.velocity = flat / flightTime + Vector3.up * vy;
            // Prevents steering during the arc; OnExit turns this back off.
            characterMotor.disableAirControlUntilCollision = true;
        }

        public override void OnExit()
        {
            if (rig)
            {
                rig.crouch = 0f;
                rig.slam = 0f;
            }
            // The rig pose and air-control lock are reset even if the leap is interrupted.
            if (characterMotor) characterMotor.disableAirControlUntilCollision = false;
            base.OnExit();
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
            => EntityStates.InterruptPriority.PrioritySkill;
    }

    internal class WardenDeath : EntityStates.GenericCharacterDeath
    {
        public override void OnEnter()
        {
            base.OnEnter();
            MobFx.Sound("Play_titanboss_death", gameObject);
            // The death explosion is drawn at scale 12 from the core position, or from the
            // transform if there is no body.
            if (DragonAssets.DeathExplosionEffect)
                EffectManager.SpawnEffect(DragonAssets.DeathExplosionEffect,
                    new EffectData
                    {
                        origin = characterBody ? characterBody.corePosition : transform.position,
                        scale = 12f
                    }, false);
            MobFx.Poof(transform.position + Vector3.up * 2f, 8f);
            DestroyModel();
        }

        /// <summary>
        /// Left empty, so no death animation plays; the model has already been destroyed in
        /// OnEnter.
        /// </summary>
        public override void PlayDeathAnimation(float crossfadeDuration = 0.1f)
        {
        }
    }
}
