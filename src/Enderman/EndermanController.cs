using RoR2;
using UnityEngine;

namespace TheEndMod.Enderman
{
    /// <summary>Enderman behaviours that live on the spawned body (server only).</summary>
    internal class EndermanController : MonoBehaviour, IOnTakeDamageServerReceiver
    {
        /// <summary>Per-hit dodge chance on being struck.</summary>
        public const float DodgeChance = 0.3f;

        /// <summary>Cooldown between dodges so chip damage cannot trigger them non-stop.</summary>
        public const float DodgeCooldown = 4f;

        private float nextDodge;

        public void OnTakeDamageServer(DamageReport damageReport)
        {
            // Both checks come before any work: the dodge is blocked for 4 s after each use, and
            // each hit has a 30% chance to start one.
            if (Time.fixedTime < nextDodge) return;
            if (Random.value > DodgeChance) return;

            var hc = damageReport.victim;
            if (!hc || !hc.alive) return;

            var weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            // The cooldown starts only once a teleport can really begin, so a failed attempt uses
            // none of it.
            if (!weapon || !weapon.IsInMainState()) return;   // never mid-attack or already teleporting

            nextDodge = Time.fixedTime + DodgeCooldown;
            weapon.SetInterruptState(new EndermanTeleport { dodge = true }, EntityStates.InterruptPriority.Skill);
        }
    }
}
