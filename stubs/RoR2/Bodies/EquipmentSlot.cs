// Stand-in for the game's EquipmentSlot: the body's use of the equipment its inventory holds. A
// use runs PerformEquipmentAction (hooked by the plug-in) and, when that succeeds, starts the
// equipment's cooldown.
using System;
using UnityEngine;

namespace RoR2
{
    public partial class EquipmentSlot : MonoBehaviour
    {
        [NonSerialized]
        public float cooldownTimer;

        public CharacterBody characterBody => GetComponent<CharacterBody>();

        public EquipmentIndex equipmentIndex
        {
            get
            {
                CharacterBody body = characterBody;
                return body && body.inventory ? body.inventory.GetEquipmentIndex() : EquipmentIndex.None;
            }
        }

        public Ray GetAimRay()
        {
            CharacterBody body = characterBody;
            InputBankTest input = body ? body.inputBank : null;
            return input ? input.GetAimRay() : new Ray(transform.position, transform.forward);
        }

        private void FixedUpdate()
        {
            if (cooldownTimer > 0f) cooldownTimer -= Time.fixedDeltaTime;
        }

        // False while cooling down, with no equipment, or when the equipment did nothing.
        public bool ExecuteIfReady()
        {
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(equipmentIndex);
            if (!def || cooldownTimer > 0f) return false;
            if (!PerformEquipmentAction(def)) return false;
            cooldownTimer = def.cooldown;
            return true;
        }

        // Hooked (On.RoR2.EquipmentSlot.PerformEquipmentAction): the subscribers run first; the
        // host's own equipment actions are not in the stand-in, so its own answer is false.
        public bool PerformEquipmentAction(EquipmentDef equipmentDef)
        {
            return On.RoR2.EquipmentSlot.RunPerformEquipmentAction(this, equipmentDef, (self, def) => false);
        }
    }
}
