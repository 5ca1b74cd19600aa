// Stand-in for the game's character motion: InputBankTest (what the player or the AI asks for:
// aim, walk, buttons), CharacterDirection (the yaw the model faces, turned toward the walk),
// CharacterMotor (velocity, walking, gravity, ground found by a down raycast on the world layer)
// and Trajectory (launch speeds for arcs).
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    public partial class InputBankTest : MonoBehaviour
    {
        // A button as seen on this physics step and the one before.
        public partial struct ButtonState
        {
            public bool down;
            public bool wasDown;

            public bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
            }
        }

        private Vector3 aim = Vector3.forward;
        private CharacterBody body;

        public Vector3 moveVector;
        public ButtonState skill1;
        public ButtonState skill2;
        public ButtonState skill3;
        public ButtonState skill4;
        public ButtonState jump;

        public Vector3 aimDirection
        {
            get => aim;
            set => aim = value.sqrMagnitude > 0f ? value.normalized : aim;
        }

        public Vector3 aimOrigin => body ? body.aimOrigin : transform.position;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            aim = transform.forward;
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    // The body's root never turns: its yaw is kept here and put on targetTransform (the model
    // base), turning toward moveVector at turnSpeed degrees a second.
    public partial class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Animator modelAnimator;
        public float turnSpeed = 360f;

        [System.NonSerialized]
        public Vector3 moveVector;

        private float yaw;

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude < 1e-6f) return;
                yaw = Quaternion.LookRotation(value).eulerAngles.y;
                Apply();
            }
        }

        private void Awake()
        {
            yaw = transform.eulerAngles.y;
        }

        private void Start()
        {
            Apply();
        }

        private void FixedUpdate()
        {
            Vector3 flat = new Vector3(moveVector.x, 0f, moveVector.z);
            if (flat.sqrMagnitude < 1e-4f) return;
            float want = Quaternion.LookRotation(flat).eulerAngles.y;
            yaw = Mathf.MoveTowardsAngle(yaw, want, turnSpeed * Time.fixedDeltaTime);
            Apply();
        }

        private void Apply()
        {
            if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }
    }

    // Moves its body each physics step: walks toward moveDirection at the body's move speed (with
    // a quarter of its acceleration in the air, none while air control is off), falls under
    // gravity, and stands on the world-layer ground found straight below its feet.
    public partial class CharacterMotor : MonoBehaviour
    {
        public KinematicCharacterMotor Motor;
        public float mass = 100f;
        public float airControl = 0.25f;
        public bool useGravity = true;

        [System.NonSerialized]
        public Vector3 velocity;
        [System.NonSerialized]
        public Vector3 moveDirection;
        [System.NonSerialized]
        public float walkSpeedPenaltyCoefficient = 1f;
        [System.NonSerialized]
        public bool disableAirControlUntilCollision;

        public bool isGrounded { get; private set; }
        public bool isFlying => !useGravity;

        // The least height above the feet the ground is looked for from, and how far below them
        // a grounded body still sticks to it.
        private const float StepHeight = 0.5f;
        private const float GroundSnap = 0.5f;

        private CharacterBody body;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            if (!Motor) Motor = GetComponent<KinematicCharacterMotor>();
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            Walk(dt);
            if (useGravity && !isGrounded) velocity += Physics.gravity * dt;

            float footOffset = Motor ? Motor.FootOffset : 0f;
            Vector3 from = transform.position;
            Vector3 to = from + velocity * dt;

            bool canLand = velocity.y <= 0f && (!Motor || !Motor.MustUnground);
            bool landed = false;
            if (canLand)
            {
                float oldFoot = from.y + footOffset;
                float newFoot = to.y + footOffset;
                // From the body's middle (or a step up, for a flat body), so a foot a little
                // below the surface still finds it.
                float top = Mathf.Max(oldFoot, newFoot) + Mathf.Max(StepHeight, -footOffset);
                float reach = top - newFoot + (isGrounded ? GroundSnap : 0f);
                if (Physics.Raycast(new Vector3(to.x, top, to.z), Vector3.down, out RaycastHit hit, reach, LayerIndex.world.mask))
                {
                    to.y = hit.point.y - footOffset;
                    velocity.y = 0f;
                    landed = true;
                    if (!isGrounded) disableAirControlUntilCollision = false;
                }
            }
            isGrounded = landed;
            transform.position = to;
        }

        private void Walk(float dt)
        {
            Vector3 wish = new Vector3(moveDirection.x, 0f, moveDirection.z);
            if (wish.sqrMagnitude > 1f) wish.Normalize();
            wish *= (body ? body.moveSpeed : 0f) * walkSpeedPenaltyCoefficient;
            float accel = body ? body.acceleration : 0f;
            if (!isGrounded) accel = disableAirControlUntilCollision ? 0f : accel * airControl;
            Vector3 flat = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), wish, accel * dt);
            velocity.x = flat.x;
            velocity.z = flat.z;
        }
    }

    public static partial class Trajectory
    {
        // The upward speed that puts a body destinationYOffset higher after timeToTarget seconds
        // under gravity (negative: a downward pull).
        public static float CalculateInitialYSpeed(float timeToTarget, float destinationYOffset, float gravity)
        {
            return (destinationYOffset - 0.5f * gravity * timeToTarget * timeToTarget) / timeToTarget;
        }
    }
}
