using RoR2;
using UnityEngine;

namespace TheEndMod.Enderman
{
    /// <summary>
    /// Endermen do not animate much: they lean forward, the legs stride while it walks, both arms
    /// hang straight down, and during an attack both arms go straight up which is the whole tell.
    /// Sits on the model root.
    /// </summary>
    internal class EndermanAnimator : MonoBehaviour
    {
        public CharacterBody body;
        public Transform torso, head, skull, legL, legR, armL, armR;

        /// <summary>1 while an attack is telegraphing or in progress.</summary>
        public float attack;

        private Vector3 lastPos;
        private float phase, speedSmoothed, attackPose, angry, t;

        private void Start()
        {
            lastPos = transform.position;
            // drop the parent to the bottom of the body capsule
            var col = body ? body.GetComponent<CapsuleCollider>() : null;
            // The parent is moved again once the body is live, in case the capsule has changed
            // since the prefab was built.
            if (col && transform.parent)
                transform.parent.localPosition = new Vector3(0f, col.center.y - col.height * 0.5f, 0f);
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            // A zero frame time (as when paused) would divide by zero in the speed estimate.
            if (dt <= 0f) return;
            t += dt;

            // horizontal speed from actual movement so the legs stride along with sprinting
            var pos = transform.position;
            var delta = (pos - lastPos) / dt;
            lastPos = pos;
            float speed = new Vector2(delta.x, delta.z).magnitude;
            // A jump of over 40 units per second is read as a teleport and not as walking, so the
            // legs don't flail.
            if (speed > 40f) speed = 0f;                      // teleports
            speedSmoothed = Mathf.Lerp(speedSmoothed, speed, dt * 8f);

            // the legs hang straight down (no knee bend) and swing front/back like a clock pendulum
            phase += (speedSmoothed / 2.6f) * Mathf.PI * 2f * dt;
            float moveAmt = Mathf.Clamp01(speedSmoothed / 4f);
            float swing = Mathf.Sin(phase) * 22f * moveAmt;

            // attack: both arms rise straight up, then drop back quickly to hanging; torso leans back a touch
            attackPose = Mathf.MoveTowards(attackPose, attack, dt * (attack > attackPose ? 5f : 16f));
            // anger while in combat: torso and head jitter, the skull rises
            bool rage = body && !body.outOfCombat;
            angry = Mathf.MoveTowards(angry, rage ? 1f : 0f, dt * 2f);
            legL.localRotation = Quaternion.Euler(swing, 0f, 0f);
            legR.localRotation = Quaternion.Euler(-swing, 0f, 0f);
            // At full pose the arms turn through 125 degrees from hanging, close to straight up.
            float raise = attackPose * 125f;         // straight up
            armL.localRotation = Quaternion.Euler(-swing * 0.7f - raise, 0f, -3f - attackPose * 8f);
            armR.localRotation = Quaternion.Euler(swing * 0.7f - raise, 0f, 3f + attackPose * 8f);
            float jolt = angry * 1.6f;
            torso.localRotation = Quaternion.Euler(3f * moveAmt + attackPose * -8f + Random.Range(-jolt, jolt) * 0.4f,
                                                   0f, Mathf.Sin(phase) * 2f * moveAmt);
            head.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.9f) * 3f + Random.Range(-jolt, jolt),
                                                  Mathf.Sin(t * 0.6f) * 6f, 0f);
            // anger: the face (skull) shoots up from the head with the eyes in it
            skull.localPosition = new Vector3(0f, 1.5f + angry * 1.4f, 0f);
        }
    }
}
