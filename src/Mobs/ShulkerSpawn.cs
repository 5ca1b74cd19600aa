/*
 * Spawn state that plays a poof one unit above the body and an emerge sound, then the authority
 * moves to the main state after 0.8 s.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace TheEndMod.Mobs
{
    // Shows its shell arriving with a poof before it becomes active.
    internal class ShulkerSpawn : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            MobFx.Poof(transform.position + Vector3.up, 2.5f);
            MobFx.Sound("Play_item_proc_slug_emerge", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= 0.8f) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Only a Death-priority state can cut the spawn short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
