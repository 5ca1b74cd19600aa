// Stand-in for the game's skills: SkillDef (what a skill runs and how it recharges), SkillFamily
// (its variants), GenericSkill (a body's skill: stock, recharge, activation on its named state
// machine), SkillLocator (the body's four slots) and SkillSlot.
using System;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public partial class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public float baseRechargeInterval;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public InterruptPriority interruptPriority;
        public bool isCombatSkill;
        public bool beginSkillCooldownOnSkillEnd;
        public bool cancelSprintingOnActivation;
        public bool canceledFromSprinting;
        public bool mustKeyPress;
    }

    public partial class SkillFamily : ScriptableObject
    {
        public Variant[] variants;
        public uint defaultVariantIndex;

        public SkillDef defaultSkillDef => variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;

        [Serializable]
        public partial struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
    }
}

namespace RoR2
{
    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special
    }

    public partial class GenericSkill : MonoBehaviour
    {
        public SkillFamily _skillFamily;
        public string skillName;

        public SkillDef skillDef => _skillFamily ? _skillFamily.defaultSkillDef : null;
        /// <summary>
        /// The stock cap here is only baseMaxStock, unlike the game, where a skill's maximum stock
        /// also counts bonus stock that the body grants.
        /// </summary>
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;
        public int stock { get; private set; }

        private float rechargeStopwatch;
        private EntityStateMachine machine;
        private CharacterBody characterBody;

        public EntityStateMachine stateMachine
        {
            get
            {
                if (!machine && skillDef) machine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
                return machine;
            }
        }

        private void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
            stock = maxStock;
        }

        private void FixedUpdate()
        {
            SkillDef def = skillDef;
            if (!def || stock >= def.baseMaxStock) return;
            // A skill that cools down from its end waits while its state runs.
            if (def.beginSkillCooldownOnSkillEnd && IsRunningOwnState()) return;
            rechargeStopwatch += Time.fixedDeltaTime;
            // The wait is the raw baseRechargeInterval, unlike the game, which scales the recharge
            // interval by the skill's cooldown scale and flat cooldown reduction.
            if (rechargeStopwatch < def.baseRechargeInterval) return;
            rechargeStopwatch = 0f;
            stock = Mathf.Min(def.baseMaxStock, stock + def.rechargeStock);
        }

        private bool IsRunningOwnState()
        {
            EntityStateMachine m = stateMachine;
            EntityState running = m ? m.currentOrNextState : null;
            return running != null && running.GetType() == skillDef.activationState.stateType;
        }

        public bool IsReady() => skillDef && stock >= skillDef.requiredStock;

        // Starts the skill's state on its machine when a charge is there and the machine's state
        // lets the skill's priority in; spends the charge.
        public bool ExecuteIfReady()
        {
            if (!IsReady()) return false;
            EntityStateMachine m = stateMachine;
            if (!m) return false;
            SkillDef def = skillDef;
            if (!m.SetInterruptState(EntityState.Instantiate(def.activationState), def.interruptPriority)) return false;
            stock -= def.stockToConsume;
            if (def.cancelSprintingOnActivation && characterBody) characterBody.isSprinting = false;
            return true;
        }
    }

    public partial class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;

        public GenericSkill GetSkill(SkillSlot slot)
        {
            switch (slot)
            {
                case SkillSlot.Primary: return primary;
                case SkillSlot.Secondary: return secondary;
                case SkillSlot.Utility: return utility;
                case SkillSlot.Special: return special;
                default: return null;
            }
        }
    }
}
