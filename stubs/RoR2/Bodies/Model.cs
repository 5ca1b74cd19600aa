// Stand-in for the game's body model parts: ModelLocator (where a body's model and model base
// are), CharacterModel (its renderers, shown while the model is visible), HurtBox and HurtBoxGroup
// (the colliders hits land on, switched off while deactivated), ChildLocator (named points on the
// model), and the body components that only hold settings here: CameraTargetParams, SfxLocator,
// CharacterEmoteDefinitions, NetworkedBodyAttachment, AimAnimator, AssignTeamFilterToProjectile
// and CharacterNetworkTransform.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace RoR2
{
    public partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
        public bool autoUpdateModelTransform = true;
        public bool dontDetatchFromParent;
        public bool noCorpse;
        public bool normalizeToFloor;
    }

    public enum VisibilityLevel
    {
        Invisible,
        Visible
    }

    public partial class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public partial struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public AssetReferenceT<Material> defaultMaterialAddress;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public bool hideOnDeath;
        }

        [Serializable]
        public partial struct LightInfo
        {
            public Light light;
            public Color defaultColor;
        }

        public CharacterBody body;
        public bool autoPopulateLightInfos;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        // Objects shown and hidden with the model.
        public List<Transform> customGameObjectActivationTransforms = new List<Transform>();

        // Raised by whatever hides the body (a blink, a cloak) and lowered when it ends.
        [NonSerialized]
        public int invisibilityCount;
        // Set when the renderer list changed, so it is applied again on the next frame.
        [NonSerialized]
        public bool forceUpdate;

        public VisibilityLevel visibility { get; private set; } = VisibilityLevel.Visible;

        private bool shown = true;

        private void LateUpdate()
        {
            visibility = invisibilityCount > 0 ? VisibilityLevel.Invisible : VisibilityLevel.Visible;
            bool show = visibility == VisibilityLevel.Visible;
            if (show == shown && !forceUpdate) return;
            shown = show;
            forceUpdate = false;
            foreach (RendererInfo info in baseRendererInfos ?? new RendererInfo[0])
                if (info.renderer) info.renderer.enabled = show;
            foreach (Transform t in customGameObjectActivationTransforms)
                if (t) t.gameObject.SetActive(show);
        }
    }

    public partial class HurtBox : MonoBehaviour
    {
        public enum DamageModifier
        {
            Normal
        }

        public HealthComponent healthComponent;
        public bool isBullseye;
        public bool isSniperTarget;
        public DamageModifier damageModifier;
        public HurtBoxGroup hurtBoxGroup;
        public short indexInGroup = -1;

        public Collider collider => GetComponent<Collider>();
    }

    public partial class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;

        private int deactivators;

        // While above zero the group's hurtboxes are switched off, so nothing can hit them.
        public int hurtBoxesDeactivatorCounter
        {
            get => deactivators;
            set
            {
                bool wasOn = deactivators <= 0;
                deactivators = value;
                bool on = deactivators <= 0;
                if (wasOn == on) return;
                foreach (HurtBox hurtBox in hurtBoxes)
                    if (hurtBox) hurtBox.gameObject.SetActive(on);
            }
        }
    }

    public partial class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public partial struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public NameTransformPair[] transformPairs = new NameTransformPair[0];

        public Transform FindChild(string childName)
        {
            foreach (NameTransformPair pair in transformPairs)
                if (pair.name == childName) return pair.transform;
            return null;
        }
    }

    // How cameras that follow this body frame it.
    public partial class CameraTargetParams : MonoBehaviour
    {
    }

    // The body's own sounds (the host has no audio, so they are only named).
    public partial class SfxLocator : MonoBehaviour
    {
    }

    // The emotes a player body can play.
    public partial class CharacterEmoteDefinitions : MonoBehaviour
    {
    }

    // Something that rides along on a body.
    public partial class NetworkedBodyAttachment : MonoBehaviour
    {
    }

    // Turns the model toward the aim (the stand-in's models have no animator to turn).
    public partial class AimAnimator : MonoBehaviour
    {
    }

    // Gives the body's projectiles the body's team (the stand-in's ProjectileManager does that).
    public partial class AssignTeamFilterToProjectile : MonoBehaviour
    {
    }

    // Sends the body's position to other peers (one host here, so nothing to send).
    public partial class CharacterNetworkTransform : MonoBehaviour
    {
    }
}
