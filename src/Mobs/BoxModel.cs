using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TheEndMod.Mobs
{
    /// <summary>
    /// Builds a mob's whole visual tree in one place: one Transform per body part, one MeshRenderer each with a
    /// mesh baked in pixels (a pixel is one mesh unit, then the model's own scale), hurtboxes that follow
    /// the parts, and a child locator so attacks and effects can grab a named transform.
    /// </summary>
    internal sealed class BoxModel
    {
        public readonly Transform root;
        private readonly HealthComponent hc;
        private readonly Material defaultMat;
        private readonly List<Renderer> renderers = new List<Renderer>();
        private readonly List<HurtBox> hurtBoxes = new List<HurtBox>();

        // texture tiling for BoxBuilder: a 16-texel texture per 16 pixels, one texel per pixel
        public const float Px = 1f / 16f;

        public BoxModel(Transform modelBase, string name, float pixelScale, HealthComponent hc, Material defaultMat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(modelBase, false);
            // Parts are authored in pixels and the meshes keep those units, so a pixel ends up
            // pixelScale units, e.g. 0.075.
            go.transform.localScale = Vector3.one * pixelScale;
            this.root = go.transform;
            this.hc = hc;
            this.defaultMat = defaultMat;
        }

        /// <summary>One body part. Author it in pixels around the part's own origin, which should be at the
        /// joint it hangs from so animators can rotate it in place.</summary>
        public Transform Part(Transform parent, string name, Vector3 localPos, Action<MeshUtil.BoxBuilder> build, Material mat = null)
        {
            var go = new GameObject(name);
            // A null parent hangs the part from the model root.
            go.transform.SetParent(parent ? parent : root, false);
            go.transform.localPosition = localPos;

            var b = new MeshUtil.BoxBuilder(Px);
            build(b);
            go.AddComponent<MeshFilter>().sharedMesh = b.ToMesh("mesh" + name);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat ? mat : defaultMat;
            renderers.Add(mr);
            return go.transform;
        }

        /// <summary>Empty joint, for animators to hang parts under.</summary>
        public Transform Pivot(Transform parent, string name, Vector3 localPos)
        {
            var go = new GameObject(name).transform;
            go.SetParent(parent ? parent : root, false);
            go.localPosition = localPos;
            return go;
        }

        public HurtBox HurtBox(Transform part, Vector3 center, Vector3 size, bool isMain = false, bool isSniper = false)
        {
            // Hurtboxes live on the precise-entity layer so hit detection can find them.
            var go = new GameObject("HurtBox") { layer = RoR2.LayerIndex.entityPrecise.intVal };
            go.transform.SetParent(part ? part : root, false);
            go.transform.localPosition = center;
            go.AddComponent<BoxCollider>().size = size;
            var hb = go.AddComponent<HurtBox>();
            hb.healthComponent = hc;
            hb.isBullseye = isMain;
            hb.isSniperTarget = isSniper;
            hb.damageModifier = RoR2.HurtBox.DamageModifier.Normal;
            // The main hurtbox goes to the front because Finish takes index 0 as the group's main
            // hurtbox.
            if (isMain) hurtBoxes.Insert(0, hb); else hurtBoxes.Add(hb);
            return hb;
        }

        /// <summary>
        /// Must run after at least one HurtBox call, or reading the first entry fails.
        /// </summary>
        public void Finish(CharacterBody body, params (string, Transform)[] children)
        {
            var group = root.gameObject.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = hurtBoxes.ToArray();
            group.mainHurtBox = hurtBoxes[0];
            // The bullseye count is fixed at one, so only a single hurtbox is meant to be main.
            group.bullseyeCount = 1;
            // The index is a short to match the hurtbox index field.
            for (short i = 0; i < hurtBoxes.Count; i++)
            {
                hurtBoxes[i].hurtBoxGroup = group;
                hurtBoxes[i].indexInGroup = i;
            }

            root.gameObject.AddComponent<ChildLocator>().transformPairs =
                children.Select(c => new ChildLocator.NameTransformPair { name = c.Item1, transform = c.Item2 }).ToArray();

            var cm = root.gameObject.AddComponent<CharacterModel>();
            cm.body = body;
            cm.autoPopulateLightInfos = true;
            // Every part renderer is listed with its current material as the default.
            cm.baseRendererInfos = renderers.Select(r => new CharacterModel.RendererInfo
            {
                renderer = r,
                defaultMaterial = r.sharedMaterial,
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On
            }).ToArray();
        }
    }
}
