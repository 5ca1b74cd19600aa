/*
 * Flies a boss character on the server by moving its rigidbody directly each physics step, with a
 * mode value and a per-mode timer deciding what it does next; the mode is the only state sent to
 * clients. FixedUpdate runs a small state machine: entrance path, spawn hover, circling, strafing
 * dives that ram, climbs, landing on the perch and resting there. Each flying mode funnels into
 * Steer, which turns the heading at a capped rate, eases the speed and keeps a floor altitude.
 * Attacks go through the body's skill locator and are held back while the Weapon state machine is
 * busy. The static dev class and its capture component set two static flags on the controller,
 * force modes or attack states, and write camera renders and status lines to disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates;
using RoR2;
using TheEndMod.Awakening;
using UnityEngine;
using UnityEngine.Networking;

namespace TheEndMod.Dragon
{
    // The Ender dragon's mind. It has a character body, health and a skill locator, so players can hit it
    // with everything and it attacks through its own skills.
    //
    // Movement: velocity is a unit heading times a speed float, turns are capped in deg/s and goals are
    // points in space. The rigidbody never simulates - every frame it gets MovePosition()/MoveRotation():
    // the boss is authored, not physics-driven. The model leans into the flight.
    internal class DragonController : NetworkBehaviour
    {
        /// <summary>
        /// Byte-backed because OnSerialize and OnDeserialize carry it as a single byte.
        /// </summary>
        public enum Mode : byte
        {
            Spawning,
            Circling,
            Strafing,
            Climbing,
            Landing,
            Perched,
            Dead,
            Entrance   // the awakening cut scene flies it in on a curve
        }

        /// <summary>
        /// Changed only through SetMode or OnDeserialize; SetMode flags the object dirty so the new
        /// value reaches clients.
        /// </summary>
        public Mode mode { get; private set; } = Mode.Spawning;
        public Vector3 center;          // the island around/above which it flies
        public Vector3 perchPoint;       // the central pillar's top
        public CharacterBody body { get; private set; }
        public HealthComponent targetHealth { get; private set; }

        private const float CircleSpeed = 24f;
        private const float DiveSpeed = 46f;
        private const float ClimbSpeed = 30f;
        private const float PerchHeightOffset = 6.6f;  // model origin above the tip: rest tucked onto the crown
        private const float PerchTurnRate = 45f;        // only so it slowly faces the target while resting
        /// <summary>
        /// Defaults for arenas other than the island; Start replaces the radius with three quarters
        /// of the island radius there. The altitude is added to center.y, not to world zero.
        /// </summary>
        private float circleRadius = 75f;
        private float circleAltitude = 58f;
        /// <summary>
        /// Either 1 or -1; ChooseNextManoeuvre flips the sign to reverse the orbit.
        /// </summary>
        private float orbitDir = 1f;
        private float minAltitude;
        private Rigidbody rigid;
        private Vector3 velocity;
        private float speed;
        /// <summary>
        /// modeTimer counts up from zero after each SetMode; modeDuration is the limit each mode
        /// checks. In Landing a duration of zero marks the approach phase, not an expired timer.
        /// </summary>
        private float modeTimer, modeDuration;
        /// <summary>
        /// Combined health when the rest began, compared each step to see how much damage the perch
        /// has taken.
        /// </summary>
        private float perchHealthAtStart;

        // Dev: keep flying and resting as usual but stop committing attacks.
        public static bool devHoldAttacks;

        // Dev: stay planted on the perch instead of lifting off.
        public static bool devStayPerched;
        /// <summary>
        /// Where the landing descent began, the start of its interpolation.
        /// </summary>
        private Vector3 landStart;
        /// <summary>
        /// Counts down so the ram overlap test runs at most every 0.1 s.
        /// </summary>
        private float rammingTick;
        /// <summary>
        /// A positive value replaces PerchTurnRate while perched; zero or negative leaves the
        /// constant in use.
        /// </summary>
        [System.NonSerialized]
        public float turnRateOverride = -1f;
        /// <summary>
        /// Bodies already hit in the current dive; cleared when the dive ends so the next dive can
        /// hit them again.
        /// </summary>
        private readonly HashSet<HealthComponent> rammed = new HashSet<HealthComponent>();

        /// <summary>
        /// Falls back to the island center when there is no living target, so facing and distance
        /// checks still have a point.
        /// </summary>
        public Vector3 TargetPosition
        {
            get
            {
                if (!targetHealth) return center;
                return targetHealth.body.corePosition;
            }
        }

        /// <summary>
        /// Caches components that every later step uses; the rigidbody is the only path for
        /// movement and rotation.
        /// </summary>
        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            rigid = GetComponent<Rigidbody>();
        }

        /// <summary>
        /// Sets center, perch and floor altitude before the first FixedUpdate and makes sure a
        /// crystal-healing component exists.
        /// </summary>
        private void Start()
        {
            // In the End Island arena the island's own points are the altitude reference.
            bool onIsland = false;
            if (EndIsland.root)
            {
                var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                if (scene.name == "space")
                {
                    center = EndIsland.Origin;
                    perchPoint = EndIsland.PerchPoint;
                    circleRadius = EndIsland.IslandRadius * 0.75f;
                    onIsland = true;
                }
            }

            if (!onIsland)
            {
                // Elsewhere: find the actual ground below so the perch sits on it.
                Vector3 origin = transform.position;
                // Casts up to 500 m straight down against world geometry; with no hit the center
                // is put 40 m below the spawn point.
                center = Physics.Raycast(origin, Vector3.down, out RaycastHit floor, 500f, LayerIndex.world.mask)
                    ? floor.point
                    : origin - Vector3.up * 40f;
                perchPoint = center;
            }
            // Flight keeps at least 5 m above the center; only landing and dives may go lower.
            minAltitude = center.y + 5f;
            // Hands this body to EndCrystalHealing through its static field; a new object carrying
            // that component is created if none is found in the scene.
            EndCrystalHealing.dragonBody = body;

            if (!FindObjectOfType<EndCrystalHealing>())
            {
                var act = new GameObject("EndCrystalHealing");
                act.AddComponent<EndCrystalHealing>();
            }
            // Only initialises when no other mode has been set; if BeginEntrance ran first, the
            // mode is Entrance and its dive velocity is kept.
            if (mode == Mode.Spawning)
            {
                velocity = transform.forward * CircleSpeed;
                speed = CircleSpeed;
                modeTimer = 0f;
                modeDuration = 3.5f;
            }
        }

        // The awakening cut scene owns this for a while: it is flown along the entrance curve instead of
        // letting the AI fly its own way in.
        private Vector3[] entrancePath;    // awakening cut scene only
        /// <summary>
        /// Set to -1 by default, so no waypoint matches and no cue plays unless a valid index is
        /// passed.
        /// </summary>
        private int entrancePass = -1;     // which point is pass #1 (the dive), when it exists
        private int entranceIndex;

        /// <summary>
        /// Needs a non-empty path because the first point sets the initial heading. The entrance
        /// gives up after 20 s even if points remain.
        /// </summary>
        public void BeginEntrance(Vector3[] path, int passIndex)
        {
            entrancePath = path;
            entranceIndex = 0;
            entrancePass = passIndex;
            velocity = (path[0] - transform.position).normalized * DiveSpeed;
            speed = DiveSpeed;
            SetMode(Mode.Entrance, 20f);
        }

        /// <summary>
        /// Resets the timer on every call, even when the mode is unchanged, but marks the object
        /// dirty only on a real change.
        /// </summary>
        private void SetMode(Mode m, float duration = 0f)
        {
            if (mode != m) SetDirtyBit(1u);
            mode = m;
            modeTimer = 0f;
            modeDuration = duration;
        }

        /// <summary>
        /// Runs only on the server; clients receive just the mode. A dead dragon switches to Dead
        /// once and then stops moving entirely.
        /// </summary>
        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body) return;
            if (!body.healthComponent.alive)
            {
                if (mode != Mode.Dead) SetMode(Mode.Dead);
                return;
            }

            float dt = Time.fixedDeltaTime;
            modeTimer += dt;
            // Scales flight speed with the body's movement buffs: moveSpeed 15 over base 10 gives
            // 1.5, and 30 over 10 is clamped to 1.6. The Max(1, …) keeps a zero base from dividing
            // by zero.
            float speedMult = Mathf.Clamp(body.moveSpeed / Mathf.Max(1, body.baseMoveSpeed), 0.4f, 1.6f);

            // Retargets whenever the current target is missing or dead, before any mode reads
            // TargetPosition.
            if (!targetHealth || !targetHealth.alive) PickTarget();

            switch (mode)
            {
                case Mode.Entrance:
                    // Leaves for Circling when the path is missing, finished or has run past its
                    // 20 s limit.
                    if (entrancePath == null || entranceIndex >= entrancePath.Length || modeTimer > modeDuration)
                    {
                        SetMode(Mode.Circling, UnityEngine.Random.Range(9f, 14f));
                        break;
                    }
                    Vector3 goal = entrancePath[entranceIndex];
                    Steer(goal, desiredSpeed: DiveSpeed * 0.9f * speedMult, turnRateDeg: 70f, dt, allowLow: true);
                    // A waypoint counts as reached within 14 m, which lets the dragon cut corners
                    // at dive speed instead of orbiting a point.
                    if (Vector3.Distance(transform.position, goal) < 14f)
                    {
                        // the marked pass plays the awakening's dragon-pass cue
                        if (entranceIndex == entrancePass && EndAwakening.instance)
                            EndAwakening.instance.PlayCue(EndAwakening.Cue.DragonPass, transform.position);
                        entranceIndex++;
                    }
                    break;

                case Mode.Spawning:
                    Hover(dt);
                    FaceTowards(TargetPosition, dt, 60f);
                    if (modeTimer > modeDuration) SetMode(Mode.Circling, UnityEngine.Random.Range(9f, 14f));
                    break;

                case Mode.Circling:
                    Vector3 fromCenter = transform.position - center;
                    // Aims 0.5 rad, about 29°, further along the orbit from its current angle, so
                    // it chases a point ahead on the circle. orbitDir sets which way.
                    float a = Mathf.Atan2(fromCenter.z, fromCenter.x) + orbitDir * 0.5f;
                    // Bobs ±8 m around the base altitude, one full cycle roughly every 18 s.
                    float circleAlt = circleAltitude + Mathf.Sin(Time.time * 0.35f) * 8f;
                    Vector3 circlePoint = center + new Vector3(Mathf.Cos(a) * circleRadius, circleAlt, Mathf.Sin(a) * circleRadius);
                    Steer(circlePoint, CircleSpeed * speedMult, turnRateDeg: 75f, dt);
                    TryAttack(primaryOnly: true);
                    if (modeTimer > modeDuration) ChooseNextManoeuvre();
                    break;

                case Mode.Strafing:
                    // Aims 1.5 m above the target's core so the dive passes through the body
                    // rather than its feet.
                    Vector3 t = TargetPosition + Vector3.up * 1.5f;
                    Vector3 toT = t - transform.position;
                    Steer(t, DiveSpeed * speedMult, turnRateDeg: 85f, dt, allowLow: true);
                    Ram(dt);
                    // climb out once past the target, on contact, or after 7 s
                    bool passed = Vector3.Dot(velocity, toT) < 0f && toT.magnitude < ClimbSpeed;
                    if (passed || toT.magnitude < 5f || modeTimer > 7f) { SetMode(Mode.Climbing, 2.8f); rammed.Clear(); }
                    break;

                case Mode.Climbing:
                    // Keeps the current horizontal heading; if it is flying almost straight up or
                    // down, it uses the transform's forward instead.
                    Vector3 heading = Vector3.ProjectOnPlane(velocity, Vector3.up).normalized;
                    if (heading.sqrMagnitude < 0.01f) heading = transform.forward;
                    // The goal keeps moving 60 m ahead and 45 m up, so it climbs steadily until
                    // the 2.8 s or 3 s timer ends.
                    Steer(transform.position + heading * 60f + Vector3.up * 45f, ClimbSpeed * speedMult, turnRateDeg: 80f, dt);
                    if (modeTimer > modeDuration) SetMode(Mode.Circling, UnityEngine.Random.Range(8f, 13f));
                    break;

                case Mode.Landing:
                    // Rests 6.6 m above the perch tip; the approach point is a further 28 m up.
                    Vector3 restGoal = perchPoint + Vector3.up * PerchHeightOffset;
                    Vector3 approach = restGoal + Vector3.up * 28f;
                    Vector3 toApproach = Vector3.ProjectOnPlane(approach - transform.position, Vector3.up);
                    if (modeDuration <= 0f)
                    {
                        // fly to a point above the perch first; after 15 s descend from wherever it is
                        Steer(approach, CircleSpeed * speedMult, turnRateDeg: 90f, dt);
                        // Either reaching within 10 m horizontally of the approach point or
                        // spending 15 s trying starts the 3 s descent from wherever it is.
                        if (toApproach.magnitude < 10f) { modeDuration = 3f; modeTimer = 0f; landStart = transform.position; }
                        if (modeTimer > 15f) { modeDuration = 3f; modeTimer = 0f; landStart = transform.position; }
                        break;
                    }
                    // SmoothStep eases the descent at both ends. Velocity and speed are zeroed so
                    // the next Steer starts from the transform's forward and speeds up again from
                    // rest.
                    float landT = Mathf.SmoothStep(0f, 1f, modeTimer / modeDuration);
                    MoveTo(Vector3.Lerp(landStart, restGoal, landT));
                    velocity = Vector3.zero;
                    speed = 0f;
                    FaceTowards(TargetPosition, dt, 50f);
                    if (modeTimer >= modeDuration)
                    {
                        // Rests 12 to 16 s unless hurt enough to leave early.
                        SetMode(Mode.Perched, UnityEngine.Random.Range(12f, 16f));
                        // a big enough hit while perched lifts it off early
                        perchHealthAtStart = body.healthComponent.combinedHealth;
                        Util.PlaySound("Play_magmaWorm_spawn_VO", gameObject);
                    }
                    break;

                case Mode.Perched:
                    MoveTo(perchPoint + Vector3.up * PerchHeightOffset);
                    FaceTowards(TargetPosition, dt, turnRateOverride > 0f ? turnRateOverride : PerchTurnRate);
                    TryAttack(primaryOnly: false);
                    // Lifts off when more than 20% of full combined health is lost since landing:
                    // with 10000 full, 2000 damage on the perch is enough.
                    bool tookDamage = perchHealthAtStart - body.healthComponent.combinedHealth >
                                      body.healthComponent.fullCombinedHealth * 0.2f;
                    if (!devStayPerched && (modeTimer > modeDuration || tookDamage))
                    {
                        // Waits until the current attack is finished so a lift-off never cuts an
                        // attack short.
                        if (!IsBusy())
                        {
                            // Launches 8 up and 8 forward, about 11.3 in speed, which Steer then
                            // raises toward climb speed.
                            velocity = Vector3.up * 8f + transform.forward * 8f;
                            speed = velocity.magnitude;
                            SetMode(Mode.Climbing, 3f);
                        }
                    }
                    break;
            }
        }

        // Dev: hand the dragon a mode; Perched puts it on the perch immediately.
        public void DebugForceMode(Mode m)
        {
            // Teleports both the transform and the rigidbody onto the perch and turns to face the
            // target at once, skipping the landing.
            if (m == Mode.Perched)
            {
                PickTarget();
                SetMode(Mode.Perched, 14f);
                perchHealthAtStart = body.healthComponent.combinedHealth;
                velocity = Vector3.zero;
                speed = 0f;
                Vector3 onPerch = perchPoint + Vector3.up * PerchHeightOffset;
                transform.position = onPerch;
                rigid.position = onPerch;
                Vector3 toTarget = Vector3.ProjectOnPlane(TargetPosition - onPerch, Vector3.up);
                if (toTarget.sqrMagnitude > 1f)
                {
                    transform.rotation = Quaternion.LookRotation(toTarget);
                    rigid.rotation = transform.rotation;
                }
            }
            else if (m == Mode.Landing)
            {
                // Duration zero starts Landing in its approach phase.
                SetMode(Mode.Landing);
            }
            else if (m == Mode.Strafing)
            {
                PickTarget();
                // Strafing ends through its own pass, contact or 7 s checks, so no duration is
                // set.
                SetMode(Mode.Strafing);
            }
            else
            {
                // dev mode: hold it for a while so the mode can be inspected in-game
                SetMode(m, 10f);
            }
        }

        /// <summary>
        /// Picks the next mode when a circling timer runs out, with weighted random odds.
        /// </summary>
        private void ChooseNextManoeuvre()
        {
            // One chance in four of reversing the orbit direction.
            orbitDir = UnityEngine.Random.value < 0.25f ? -orbitDir : orbitDir;
            float fraction = body.healthComponent.combinedHealthFraction;
            // landing grows likelier below half health and once no crystal is left
            float landing = 0.30f + (fraction < 0.5f ? 0.2f : 0f) + (EndCrystals.AliveCount == 0 ? 0.2f : 0f);
            float strafing = (targetHealth ? 0.45f : 0f);    // no target: stay up circling
            float climbing = 0.20f;
            // The third share, held in climbing, sets Circling again for 7 to 11 s; with no target
            // the strafing share is zero.
            float r = UnityEngine.Random.value * (landing + strafing + climbing);
            if (r < landing) { SetMode(Mode.Landing); }
            else if (r < landing + strafing) { SetMode(Mode.Strafing); Util.PlaySound("Play_magmaWorm_dive", gameObject); }
            else SetMode(Mode.Circling, UnityEngine.Random.Range(7f, 11f));
        }

        // ---- navigation: velocity = unit heading * speed, nothing else steers ----
        private void Steer(Vector3 goal, float desiredSpeed, float turnRateDeg, float dt, bool allowLow = false)
        {
            // Falls back to the current forward when the goal is within 0.1 m, so normalizing a
            // near-zero vector is avoided.
            Vector3 dir = goal - transform.position;
            Vector3 aim = dir.sqrMagnitude > 0.01f ? dir.normalized : transform.forward;
            // cap how fast the heading can change
            Vector3 current = velocity.sqrMagnitude > 0.01f ? velocity.normalized : transform.forward;
            // Caps the heading change per step: at 75°/s and a 0.02 s step it turns at most 1.5°.
            // Speed changes by at most 18 per second.
            Vector3 newVelocity = Vector3.RotateTowards(current, aim, turnRateDeg * Mathf.Deg2Rad * dt, 0f);
            speed = Mathf.MoveTowards(speed, desiredSpeed, 18f * dt);
            velocity = newVelocity * speed;

            Vector3 next = transform.position + velocity * dt;
            // Diving and entrance flight may drop to 3 m above the center; other flight stays
            // above minAltitude.
            float floor = allowLow ? center.y + 3f : minAltitude;   // diving players may be below the rim
            if (next.y < floor)
            {
                // Pulls a low step 30% of the way back to the floor and removes any downward
                // velocity, so it levels out over a few steps rather than snapping up.
                next.y = Mathf.Lerp(next.y, floor, 0.3f);
                velocity.y = Mathf.Max(velocity.y, 0f);
            }
            MoveTo(next);

            // the model leans into the flight: pitch to the vertical part of the velocity, bank with the turn
            Vector3 lean = velocity;
            // Limits the vertical part to 60% of speed before building the look rotation, so the
            // pitch never points straight up or down. The slerp factor dt·4 smooths the turn.
            lean.y = Mathf.Clamp(lean.y, -speed * 0.6f, speed * 0.6f);
            if (lean.sqrMagnitude > 0.01f)
                rigid.MoveRotation(Quaternion.Slerp(rigid.rotation, Quaternion.LookRotation(lean), dt * 4f));
        }

        private void Hover(float dt)
        {
            // Adds a tiny sine bob, at most 0.6 m per second of drift, on top of the current
            // position.
            MoveTo(transform.position + Vector3.up * Mathf.Sin(Time.time * 1.5f) * 0.6f * dt);
        }

        private void FaceTowards(Vector3 point, float dt, float degPerSec)
        {
            Vector3 flat = Vector3.ProjectOnPlane(point - transform.position, Vector3.up);
            // Skips targets within 1 m horizontally, where the look rotation would be undefined.
            if (flat.sqrMagnitude < 1f) return;
            rigid.MoveRotation(Quaternion.RotateTowards(rigid.rotation, Quaternion.LookRotation(flat), degPerSec * dt));
        }

        /// <summary>
        /// Every position change goes through MovePosition on the rigidbody.
        /// </summary>
        private void MoveTo(Vector3 p)
        {
            rigid.MovePosition(p);
        }

        /// <summary>
        /// Chooses uniformly at random among living player-controlled bodies on the player team,
        /// otherwise among any living player-team bodies; with none, the target becomes null.
        /// </summary>
        private void PickTarget()
        {
            // living player-controlled bodies first, else any living body on the player team
            var candidates = TeamComponent.GetTeamMembers(TeamIndex.Player)
                .Select(t => t ? t.body : null)
                .Where(b => b && b.healthComponent && b.healthComponent.alive && b.isPlayerControlled)
                .ToList();
            if (candidates.Count == 0)
                candidates = TeamComponent.GetTeamMembers(TeamIndex.Player).Select(t => t ? t.body : null)
                    .Where(b => b && b.healthComponent && b.healthComponent.alive).ToList();
            targetHealth = candidates.Count > 0 ? candidates[UnityEngine.Random.Range(0, candidates.Count)].healthComponent : null;
        }

        // Is the dragon mid-attack?
        public bool IsBusy()
        {
            // Busy means the Weapon state machine exists and is not in its main state; with no
            // such machine it is never busy.
            var weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            return weapon && !weapon.IsInMainState();
        }

        private void TryAttack(bool primaryOnly)
        {
            // No attacks without a target, during another attack, or while the dev hold is set.
            if (!targetHealth || IsBusy() || devHoldAttacks) return;
            var skillLocator = body.skillLocator;
            float distance = Vector3.Distance(transform.position, TargetPosition);
            // Only when perched: under 55 m it tries the secondary first and stops there if it
            // fires; otherwise the primary fires at up to 180 m.
            if (!primaryOnly && distance < 55f && skillLocator.secondary && skillLocator.secondary.ExecuteIfReady()) return;
            if (distance < 180f && skillLocator.primary) skillLocator.primary.ExecuteIfReady();
        }

        // while it dives, anyone its head touches takes a ram on the way through (once each dive)
        private void Ram(float dt)
        {
            // Throttles the overlap test to ten checks per second.
            rammingTick -= dt;
            if (rammingTick > 0f) return;
            rammingTick = 0.1f;

            Transform head = FindModelChild("Head");
            // A 9 m sphere around the model's Head child, or around the body origin when the rig
            // has no such child.
            Collider[] hits = Physics.OverlapSphere(head ? head.position : transform.position, 9f, LayerIndex.entityPrecise.mask);
            foreach (var c in hits)
            {
                var hurtBox = c.GetComponent<HurtBox>();
                // Skips colliders without a hurt box or health, and bodies already rammed this
                // dive.
                if (!hurtBox || !hurtBox.healthComponent || rammed.Contains(hurtBox.healthComponent)) continue;
                if (!FriendlyFireManager.ShouldDirectHitProceed(hurtBox.healthComponent, body.teamComponent.teamIndex)) continue;

                rammed.Add(hurtBox.healthComponent);
                // Knocks the victim along the flight direction tilted upward, normalized and
                // scaled to a force of 4500.
                Vector3 knock = (velocity.normalized + Vector3.up * 0.6f).normalized * 4500f;
                DamageInfo info = new DamageInfo
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    damage = body.damage * 4f,
                    crit = body.RollCrit(),
                    position = hurtBox.transform.position,
                    force = knock,
                    procCoefficient = 1f,
                    damageColorIndex = DamageColorIndex.Default,
                    damageType = DamageType.Generic
                };
                // Deals four times the body's damage, then reports the hit through
                // GlobalEventManager's on-hit hooks.
                hurtBox.healthComponent.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, hurtBox.healthComponent.gameObject);
                GlobalEventManager.instance.OnHitAll(info, hurtBox.healthComponent.gameObject);
                Util.PlaySound("Play_beetle_queen_impact", hurtBox.gameObject);
            }
        }

        /// <summary>
        /// Returns null when the body, model, or ChildLocator is missing, or the name is not found.
        /// </summary>
        public Transform FindModelChild(string name)
        {
            ModelLocator modelLocator = body ? body.modelLocator : null;
            ChildLocator cl = modelLocator && modelLocator.modelTransform
                ? modelLocator.modelTransform.GetComponent<ChildLocator>() : null;
            return cl ? cl.FindChild(name) : null;
        }

        /// <summary>
        /// Writes the mode on every call and reports changes each time; it must match OnDeserialize
        /// byte for byte.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            writer.Write((byte)mode);
            return true;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            mode = (Mode)reader.ReadByte();
        }
    }

    // Developer bridge: holds/releases the dragon's attack state and reports what its rig and state
    // machines are doing, so patterns can be checked without fighting it.
    public static class DragonDev
    {
        /// <summary>
        /// The first living character body whose name starts with the dragon prefix, or null.
        /// </summary>
        private static CharacterBody FindDragon()
            => CharacterBody.readOnlyInstancesList.FirstOrDefault(b => b && b.name.StartsWith("EnderDragonBody"));

        /// <summary>
        /// Sets both static flags before forcing the perch so it neither attacks nor leaves; they
        /// stay set until ReleaseHold.
        /// </summary>
        public static string PerchHold()
        {
            var body = FindDragon();
            if (!body) return "no dragon";
            DragonController.devHoldAttacks = true;
            DragonController.devStayPerched = true;
            body.GetComponent<DragonController>().DebugForceMode(DragonController.Mode.Perched);
            return Status();
        }

        /// <summary>
        /// Parses seconds with the invariant culture; text that is not a number makes float.Parse
        /// throw before any capture starts.
        /// </summary>
        public static string WatchNatural(string seconds)
        {
            var body = FindDragon();
            if (!body) return "no dragon";
            // let the AI attack on its own while it stays on the perch, and capture each attack
            DragonController.devHoldAttacks = false;
            DragonController.devStayPerched = true;
            var host = new GameObject("DragonDevWatch").AddComponent<DragonDevCapture>();
            host.StartCoroutine(host.Watch(body, float.Parse(seconds, System.Globalization.CultureInfo.InvariantCulture)));
            return "watching";
        }

        public static string ReleaseHold()
        {
            DragonController.devHoldAttacks = false;
            DragonController.devStayPerched = false;
            return Status();
        }

        /// <summary>
        /// One line with position, facing, mode, the Weapon state's type, the rig's pose text, and
        /// how many telegraph objects exist.
        /// </summary>
        public static string Status()
        {
            var body = FindDragon();
            if (!body) return "no dragon";
            var dragon = body.GetComponent<DragonController>();
            var weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
            var animator = body.modelLocator && body.modelLocator.modelTransform
                ? body.modelLocator.modelTransform.GetComponent<DragonAnimator>() : null;
            return $"dragon pos={body.transform.position:F1} fwd={body.transform.forward:F2} mode={dragon.mode} " +
                   $"weapon={(weapon ? weapon.state.GetType().Name : "?")} " +
                   (animator ? animator.PoseInfo() : "no rig") +
                   $" telegraphs={Object.FindObjectsOfType<DragonTelegraph>().Length}";
        }

        // Frame-by-frame capture around one attack: each step renders the dragon from the side, from
        // behind the local player and from above, so the attack's axis can be checked per frame.
        public static string Capture(string arg)
        {
            var body = FindDragon();
            if (!body) return "no dragon";
            // Defaults to "spit". Any first word other than "breath" captures the spit attack;
            // "breath test" captures breath into files prefixed "test".
            string[] parts = (arg ?? "spit").Split(' ');
            bool breath = parts[0] == "breath";
            // an optional second word names the capture files
            string prefix = parts.Length > 1 ? parts[1] : parts[0];
            var host = new GameObject("DragonDevCapture").AddComponent<DragonDevCapture>();
            host.StartCoroutine(host.Run(body, breath, prefix));
            return "capturing " + prefix;
        }
    }

    internal class DragonDevCapture : MonoBehaviour
    {
        private string outDir;

        public System.Collections.IEnumerator Run(CharacterBody dragon, bool breath, string prefix)
        {
            outDir = Path.Combine(BepInEx.Paths.BepInExRootPath, "devout");
            Directory.CreateDirectory(outDir);
            var weapon = EntityStateMachine.FindByCustomName(dragon.gameObject, "Weapon");
            EntityStates.EntityState state = breath
                ? new DragonBreath()
                : new FireEnderCharge();
            // Forces the attack state at once with interrupt priority Any, so it overrides
            // whatever the Weapon machine was doing.
            weapon.SetInterruptState(state, InterruptPriority.Any);
            float start = Time.time;
            float[] schedule = breath
                ? new[] { 0.05f, 0.45f, 0.85f, 1.2f, 1.38f, 1.52f, 1.8f, 2.6f, 4.2f }
                : new[] { 0.05f, 0.4f, 0.75f, 1.0f, 1.08f, 1.16f, 1.30f, 1.7f };
            // at these two instants a full-screen grab is saved as well
            string[] hudAt = breath ? new[] { "1.2", "1.8" } : new[] { "1.0", "1.16" };
            // Each step waits until its time offset after the attack began, in seconds.
            foreach (float at in schedule)
            {
                while (Time.time - start < at) yield return null;
                // grab after the frame has rendered
                yield return new WaitForEndOfFrame();
                if (!dragon) break;
                // Milliseconds padded to four digits: 0.05 becomes "0050" and 1.0 becomes "1000".
                string stamp = ((int)(at * 1000)).ToString("0000");
                Vector3 body = dragon.transform.position;
                Vector3 forward = dragon.transform.forward; forward.y = 0f; forward.Normalize();
                // Cross of up and the flat forward gives the dragon's right side, where the side
                // camera sits.
                Vector3 side = Vector3.Cross(Vector3.up, forward);
                var player = LocalUserManager.GetFirstLocalUser()?.cachedBody;
                // Without a local player body, the viewpoint is 26 m in front of the dragon.
                Vector3 eye = player ? player.corePosition : body + forward * 26f;
                // Flat unit direction from the viewpoint to the dragon; subtracting it places the
                // cameras behind the player.
                Vector3 fromEye = body - eye; fromEye.y = 0f; fromEye.Normalize();
                // side view aimed toward the head end rather than the body's origin
                Render($"{prefix}_{stamp}_side",
                       body + side * 32f + Vector3.up * -3f + forward * 6f,
                       body + forward * 7f + Vector3.down * 3f, 72f);
                Render($"{prefix}_{stamp}_player", eye - fromEye * 9f + Vector3.up * 4f,
                       body + forward * 10f + Vector3.down * 2f, 70f);
                if (breath)
                {
                    // high behind the player, looking down along the breath
                    Render($"{prefix}_{stamp}_top",
                           eye - fromEye * 22f + Vector3.up * 34f,
                           body + forward * 26f + Vector3.down * 14f, 65f);
                }
                else
                {
                    // lower behind the player, looking down at the player
                    Render($"{prefix}_{stamp}_top", eye - fromEye * 14f + Vector3.up * 16f,
                           eye + Vector3.down * 1f, 65f);
                }
                // Formats the time with the invariant culture so 1.0 reads "1.0" and 1.16 reads
                // "1.16", matching the hudAt strings.
                if (System.Array.IndexOf(hudAt, at.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture)) >= 0)
                {
                    ScreenCapture.CaptureScreenshot(Path.Combine(outDir, $"{prefix}_{stamp}_hud.png"));
                }
                File.AppendAllText(Path.Combine(outDir, "dragon_attacks.txt"),
                    $"{prefix} t={at:F2}: {DragonDev.Status()}\n");
            }
            Object.Destroy(gameObject);
        }

        /// <summary>
        /// Polls the Weapon state once per frame and captures each new spit or breath state. The
        /// end time is checked only between attacks, so a capture begun near the end still
        /// finishes.
        /// </summary>
        public System.Collections.IEnumerator Watch(CharacterBody dragon, float seconds)
        {
            outDir = Path.Combine(BepInEx.Paths.BepInExRootPath, "devout");
            Directory.CreateDirectory(outDir);
            var weapon = EntityStateMachine.FindByCustomName(dragon.gameObject, "Weapon");
            float end = Time.time + seconds;
            EntityStates.EntityState seen = null;
            int n = 0;
            while (Time.time < end && dragon && weapon)
            {
                var current = weapon.state;
                // Compares references so one state instance is captured once, while a new instance
                // of the same type counts again.
                if (!ReferenceEquals(current, seen) &&
                    (current is FireEnderCharge || current is DragonBreath))
                {
                    seen = current;
                    n++;
                    string kind = current is DragonBreath ? "breath" : "spit";
                    // The windup length sets both grab times: 80% into it and 0.15 s after it
                    // ends.
                    float duration = current is DragonBreath ? DragonBreath.windup : FireEnderCharge.perchedWindup;
                    // grab late in the windup, then just after the release, timed from when the attack began
                    float t0 = Time.time;
                    foreach ((float at, string phase) in new[] { (duration * 0.8f, "windup"), (duration + 0.15f, "release") })
                    {
                        while (Time.time - t0 < at) yield return null;
                        yield return new WaitForEndOfFrame();
                        if (!dragon) yield break;
                        Vector3 body = dragon.transform.position;
                        Vector3 forward = dragon.transform.forward; forward.y = 0f; forward.Normalize();
                        var player = LocalUserManager.GetFirstLocalUser()?.cachedBody;
                        Vector3 eye = player ? player.corePosition : body + forward * 26f;
                        Vector3 fromEye = body - eye; fromEye.y = 0f; fromEye.Normalize();
                        string stamp = $"natural{n}_{kind}_{phase}";
                        Render($"{stamp}_player", eye - fromEye * 9f + Vector3.up * 4f,
                               body + forward * 10f + Vector3.down * 2f, 70f);
                        ScreenCapture.CaptureScreenshot(Path.Combine(outDir, $"{stamp}_hud.png"));
                        File.AppendAllText(Path.Combine(outDir, "dragon_attacks.txt"),
                            $"{stamp}: {DragonDev.Status()}\n");
                    }
                }
                yield return null;
            }
            Object.Destroy(gameObject);
        }

        /// <summary>
        /// Renders one 1280×720 PNG from a temporary camera that copies the main camera's culling
        /// mask and clear settings when a main camera exists.
        /// </summary>
        private void Render(string name, Vector3 pos, Vector3 target, float fov)
        {
            // a temporary camera, so gameplay's cameras stay untouched
            var go = new GameObject("DragonDevCamera");
            try
            {
                var cam = go.AddComponent<Camera>();
                cam.transform.position = pos;
                cam.transform.LookAt(target);
                cam.fieldOfView = fov;
                cam.farClipPlane = 5000f;
                cam.renderingPath = RenderingPath.DeferredShading;
                cam.allowHDR = true;
                var main = Camera.main;
                if (main)
                {
                    cam.cullingMask = main.cullingMask;
                    cam.clearFlags = main.clearFlags;
                    cam.backgroundColor = main.backgroundColor;
                }
                // render into a texture and read it back
                var tex = new RenderTexture(1280, 720, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = tex;
                cam.Render();
                // ReadPixels reads the active render texture, so it is bound before the read and
                // unbound after.
                RenderTexture.active = tex;
                var shot = new Texture2D(tex.width, tex.height, TextureFormat.RGB24, false);
                shot.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
                RenderTexture.active = null;
                File.WriteAllBytes(Path.Combine(outDir, name + ".png"), shot.EncodeToPNG());
                cam.targetTexture = null;
                Object.Destroy(tex);
                Object.Destroy(shot);
            }
            finally
            {
                // The camera object is destroyed even if rendering or writing the file throws.
                Object.Destroy(go);
            }
        }
    }
}
