using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace TheEndMod.Enderman
{
    /// <summary>
    /// Blocky Enderman built from pixel boxes: a black head over a torso, long thin legs and arms.
    /// Eyes purple-lit.
    /// </summary>
    internal static class EndermanModel
    {
        /// <summary>Size of one model pixel in world units.</summary>
        public const float PixelScale = 0.07f;

        private static Material skin, eyes;

        /// <summary>
        /// Builds the visual and the HurtBoxGroup that covers it (the hurtboxes live on the model so
        /// they follow it). Returns the root transform handed to ModelLocator.
        /// </summary>
        public static Transform Build(Transform modelBase, CharacterBody body, HealthComponent hc)
        {
            // Materials are made once and shared by every body built afterwards.
            if (!skin)
            {
                skin = Assets.Lit("matEndermanSkin", PixelTextures.EndermanSkin, Color.white, 0.25f,
                                  PixelTextures.EndermanSkin, new Color(0.6f, 0.3f, 0.9f), 0.35f);
                eyes = Assets.Lit("matEndermanEyes", PixelTextures.White, new Color(0.85f, 0.3f, 1f), 0f,
                                  PixelTextures.White, new Color(0.95f, 0.4f, 1f), 12f);
            }
            var root = new GameObject("mdlEnderman");
            root.transform.SetParent(modelBase, false);
            // modelBase sits at ground level (see EndermanBody.BuildBody)
            root.transform.localScale = Vector3.one * PixelScale;

            var renderers = new List<Renderer>();
            var anim = root.AddComponent<EndermanAnimator>();
            anim.body = body;

            // parts use pixel coordinates (feet at y 0)
            anim.legL = Part(root.transform, "LegL", new Vector3(-2f, 30f, 0f), renderers,
                b => b.Box(new Vector3(0f, -15f, 0f), new Vector3(2f, 30f, 2f)));
            anim.legR = Part(root.transform, "LegR", new Vector3(2f, 30f, 0f), renderers,
                b => b.Box(new Vector3(0f, -15f, 0f), new Vector3(2f, 30f, 2f)));
            anim.torso = Part(root.transform, "Torso", new Vector3(0f, 30f, 0f), renderers,
                b => b.Box(new Vector3(0f, 6f, 0f), new Vector3(8f, 12f, 4f)));
            // arms hang from beside the torso's shoulders down the body
            anim.armL = Part(anim.torso, "ArmL", new Vector3(-5f, 11f, 0f), renderers,
                b => b.Box(new Vector3(0f, -14f, 0f), new Vector3(2f, 30f, 2f)));
            anim.armR = Part(anim.torso, "ArmR", new Vector3(5f, 11f, 0f), renderers,
                b => b.Box(new Vector3(0f, -14f, 0f), new Vector3(2f, 30f, 2f)));
            anim.head = Part(anim.torso, "Head", new Vector3(0f, 12f, 0f), renderers,
                b => b.Box(new Vector3(0f, 0.75f, 0f), new Vector3(8f, 1.5f, 8f)));     // lower band of the head
            anim.skull = Part(anim.head, "Skull", new Vector3(0f, 1.5f, 0f), renderers,
                b => b.Box(new Vector3(0f, 3.25f, 0f), new Vector3(8f, 6.5f, 8f)));

            // eyes live on the skull so they rise with it
            Part(anim.skull, "Eyes", new Vector3(0f, 2.2f, 4.05f), renderers, b =>
            {
                b.Box(new Vector3(-2.5f, 0f, 0f), new Vector3(3f, 1f, 0.2f));
                b.Box(new Vector3(2.5f, 0f, 0f), new Vector3(3f, 1f, 0.2f));
            }, eyes);

            // hand anchors at the end of a straight-down arm
            var handL = new GameObject("HandL").transform; handL.SetParent(anim.armL, false);
            // At y -29 the anchor sits near the bottom of the arm box, which ends at -29 (its
            // center -14 minus half of 30).
            handL.localPosition = new Vector3(0f, -29f, 0f);
            var handR = new GameObject("HandR").transform; handR.SetParent(anim.armR, false);
            handR.localPosition = new Vector3(0f, -29f, 0f);

            // one HurtBoxGroup: a main body box plus a head box marked as sniper target
            var boxes = new List<HurtBox>
            {
                HurtBoxOn(root.transform, new Vector3(0f, 21f, 0f), new Vector3(9f, 42f, 6f), hc, true),
                HurtBoxOn(anim.head, new Vector3(0f, 4f, 0f), new Vector3(9f, 9f, 9f), hc, false)
            };
            boxes[1].isSniperTarget = true;
            var group = root.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = boxes.ToArray(); group.mainHurtBox = boxes[0]; group.bullseyeCount = 1;
            // Every box needs its group and index set so that hits are sent back to the same
            // group.
            for (short i = 0; i < boxes.Count; i++) { boxes[i].hurtBoxGroup = group; boxes[i].indexInGroup = i; }

            // named children for states and effects
            var childLocator = root.AddComponent<ChildLocator>();
            childLocator.transformPairs = new[]
            {
                new ChildLocator.NameTransformPair { name = "Head", transform = anim.head },
                new ChildLocator.NameTransformPair { name = "Chest", transform = anim.torso },
                new ChildLocator.NameTransformPair { name = "HandL", transform = handL },
                new ChildLocator.NameTransformPair { name = "HandR", transform = handR }
            };

            // Each renderer keeps its shared material as the default, so overlays and effects can
            // swap it and later restore it.
            var charModel = root.AddComponent<CharacterModel>();
            charModel.body = body;
            charModel.autoPopulateLightInfos = true;
            var infos = new List<CharacterModel.RendererInfo>();
            foreach (var r in renderers)
                infos.Add(new CharacterModel.RendererInfo
                {
                    renderer = r,
                    defaultMaterial = r.sharedMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On
                });
            charModel.baseRendererInfos = infos.ToArray();
            return root.transform;
        }

        private static Transform Part(Transform parent, string name, Vector3 localPos,
                                      List<Renderer> renderers, System.Action<MeshUtil.BoxBuilder> build,
                                      Material mat = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            // Builds the mesh in local pixel units and gives it the skin material when none is
            // passed.
            var b = new MeshUtil.BoxBuilder(Mobs.BoxModel.Px);
            build(b);
            go.AddComponent<MeshFilter>().sharedMesh = b.ToMesh("mesh" + name);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat ? mat : skin;
            renderers.Add(mr);
            return go.transform;
        }

        /// <summary>One box of the HurtBoxGroup, a child of the part it covers so it
        /// follows animation.</summary>
        private static HurtBox HurtBoxOn(Transform part, Vector3 center, Vector3 size, HealthComponent hc, bool bullseye)
        {
            var go = new GameObject("HurtBox");
            // The entityPrecise layer is the one hurtboxes use, so hits land on these boxes.
            go.layer = LayerIndex.entityPrecise.intVal;
            go.transform.SetParent(part, false);
            go.transform.localPosition = center;
            go.AddComponent<BoxCollider>().size = size;
            var hb = go.AddComponent<HurtBox>();
            hb.healthComponent = hc;
            hb.isBullseye = bullseye;
            hb.damageModifier = HurtBox.DamageModifier.Normal;
            return hb;
        }
    }
}
