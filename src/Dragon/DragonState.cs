using EntityStates;
using RoR2;
using UnityEngine;

namespace TheEndMod.Dragon
{
    // Base of the dragon's attack states: the body's DragonController, the model's mouth and rig,
    // and the helpers the attacks share to aim at the ground, place effects at the mouth and pose
    // the rig.
    internal abstract class DragonState : BaseState
    {
        protected DragonController controller;
        private DragonAnimator rig;
        private Transform mouth;

        public override void OnEnter()
        {
            base.OnEnter();
            controller = gameObject.GetComponent<DragonController>();
            Transform model = GetModelTransform();
            rig = model ? model.GetComponent<DragonAnimator>() : null;
            ChildLocator locator = model ? model.GetComponent<ChildLocator>() : null;
            mouth = locator ? locator.FindChild("Mouth") : null;
        }

        /// <summary>The model's "Mouth" child, or the body itself when the model has none.</summary>
        protected Transform Mouth
        {
            get { return mouth ? mouth : transform; }
        }

        /// <summary>The body's forward flattened onto the ground plane, unit length; world
        /// forward when the body points straight up or down.</summary>
        protected Vector3 FlatForward
        {
            get
            {
                Vector3 forward = transform.forward;
                forward.y = 0f;
                return forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
            }
        }

        /// <summary>The first world surface straight below point within maxDistance, or null.</summary>
        protected Vector3? GroundBelow(Vector3 point, float maxDistance)
        {
            if (Physics.Raycast(point, Vector3.down, out RaycastHit hit, maxDistance, LayerIndex.world.mask))
                return hit.point;
            return null;
        }

        /// <summary>
        /// A local copy of prefab at the mouth, facing its way, at world scale; parented to the
        /// mouth when attach (it keeps its world scale), destroyed after duration when that is
        /// above zero. A null prefab gives null.
        /// </summary>
        protected GameObject MouthEffect(GameObject prefab, float scale, float duration, bool attach)
        {
            if (!prefab) return null;
            Transform at = Mouth;
            GameObject effect = Object.Instantiate(prefab, at.position, at.rotation);
            effect.transform.localScale = Vector3.one * scale;
            if (attach) effect.transform.SetParent(at, true);
            if (duration > 0f) Object.Destroy(effect, duration);
            return effect;
        }

        /// <summary>Sets the rig's attack pose, its charge 0..1 and its strength.</summary>
        protected void Pose(DragonAnimator.AttackPose pose, float charge, float scale)
        {
            if (!rig) return;
            rig.attackPose = pose;
            rig.attackCharge = charge;
            rig.attackPoseScale = scale;
        }

        /// <summary>Sets how far the rig opens its jaw, 0..1.</summary>
        protected void Jaw(float open)
        {
            if (rig) rig.jawOpenTarget = open;
        }
    }
}
