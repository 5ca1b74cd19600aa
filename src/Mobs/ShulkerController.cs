/*
 * Runs on the server. Each fixed tick sets one SmallArmorBoost stack, or none while a ShulkerFire
 * state reports openness above 0.3. When hit at half health or below, it has a 35% chance of
 * teleporting 8–22 units away, at most once every 7 s.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace TheEndMod.Mobs
{
    // Armoured while its shell is closed; below half health it sometimes blinks to other ground nearby.
    internal class ShulkerController : MonoBehaviour, IOnTakeDamageServerReceiver
    {
        private CharacterBody body;
        private EntityStateMachine weapon;
        private float nextTeleport;

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body || !body.healthComponent.alive) return;
            // A missing Weapon machine counts as closed and gives the armour.
            int want = (weapon && weapon.state is ShulkerFire fire && fire.Openness > 0.3f) ? 0 : 1;
            if (body.GetBuffCount(RoR2Content.Buffs.SmallArmorBoost) != want) body.SetBuffCount(RoR2Content.Buffs.SmallArmorBoost.buffIndex, want);
        }

        public void OnTakeDamageServer(DamageReport report)
        {
            HealthComponent h = report.victim;
            if (!h || !h.alive || h.combinedHealthFraction > 0.5f || Time.fixedTime < nextTeleport || Random.value > 0.35f) return;
            // The cooldown starts before the ground search, so a failed search still waits 7 s.
            nextTeleport = Time.fixedTime + 7f;
            Vector3 to;
            if (!EndSpawner.FindGround(body.footPosition, 8f, 22f, out to)) return;
            EndSpawner.Poof(body.corePosition, 2f);
            TeleportHelper.TeleportBody(body, to);
            EndSpawner.Poof(to + Vector3.up, 2f);
            RoR2.Util.PlaySound("Play_item_proc_slug_hide", gameObject);
        }
    }
}
