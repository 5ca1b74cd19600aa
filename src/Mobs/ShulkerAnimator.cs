using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace TheEndMod.Mobs
{
    // The lid lifts off and the head rises out of it while the Fire state is open.
    internal class ShulkerAnimator : MonoBehaviour
    {
        public CharacterBody body;
        public Transform lid, head;
        private float open, peek, rise;
        private EntityStateMachine weapon;

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            // Skips paused frames, so none of the eased values jump.
            if (dt <= 0f) return;
            // The state machine is looked up again until it is found, because it may not exist on
            // the first frame.
            if (!weapon && body) weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
            float target = weapon && weapon.state is ShulkerFire fire ? fire.Openness : 0f;
            // Every few seconds it may crack its lid on a fake-out.
            peekTimer -= dt;
            if (peekTimer <= 0f) { peekTimer = UnityEngine.Random.Range(2.5f, 6f); peek = UnityEngine.Random.value < 0.5f ? 0.25f : 0f; }
            target = Mathf.Max(target, peek);
            // Eases at 4 per second, so fully opening or closing takes 0.25s.
            open = Mathf.MoveTowards(open, target, dt * 4f);
            // The lid lifts straight up and twists as it opens.
            lid.localPosition = new Vector3(0f, 8f + open * 9f, 0f);
            lid.localRotation = Quaternion.Euler(0f, open * 30f, 0f);
            head.localPosition = new Vector3(0f, 4f + open * 7f, 0f);
            if (body && body.inputBank)
            {
                Vector3 f = body.inputBank.aimDirection; f.y = 0f;
                if (f.sqrMagnitude > 0.01f) head.rotation = Quaternion.Slerp(head.rotation, Quaternion.LookRotation(f), dt * 6f);
            }
            // It rises into place once after spawning.
            rise = Mathf.MoveTowards(rise, 1f, dt * 1.6f);
            // Begins 16 model pixels below its place (about 1.76 units) and rises over about 0.6s.
            transform.localPosition = new Vector3(0f, (rise - 1f) * 16f * Shulker.PixelScale, 0f);
        }

        private float peekTimer = 2f;
    }
}
