// Stand-in for the game's monster AI: BaseAI (on a master) takes the nearest living enemy body as
// its target and, each physics step, uses the first AISkillDriver from the top whose conditions
// hold: it walks its body straight toward or away from the target (no navigation), aims at it and
// holds that driver's skill button, all through the body's InputBankTest.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.CharacterAI
{
    public partial class BaseAI : MonoBehaviour
    {
        // Sees every enemy; otherwise only those in its line of sight.
        public bool fullVision;

        public partial class Target
        {
            public GameObject gameObject;
            public CharacterBody characterBody;
            public HealthComponent healthComponent;
            public bool hasLoS;
        }

        public partial struct SkillDriverEvaluation
        {
            public AISkillDriver dominantSkillDriver;
        }

        public Target currentEnemy { get; private set; }
        public SkillDriverEvaluation skillDriverEvaluation;
        public EntityStateMachine stateMachine { get; private set; }

        // How often the nearest enemy is looked for again.
        private const float RetargetInterval = 0.5f;

        private CharacterMaster master;
        private float retargetTimer;

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
            stateMachine = GetComponent<EntityStateMachine>();
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !master) return;
            CharacterBody body = master.GetBody();
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                currentEnemy = null;
                skillDriverEvaluation = default;
                return;
            }

            retargetTimer -= Time.fixedDeltaTime;
            if (retargetTimer <= 0f || !IsLiving(currentEnemy))
            {
                retargetTimer = RetargetInterval;
                currentEnemy = FindNearestEnemy(body);
            }
            if (currentEnemy != null) currentEnemy.hasLoS = HasLoS(body, currentEnemy.characterBody);

            // This stub picks a driver again every physics step, while the game's BaseAI keeps its
            // chosen driver for a short randomized time between picks.
            AISkillDriver driver = ChooseDriver(body);
            skillDriverEvaluation = new SkillDriverEvaluation { dominantSkillDriver = driver };
            Drive(body, driver);
        }

        private static bool IsLiving(Target t) => t != null && t.characterBody && t.healthComponent && t.healthComponent.alive;

        private static bool IsEnemy(TeamIndex mine, TeamIndex theirs)
        {
            // The neutral team is nobody's enemy here, and nobody fights its own team.
            return theirs != mine && theirs != TeamIndex.None && theirs != TeamIndex.Neutral;
        }

        private Target FindNearestEnemy(CharacterBody body)
        {
            TeamIndex mine = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            CharacterBody best = null;
            float bestDistance = float.PositiveInfinity;
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || other == body || !other.healthComponent || !other.healthComponent.alive || !other.teamComponent) continue;
                if (!IsEnemy(mine, other.teamComponent.teamIndex)) continue;
                if (!fullVision && !HasLoS(body, other)) continue;
                float d = (other.corePosition - body.corePosition).sqrMagnitude;
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = other;
                }
            }
            return best ? new Target { gameObject = best.gameObject, characterBody = best, healthComponent = best.healthComponent } : null;
        }

        private static bool HasLoS(CharacterBody from, CharacterBody to)
        {
            Vector3 a = from.inputBank ? from.inputBank.aimOrigin : from.corePosition;
            Vector3 d = to.corePosition - a;
            return !Physics.Raycast(a, d.normalized, d.magnitude, LayerIndex.world.mask);
        }

        private AISkillDriver ChooseDriver(CharacterBody body)
        {
            SkillLocator skills = body.skillLocator;
            foreach (AISkillDriver d in GetComponents<AISkillDriver>())
            {
                if (!d || !d.enabled) continue;
                GenericSkill skill = skills ? skills.GetSkill(d.skillSlot) : null;
                if (d.skillSlot != SkillSlot.None && !skill) continue;
                if (d.requireSkillReady && (!skill || !skill.IsReady())) continue;
                if (!IsLiving(currentEnemy)) continue;
                float distance = Vector3.Distance(body.corePosition, currentEnemy.characterBody.corePosition);
                if (distance < d.minDistance || distance > d.maxDistance) continue;
                if (d.selectionRequiresTargetLoS && !currentEnemy.hasLoS) continue;
                return d;
            }
            return null;
        }

        private void Drive(CharacterBody body, AISkillDriver driver)
        {
            InputBankTest input = body.inputBank;
            if (!input) return;
            Vector3 move = Vector3.zero;
            SkillSlot slot = SkillSlot.None;
            bool sprint = false;
            if (driver)
            {
                Vector3 to = currentEnemy.characterBody.corePosition - body.corePosition;
                to.y = 0f;
                Vector3 way = to.sqrMagnitude > 0.01f ? to.normalized : Vector3.zero;
                switch (driver.movementType)
                {
                    case AISkillDriver.MovementType.ChaseMoveTarget: move = way; break;
                    case AISkillDriver.MovementType.FleeMoveTarget: move = -way; break;
                }
                if (driver.aimType == AISkillDriver.AimType.AtCurrentEnemy)
                    input.aimDirection = currentEnemy.characterBody.corePosition - input.aimOrigin;
                slot = driver.skillSlot;
                sprint = driver.shouldSprint && move != Vector3.zero;
            }
            input.moveVector = move;
            input.skill1.PushState(slot == SkillSlot.Primary);
            input.skill2.PushState(slot == SkillSlot.Secondary);
            input.skill3.PushState(slot == SkillSlot.Utility);
            input.skill4.PushState(slot == SkillSlot.Special);
            body.isSprinting = sprint;
        }
    }

    public partial class AISkillDriver : MonoBehaviour
    {
        public enum TargetType
        {
            CurrentEnemy
        }

        public enum MovementType
        {
            Stop,
            ChaseMoveTarget,
            FleeMoveTarget
        }

        public enum AimType
        {
            None,
            AtCurrentEnemy
        }

        public string customName;
        public SkillSlot skillSlot = SkillSlot.None;
        public bool requireSkillReady;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        /// <summary>
        /// Nothing in this stub reads this field, so movement always follows the current enemy; the
        /// game's drivers can also move toward other targets, such as the leader.
        /// </summary>
        public TargetType moveTargetType;
        public MovementType movementType;
        public AimType aimType;
        public bool shouldSprint;
        public bool selectionRequiresTargetLoS;
    }
}
