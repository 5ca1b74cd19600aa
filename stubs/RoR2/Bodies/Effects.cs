// Stand-in for the game's effects: EffectManager spawns a live copy of an effect prefab where the
// EffectData says (scaled when the effect scales), EffectComponent ends it after its lifetime,
// EffectCatalog numbers the registered effects, ShakeEmitter is a camera shake that lasts its
// duration (no camera here to shake), ScaleParticleSystemDuration ends a particle effect after its
// duration, and VFXAttributes marks an effect prefab.
using System;
using System.Collections.Generic;
using RoR2.ContentManagement;
using UnityEngine;

namespace RoR2
{
    public enum EffectIndex
    {
        Invalid = -1
    }

    public partial class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
    }

    public partial class EffectDef
    {
        public GameObject prefab;
        public EffectIndex index = EffectIndex.Invalid;

        public EffectDef(GameObject effectPrefab)
        {
            prefab = effectPrefab;
        }
    }

    public partial class EffectComponent : MonoBehaviour
    {
        public bool applyScale = true;
        // Seconds the spawned effect lasts; 0 keeps it until someone removes it.
        public float lifetime = 2f;

        private void Start()
        {
            if (lifetime > 0f) Destroy(gameObject, lifetime);
        }
    }

    public partial class VFXAttributes : MonoBehaviour
    {
    }

    public partial class ScaleParticleSystemDuration : MonoBehaviour
    {
        public float newDuration = 1f;

        private void Start()
        {
            if (newDuration > 0f) Destroy(gameObject, newDuration);
        }
    }

    public static partial class EffectManager
    {
        // transmit would send the effect to the other peers; there are none here.
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            GameObject effect = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            var component = effect.GetComponent<EffectComponent>();
            if (!component) return;
            if (component.applyScale) effect.transform.localScale = Vector3.one * effectData.scale;
        }

        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            EffectDef def = EffectCatalog.GetEffectDef(effectIndex);
            if (def != null) SpawnEffect(def.prefab, effectData, transmit);
        }
    }

    public static partial class EffectCatalog
    {
        private static readonly List<EffectDef> defs = new List<EffectDef>();

        // Numbers the effects registered with the content (ContentManager.effectDefs).
        public static void Init()
        {
            defs.Clear();
            foreach (EffectDef def in ContentManager.effectDefs)
            {
                if (def == null || !def.prefab) continue;
                def.index = (EffectIndex)defs.Count;
                defs.Add(def);
            }
        }

        public static EffectDef GetEffectDef(EffectIndex effectIndex) => effectIndex >= 0 && (int)effectIndex < defs.Count ? defs[(int)effectIndex] : null;

        public static EffectIndex FindEffectIndexFromPrefab(GameObject effectPrefab)
        {
            if (!effectPrefab) return EffectIndex.Invalid;
            foreach (EffectDef def in defs)
                if (def.prefab == effectPrefab) return def.index;
            return EffectIndex.Invalid;
        }
    }

    [Serializable]
    public partial struct Wave
    {
        public float amplitude;
        public float frequency;
    }

    public partial class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
        public float duration;
        public float radius;
        public bool scaleShakeRadiusWithLocalScale;

        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool scaleShakeRadiusWithLocalScale)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            var shake = go.AddComponent<ShakeEmitter>();
            shake.wave = wave;
            shake.duration = duration;
            shake.radius = radius;
            shake.scaleShakeRadiusWithLocalScale = scaleShakeRadiusWithLocalScale;
            Destroy(go, duration);
            return shake;
        }
    }
}
