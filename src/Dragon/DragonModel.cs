using RoR2;
using TheEndMod.Mobs;
using UnityEngine;

namespace TheEndMod.Dragon
{
    /// <summary>
    /// The Ender dragon built from boxes: a long torso, a five-segment neck, a horned head with a
    /// hinged jaw and glowing eyes, an eight-segment tail, four two-bone legs and two-part wings
    /// with membranes. Part offsets and sizes are in model units; the boss is built at BossScale.
    /// The hatchling is the same model at its own scale, visual only.
    /// </summary>
    internal static class DragonModel
    {
        /// <summary>Size of one model unit in world units for the boss: 27 m from snout to tail
        /// tip, 28 m across the wings.</summary>
        public const float BossScale = 0.12f;

        private static Material scales, membrane, glow;

        /// <summary>
        /// The boss model under a new model base at the body's origin, with its hurtboxes and
        /// CharacterModel. Returns the model; its parent is the model base.
        /// </summary>
        public static Transform Build(GameObject bodyPrefab)
        {
            var modelBase = new GameObject("ModelBase").transform;
            modelBase.SetParent(bodyPrefab.transform, false);

            var m = new BoxModel(modelBase, "mdlEnderDragon", BossScale, bodyPrefab.GetComponent<HealthComponent>(), null);
            DragonAnimator anim = Rig(m, BossScale);

            // The torso is the bullseye and the head takes sniper hits; the neck, tail and inner
            // wings are hurtboxes too, so shots at the long silhouette land.
            m.HurtBox(anim.torso, Vector3.zero, new Vector3(30f, 24f, 66f), isMain: true);
            m.HurtBox(anim.head, new Vector3(0f, 2f, 14f), new Vector3(20f, 16f, 32f), isSniper: true);
            m.HurtBox(anim.neck[2], new Vector3(0f, 0f, 5f), new Vector3(14f, 14f, 12f));
            m.HurtBox(anim.tail[1], new Vector3(0f, 0f, -5f), new Vector3(13f, 12f, 12f));
            m.HurtBox(anim.wingL, new Vector3(-27f, 0f, -20f), new Vector3(54f, 4f, 44f));
            m.HurtBox(anim.wingR, new Vector3(27f, 0f, -20f), new Vector3(54f, 4f, 44f));

            m.Finish(bodyPrefab.GetComponent<CharacterBody>(), ("Head", anim.head), ("Mouth", Mouth(anim)));
            return m.root;
        }

        /// <summary>The same model at the given scale under parent, visual only: no hurtboxes
        /// and no CharacterModel, only the ChildLocator.</summary>
        public static Transform BuildInto(Transform parent, float scale)
        {
            var m = new BoxModel(parent, "mdlEnderDragon", scale, null, null);
            DragonAnimator anim = Rig(m, scale);
            m.root.gameObject.AddComponent<ChildLocator>().transformPairs = new[]
            {
                new ChildLocator.NameTransformPair { name = "Head", transform = anim.head },
                new ChildLocator.NameTransformPair { name = "Mouth", transform = Mouth(anim) }
            };
            return m.root;
        }

        // The mouth is the orb's parent.
        private static Transform Mouth(DragonAnimator anim) => anim.mouthOrb.parent;

