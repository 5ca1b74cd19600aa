// Stand-in for the generated hooks of the game's EquipmentSlot: PerformEquipmentAction's
// subscribers run in the order they subscribed, each handed the next one as orig, the last handed
// the slot's own method; the first one's answer is the answer.
using System.Collections.Generic;

namespace On.RoR2
{
    public static partial class EquipmentSlot
    {
        public delegate bool orig_PerformEquipmentAction(global::RoR2.EquipmentSlot self, global::RoR2.EquipmentDef equipmentDef);
        public delegate bool hook_PerformEquipmentAction(orig_PerformEquipmentAction orig, global::RoR2.EquipmentSlot self, global::RoR2.EquipmentDef equipmentDef);

        private static readonly List<hook_PerformEquipmentAction> performEquipmentAction = new List<hook_PerformEquipmentAction>();

        public static event hook_PerformEquipmentAction PerformEquipmentAction
        {
            add => performEquipmentAction.Add(value);
            remove => performEquipmentAction.Remove(value);
        }

        internal static bool RunPerformEquipmentAction(global::RoR2.EquipmentSlot self, global::RoR2.EquipmentDef equipmentDef, orig_PerformEquipmentAction body)
        {
            orig_PerformEquipmentAction next = body;
            for (int i = performEquipmentAction.Count - 1; i >= 0; i--)
            {
                hook_PerformEquipmentAction hook = performEquipmentAction[i];
                orig_PerformEquipmentAction inner = next;
                next = (s, d) => hook(inner, s, d);
            }
            return next(self, equipmentDef);
        }
    }
}
