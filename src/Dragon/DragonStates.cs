using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TheEndMod.Dragon
{
    // The arrival roar. The DragonController hovers the body (or flies the entrance) meanwhile;
    // only death cuts it short.
    internal class DragonSpawn : BaseState
    {
        public static float duration = 2f;

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound("Play_magmaWorm_spawn_VO", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // The Body machine's main state. The DragonController flies the body and fires its skills,
    // so nothing here steers or reads input.
    internal class DragonMain : BaseState
    {
    }

    // Death throes: the rig flaps frantically and shakes while pale bursts pop around the body,
    // then a purple blast, and the server removes the body (the model goes with it: noCorpse).
    internal class DragonDeath : BaseState
    {
        public static float duration = 2.2f;
        public static float burstInterval = 0.3f;

        private float burstTimer;
        private bool exploded;

        private Vector3 Center
        {
            get { return characterBody ? characterBody.corePosition : transform.position; }
        }

        public override void OnEnter()
        {
            base.OnEnter();
            Transform model = GetModelTransform();
            DragonAnimator rig = model ? model.GetComponent<DragonAnimator>() : null;
            if (rig) rig.dying = true;
            Util.PlaySound("Play_magmaWorm_spawn_VO", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (exploded) return;

            // The first burst pops at once, then one every burstInterval at a random point
            // within 8 m of the body.
            burstTimer -= GetDeltaTime();
            if (burstTimer <= 0f)
            {
                burstTimer = burstInterval;
                Vector3 offset = new Vector3(UnityEngine.Random.Range(-8f, 8f), UnityEngine.Random.Range(-4f, 4f), UnityEngine.Random.Range(-8f, 8f));
                Effect(DragonAssets.DeathBurstEffect, Center + offset, 6f);
            }

            if (fixedAge >= duration)
            {
                exploded = true;
                Effect(DragonAssets.DeathExplosionEffect, Center, 30f);
                Util.PlaySound("Play_titanboss_death", gameObject);
                // Every peer plays the effects; the server's removal takes the body from all.
                if (NetworkServer.active) Destroy(gameObject);
            }
        }

        // Local effect on each peer, since every peer runs this state.
        private static void Effect(GameObject prefab, Vector3 at, float scale)
        {
            if (prefab) EffectManager.SpawnEffect(prefab, new EffectData { origin = at, scale = scale }, false);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
