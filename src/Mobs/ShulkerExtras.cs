/*
 * Shulker combat pieces and the levitation debuff. ShulkerFire times one shot, aimed straight up
 * and given the AI's current enemy as its target. ShulkerDeath removes the model at once.
 * Levitation.Init registers the buff, hooks server damage so that hits from projectiles tagged
 * with ShulkerBulletTag apply it, and adds a global fixed-update pass that pushes each buffed body
 * upward on the machine with authority over it.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using R2Content = R2API.ContentAddition;

namespace TheEndMod.Mobs
{
    // Opens a lunar lid and lobs a bullet on a slow arc, then closes.
    internal class ShulkerFire : BaseState
    {
        public static float damageCoefficient = 1.3f;
        public const float OpenTime = 0.45f;
        public const float Duration = 1.9f;
        public const float CloseTime = 0.4f;

        private bool fired;

        /// <summary>
        /// Ramps from 0 to 1 over the first 0.45 s and back to 0 over the last 0.4 s. At 0.2 s:
        /// min(0.44, 3.8) = 0.44. At 1.0 s: min(2.2, 2.25) clamps to 1. At 1.7 s: min(3.8, 0.5) =
        /// 0.5.
        /// </summary>
        public float Openness =>
            Mathf.Clamp01(Mathf.Min(fixedAge / OpenTime, (Duration - fixedAge) / CloseTime));

        public override void OnEnter()
        {
            base.OnEnter();
            MobFx.Sound("Play_item_proc_slug_emerge", gameObject);
            if (characterBody) characterBody.SetAimTimer(2.4f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= OpenTime)
            {
                fired = true;
                MobFx.Sound("Play_lunar_wisp_attack2_launch", gameObject);
                if (isAuthority) Fire();
            }

            // An edge test: the hide sound plays once, on the tick when fixedAge first passes 1.5
            // s.
            if (fixedAge >= Duration - CloseTime &&
                fixedAge - GetDeltaTime() < Duration - CloseTime)
                MobFx.Sound("Play_item_proc_slug_hide", gameObject);

            if (isAuthority && fixedAge >= Duration)
                outer.SetNextStateToMain();
        }

        private void Fire()
        {
            // With no master, no AI or no current enemy, the target is null and the bullet
            // launches untargeted.
            var ai = characterBody.master ? characterBody.master.GetComponent<RoR2.CharacterAI.BaseAI>() : null;
            GameObject t = ai && ai.currentEnemy != null ? ai.currentEnemy.gameObject : null;
            Vector3 muzzle = characterBody.corePosition + Vector3.up * 0.9f;

            FireProjectileInfo info = new FireProjectileInfo
            {
                projectilePrefab = Shulker.bulletPrefab,
                position = muzzle,
                rotation = Quaternion.LookRotation(Vector3.up),
                owner = gameObject,
                damage = damageStat * damageCoefficient,
                force = 200f,
                crit = RollCrit(),
                target = t,
                speedOverride = Shulker.BulletSpeed
            };
            ProjectileManager.instance.FireProjectile(info);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    // Pops like a shulker box.
    internal class ShulkerDeath : GenericCharacterDeath
    {
        public override void OnEnter()
        {
            base.OnEnter();
            MobFx.Poof(characterBody ? characterBody.corePosition : transform.position, 3f);
            MobFx.Sound("Play_item_proc_slug_hide", gameObject);
            // The model is removed immediately, and the empty PlayDeathAnimation override means no
            // animation plays.
            DestroyModel();
        }

        // Dies in place: no death animation.
        public override void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }
    }

    /// <summary>
    /// The shulker's vice: does not hurt you, and will not let you sit still.
    /// Anything one of its bullets hits is carried up for a moment — you cannot fall,
    /// cannot wade clear, and become a clean target.
    /// </summary>
    internal static class Levitation
    {
        public static BuffDef buff;
        public const float Duration = 1.6f;
        public const float RiseSpeed = 5.5f;

        public static void Init()
        {
            buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = "bdTheEndLevitation";
            buff.buffColor = new Color(0.95f, 0.85f, 1f);
            // The buff is non-stacking and timed, so repeated hits keep a single buff rather than
            // adding stacks.
            buff.canStack = false;
            buff.isDebuff = true;
            buff.isHidden = false;
            buff.iconSprite = PixelArt.BuffIcon(new[]
            {
                "................",
                ".......WW.......",
                "......WWWW......",
                ".....WWWWWW.....",
                "....WWWWWWWW....",
                "...WWW.WW.WWW...",
                ".......WW.......",
                ".......WW.......",
                "..G....WW....G..",
                ".GGG...WW...GGG.",
                "..G....WW....G..",
                ".......WW.......",
                ".....G.WW.G.....",
                "....GGGWWGGG....",
                ".....G....G.....",
                "................",
            });
            R2API.ContentAddition.AddBuffDef(buff);

            // Runs on the server after damage. Champions and bodies that ignore knockup are
            // excluded, so the Warden is never lifted.
            GlobalEventManager.onServerDamageDealt += report =>
            {
                var damageInfo = report.damageInfo;
                var inflictor = damageInfo != null ? damageInfo.inflictor : null;
                var v = report.victimBody;
                if (!inflictor || !v) return;
                if (!inflictor.GetComponent<ShulkerBulletTag>()) return;
                if (v.isChampion || (v.bodyFlags & CharacterBody.BodyFlags.IgnoreKnockup) != 0) return;
                v.AddTimedBuff(buff, Duration);
            };

            // Runs every fixed tick for as long as the application runs, on every machine, so each
            // client can lift its own body.
            RoR2Application.onFixedUpdate += FixedUpdate;
        }

        private static void FixedUpdate()
        {
            // Waits until the buff has a catalog index; before that, HasBuff could not match it.
            if (!buff || buff.buffIndex == BuffIndex.None) return;
            float dt = Time.fixedDeltaTime;
            var bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++)
            {
                var b = bodies[i];
                // Only the machine with authority over a body changes its motor.
                if (!b || !b.HasBuff(buff) || !b.hasEffectiveAuthority) continue;
                var m = b.characterMotor;
                if (!m) continue;

                // Forcing the motor off the ground each tick prevents grounding from cancelling
                // the upward velocity.
                if (m.isGrounded) m.Motor.ForceUnground();
                // Vertical speed moves toward 5.5 at 60 units/s². From a fall of −10 it takes
                // about 15.5 / 60 ≈ 0.26 s. Faster upward speeds are left unchanged.
                if (m.velocity.y < RiseSpeed)
                    m.velocity.y = Mathf.MoveTowards(m.velocity.y, RiseSpeed, 60f * dt);
            }
        }
    }
}
