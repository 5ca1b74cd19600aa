/*
 * Small helpers for the mob states: a blink-effect puff at a point, a guarded sound play, and a
 * lookup of a component on a state's model.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace TheEndMod.Mobs
{
    /// <summary>Small shared effects for the mobs: a poof, a sound, and a lookup on the model.</summary>
    internal static class MobFx
    {
        public static void Poof(Vector3 at, float scale)
        {
            var blink = TheEndMod.Enderman.EndermanBody.blinkEffect;
            // Does nothing when the blink effect isn't loaded.
            if (blink) EffectManager.SpawnEffect(blink, new EffectData { origin = at, rotation = Quaternion.identity, scale = scale }, false);
        }

        public static void Sound(string s, GameObject go)
        {
            // A null or empty sound name, or a missing object, is skipped silently.
            if (!string.IsNullOrEmpty(s) && go) Util.PlaySound(s, go);
        }

        public static T Rig<T>(EntityState state) where T : Component
        {
            var ml = state.outer ? state.outer.GetComponent<ModelLocator>() : null;
            // Returns null when the state has no outer machine, no model locator or no model.
            return ml && ml.modelTransform ? ml.modelTransform.GetComponent<T>() : null;
        }
    }
}