        // Every part, wired into a DragonAnimator on the model root. Forward is +z, up +y; the
        // model origin is the body's origin, and with the legs straight the feet are 55 units
        // below it, which is where the controller rests the dragon on the perch (6.6 m).
        private static DragonAnimator Rig(BoxModel m, float scale)
        {
            // Materials are made once and shared by every model built afterwards.
            if (!scales)
            {
                scales = Assets.Lit("matEnderDragonScales", PixelTextures.DragonScales, Color.white, 0.35f);
                membrane = Assets.Lit("matEnderDragonMembrane", PixelTextures.Membrane, new Color(0.42f, 0.38f, 0.5f), 0.15f);
                glow = Assets.Lit("matEnderDragonGlow", PixelTextures.White, new Color(0.85f, 0.3f, 1f), 0f,
                                  PixelTextures.White, DragonAssets.Purple, 12f);
            }

            var anim = m.root.gameObject.AddComponent<DragonAnimator>();

            anim.torso = m.Part(null, "Torso", new Vector3(0f, 4f, 0f), b =>
            {
                b.Box(Vector3.zero, new Vector3(28f, 22f, 64f));
                // dorsal plates along the spine
                for (int i = 0; i < 4; i++) b.Box(new Vector3(0f, 13f, 22f - i * 15f), new Vector3(2f, 4f, 7f));
            }, scales);

            // Neck: five segments chained forward from the top front of the torso.
            anim.neck = new Transform[5];
            anim.throat = new Transform[5];
            Transform link = anim.torso;
            Vector3 at = new Vector3(0f, 4f, 31f);
            for (int i = 0; i < anim.neck.Length; i++)
            {
                float w = 13f - i * 0.5f;
                anim.neck[i] = m.Part(link, "Neck" + i, at, b =>
                {
                    b.Box(new Vector3(0f, 0f, 5f), new Vector3(w, w, 11f));
                    b.Box(new Vector3(0f, w * 0.5f + 1.5f, 5f), new Vector3(1.5f, 3f, 5f));
                }, scales);
                // glowing plate under the segment; the animator lights them in order
                anim.throat[i] = m.Part(anim.neck[i], "Throat" + i, new Vector3(0f, -w * 0.5f - 0.2f, 5f),
                    b => b.Box(Vector3.zero, new Vector3(w * 0.6f, 0.5f, 9f)), glow);
                anim.throat[i].localScale = Vector3.zero;
                link = anim.neck[i];
                at = new Vector3(0f, 0f, 10f);
            }
            anim.throatLight = AddLight(anim.neck[2], 80f * scale);

            // Head: skull, snout, horns swept back; the jaw hinges under the back of the snout.
            anim.head = m.Part(link, "Head", at, b =>
            {
                b.Box(new Vector3(0f, 3f, 7f), new Vector3(18f, 14f, 16f));
                b.Box(new Vector3(0f, 1f, 22f), new Vector3(12f, 6f, 14f));
                b.Box(new Vector3(-5f, 11f, 2f), new Vector3(2.5f, 6f, 2.5f), Quaternion.Euler(-35f, 0f, 0f));
                b.Box(new Vector3(5f, 11f, 2f), new Vector3(2.5f, 6f, 2.5f), Quaternion.Euler(-35f, 0f, 0f));
                b.Box(new Vector3(-3f, 4.3f, 27f), new Vector3(2f, 0.6f, 2f));     // nostrils
                b.Box(new Vector3(3f, 4.3f, 27f), new Vector3(2f, 0.6f, 2f));
            }, scales);
            m.Part(anim.head, "Eyes", new Vector3(0f, 5f, 10f), b =>
            {
                b.Box(new Vector3(-9.1f, 0f, 0f), new Vector3(0.4f, 2f, 5f));
                b.Box(new Vector3(9.1f, 0f, 0f), new Vector3(0.4f, 2f, 5f));
            }, glow);
            anim.jaw = m.Part(anim.head, "Jaw", new Vector3(0f, -3f, 12f),
                b => b.Box(new Vector3(0f, -1.5f, 8f), new Vector3(11f, 3f, 16f)), scales);

            // The mouth sits between the jaws at the tip of the snout, facing forward; the orb
            // and the mouth light live on it.
            Transform mouth = m.Pivot(anim.head, "Mouth", new Vector3(0f, -2.5f, 29f));
            anim.mouthOrb = m.Part(mouth, "MouthOrb", Vector3.zero, b => b.Box(Vector3.zero, new Vector3(5f, 5f, 5f)), glow);
            anim.mouthOrb.localScale = Vector3.zero;
            anim.mouthLight = AddLight(mouth, 100f * scale);

            // Tail: eight tapering segments chained back from the rear of the torso.
            anim.tail = new Transform[8];
            link = anim.torso;
            at = new Vector3(0f, 3f, -31f);
            for (int i = 0; i < anim.tail.Length; i++)
            {
                float w = 12f - i;
                anim.tail[i] = m.Part(link, "Tail" + i, at, b =>
                {
                    b.Box(new Vector3(0f, 0f, -5f), new Vector3(w, w * 0.9f, 11f));
                    b.Box(new Vector3(0f, w * 0.45f + 1.5f, -5f), new Vector3(1.5f, 3f, 4f));
                }, scales);
                link = anim.tail[i];
                at = new Vector3(0f, 0f, -10f);
            }

            // Legs 0/1 front (left, right), 2/3 back: two equal bones each (the animator bends
            // them as such), 24 units in front and 32 behind, hips 22 units along the body.
            anim.legs = new Transform[4];
            anim.legLower = new Transform[4];
            anim.feet = new Transform[4];
            for (int i = 0; i < 4; i++)
            {
                bool front = i < 2;
                float side = i % 2 == 0 ? -1f : 1f;
                float len = front ? 24f : 32f;
                float t = front ? 7f : 10f;
                Vector3 hip = front ? new Vector3(14f * side, -8f, 22f) : new Vector3(15f * side, 8f, -22f);
                anim.legs[i] = m.Part(anim.torso, "Leg" + i, hip,
                    b => b.Box(new Vector3(0f, -len * 0.5f, 0f), new Vector3(t, len + 2f, t + 2f)), scales);
                anim.legLower[i] = m.Part(anim.legs[i], "LegLower" + i, new Vector3(0f, -len, 0f),
                    b => b.Box(new Vector3(0f, -len * 0.5f, 0f), new Vector3(t * 0.75f, len + 1f, t * 0.75f)), scales);
                anim.feet[i] = m.Part(anim.legLower[i], "Foot" + i, new Vector3(0f, -len, 0f),
                    b => b.Box(new Vector3(0f, -1.5f, 3f), new Vector3(t + 1f, 3f, t * 1.6f)), scales);
            }

            anim.wingL = Wing(m, anim.torso, -1f, out anim.wingTipL);
            anim.wingR = Wing(m, anim.torso, 1f, out anim.wingTipR);
            return anim;
        }

