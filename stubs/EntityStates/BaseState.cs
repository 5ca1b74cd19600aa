// Stand-in for the game's common character states: BaseState (the body's stats taken on entry),
// GenericCharacterMain (inputs to motor, facing and skills), GenericCharacterDeath (no more
// moving, the model's death, the body removed after a moment) and the Imp states whose sound
// names the plug-in borrows.
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public partial class BaseState : EntityState
    {
        protected float damageStat;
        protected float attackSpeedStat = 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody)
            {
                damageStat = characterBody.damage;
                attackSpeedStat = characterBody.attackSpeed;
            }
        }

        protected bool RollCrit() => characterBody && characterBody.RollCrit();

        protected Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
    }

    // The body's ordinary state: walks where the inputs say, turns to its walk (or to its aim while
    // standing or while an attack keeps it aiming), jumps from the ground and fires the skills
    // whose buttons are held.
    public partial class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || !inputBank) return;
            Vector3 move = inputBank.moveVector;
            if (characterMotor)
            {
                characterMotor.moveDirection = move;
                if (inputBank.jump.justPressed && characterMotor.isGrounded && characterBody)
                {
                    if (characterMotor.Motor) characterMotor.Motor.ForceUnground();
                    characterMotor.velocity.y = characterBody.jumpPower;
                }
            }
            if (characterDirection)
            {
                Vector3 aim = inputBank.aimDirection;
                bool walking = new Vector3(move.x, 0f, move.z).sqrMagnitude > 0.01f;
                bool aiming = characterBody && characterBody.aimTimer > 0f;
                characterDirection.moveVector = walking && !aiming ? move : new Vector3(aim.x, 0f, aim.z);
            }
            if (skillLocator)
            {
                if (inputBank.skill1.down && skillLocator.primary) skillLocator.primary.ExecuteIfReady();
                if (inputBank.skill2.down && skillLocator.secondary) skillLocator.secondary.ExecuteIfReady();
                if (inputBank.skill3.down && skillLocator.utility) skillLocator.utility.ExecuteIfReady();
                if (inputBank.skill4.down && skillLocator.special) skillLocator.special.ExecuteIfReady();
            }
        }

        public override void OnExit()
        {
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterDirection) characterDirection.moveVector = Vector3.zero;
            base.OnExit();
        }
    }

    // Death: the body stops, its model plays its death, and the server removes the body once
    // bodyPreservationDuration has passed.
    public partial class GenericCharacterDeath : BaseState
    {
        public static float bodyPreservationDuration = 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            PlayDeathAnimation();
        }

        // No animator here: the model's own death is left to the states that override this.
        public virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f)
        {
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (NetworkServer.active && fixedAge >= bodyPreservationDuration) Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

namespace EntityStates.ImpMonster
{
    public partial class BlinkState : BaseState
    {
        public static string beginSoundString = "Play_imp_blink_begin";
        public static string endSoundString = "Play_imp_blink_end";
    }

    public partial class DoubleSlash : BaseState
    {
        public static string enterSoundString = "Play_imp_slash_enter";
        public static string slashSoundString = "Play_imp_slash";
    }
}
