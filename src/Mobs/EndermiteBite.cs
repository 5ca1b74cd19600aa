/*
 * Attack state for a small melee mob. On enter it sets the rig's bite value and plays a sound, and
 * a grounded authority hops forward. One blast fires at hitTime, and the authority returns to the
 * main state at duration.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace TheEndMod.Mobs
{
    // Lunge along the aim with a short hop, then bite just in front.
    internal class EndermiteBite : BaseState
    {
        /// <summary>
        /// hitTime must stay below duration, or the state ends before the bite fires.
        /// </summary>
        public static float duration = 0.6f;
        public static float hitTime = 0.22f;
        public static float damageCoefficient = 1.6f;
        /// <summary>
        /// Makes sure the blast fires only once per state.
        /// </summary>
        private bool fired;

        public override void OnEnter()
        {
            base.OnEnter();
            EndermiteAnimator mdl = MobFx.Rig<EndermiteAnimator>(this);
            if (mdl) mdl.bite = 1f;
            MobFx.Sound("Play_beetle_worker_attack", gameObject);
            if (isAuthority && characterMotor && characterMotor.isGrounded)
            {
                // The aim is flattened to the horizontal; if it points almost straight up or down,
                // the hop uses the transform's forward.
                Vector3 dir = inputBank ? inputBank.aimDirection : characterDirection.forward;
                dir.y = 0f;
                dir = dir.sqrMagnitude > 0.01f ? dir.normalized : transform.forward;
                characterMotor.Motor.ForceUnground(0.1f); // don't stay glued down mid-hop
                // 10 units/s forward plus 5 units/s up.
                characterMotor.velocity = dir * 10f + Vector3.up * 5f;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= hitTime)
            {
                fired = true;
                // Only the authority fires the blast, so it is not doubled across clients.
                if (isAuthority)
                {
                    Vector3 fwd = characterDirection ? characterDirection.forward : transform.forward;
                    new BlastAttack
                    {
                        // A radius-2 blast centred 1 unit ahead of the core, with no falloff.
                        attacker = gameObject, inflictor = gameObject, teamIndex = GetTeam(),
                        baseDamage = damageStat * damageCoefficient, baseForce = 300f,
                        radius = 2f, position = characterBody.corePosition + fwd * 1f,
                        falloffModel = BlastAttack.FalloffModel.None, procCoefficient = 1f,
                        crit = RollCrit(), attackerFiltering = AttackerFiltering.NeverHitSelf,
                        impactEffect = EffectCatalog.FindEffectIndexFromPrefab(Enderman.EndermanBody.hitEffect),
                    }.Fire();
                }
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Only states with Skill priority or higher can interrupt the bite.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
