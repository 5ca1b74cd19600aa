// Stand-in for the generated hooks of the game's SkinDef: ApplyAsync's subscribers run in the
// order they subscribed, each handed the next one as orig, the last handed the skin's own method.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace On.RoR2
{
    public static partial class SkinDef
    {
        public delegate IEnumerator orig_ApplyAsync(global::RoR2.SkinDef self, GameObject modelObject,
            List<AssetReferenceT<Material>> loadedMaterials, List<AssetReferenceT<Mesh>> loadedMeshes,
            global::RoR2.AsyncReferenceHandleUnloadType unloadType);
        public delegate IEnumerator hook_ApplyAsync(orig_ApplyAsync orig, global::RoR2.SkinDef self, GameObject modelObject,
            List<AssetReferenceT<Material>> loadedMaterials, List<AssetReferenceT<Mesh>> loadedMeshes,
            global::RoR2.AsyncReferenceHandleUnloadType unloadType);

        private static readonly List<hook_ApplyAsync> applyAsync = new List<hook_ApplyAsync>();

        public static event hook_ApplyAsync ApplyAsync
        {
            add => applyAsync.Add(value);
            remove => applyAsync.Remove(value);
        }

        internal static IEnumerator RunApplyAsync(global::RoR2.SkinDef self, GameObject modelObject,
            List<AssetReferenceT<Material>> loadedMaterials, List<AssetReferenceT<Mesh>> loadedMeshes,
            global::RoR2.AsyncReferenceHandleUnloadType unloadType, orig_ApplyAsync body)
        {
            orig_ApplyAsync next = body;
            // In this stub the first subscriber ends up outermost and runs first, while MonoMod
            // hooks run the one added last first.
            for (int i = applyAsync.Count - 1; i >= 0; i--)
            {
                hook_ApplyAsync hook = applyAsync[i];
                orig_ApplyAsync inner = next;
                next = (s, m, mats, meshes, u) => hook(inner, s, m, mats, meshes, u);
            }
            return next(self, modelObject, loadedMaterials, loadedMeshes, unloadType);
        }
    }
}
