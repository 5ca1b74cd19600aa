/*
 * Death state that plays a smaller poof at the core, removes the model at once, and plays no death
 * animation.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace TheEndMod.Mobs
{
    internal class EndermiteDeath : GenericCharacterDeath
    {
        public override void OnEnter()
        {
            base.OnEnter();
            MobFx.Poof(characterBody ? characterBody.corePosition : transform.position, 1.5f);
            DestroyModel();
        }

        public override void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }
    }
}
