/*
 * Holds shared effect helpers and the Enderman's spawn state. Poof spawns the purple blink effect
 * that EndermanBody.Init clones, and does nothing before that clone exists. Sound skips empty
 * event names. EndermanSpawn plays both on entry, then returns its machine to the main state after
 * duration.
 */
using RoR2;
using UnityEngine;
using EntityStates;
using EntityStates.ImpMonster;

namespace TheEndMod.Enderman
{
    internal static class EndermanFx
    {
        /// <summary>Spawns the recolored blink effect at a point.</summary>
        public static void Poof(Vector3 at, float scale = 2f)
        {
            // With transmit set to false, the effect is spawned only on the calling machine.
            if (EndermanBody.blinkEffect)
                EffectManager.SpawnEffect(EndermanBody.blinkEffect,
                    new EffectData { origin = at, rotation = Quaternion.identity, scale = scale }, false);
        }

        public static void Sound(string s, GameObject go)
        {
            if (!string.IsNullOrEmpty(s)) Util.PlaySound(s, go);
        }
    }

    /// <summary>First moments of a spawn: short blink poof + Imp's blink end sound.</summary>
    internal class EndermanSpawn : BaseState
    {
        public static float duration = 0.8f;

        public override void OnEnter()
        {
            base.OnEnter();
            EndermanFx.Poof(characterBody ? characterBody.corePosition : transform.position, 3f);
            EndermanFx.Sound(BlinkState.endSoundString, gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority advances the state, and the Body machine's main state is
            // GenericCharacterMain.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Only a Death-priority interrupt can cut the spawn short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
