// Stand-in for the generated hooks of the game's HealthComponent: TakeDamageProcess's subscribers
// run in the order they subscribed, each handed the next one as orig, the last handed the
// component's own method.
using System.Collections.Generic;

namespace On.RoR2
{
    public static partial class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);

        private static readonly List<hook_TakeDamageProcess> takeDamageProcess = new List<hook_TakeDamageProcess>();

        public static event hook_TakeDamageProcess TakeDamageProcess
        {
            add => takeDamageProcess.Add(value);
            remove => takeDamageProcess.Remove(value);
        }

        internal static void RunTakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo, orig_TakeDamageProcess body)
        {
            orig_TakeDamageProcess next = body;
            for (int i = takeDamageProcess.Count - 1; i >= 0; i--)
            {
                hook_TakeDamageProcess hook = takeDamageProcess[i];
                orig_TakeDamageProcess inner = next;
                next = (s, d) => hook(inner, s, d);
            }
            next(self, damageInfo);
        }
    }
}