        // A wing on the torso's shoulder: the arm bone out along x with its membrane trailing
        // back along the torso's side, and the tip hinged at the arm's end. side -1 is the left
        // wing, which mirrors the right across x.
        private static Transform Wing(BoxModel m, Transform torso, float side, out Transform tip)
        {
            string s = side < 0f ? "L" : "R";
            Transform wing = m.Part(torso, "Wing" + s, new Vector3(13f * side, 9f, 14f), b =>
            {
                b.Box(new Vector3(27f * side, 0f, 0f), new Vector3(54f, 4f, 5f));
            }, scales);
            m.Part(wing, "Membrane" + s, Vector3.zero, b =>
            {
                b.Quad(Vector3.zero, new Vector3(54f * side, 0f, 0f), new Vector3(54f * side, 0f, -36f), new Vector3(2f * side, 0f, -46f));
            }, membrane);
            tip = m.Part(wing, "WingTip" + s, new Vector3(54f * side, 0f, 0f), b =>
            {
                b.Box(new Vector3(25f * side, 0f, 0f), new Vector3(50f, 3f, 4f));
            }, scales);
            m.Part(tip, "TipMembrane" + s, Vector3.zero, b =>
            {
                b.Quad(Vector3.zero, new Vector3(50f * side, 0f, 0f), new Vector3(30f * side, 0f, -22f), new Vector3(0f, 0f, -36f));
            }, membrane);
            return wing;
        }

        // A purple point light the animator fades in; off until then.
        private static Light AddLight(Transform on, float range)
        {
            var light = on.gameObject.AddComponent<Light>();
            light.color = DragonAssets.Purple;
            light.range = range;
            light.intensity = 0f;
            light.enabled = false;
            return light;
        }
    }
}
