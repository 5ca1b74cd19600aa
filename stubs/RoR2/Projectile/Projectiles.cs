// Stand-in for the game's projectiles: ProjectileManager fires a copy of a projectile prefab with
// its owner, team, damage and target; ProjectileController finds what the projectile touches
// (world-layer colliders by raycast along its path, enemy hurtboxes by overlap) and reports each
// impact once to its IProjectileImpactBehavior components; ProjectileSimple flies it straight
// (falling when its rigidbody uses gravity); ProjectileExplosion/ProjectileImpactExplosion blast
// and fire children; ProjectileDotZone hurts enemies in its collider over time.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Projectile
{
    public partial struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public GameObject target;
        public float damage;
        public float force;
        public bool crit;
        public DamageColorIndex damageColorIndex;

        private float speed;
        public bool useSpeedOverride;

        public float speedOverride
        {
            get => speed;
            set { speed = value; useSpeedOverride = true; }
        }
    }

    public partial class ProjectileManager
    {
        public static readonly ProjectileManager instance = new ProjectileManager();

        public void FireProjectile(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return;
            GameObject go = Object.Instantiate(info.projectilePrefab, info.position, info.rotation);
            ProjectileController controller = go.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.owner = info.owner;
                TeamComponent team = info.owner ? info.owner.GetComponent<TeamComponent>() : null;
                controller.teamIndex = team ? team.teamIndex : TeamIndex.None;
            }
            ProjectileDamage damage = go.GetComponent<ProjectileDamage>();
            if (damage)
            {
                damage.damage = info.damage;
                damage.force = info.force;
                damage.crit = info.crit;
                damage.damageColorIndex = info.damageColorIndex;
            }
            ProjectileSimple simple = go.GetComponent<ProjectileSimple>();
            if (simple && info.useSpeedOverride) simple.desiredForwardSpeed = info.speedOverride;
            ProjectileTargetComponent targetComponent = go.GetComponent<ProjectileTargetComponent>();
            if (targetComponent && info.target) targetComponent.target = info.target.transform;
            // Always instantiates and spawns the projectile right here. The game's manager does
            // this only on the server; a client instead sends the fire request to the server.
            UnityEngine.Networking.NetworkServer.Spawn(go);
        }
    }

    public partial struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact;
        public Vector3 estimatedImpactNormal;
    }

    public interface IProjectileImpactBehavior
    {
        void OnProjectileImpact(ProjectileImpactInfo impactInfo);
    }

    public partial class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public float procCoefficient = 1f;

        [System.NonSerialized]
        public GameObject owner;
        [System.NonSerialized]
        public TeamIndex teamIndex = TeamIndex.None;

        private Vector3 lastPosition;
        private GameObject ghost;
        private readonly HashSet<Collider> touched = new HashSet<Collider>();

        // The projectile's reach around its centre: its sphere collider, else half a unit.
        private float Radius
        {
            get
            {
                SphereCollider sphere = GetComponent<SphereCollider>();
                return sphere ? Mathf.Max(0.05f, sphere.radius * transform.lossyScale.x) : 0.5f;
            }
        }

        private void Start()
        {
            lastPosition = transform.position;
            if (ghostPrefab)
            {
                ghost = Instantiate(ghostPrefab, transform.position, transform.rotation);
                ProjectileGhostController follower = ghost.GetComponent<ProjectileGhostController>();
                if (follower) follower.authorityTransform = transform;
            }
        }

        private void OnDestroy()
        {
            if (ghost) Destroy(ghost);
        }

        /// <summary>
        /// This stub finds impacts by sweeping casts and overlaps along the path moved since the
        /// last physics step. The game's controller builds its impact info from Unity's collision
        /// and trigger callbacks on the projectile's own collider.
        /// </summary>
        private void FixedUpdate()
        {
            Vector3 now = transform.position;
            if (now != lastPosition && GetComponents<IProjectileImpactBehavior>().Length > 0) FindImpact(lastPosition, now);
            lastPosition = transform.position;
        }

        private void FindImpact(Vector3 from, Vector3 to)
        {
            float radius = Radius;
            Vector3 path = to - from;
            float length = path.magnitude;
            Vector3 dir = path / length;

            bool world = Physics.Raycast(from, dir, out RaycastHit wall, length + radius, LayerIndex.world.mask) && !touched.Contains(wall.collider);
            float reach = world ? wall.distance : length;

            // Enemy hurtboxes before the wall, looked for a radius at a time along the path.
            for (float s = 0f; ; s = Mathf.Min(s + radius, reach))
            {
                Vector3 p = from + dir * s;
                foreach (Collider c in Physics.OverlapSphere(p, radius, LayerIndex.entityPrecise.mask))
                {
                    if (touched.Contains(c) || !IsEnemyHurtBox(c)) continue;
                    Vector3 point = c.bounds.ClosestPoint(p);
                    Vector3 normal = p - point;
                    Report(c, point, normal.sqrMagnitude > 1e-6f ? normal.normalized : -dir);
                    return;
                }
                if (s >= reach) break;
            }
            if (world) Report(wall.collider, wall.point, wall.normal);
        }

        private bool IsEnemyHurtBox(Collider c)
        {
            HurtBox hurtBox = c.GetComponent<HurtBox>();
            HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
            if (!health || !health.alive || health.gameObject == owner) return false;
            CharacterBody body = health.body;
            return !body || !body.teamComponent || body.teamComponent.teamIndex != teamIndex;
        }

        private void Report(Collider c, Vector3 point, Vector3 normal)
        {
            touched.Add(c);
            var info = new ProjectileImpactInfo { collider = c, estimatedPointOfImpact = point, estimatedImpactNormal = normal };
            foreach (IProjectileImpactBehavior behaviour in GetComponents<IProjectileImpactBehavior>())
                behaviour.OnProjectileImpact(info);
        }
    }

    // The visual copy of a projectile: follows it and goes with it.
    public partial class ProjectileGhostController : MonoBehaviour
    {
        [System.NonSerialized]
        public Transform authorityTransform;

        private void LateUpdate()
        {
            if (!authorityTransform)
            {
                Destroy(gameObject);
                return;
            }
            transform.position = authorityTransform.position;
            transform.rotation = authorityTransform.rotation;
        }
    }

    public partial class ProjectileDamage : MonoBehaviour
    {
        [System.NonSerialized]
        public float damage;
        [System.NonSerialized]
        public float force;
        [System.NonSerialized]
        public bool crit;
        [System.NonSerialized]
        public DamageColorIndex damageColorIndex;
    }

    public partial class ProjectileTargetComponent : MonoBehaviour
    {
        [System.NonSerialized]
        public Transform target;
    }

    // A projectile's age, counted over the physics steps: once it reaches lifetime the projectile
    // is destroyed (and Expired says so).
    internal static class ProjectileAge
    {
        internal static bool Expired(MonoBehaviour projectile, ref float age, float lifetime)
        {
            age += Time.fixedDeltaTime;
            bool expired = age >= lifetime;
            if (expired) Object.Destroy(projectile.gameObject);
            return expired;
        }
    }

    // Flies along its forward at desiredForwardSpeed (kept to its turning forward each step when
    // updateAfterFiring, else launched once and falling when its rigidbody uses gravity); gone
    // after lifetime seconds.
    public partial class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 10f;
        public float lifetime = 5f;
        public bool updateAfterFiring;

        private Vector3 velocity;
        private float age;

        /// <summary>
        /// This stub moves the transform itself each physics step. The game's ProjectileSimple
        /// drives the projectile by setting its rigidbody's velocity instead.
        /// </summary>
        private void Start()
        {
            velocity = transform.forward * desiredForwardSpeed;
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (ProjectileAge.Expired(this, ref age, lifetime)) return;
            if (updateAfterFiring)
            {
                velocity = transform.forward * desiredForwardSpeed;
            }
            else
            {
                Rigidbody body = GetComponent<Rigidbody>();
                if (body && body.useGravity && !body.isKinematic) velocity += Physics.gravity * dt;
            }
            transform.position += velocity * dt;
        }
    }

    // Blasts where the projectile is (owner's team, the projectile's damage times the blast
    // coefficient), shows its effect, fires its children there and removes the projectile.
    public partial class ProjectileExplosion : MonoBehaviour
    {
        public float blastRadius = 1f;
        public float blastDamageCoefficient = 1f;
        public float blastProcCoefficient = 1f;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        public GameObject explosionEffect;
        public bool fireChildren;
        public GameObject childrenProjectilePrefab;
        public int childrenCount;
        public float childrenDamageCoefficient = 1f;
        /// <summary>
        /// Has no effect in this stub. In the game, setting it makes the explosion also inflict a
        /// damage-over-time effect on the bodies the blast hits.
        /// </summary>
        public bool applyDot;

        // How far below the blast a child that does not fly looks for the ground to lie on.
        private const float ChildGroundReach = 50f;

        private bool detonated;

        public void Detonate()
        {
            if (detonated) return;
            detonated = true;
            ProjectileController controller = GetComponent<ProjectileController>();
            ProjectileDamage damage = GetComponent<ProjectileDamage>();
            GameObject owner = controller ? controller.owner : null;
            TeamIndex team = controller ? controller.teamIndex : TeamIndex.None;
            float baseDamage = damage ? damage.damage : 0f;
            bool crit = damage && damage.crit;
            Vector3 at = transform.position;

            if (explosionEffect)
                EffectManager.SpawnEffect(explosionEffect, new EffectData { origin = at, scale = blastRadius }, true);
            if (blastRadius > 0f)
            {
                new BlastAttack
                {
                    attacker = owner,
                    inflictor = gameObject,
                    teamIndex = team,
                    baseDamage = baseDamage * blastDamageCoefficient,
                    baseForce = damage ? damage.force : 0f,
                    radius = blastRadius,
                    position = at,
                    falloffModel = falloffModel,
                    procCoefficient = (controller ? controller.procCoefficient : 1f) * blastProcCoefficient,
                    crit = crit,
                    damageColorIndex = damage ? damage.damageColorIndex : DamageColorIndex.Default,
                    attackerFiltering = AttackerFiltering.NeverHitSelf
                }.Fire();
            }
            if (fireChildren && childrenProjectilePrefab)
            {
                Vector3 childAt = at;
                if (!childrenProjectilePrefab.GetComponent<ProjectileSimple>()
                    && Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out RaycastHit ground, ChildGroundReach, LayerIndex.world.mask))
                    childAt = ground.point;
                for (int i = 0; i < childrenCount; i++)
                {
                    // Every child starts at the same point, facing the identity rotation. The
                    // game's explosion gives each child its own random direction within its
                    // angle-offset settings.
                    ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                    {
                        projectilePrefab = childrenProjectilePrefab,
                        position = childAt,
                        rotation = Quaternion.identity,
                        owner = owner,
                        damage = baseDamage * childrenDamageCoefficient,
                        force = damage ? damage.force : 0f,
                        crit = crit,
                        damageColorIndex = damage ? damage.damageColorIndex : DamageColorIndex.Default
                    });
                }
            }
            Destroy(gameObject);
        }
    }

    // Detonates where it hits (an enemy when destroyOnEnemy, the world when destroyOnWorld; else it
    // stops there) or when its lifetime runs out.
    public partial class ProjectileImpactExplosion : ProjectileExplosion, IProjectileImpactBehavior
    {
        public GameObject impactEffect;
        public float lifetime = 10f;
        public bool destroyOnEnemy = true;
        public bool destroyOnWorld = true;

        private float age;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= lifetime) Detonate();
        }

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            bool enemy = impactInfo.collider && impactInfo.collider.GetComponent<HurtBox>();
            transform.position = impactInfo.estimatedPointOfImpact;
            if (impactEffect)
                EffectManager.SpawnEffect(impactEffect, new EffectData
                {
                    origin = impactInfo.estimatedPointOfImpact,
                    rotation = Util.QuaternionSafeLookRotation(impactInfo.estimatedImpactNormal)
                }, true);
            if (enemy ? destroyOnEnemy : destroyOnWorld)
            {
                Detonate();
                return;
            }
            ProjectileSimple flight = GetComponent<ProjectileSimple>();
            if (flight) flight.enabled = false;
        }
    }

    // A lingering zone: every 1/fireFrequency seconds it hurts each enemy whose hurtbox meets its
    // colliders, each enemy at most once per 1/resetFrequency seconds; gone after lifetime.
    public partial class ProjectileDotZone : MonoBehaviour
    {
        public float lifetime = 5f;
        public float damageCoefficient = 1f;
        public float fireFrequency = 5f;
        public float resetFrequency = 1f;
        public float overlapProcCoefficient = 1f;

        private float age;
        private float fireTimer;
        private float resetTimer;
        private readonly HashSet<HealthComponent> hit = new HashSet<HealthComponent>();

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (ProjectileAge.Expired(this, ref age, lifetime)) return;
            resetTimer -= dt;
            if (resetTimer <= 0f)
            {
                resetTimer = 1f / resetFrequency;
                hit.Clear();
            }
            fireTimer -= dt;
            if (fireTimer <= 0f)
            {
                fireTimer = 1f / fireFrequency;
                Fire();
            }
        }

        /// <summary>
        /// This stub treats the combined bounds of the zone's colliders as the damage area. The
        /// game's zone hits through an overlap attack over the hitbox group on the projectile.
        /// </summary>
        private void Fire()
        {
            // The zone is the space its colliders fill together.
            Collider[] parts = GetComponents<Collider>();
            if (parts.Length == 0) return;
            Bounds area = parts[0].bounds;
            for (int i = 1; i < parts.Length; i++) area.Encapsulate(parts[i].bounds);
            ProjectileController controller = GetComponent<ProjectileController>();
            ProjectileDamage damage = GetComponent<ProjectileDamage>();
            GameObject owner = controller ? controller.owner : null;
            TeamIndex team = controller ? controller.teamIndex : TeamIndex.None;
            foreach (Collider c in Physics.OverlapSphere(area.center, area.extents.magnitude, LayerIndex.entityPrecise.mask))
            {
                HurtBox hurtBox = c.GetComponent<HurtBox>();
                HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
                if (!health || !health.alive || hit.Contains(health) || !area.Intersects(c.bounds)) continue;
                if (health.body && health.body.teamComponent && health.body.teamComponent.teamIndex == team) continue;
                hit.Add(health);
                var info = new DamageInfo
                {
                    attacker = owner,
                    inflictor = gameObject,
                    damage = (damage ? damage.damage : 0f) * damageCoefficient,
                    crit = damage && damage.crit,
                    position = c.bounds.center,
                    procCoefficient = overlapProcCoefficient,
                    damageColorIndex = damage ? damage.damageColorIndex : DamageColorIndex.Default
                };
                health.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
                GlobalEventManager.instance.OnHitAll(info, health.gameObject);
            }
        }
    }
}
