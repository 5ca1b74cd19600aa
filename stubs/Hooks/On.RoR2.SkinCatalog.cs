// Stand-in for the generated hooks of the game's SkinCatalog: Init's subscribers run in the order
// they subscribed, each handed the next one as orig, the last handed the catalog's own Init.
using System.Collections;
using System.Collections.Generic;

namespace On.RoR2
{
    public static partial class SkinCatalog
    {
        public delegate IEnumerator orig_Init();
        public delegate IEnumerator hook_Init(orig_Init orig);

        private static readonly List<hook_Init> init = new List<hook_Init>();

        public static event hook_Init Init
        {
            add => init.Add(value);
            remove => init.Remove(value);
        }

        internal static IEnumerator RunInit(orig_Init body)
        {
            orig_Init next = body;
            for (int i = init.Count - 1; i >= 0; i--)
            {
                hook_Init hook = init[i];
                orig_Init inner = next;
                next = () => hook(inner);
            }
            return next();
        }
    }
}
