// Stand-in for the game's helpers: Util (sounds through Wwise, percent rolls, a look rotation that
// accepts a zero vector, network objects by id), TeleportHelper (puts a body's feet on a point)
// and LayerIndex (the physics layers: world geometry, body capsules, hurtboxes, projectiles).
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static partial class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            return string.IsNullOrEmpty(soundString) ? 0u : AkSoundEngine.PostEvent(soundString, gameObject);
        }

        // True percentChance times in a hundred. Luck would come from the master's items; the
        // host's luck items are not in the stand-in.
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster)
        {
            if (percentChance <= 0f) return false;
            return Random.value * 100f < percentChance;
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
        {
            return forward.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(forward) : Quaternion.identity;
        }

        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId)
        {
            return NetworkServer.FindLocalObject(networkInstanceId);
        }
    }

    public static partial class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition)
        {
            TeleportBody(body, targetFootPosition, true);
        }

        // Moves the body so its feet stand on targetFootPosition; it arrives at rest.
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle)
        {
            if (!body) return;
            body.transform.position += targetFootPosition - body.footPosition;
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
        }
    }

    public partial struct LayerIndex
    {
        public int intVal;

        public int mask => 1 << intVal;

        public static readonly LayerIndex body = new LayerIndex { intVal = 8 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 9 };
        public static readonly LayerIndex projectile = new LayerIndex { intVal = 10 };
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
    }
}
