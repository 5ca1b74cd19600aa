// Stand-in for the game's entity states: the base state a state machine runs (ages, the body's
// components, the enter/update/exit calls) and the serializable state type the prefabs name.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace EntityStates
{
    // Who may break into a running state: a state lets in any request at or above its minimum.
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill,
        Death
    }

    public partial class EntityState
    {
        public EntityStateMachine outer;
        // Seconds since OnEnter, counted in physics steps and in frames.
        public float fixedAge;
        public float age;

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        // One host: every state is run by its own authority.
        protected bool isAuthority => true;

        protected CharacterBody characterBody => outer.commonComponents.characterBody;
        protected TeamComponent teamComponent => outer.commonComponents.teamComponent;
        protected SkillLocator skillLocator => outer.commonComponents.skillLocator;
        protected InputBankTest inputBank => outer.commonComponents.inputBank;
        protected CharacterMotor characterMotor => outer.commonComponents.characterMotor;
        protected CharacterDirection characterDirection => outer.commonComponents.characterDirection;
        protected ModelLocator modelLocator => outer.commonComponents.modelLocator;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { }
        public virtual void Update() { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;

        // States step with the physics loop.
        protected float GetDeltaTime() => Time.fixedDeltaTime;

        protected TeamIndex GetTeam() => teamComponent ? teamComponent.teamIndex : TeamIndex.None;

        protected static void Destroy(Object obj, float delay = 0f) => Object.Destroy(obj, delay);

        // Removes the visual model at once (no corpse).
        protected void DestroyModel()
        {
            Transform model = GetModelTransform();
            if (model) Object.Destroy(model.gameObject);
        }

        // A new state of the named type; a type-less entry gives Idle.
        internal static EntityState Instantiate(SerializableEntityStateType type)
        {
            Type t = type.stateType;
            return t != null ? (EntityState)Activator.CreateInstance(t) : new Idle();
        }
    }

    // The state type as prefabs keep it.
    [Serializable]
    public partial struct SerializableEntityStateType
    {
        public string typeName;
        private Type type;

        public SerializableEntityStateType(Type stateType)
        {
            type = stateType;
            typeName = stateType?.FullName;
        }

        // The type itself, or, on a copy that kept only the name, the loaded type of that name.
        public Type stateType
        {
            get
            {
                if (type != null || string.IsNullOrEmpty(typeName)) return type;
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type found = assembly.GetType(typeName);
                    if (found != null) return found;
                }
                return null;
            }
            set { type = value; typeName = value?.FullName; }
        }
    }

    // Does nothing; a machine with nothing to do sits here.
    public partial class Idle : EntityState
    {
    }

    // What a machine holds from its creation until it enters its initial state.
    public partial class Uninitialized : EntityState
    {
    }
}
