// Stand-in for the generated hooks of the game's CharacterBody: OnInventoryChanged's subscribers
// run in the order they subscribed, each handed the next one as orig, the last handed the body's
// own method.
using System.Collections.Generic;

namespace On.RoR2
{
    public static partial class CharacterBody
    {
        public delegate void orig_OnInventoryChanged(global::RoR2.CharacterBody self);
        public delegate void hook_OnInventoryChanged(orig_OnInventoryChanged orig, global::RoR2.CharacterBody self);

        private static readonly List<hook_OnInventoryChanged> onInventoryChanged = new List<hook_OnInventoryChanged>();

        public static event hook_OnInventoryChanged OnInventoryChanged
        {
            add => onInventoryChanged.Add(value);
            remove => onInventoryChanged.Remove(value);
        }

        internal static void RunOnInventoryChanged(global::RoR2.CharacterBody self, orig_OnInventoryChanged body)
        {
            orig_OnInventoryChanged next = body;
            for (int i = onInventoryChanged.Count - 1; i >= 0; i--)
            {
                hook_OnInventoryChanged hook = onInventoryChanged[i];
                orig_OnInventoryChanged inner = next;
                next = s => hook(inner, s);
            }
            next(self);
        }
    }
}
