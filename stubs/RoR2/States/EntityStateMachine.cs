// Stand-in for the game's state machines: EntityStateMachine runs one entity state at a time
// (initial state at start, next state on the following physics step, interrupts by priority),
// NetworkStateMachine lists the machines a body syncs, CharacterDeathBehavior puts the body into
// its death state when it dies and SetStateOnHurt names the machines a hit may set.
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public partial class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        public EntityState state { get; private set; }
        private EntityState nextState;

        // The body's components the states reach, found once.
        internal struct CommonComponents
        {
            public CharacterBody characterBody;
            public TeamComponent teamComponent;
            public SkillLocator skillLocator;
            public InputBankTest inputBank;
            public CharacterMotor characterMotor;
            public CharacterDirection characterDirection;
            public ModelLocator modelLocator;
        }

        internal CommonComponents commonComponents;

        // The state now running, or the one waiting for the next step.
        internal EntityState currentOrNextState => nextState ?? state;

        private void Awake()
        {
            commonComponents = new CommonComponents
            {
                characterBody = GetComponent<CharacterBody>(),
                teamComponent = GetComponent<TeamComponent>(),
                skillLocator = GetComponent<SkillLocator>(),
                inputBank = GetComponent<InputBankTest>(),
                characterMotor = GetComponent<CharacterMotor>(),
                characterDirection = GetComponent<CharacterDirection>(),
                modelLocator = GetComponent<ModelLocator>()
            };
            state = new Uninitialized { outer = this };
        }

        private void Start()
        {
            // A state set before the first step (a spawn, a death) stands.
            if (state is Uninitialized && nextState == null) SetState(EntityState.Instantiate(initialStateType));
        }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state.fixedAge += Time.fixedDeltaTime;
            state.FixedUpdate();
        }

        private void Update()
        {
            state.age += Time.deltaTime;
            state.Update();
        }

        private void OnDestroy()
        {
            // The machine's end is its state's end.
            if (state != null) state.OnExit();
            state = null;
        }

        // Leaves the current state and enters newState at once.
        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }

        // newState begins on the next physics step.
        public void SetNextState(EntityState newState)
        {
            newState.outer = this;
            nextState = newState;
        }

        public void SetNextStateToMain() => SetNextState(EntityState.Instantiate(mainStateType));

        public bool CanInterruptState(InterruptPriority priority) => currentOrNextState.GetMinimumInterruptPriority() <= priority;

        // Sets newState next when priority reaches the running state's minimum.
        public bool SetInterruptState(EntityState newState, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(newState);
            return true;
        }

        public bool IsInMainState() => state != null && state.GetType() == mainStateType.stateType;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine && machine.customName == customName) return machine;
            return null;
        }
    }

    public partial class NetworkStateMachine : MonoBehaviour
    {
        public EntityStateMachine[] stateMachines;
    }

    public partial class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine;

        // The body died: the idle machines stop what they do and the death machine enters the
        // death state at once, whatever it was running.
        public void OnDeath()
        {
            if (idleStateMachine != null)
                foreach (EntityStateMachine machine in idleStateMachine)
                    if (machine) machine.SetState(new Idle());
            if (deathStateMachine) deathStateMachine.SetState(EntityState.Instantiate(deathState));
        }
    }

    public partial class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine;
        public bool canBeHitStunned = true;
    }
}
