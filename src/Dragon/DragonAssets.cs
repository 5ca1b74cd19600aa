/*
 * Builds the dragon's purple projectiles and effects from cloned vanilla prefabs in a single Init
 * pass, then registers the projectiles and some of the effects with the game's content. Init
 * builds the breath pool before the charge projectile, because the charge projectile's explosions
 * take the pool as their child prefab. Recolor walks every renderer, particle system, light, trail
 * and line under a root. Tint and Ramp cache their results per material and color, so repeated
 * recolors share materials and gradient textures. PurpleEffect clones each source effect only
 * once, and LocalEffect returns null on failure, so callers check for null.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace TheEndMod.Dragon
{
    // Purple recolors + derived prefabs for the dragon. Everything here is
    // built from cloned vanilla prefabs.
    internal static class DragonAssets
    {
        /// <summary>
        /// The default tint for every recolor here except the pale death burst.
        /// </summary>
        public static readonly Color Purple = new Color(0.72f, 0.25f, 1f);

        public static GameObject EnderChargeProjectile;
        public static GameObject BreathPoolProjectile;
        public static GameObject BreathFlameEffect;
        public static GameObject DeathBurstEffect;
        public static GameObject DeathExplosionEffect;

        // attack telegraphs: vanilla charge/windup + muzzle effects, recolored
        // purple
        public static GameObject SpitChargeEffect;
        public static GameObject BreathChargeEffect;
        public static GameObject BreathFireEffect;
        public static GameObject AttackFlashEffect;

        /// <summary>
        /// Keyed by the vanilla source effect, so an effect used by several explosions is cloned
        /// and registered only once.
        /// </summary>
        static readonly Dictionary<GameObject, GameObject> purpleEffects = new Dictionary<GameObject, GameObject>();

        // one gradient strip per color, shared by all materials recolored with it
        static readonly Dictionary<Color, Texture2D> ramps = new Dictionary<Color, Texture2D>();

        /// <summary>
        /// The order matters: BreathPoolProjectile must exist before the charge projectile's
        /// explosions are wired, or childrenProjectilePrefab would be set to null.
        /// </summary>
        public static void Init()
        {
            // breath pool: an enlarged, longer-lasting, weaker acid puddle
            BreathPoolProjectile = PrefabAPI.InstantiateClone(
                Assets.Load<GameObject>("RoR2/Base/BeetleQueen/BeetleQueenAcid.prefab"),
                "DragonBreathPool", true);
            BreathPoolProjectile.transform.localScale *= 1.6f;

            // If the clone has no ProjectileDotZone, the lifetime and damage changes are skipped
            // without any warning.
            ProjectileDotZone dz = BreathPoolProjectile.GetComponent<ProjectileDotZone>();
            if (dz)
            {
                dz.lifetime = 9f;
                dz.damageCoefficient = 0.35f;
            }

            // The ghost is a separate prefab that Recolor on the projectile root does not reach,
            // so it gets its own cloned and tinted copy first.
            ReplaceGhost(BreathPoolProjectile, 1f);
            Recolor(BreathPoolProjectile, Purple);
            ContentAddition.AddProjectile(BreathPoolProjectile);

            // detonates into the breath pool at the impact point
            EnderChargeProjectile = PrefabAPI.InstantiateClone(
                Assets.Load<GameObject>("RoR2/Base/BeetleQueen/BeetleQueenSpit.prefab"),
                "EnderChargeProjectile", true);

            // Without gravity the spit flies straight at desiredForwardSpeed for the whole
            // lifetime.
            Rigidbody rb = EnderChargeProjectile.GetComponent<Rigidbody>();
            if (rb) rb.useGravity = false;

            ProjectileSimple simple = EnderChargeProjectile.GetComponent<ProjectileSimple>();
            if (simple)
            {
                simple.desiredForwardSpeed = 55f;
                simple.lifetime = 8f;
            }

            // This covers every explosion component on the clone, including impact explosions.
            foreach (ProjectileExplosion boom in EnderChargeProjectile.GetComponents<ProjectileExplosion>())
            {
                boom.fireChildren = true;
                boom.childrenCount = 1;
                boom.childrenProjectilePrefab = BreathPoolProjectile;
                // Keeps the larger of the two radii: a vanilla radius of 5 becomes 8, while a
                // radius of 10 stays 10.
                boom.blastRadius = Mathf.Max(boom.blastRadius, 8f);
                // Because the clone is cached per source, the name passed first wins if the
                // explosion and impact effects share a source.
                boom.explosionEffect = PurpleEffect(boom.explosionEffect, "EnderChargeExplosion");
                if (boom is ProjectileImpactExplosion impact)
                {
                    impact.impactEffect = PurpleEffect(impact.impactEffect, "EnderChargeImpact");
                }
            }

            ReplaceGhost(EnderChargeProjectile, 2.2f);
            Recolor(EnderChargeProjectile, Purple);
            ContentAddition.AddProjectile(EnderChargeProjectile);

            // sustained flamethrower stream effect for the breath, already purple
            BreathFlameEffect = PrefabAPI.InstantiateClone(
                Assets.Load<GameObject>("RoR2/Base/Mage/MageFlamethrowerEffect.prefab"),
                "DragonBreathFlame", false);
            // Unlike the death effects, this stream effect is not passed to
            // ContentAddition.AddEffect.
            Recolor(BreathFlameEffect, Purple);

            // pale burst
            DeathBurstEffect = PrefabAPI.InstantiateClone(
                Assets.Load<GameObject>("RoR2/Base/Common/VFX/OmniExplosionVFX.prefab"),
                "DragonDeathBurst", false);
            Recolor(DeathBurstEffect, new Color(1f, 0.85f, 1f));
            ContentAddition.AddEffect(DeathBurstEffect);

            // death blast - same omni effect as the pale burst, colored purple
            DeathExplosionEffect = PrefabAPI.InstantiateClone(
                Assets.Load<GameObject>("RoR2/Base/Common/VFX/OmniExplosionVFX.prefab"),
                "DragonDeathExplosion", false);
            Recolor(DeathExplosionEffect, Purple);
            ContentAddition.AddEffect(DeathExplosionEffect);

            // --- attack telegraphs ---
            // spit wind-up, without its smoke and flame trails
            SpitChargeEffect = LocalEffect("RoR2/Base/Lemurian/ChargeMegaFireball.prefab",
                "DragonSpitCharge", "SmokeBillboard", "FlameTrails, World");
            // breath wind-up
            BreathChargeEffect = LocalEffect("RoR2/Base/Golem/ChargeGolem.prefab", "DragonBreathCharge");
            // breath stream: looping, with the self-destruct timer dropped
            BreathFireEffect = LocalEffect("RoR2/Base/Lemurian/FlamebreathEffect.prefab",
                "DragonBreathFire", "Smoke");
            // LocalEffect returns null when the address is missing or building fails.
            if (BreathFireEffect)
            {
                foreach (ParticleSystem p in BreathFireEffect.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // MainModule is a struct handle, and setting loop through it writes straight
                    // into the particle system.
                    ParticleSystem.MainModule m = p.main;
                    m.loop = true;
                }

                ScaleParticleSystemDuration decay = BreathFireEffect.GetComponent<ScaleParticleSystemDuration>();
                // DestroyImmediate strips the component from the prefab clone right away instead
                // of at the end of the frame.
                if (decay) Object.DestroyImmediate(decay);
            }

            // purple pop as jaws open / commit orb release
            AttackFlashEffect = LocalEffect("RoR2/Base/BeetleQueen/MuzzleFlashBeetleSpit.prefab",
                "DragonAttackFlash", "Bugs");
        }

        // local vanilla effect: clone, drop the named children, let the
        // particles scale with their parent, tint everything purple
        static GameObject LocalEffect(string address, string name, params string[] drop)
        {
            // Any exception is logged and turned into null, so one broken effect does not stop the
            // rest of Init.
            try
            {
                GameObject source = Assets.Load<GameObject>(address);
                if (!source)
                {
                    TheEndPlugin.log.LogWarning("Dragon: missing effect " + address);
                    return null;
                }
                GameObject clone = PrefabAPI.InstantiateClone(source, name, false);

                // Includes inactive children. The destroyed-check skips descendants whose ancestor
                // was already removed earlier in this loop, and names must match a drop entry
                // exactly.
                foreach (Transform t in clone.GetComponentsInChildren<Transform>(true))
                {
                    if (t && t != clone.transform && System.Array.IndexOf(drop, t.name) >= 0)
                    {
                        Object.DestroyImmediate(t.gameObject);
                    }
                }

                foreach (ParticleSystem p in clone.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule m = p.main;
                    // With Hierarchy scaling, scaling the effect's transform also scales its
                    // particles.
                    m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }

                Recolor(clone, Purple);
                return clone;
            }
            catch (System.Exception e)
            {
                TheEndPlugin.log.LogWarning("Dragon: could not build " + name + ": " + e.Message);
                return null;
            }
        }

        // Purple-tinted variants of vanilla effects, one clone per source effect
        static GameObject PurpleEffect(GameObject effect, string name)
        {
            // A null effect passes straight through, so a missing vanilla effect stays null
            // instead of failing.
            if (!effect) return effect;
            if (purpleEffects.TryGetValue(effect, out GameObject made)) return made;

            GameObject clone = PrefabAPI.InstantiateClone(effect, name, false);
            Recolor(clone, Purple);
            ContentAddition.AddEffect(clone);
            return purpleEffects[effect] = clone;
        }

        // tint the projectile's own ghost (own clone, so the shared vanilla
        // asset stays untouched)
        static void ReplaceGhost(GameObject projectile, float scale = 1f)
        {
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            // Without a controller or ghost, the projectile keeps whatever ghost it had.
            if (!controller || !controller.ghostPrefab) return;

            GameObject ghost = PrefabAPI.InstantiateClone(
                controller.ghostPrefab, projectile.name + "Ghost", false);
            // The scale multiplies the ghost's existing scale, for example 2.2 for the charge orb.
            if (scale != 1f) ghost.transform.localScale *= scale;
            Recolor(ghost, Purple);
            controller.ghostPrefab = ghost;
        }

        // Gradient strip: transparent black at the bottom, half the color in
        // the lower middle, the full color above it and a pale pink-white top.
        // Built once per color and shared.
        static Texture2D Ramp(Color c)
        {
            // Colors are compared by their exact float values, so even a slightly different color
            // builds a new strip.
            if (ramps.TryGetValue(c, out Texture2D ramp)) return ramp;

            ramp = new Texture2D(256, 8, TextureFormat.RGBA32, false);
            ramp.wrapMode = TextureWrapMode.Clamp;

            Color[] pixels = new Color[256 * 8];
            for (int x = 0; x < 256; x++)
            {
                float u = x / 255f;
                // Worked values: at u=0.2 the color is c*0.25, at u=0.6 it is c*0.75, and at u=0.9
                // it is halfway between c and the pale top. The alpha is then overwritten on the
                // next line.
                Color col = u < 0.4f
                    ? Color.Lerp(new Color(0f, 0f, 0f, 0f), c * 0.5f, u / 0.4f)
                    : u < 0.8f
                        ? Color.Lerp(c * 0.5f, c, (u - 0.4f) / 0.4f)
                        : Color.Lerp(c, new Color(1f, 0.9f, 1f), (u - 0.8f) / 0.2f);
                // Alpha ramps linearly and saturates at u≈0.67, so for example u=0.2 gives an
                // alpha of 0.3.
                col.a = Mathf.Clamp01(u * 1.5f);
                // All 8 rows are identical, so only the horizontal coordinate selects a color.
                for (int y = 0; y < 8; y++)
                {
                    pixels[y * 256 + x] = col;
                }
            }

            ramp.SetPixels(pixels);
            // Apply uploads the pixel data; without it the texture would not show the gradient.
            ramp.Apply();
            return ramps[c] = ramp;
        }

        public static void Recolor(GameObject root, Color color)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, which is why the edited array is
                // assigned back after the loop.
                Material[] mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!mats[i]) continue;
                    mats[i] = Tint(mats[i], color);
                }
                renderer.sharedMaterials = mats;
            }

            foreach (ParticleSystem particle in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particle.main;
                ParticleSystem.MinMaxGradient start = main.startColor;
                // Only single-color start colors keep their original alpha; gradient or random
                // modes are forced to alpha 1.
                float alpha = start.mode == ParticleSystemGradientMode.Color ? start.color.a : 1f;
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(color.r, color.g, color.b, alpha));

                ParticleSystem.ColorOverLifetimeModule over = particle.colorOverLifetime;
                if (over.enabled)
                {
                    // The lifetime tint becomes white fading to clear, so the purple start color
                    // shows through while the particles still fade out.
                    over.color = new ParticleSystem.MinMaxGradient(Color.white, new Color(1f, 1f, 1f, 0f));
                }
            }

            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                light.color = color;
            }

            foreach (TrailRenderer trail in root.GetComponentsInChildren<TrailRenderer>(true))
            {
                trail.startColor = color;
                trail.endColor = new Color(color.r, color.g, color.b, 0f);
            }

            foreach (LineRenderer line in root.GetComponentsInChildren<LineRenderer>(true))
            {
                line.startColor = color;
                line.endColor = color;
            }
        }

        /// <summary>
        /// Caches one tinted material per source material and color pair, shared by every renderer
        /// that uses it.
        /// </summary>
        static readonly Dictionary<(Material, Color), Material> tinted = new Dictionary<(Material, Color), Material>();

        static Material Tint(Material source, Color color)
        {
            if (tinted.TryGetValue((source, color), out Material existing)) return existing;

            // Copies the source material so the shared vanilla material is never changed.
            Material m = new Material(source);
            m.name = source.name + "_End";

            // remap-textured effects take the gradient strip, so their own
            // alpha keeps shaping the silhouette
            if (m.HasProperty("_RemapTex"))
            {
                m.SetTexture("_RemapTex", Ramp(color));
            }

            if (m.HasProperty("_TintColor"))
            {
                Color tint = m.GetColor("_TintColor");
                m.SetColor("_TintColor", new Color(color.r, color.g, color.b, tint.a));
            }

            if (m.HasProperty("_Color"))
            {
                Color c = m.GetColor("_Color");
                float lum = c.grayscale;
                // The brightness factor is 0.5+luminance: a black base gives half the tint,
                // mid-grey 0.5 gives exactly the tint, and white gives 1.5 times the tint.
                m.SetColor("_Color", new Color(
                    color.r * (0.5f + lum), color.g * (0.5f + lum), color.b * (0.5f + lum), c.a));
            }

            if (m.HasProperty("_EmColor"))
            {
                // The emission color is set to the raw tint, with no luminance scaling.
                m.SetColor("_EmColor", color);
            }

            tinted[(source, color)] = m;
            return m;
        }
    }
}
