// Stand-in for R2API's PrefabAPI and LanguageAPI: prefab copies kept out of the live world, and
// display strings added to the game's language.
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static partial class PrefabAPI
    {
        public const string PluginGUID = "com.bepis.r2api.prefab";

        static GameObject holder;

        // The copies live under an inactive holder that survives scene loads, so they never wake up
        // and are not found among the live objects; Instantiate(copy) gives a live one.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!holder)
            {
                holder = new GameObject("PrefabAPIHolder");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }
            var clone = Object.Instantiate(g, holder.transform);
            clone.name = nameToSet;
            if (registerNetwork && !clone.GetComponent<NetworkIdentity>())
                clone.AddComponent<NetworkIdentity>();
            return clone;
        }
    }

    public static partial class LanguageAPI
    {
        public const string PluginGUID = "com.bepis.r2api.language";

        public static void Add(string key, string value) => Language.SetString(key, value);
    }
}
