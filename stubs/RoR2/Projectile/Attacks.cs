// Stand-in for the game's area attacks and searches: BlastAttack hurts every body of another team
// whose hurtbox lies in its sphere (once each, damage and push by falloff), BullseyeSearch lists the
// main hurtboxes of living bodies of the asked teams by distance, angle and line of sight.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum AttackerFiltering
    {
        Default,
        NeverHitSelf
    }

    public partial class BlastAttack
    {
        public enum FalloffModel
        {
            None,
            Linear,
            SweetSpot
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public float radius;
        public Vector3 position;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public float procCoefficient = 1f;
        public bool crit;
        public DamageType damageType;
        public DamageColorIndex damageColorIndex;
        public AttackerFiltering attackerFiltering;
        public EffectIndex impactEffect = EffectIndex.Invalid;

        // Share of the damage and push at a distance: None is whole everywhere, Linear fades to
        // nothing at the edge, SweetSpot is whole in the inner half and a quarter beyond.
        private float Falloff(float distance)
        {
            float t = radius > 0f ? distance / radius : 0f;
            switch (falloffModel)
            {
                case FalloffModel.Linear: return Mathf.Clamp01(1f - t);
                case FalloffModel.SweetSpot: return t <= 0.5f ? 1f : 0.25f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Returns nothing in this stub, unlike the game's BlastAttack.Fire, which returns a result
        /// that records the hits it made.
        /// </summary>
        public void Fire()
        {
            // The nearest hurtbox of each body in range.
            var nearest = new Dictionary<HealthComponent, (HurtBox box, Vector3 point, float distance)>();
            foreach (Collider c in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask))
            {
                HurtBox hurtBox = c.GetComponent<HurtBox>();
                HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
                if (!health || !health.alive) continue;
                if (attackerFiltering == AttackerFiltering.NeverHitSelf && attacker && health.gameObject == attacker) continue;
                if (health.body && health.body.teamComponent && health.body.teamComponent.teamIndex == teamIndex) continue;
                Vector3 point = c.bounds.ClosestPoint(position);
                float distance = Vector3.Distance(point, position);
                if (distance > radius) continue;
                if (!nearest.TryGetValue(health, out var seen) || distance < seen.distance) nearest[health] = (hurtBox, point, distance);
            }

            foreach (var pair in nearest)
            {
                HealthComponent health = pair.Key;
                float share = Falloff(pair.Value.distance);
                Vector3 away = pair.Value.point - position;
                away = away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.up;
                var info = new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage * share,
                    crit = crit,
                    position = pair.Value.point,
                    force = away * baseForce * share + bonusForce,
                    procCoefficient = procCoefficient,
                    damageType = damageType,
                    damageColorIndex = damageColorIndex
                };
                health.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
                GlobalEventManager.instance.OnHitAll(info, health.gameObject);
                if (impactEffect != EffectIndex.Invalid)
                    EffectManager.SpawnEffect(impactEffect, new EffectData { origin = pair.Value.point }, true);
            }
        }
    }

    public partial class BullseyeSearch
    {
        public enum SortMode
        {
            Distance,
            Angle
        }

        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float minDistanceFilter;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float maxAngleFilter = 180f;
        public TeamMask teamMaskFilter;
        public bool filterByLoS = true;
        public bool filterByDistinctEntity;
        public SortMode sortMode = SortMode.Distance;

        private List<HurtBox> candidates = new List<HurtBox>();

        // Looks again at every main hurtbox now in the scene.
        public void RefreshCandidates()
        {
            var found = new List<(HurtBox box, float distance, float angle)>();
            var seen = new HashSet<HealthComponent>();
            bool aimed = searchDirection.sqrMagnitude > 1e-6f && maxAngleFilter < 180f;
            foreach (HurtBox hurtBox in Object.FindObjectsOfType<HurtBox>())
            {
                if (!hurtBox.isBullseye || (hurtBox.collider && !hurtBox.collider.enabled)) continue;
                HealthComponent health = hurtBox.healthComponent;
                if (!health || !health.alive || !health.body || !health.body.teamComponent) continue;
                if (!teamMaskFilter.HasTeam(health.body.teamComponent.teamIndex)) continue;
                Vector3 to = hurtBox.transform.position - searchOrigin;
                float distance = to.magnitude;
                if (distance < minDistanceFilter || distance > maxDistanceFilter) continue;
                float angle = searchDirection.sqrMagnitude > 1e-6f ? Vector3.Angle(searchDirection, to) : 0f;
                if (aimed && angle > maxAngleFilter) continue;
                if (filterByLoS && distance > 0f && Physics.Raycast(searchOrigin, to / distance, distance, LayerIndex.world.mask)) continue;
                if (filterByDistinctEntity && !seen.Add(health)) continue;
                found.Add((hurtBox, distance, angle));
            }
            if (sortMode == SortMode.Distance) found = found.OrderBy(f => f.distance).ToList();
            else if (sortMode == SortMode.Angle) found = found.OrderBy(f => f.angle).ToList();
            candidates = found.Select(f => f.box).ToList();
        }

        public IEnumerable<HurtBox> GetResults() => candidates;
    }
}
