/*
 * Defines the Endermite mob: two lit materials, a spec handed to BoxMob to build the body, one
 * bite skill, and two AI drivers, nibble when close and otherwise sprint-chase. BuildModel
 * assembles a four-segment body with eyes and three leg pairs through BoxModel, and wires the
 * segments and legs into EndermiteAnimator, which animates them from how fast the model moves.
 * EndermiteSpawn plays a puff and a sound, then hands over to the main state after a fixed delay.
 * Init must create the materials before BuildBody runs, because BuildBody calls BuildModel, which
 * uses them.
 */
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using static TheEndMod.Mobs.MobFx;

namespace TheEndMod.Mobs
{
    /// <summary>
    /// The Endermite: a purple segmented silverfish. A low-damage swarm unit.
    /// </summary>
    internal static class Endermite
    {
        public const string Name = "Endermite";

        public static GameObject bodyPrefab;
        public static GameObject masterPrefab;
        /// <summary>
        /// One authored pixel is 0.075 units, so the 14-pixel-long body (tail to head) is about 1 unit
        /// before body scale.
        /// </summary>
        public const float PixelScale = 0.075f;

        private static Material skin, eyes;

        public static void Init()
        {
            // These materials must exist before BuildBody, which calls BuildModel, and BuildModel
            // passes skin as the default material.
            skin = Assets.Lit("matEndermite", PixelTextures.EndermiteSkin, Color.white, 0.4f,
                              PixelTextures.EndermiteSkin, new Color(0.5f, 0.2f, 0.7f), 0.4f);
            eyes = Assets.Lit("matEndermiteEyes", PixelTextures.White, new Color(0.6f, 0.15f, 0.8f), 0f,
                              PixelTextures.White, new Color(0.8f, 0.3f, 1f), 8f);

            var s = new MobSpec
            {
                name = Name,
                nameToken = "THEEND_ENDERMITE_NAME",
                hp = 35f, hpPerLevel = 10.5f, regen = 0f,
                damage = 7f, damagePerLevel = 1.4f, armor = 0f,
                moveSpeed = 12f, sprint = 1.3f,
                color = new Color(0.45f, 0.3f, 0.6f),
                portrait = Portrait(),
                spawnState = typeof(EndermiteSpawn),
                deathState = typeof(EndermiteDeath),
                aimHeight = 0.4f,
                capsule = new Vector2(0.45f, 1f),
                buildModel = BuildModel,
            };

            bodyPrefab = BoxMob.BuildBody(s);
            // Bite cooldown is 0.9 seconds, starting once the bite state ends.
            BoxMob.AddSkill(bodyPrefab, Name, "Primary", "THEEND_ENDERMITE_PRIMARY", typeof(EndermiteBite), 0.9f);

            masterPrefab = BoxMob.BuildMaster(s, bodyPrefab);
            // Drivers are tried in the order added, so Bite wins from 0 to 5 units once ready, and
            // Chase, usable at any distance, sprints toward the enemy otherwise.
            BoxMob.Driver(masterPrefab, "Bite", SkillSlot.Primary, 0f, 5f);
            BoxMob.Driver(masterPrefab, "Chase", SkillSlot.None, 0f, float.PositiveInfinity,
                          RoR2.CharacterAI.AISkillDriver.MovementType.ChaseMoveTarget, sprint: true);
            BoxMob.Register(bodyPrefab, masterPrefab);

            // Registers the name strings that match the spec's name token and AddSkill's
            // _NAME/_DESC suffixes.
            LanguageAPI.Add("THEEND_ENDERMITE_NAME", Name);
            LanguageAPI.Add("THEEND_ENDERMITE_PRIMARY_NAME", "Nibble");
            LanguageAPI.Add("THEEND_ENDERMITE_PRIMARY_DESC", "Hop forward and bite.");
        }

        private static Transform BuildModel(Transform modelBase, CharacterBody body, HealthComponent hc)
        {
            var m = new BoxModel(modelBase, "mdlEndermite", PixelScale, hc, skin);
            var anim = m.root.gameObject.AddComponent<EndermiteAnimator>();
            anim.body = body;

            // Segments are positioned along z in pixels, head forward at z 5 and tail back at z
            // -4.5, all parented to the model root.
            var head = m.Part(null, "Head", new Vector3(0f, 2f, 5f),
                b => { b.Box(new Vector3(0f, 0.5f, 1f), new Vector3(4f, 3f, 3f)); });
            var thorax = m.Part(null, "Thorax", new Vector3(0f, 2.5f, 2.5f),
                b => { b.Box(new Vector3(0f, 0.5f, 0f), new Vector3(6f, 4f, 4f)); });
            var abdomen = m.Part(null, "Abdomen", new Vector3(0f, 2.3f, -1.5f),
                b => { b.Box(new Vector3(0f, 0.3f, 0f), new Vector3(5f, 3.6f, 4f)); });
            var tail = m.Part(null, "Tail", new Vector3(0f, 2f, -4.5f),
                b => { b.Box(new Vector3(0f, 0f, -0.5f), new Vector3(3f, 2f, 3f)); });
            // Index 0 must be the head: the animator offsets segments[0] for the bite and lags
            // each later segment further behind.
            anim.segments = new[] { head, thorax, abdomen, tail };

            // Parented to the head, so the eyes move with the spine sway and bite.
            m.Part(head, "Eyes", new Vector3(0f, 1.2f, 2.55f), b =>
            {
                b.Box(new Vector3(-1.2f, 0f, 0f), new Vector3(1f, 1f, 0.1f));
                b.Box(new Vector3(1.2f, 0f, 0f), new Vector3(1f, 1f, 0.1f));
            }, eyes);

            // three pairs of legs
            const int legCount = 3;
            anim.legs = new Transform[legCount * 2];
            for (int i = 0; i < legCount; i++)
            {
                // Leg pairs sit at z 3.5, 1 and -1.5 pixels; left and right are interleaved as
                // even and odd indices.
                float zl = 3.5f - i * 2.5f;
                anim.legs[i * 2 + 0] = m.Part(null, "LegL" + i, new Vector3(-2.6f, 1.5f, zl), b => { b.Box(new Vector3(-0.8f, -0.8f, 0f), new Vector3(2f, 1f, 1f)); });
                anim.legs[i * 2 + 1] = m.Part(null, "LegR" + i, new Vector3(2.6f, 1.5f, zl), b => { b.Box(new Vector3(0.8f, -0.8f, 0f), new Vector3(2f, 1f, 1f)); });
            }

            // One main hurtbox of 12×8×16 pixels, which the root's 0.075 scale makes 0.9×0.6×1.2
            // units; as the main box it becomes the group's main hurtbox.
            m.HurtBox(null, new Vector3(0f, 3f, 0.5f), new Vector3(12f, 8f, 16f), true);

            // "Head" and "Chest" are the names attacks and effects can look up through the child
            // locator.
            m.Finish(body, ("Head", head), ("Chest", thorax));
            return m.root;
        }

