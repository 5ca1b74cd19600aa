/*
 * Init builds the stationary Shulker mob in sequence. It creates the materials, then the body
 * prefab with one primary skill, ShulkerController and a heavy motor. After that it builds the
 * master with two AI drivers and registers both, then calls BuildBullet and Levitation.Init and
 * adds the language tokens. BuildBullet turns a cloned spit projectile into a slow, gravity-free
 * bullet whose heading ShulkerBulletSteer changes each tick, with a spinning star ghost. The
 * prefab fields stay null until Init has run.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace TheEndMod.Mobs
{
    // A shell on an End pillar. It opens up to fire slow homing bullets and is armoured while closed.
    internal static class Shulker
    {
        /// <summary>
        /// Used as the body and master name given to BoxMob and as the display-name token's text.
        /// </summary>
        public const string Name = "Shulker";
        public static GameObject bodyPrefab, masterPrefab, bulletPrefab, bulletBurst;
        /// <summary>
        /// World units per model pixel; for example, the 16 px base is 16 × 0.11 = 1.76 units wide.
        /// ShulkerAnimator uses it too, for the rise-in offset.
        /// </summary>
        public const float PixelScale = 0.11f;
        /// <summary>
        /// Shared by the projectile's forward speed and the axis-step timing in ShulkerBulletSteer.
        /// </summary>
        public const float BulletSpeed = 11f;
        private static Material shellMat, headMat, eyeMat, bulletMat;

        public static void Init()
        {
            // White, so the purpur texture reads as itself rather than as a grey silhouette.
            shellMat = Assets.Lit("matShulkerShell", PixelTextures.Purpur, Color.white, 0.35f, PixelTextures.Purpur, new Color(0.35f, 0.15f, 0.35f), 0.25f);
            headMat = Assets.Lit("matShulkerHead", PixelTextures.ShulkerHead, Color.white, 0.2f, null, default(Color?), 0f);
            eyeMat = Assets.Lit("matShulkerEye", PixelTextures.White, new Color(0.06f, 0.06f, 0.06f), 0f, null, default(Color?), 0f);
            bulletMat = Assets.Lit("matShulkerBullet", PixelTextures.White, new Color(1f, 0.97f, 0.8f), 0.2f, PixelTextures.White, new Color(1f, 0.95f, 0.7f), 5f);

            // A move speed of 0 keeps the mob in place.
            MobSpec spec = new MobSpec
            {
                name = Name, nameToken = "THEEND_SHULKER_NAME",
                hp = 160f, hpPerLevel = 48f, regen = 0f, damage = 12f, damagePerLevel = 2.4f, armor = 20f,
                moveSpeed = 0f, sprint = 1f,
                extraFlags = CharacterBody.BodyFlags.IgnoreFallDamage | CharacterBody.BodyFlags.UsesAmbientLevel,
                color = new Color(0.66f, 0.48f, 0.66f), portrait = Portrait(),
                spawnState = typeof(ShulkerSpawn), deathState = typeof(ShulkerDeath),
                aimHeight = 1.4f, buildModel = BuildModel,
            };
            bodyPrefab = BoxMob.BuildBody(spec);
            BoxMob.AddSkill(bodyPrefab, Name, "Primary", "THEEND_SHULKER_PRIMARY", typeof(ShulkerFire), 2.6f, 1);
            bodyPrefab.AddComponent<ShulkerController>();
            // Heavy, so the ones that hang on a mid-air pillar top are not shoved off it by whoever
            // walked into them.
            CharacterMotor motor = bodyPrefab.GetComponent<CharacterMotor>();
            if (motor) motor.mass = 5000f;

            masterPrefab = BoxMob.BuildMaster(spec, bodyPrefab);
            // Both drivers stop movement. Shoot uses the primary and takes 0 to 90 as its range
            // values, and Watch uses no skill and has an unbounded upper range.
            BoxMob.Driver(masterPrefab, "Shoot", SkillSlot.Primary, 0f, 90f, RoR2.CharacterAI.AISkillDriver.MovementType.Stop, false, true);
            BoxMob.Driver(masterPrefab, "Watch", SkillSlot.None, 0f, float.PositiveInfinity, RoR2.CharacterAI.AISkillDriver.MovementType.Stop, false, false);
            BoxMob.Register(bodyPrefab, masterPrefab);

            BuildBullet();
            Levitation.Init();

            LanguageAPI.Add("THEEND_SHULKER_NAME", Name);
            LanguageAPI.Add("THEEND_SHULKER_PRIMARY_NAME", "Shulker Bullet");
            LanguageAPI.Add("THEEND_SHULKER_PRIMARY_DESC", "Open the shell and fire a slow homing bullet that levitates its target.");
        }

        #region Model

        // A 16px base, a 6px head that rises out of it, and a 16px lid that sits on top of the base.
        private static Transform BuildModel(Transform modelBase, CharacterBody body, HealthComponent hc)
        {
            BoxModel m = new BoxModel(modelBase, "mdlShulker", PixelScale, hc, shellMat);
            // The animator gets its head and lid references from the parts built below. Each frame
            // it overrides their local positions.
            ShulkerAnimator anim = m.root.gameObject.AddComponent<ShulkerAnimator>();
            anim.body = body;
            // The base box is centred at y = 4, so it fills 0–8 px, and the lid part below sits on
            // top of it from 8 to 16 px.
            m.Part(null, "Base", Vector3.zero, delegate(MeshUtil.BoxBuilder b)
            {
                b.Box(new Vector3(0f, 4f, 0f), new Vector3(16f, 8f, 16f));
            });
            anim.head = m.Part(null, "Head", new Vector3(0f, 6f, 0f), delegate(MeshUtil.BoxBuilder b)
            {
                b.Box(new Vector3(0f, 3f, 0f), new Vector3(6f, 6f, 6f));
            }, headMat);
            // Eyes on the front face, one dot each side of centre.
            m.Part(anim.head, "Eyes", new Vector3(0f, 3.6f, 3.02f), delegate(MeshUtil.BoxBuilder e)
            {
                e.Box(new Vector3(-1.5f, 0f, 0f), new Vector3(1f, 1f, 0.1f));
                e.Box(new Vector3(1.5f, 0f, 0f), new Vector3(1f, 1f, 0.1f));
            }, eyeMat);
            anim.lid = m.Part(null, "Lid", new Vector3(0f, 8f, 0f), delegate(MeshUtil.BoxBuilder b)
            {
                b.Box(new Vector3(0f, 4f, 0f), new Vector3(16f, 8f, 16f));
            });
            // The first hurtbox is a 17 px cube around the whole 16 px shell; the second is a 7 px
            // cube around the 6 px head and moves with it.
            m.HurtBox(null, new Vector3(0f, 8f, 0f), new Vector3(17f, 17f, 17f), true, false);
            m.HurtBox(anim.head, new Vector3(0f, 3f, 0f), new Vector3(7f, 7f, 7f), false, true);
            // Both the Head and the Chest names point at the head transform.
            m.Finish(body, ("Head", anim.head), ("Chest", anim.head), ("Lid", anim.lid));
            return m.root;
        }
        #endregion

        #region Portrait

        /// <summary>
        /// A 16 × 16 grid; each letter maps to an RGB colour in the palette, and the final colour
        /// is passed alongside them.
        /// </summary>
        private static Texture2D Portrait() => PixelArt.Portrait(new[]
        {
            "................",
            ".PPPPPPPPPPPPPP.",
            ".PLLLLLLLLLLLLP.",
            ".PLPPPPPPPPPPLP.",
            ".PLPPPPPPPPPPLP.",
            ".PDDDDDDDDDDDDP.",
            ".PDDDYYYYYYDDDP.",
            ".PDDDYKYYKYDDDP.",
            ".PDDDYYYYYYDDDP.",
            ".PPPPPPPPPPPPPP.",
            ".PLLLLLLLLLLLLP.",
            ".PLPPPPPPPPPPLP.",
            ".PLPPPPPPPPPPLP.",
            ".PLLLLLLLLLLLLP.",
            ".PPPPPPPPPPPPPP.",
            "................",
        }, PixelArt.Palette(new[] { ('P', 140, 96, 140), ('L', 178, 132, 178), ('D', 40, 22, 40), ('Y', 222, 228, 150), ('K', 20, 20, 20) }), new Color(0.12f, 0.06f, 0.16f));
        #endregion

        #region Bullet

        private static void BuildBullet()
        {
            // The burst effect is cloned from the generic omni explosion, recoloured, and
            // registered as an effect.
            bulletBurst = PrefabAPI.InstantiateClone(Assets.Load<GameObject>("RoR2/Base/Common/VFX/OmniExplosionVFX.prefab"), "ShulkerBulletBurst", false);
            Dragon.DragonAssets.Recolor(bulletBurst, new Color(1f, 0.95f, 0.75f));
            ContentAddition.AddEffect(bulletBurst);

            // The clone is made networked, and the bullet is registered as a projectile at the
            // end.
            bulletPrefab = PrefabAPI.InstantiateClone(Assets.Load<GameObject>("RoR2/Base/BeetleQueen/BeetleQueenSpit.prefab"), "ShulkerBulletProjectile", true);
            Rigidbody rb = bulletPrefab.GetComponent<Rigidbody>();
            // With no gravity or drag the bullet flies flat and keeps its speed.
            if (rb) { rb.useGravity = false; rb.drag = 0f; }
            ProjectileSimple simple = bulletPrefab.GetComponent<ProjectileSimple>();
            // updateAfterFiring reapplies the forward speed along the current facing every tick,
            // so ShulkerBulletSteer's rotation changes the path.
            if (simple) { simple.desiredForwardSpeed = BulletSpeed; simple.updateAfterFiring = true; simple.lifetime = 10f; }
            foreach (ProjectileExplosion boom in bulletPrefab.GetComponents<ProjectileExplosion>())
            {
                // Child projectiles and the damage-over-time effect are switched off for every
                // explosion component on the clone.
                boom.fireChildren = false; boom.childrenProjectilePrefab = null; boom.childrenCount = 0;
                boom.blastRadius = 2.2f; boom.blastDamageCoefficient = 1f; boom.blastProcCoefficient = 0.5f;
                boom.falloffModel = BlastAttack.FalloffModel.None;
                boom.explosionEffect = bulletBurst;
                boom.applyDot = false;
                ProjectileImpactExplosion impact = boom as ProjectileImpactExplosion;
                // The impact explosion detonates on enemies and terrain, and its 9 s lifetime is
                // set below ProjectileSimple's 10 s.
                if (impact != null) { impact.impactEffect = bulletBurst; impact.lifetime = 9f; impact.destroyOnEnemy = true; impact.destroyOnWorld = true; }
            }
            // Holds the target that ShulkerBulletSteer reads; nothing in this method sets it.
            bulletPrefab.AddComponent<ProjectileTargetComponent>();
            bulletPrefab.AddComponent<ShulkerBulletSteer>();
            // An empty marker, so other code can recognise this bullet by its component.
            bulletPrefab.AddComponent<ShulkerBulletTag>();
            ProjectileController ctrl = bulletPrefab.GetComponent<ProjectileController>();
            // The controller's proc coefficient matches the 0.5 blast proc set above.
            if (ctrl) { ctrl.ghostPrefab = MakeBulletGhost(); ctrl.procCoefficient = 0.5f; }
            ContentAddition.AddProjectile(bulletPrefab);
        }

        private static GameObject MakeBulletGhost()
        {
            // The ghost is built on a temporary scene object and then cloned into a prefab.
            GameObject ghost = new GameObject("ShulkerBulletGhost");
            ghost.AddComponent<ProjectileGhostController>();
            GameObject core = new GameObject("Star");
            core.transform.SetParent(ghost.transform, false);
            // Three crossed bars around a small cube, so the bullet reads as a pixel star.
            core.transform.localScale = Vector3.one * 0.09f;
            MeshUtil.BoxBuilder star = new MeshUtil.BoxBuilder(BoxModel.Px);
            star.Box(Vector3.zero, new Vector3(6f, 2f, 2f));
            star.Box(Vector3.zero, new Vector3(2f, 6f, 2f));
            star.Box(Vector3.zero, new Vector3(2f, 2f, 6f));
            // The centre cube fills the middle where the three bars cross.
            star.Box(Vector3.zero, new Vector3(3.5f, 3.5f, 3.5f));
            core.AddComponent<MeshFilter>().sharedMesh = star.ToMesh("meshShulkerBullet");
            core.AddComponent<MeshRenderer>().sharedMaterial = bulletMat;
            // Degrees per second around each local axis.
            core.AddComponent<Spinner>().speed = new Vector3(190f, 260f, 120f);
            Light lit = ghost.AddComponent<Light>();
            lit.color = new Color(1f, 0.9f, 0.6f);
            lit.range = 6f;
            lit.intensity = 2f;
            GameObject prefab = PrefabAPI.InstantiateClone(ghost, "ShulkerBulletGhost", false);
            // Removes the temporary object so only the prefab clone remains.
            UnityEngine.Object.DestroyImmediate(ghost);
            return prefab;
        }
        #endregion
    }

    #region Components

    /// <summary>
    /// Has no members; it only marks an object.
    /// </summary>
    internal class ShulkerBulletTag : MonoBehaviour { }

    // Spins the object it sits on.
    internal class Spinner : MonoBehaviour
    {
        /// <summary>
        /// Degrees per second around each local axis, scaled by frame time.
        /// </summary>
        public Vector3 speed;
        private void Update() { transform.Rotate(speed * Time.deltaTime, Space.Self); }
    }

    // Axis-locked homing: it steps along one axis at a time, picking the axis weighted by how far
    // the target still is along it, and only heads straight in once it is close.
    internal class ShulkerBulletSteer : MonoBehaviour
    {
        private ProjectileTargetComponent targetComponent;
        private Vector3 axis;
        /// <summary>
        /// Time left before the next axis pick. PickAxis sets it from the distance along the chosen
        /// axis.
        /// </summary>
        private float stepTimer;

        private void Start()
        {
            targetComponent = GetComponent<ProjectileTargetComponent>();
            // Each new bullet first turns upward for 0.3 s before its first pick.
            axis = Vector3.up;
            stepTimer = 0.3f;
        }

        private void FixedUpdate()
        {
            // Steering runs only on the server.
            if (!NetworkServer.active) return;
            stepTimer -= Time.fixedDeltaTime;
            Transform target = targetComponent ? targetComponent.target : null;
            if (stepTimer <= 0f) PickAxis(target);
            Vector3 heading = axis;
            if (target)
            {
                Vector3 to = target.position - transform.position;
                // Within 2.5 units it drops the axis and turns straight at the target.
                if (to.magnitude < 2.5f) heading = to.normalized;
            }
            // Turns at up to 900°/s, so a 90° change of axis takes 0.1 s.
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(heading), 900f * Time.fixedDeltaTime);
        }

        private void PickAxis(Transform target)
        {
            // Without a target it keeps its current axis and tries again in 1 s.
            if (!target) { stepTimer = 1f; return; }
            Vector3 d = target.position - transform.position;
            float x = Mathf.Abs(d.x), y = Mathf.Abs(d.y), z = Mathf.Abs(d.z);
            // Weighted pick: the larger the axis difference, the more likely we step along it.
            float r = UnityEngine.Random.value * (x + y + z + 0.01f);
            float step;
            if (r < x) { axis = new Vector3(Mathf.Sign(d.x), 0f, 0f); step = x; }
            else if (r < x + y) { axis = new Vector3(0f, Mathf.Sign(d.y), 0f); step = y; }
            else { axis = new Vector3(0f, 0f, Mathf.Sign(d.z)); step = z; }
            // The step lasts as long as the bullet needs to close that axis gap. For example, 6 /
            // 11 ≈ 0.55 s, clamped to between 0.25 and 1.1 s.
            stepTimer = Mathf.Clamp(step / Shulker.BulletSpeed, 0.25f, 1.1f);
        }
    }
    #endregion
}
