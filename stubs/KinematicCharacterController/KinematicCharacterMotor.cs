// Stand-in for the kinematic character controller's motor: the body's capsule and a short time
// in which the body may not stick to the ground (read by CharacterMotor).
using UnityEngine;

namespace KinematicCharacterController
{
    public partial class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;

        private float ungroundTime;

        private CapsuleCollider capsule => Capsule ? Capsule : (Capsule = GetComponent<CapsuleCollider>());

        // Height of the capsule's bottom over the body's origin (0 without a capsule).
        public float FootOffset => capsule ? capsule.center.y - capsule.height * 0.5f : 0f;

        public bool MustUnground => ungroundTime > 0f;

        public void SetCapsuleDimensions(float radius, float height, float yOffset)
        {
            CapsuleCollider c = capsule;
            if (!c) return;
            c.radius = radius;
            c.height = height;
            c.center = new Vector3(0f, yOffset, 0f);
        }

        public void ForceUnground(float time = 0.1f)
        {
            ungroundTime = Mathf.Max(ungroundTime, time);
        }

        private void FixedUpdate()
        {
            if (ungroundTime > 0f) ungroundTime -= Time.fixedDeltaTime;
        }
    }
}