        private static Texture2D Portrait()
        {
            var p = PixelArt.Palette(('D', 30, 22, 38), ('S', 72, 56, 90), ('L', 124, 86, 152), ('E', 200, 80, 255));
            return PixelArt.Portrait(new[]
            {
                "................",
                "................",
                "................",
                "....DDDDDDDD....",
                "...DSSSSSSSSD...",
                "..DSSLSSSSLSSD..",
                "..DSSSSSSSSSSD..",
                "..DSEESSSSEESD..",
                "..DSEESSSSEESD..",
                "..DSSSSSSSSSSD..",
                "..DSSSLSSLSSSD..",
                "...DSSSSSSSSD...",
                "..D.DDDDDDDD.D..",
                ".D..D......D..D.",
                "................",
                "................",
            }, p, new Color(0.1f, 0.06f, 0.14f));
        }
    }

    /// <summary>Scuttle: the whole body ripples sinuously, legs chitter, and the head snaps on a bite.</summary>
    internal class EndermiteAnimator : MonoBehaviour
    {
        public CharacterBody body;
        public Transform[] segments;
        public Transform[] legs;
        public float bite;

        private Vector3 lastPos;
        private float phase, speed;
        private Vector3[] basePos;

        /// <summary>
        /// Base positions are captured once, so segments must be assigned before this runs, as
        /// BuildModel does.
        /// </summary>
        private void Start()
        {
            lastPos = transform.position;
            basePos = new Vector3[segments.Length];
            for (int i = 0; i < segments.Length; i++) basePos[i] = segments[i].localPosition;
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            // A zero delta, as when paused, would divide by zero in the velocity below.
            if (dt <= 0f) return;

            Vector3 v = (transform.position - lastPos) / dt;
            lastPos = transform.position;
            float flat = new Vector2(v.x, v.z).magnitude;
            // Horizontal speed above 60 units per second is treated as a jump in position rather
            // than movement and counted as standing still.
            if (flat > 60f) flat = 0f; // teleport

            // Speed eases toward the measured value at rate 10 per second, and the ripple phase
            // advances at 2 + 2.2×speed radians per second, e.g. 13 at speed 5.
            speed = Mathf.Lerp(speed, flat, dt * 10f);
            phase += (2f + speed * 2.2f) * dt;

            // sinuous spine ripple: each segment lags the one ahead of it, head first
            float sway = 6f + Mathf.Min(speed, 15f) * 1.2f;
            for (int i = 0; i < segments.Length; i++)
            {
                float s = Mathf.Sin(phase * 2f - i * 1.1f);
                segments[i].localRotation = Quaternion.Euler(0f, s * sway, 0f);
                // Position is rebuilt from basePos every frame so the sideways offset doesn't
                // accumulate; each segment trails the one ahead by 1.1 radians.
                segments[i].localPosition = basePos[i] + new Vector3(s * 0.6f, 0f, 0f);
            }

            // bite: the head snaps forward then darts back
            bite = Mathf.MoveTowards(bite, 0f, dt * 3f);
            segments[0].localPosition += new Vector3(0f, 0f, bite * 2.5f);

            // Each leg swings ±35 degrees at twice the ripple rate, offset 1.7 radians from the
            // previous leg so neighbours don't move together.
            for (int i = 0; i < legs.Length; i++)
                legs[i].localRotation = Quaternion.Euler(Mathf.Sin(phase * 4f + i * 1.7f) * 35f, 0f, 0f);
        }
    }

    /// <summary>
    /// Appear in a puff, then settle before the normal state.
    /// </summary>
    internal class EndermiteSpawn : BaseState
    {
        private const float Duration = 0.4f;

        public override void OnEnter()
        {
            base.OnEnter();
            Poof(transform.position, 1.2f);
            Sound(EntityStates.ImpMonster.BlinkState.endSoundString, gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority moves on to the main state, after 0.4 seconds.
            if (!isAuthority) return;
            if (fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only a death-priority interrupt can cut the spawn short.
            return InterruptPriority.Death;
        }
    }
}
