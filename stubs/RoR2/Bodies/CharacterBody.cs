// Stand-in for the game's CharacterBody: the live bodies, the body's parts (health, team, motor,
// input, model...), its stats worked out in RecalculateStats from the base and per-level fields,
// its level (the run's ambient level, or its team's level), its items and buffs, timed buffs that
// run out, and the item behaviours the plug-in adds through AddItemBehavior.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum HullClassification
    {
        Human,
        Golem,
        BeetleQueen
    }

    public partial class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0,
            IgnoreFallDamage = 1u << 0,
            ImmuneToGoo = 1u << 1,
            ImmuneToExecutes = 1u << 2,
            ImmuneToVoidDeath = 1u << 3,
            IgnoreKnockup = 1u << 4,
            UsesAmbientLevel = 1u << 5
        }

        // What an item does while a body holds it; stack is how many it holds.
        public partial class ItemBehavior : MonoBehaviour
        {
            public CharacterBody body;
            public int stack;
        }

        private static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new ReadOnlyCollection<CharacterBody>(instances);

        public string baseNameToken;
        public string subtitleNameToken;
        public BodyFlags bodyFlags;
        public bool isChampion;
        public HullClassification hullClassification;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public SerializableEntityStateType preferredInitialStateType;
        public bool rootMotionInMainState;
        public Transform aimOriginTransform;
        public Transform coreTransform;

        public bool autoCalculateLevelStats = true;
        public float baseMaxHealth = 100f, levelMaxHealth;
        public float baseRegen, levelRegen;
        public float baseMaxShield, levelMaxShield;
        public float baseMoveSpeed = 7f, levelMoveSpeed;
        public float baseAcceleration = 80f;
        public float baseJumpPower = 15f;
        public float baseDamage = 12f, levelDamage;
        public float baseAttackSpeed = 1f;
        public float baseCrit = 1f;
        public float baseArmor, levelArmor;
        public float sprintingSpeedMultiplier = 1.45f;

        public float level { get; private set; } = 1f;
        public float maxHealth { get; private set; }
        public float maxShield { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }

        // How much longer the body means to keep facing its aim (SetAimTimer); counts down.
        [NonSerialized]
        public float aimTimer;

        private CharacterMaster masterRef;
        private int[] buffCounts = new int[0];
        private readonly List<(BuffIndex buff, float timeLeft)> timedBuffs = new List<(BuffIndex, float)>();
        private bool sprinting;
        private float combatTimer;

        private HealthComponent healthRef;
        private TeamComponent teamRef;
        private ModelLocator modelLocatorRef;
        private CharacterMotor motorRef;
        private CharacterDirection directionRef;
        private InputBankTest inputRef;
        private SkillLocator skillsRef;
        private EquipmentSlot equipmentRef;
        private NetworkIdentity identityRef;

        public HealthComponent healthComponent => Cached(ref healthRef);
        public TeamComponent teamComponent => Cached(ref teamRef);
        public ModelLocator modelLocator => Cached(ref modelLocatorRef);
        public CharacterMotor characterMotor => Cached(ref motorRef);
        public CharacterDirection characterDirection => Cached(ref directionRef);
        public InputBankTest inputBank => Cached(ref inputRef);
        public SkillLocator skillLocator => Cached(ref skillsRef);
        public EquipmentSlot equipmentSlot => Cached(ref equipmentRef);
        public NetworkIdentity networkIdentity => Cached(ref identityRef);

        private T Cached<T>(ref T slot) where T : Component => slot ? slot : (slot = GetComponent<T>());

        public CharacterMaster master
        {
            get => masterRef ? masterRef : null;
            set => masterRef = value;
        }

        public Inventory inventory => master ? master.inventory : null;
        public bool isPlayerControlled => master && master.GetComponent<PlayerCharacterMasterController>();
        /// <summary>
        /// This stub always returns true, while the game reports true only where the body has
        /// network authority.
        /// </summary>
        public bool hasEffectiveAuthority => true;
        public bool isFlying => !characterMotor || characterMotor.isFlying;
        public bool isElite => inventory && EliteDef.FromEquipment(inventory.GetEquipmentIndex());
        public bool outOfCombat => combatTimer <= 0f;

        public bool isSprinting
        {
            get => sprinting;
            set
            {
                if (sprinting == value) return;
                sprinting = value;
                RecalculateStats();
            }
        }

        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;

        // The bottom of the body's capsule, or its origin when it has none.
        public Vector3 footPosition
        {
            get
            {
                var capsule = GetComponent<CapsuleCollider>();
                return capsule ? transform.TransformPoint(capsule.center - Vector3.up * capsule.height * 0.5f) : transform.position;
            }
        }

        public float radius
        {
            get
            {
                var capsule = GetComponent<CapsuleCollider>();
                if (capsule) return capsule.radius;
                var sphere = GetComponent<SphereCollider>();
                return sphere ? sphere.radius : 1f;
            }
        }

        private void Awake()
        {
            RecalculateStats();
        }

        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (aimTimer > 0f) aimTimer -= dt;
            if (combatTimer > 0f) combatTimer -= dt;
            bool buffsChanged = false;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var timed = timedBuffs[i];
                timed.timeLeft -= dt;
                if (timed.timeLeft > 0f)
                {
                    timedBuffs[i] = timed;
                    continue;
                }
                timedBuffs.RemoveAt(i);
                ChangeBuffCount(timed.buff, -1);
                buffsChanged = true;
            }
            if (buffsChanged || CurrentLevel() != level) RecalculateStats();
        }

        public void SetAimTimer(float duration) => aimTimer = Mathf.Max(aimTimer, duration);

        internal void MarkInCombat() => combatTimer = 5f;

        public bool RollCrit() => Util.CheckRoll(crit, master);

        // ---- level and stats

        private float CurrentLevel()
        {
            bool ambient = (bodyFlags & BodyFlags.UsesAmbientLevel) != 0 || (master && master.useAmbientLevel);
            if (ambient && Run.instance) return Mathf.Max(1f, Mathf.Floor(Run.instance.ambientLevel));
            TeamIndex team = teamComponent ? teamComponent.teamIndex : TeamIndex.None;
            return team == TeamIndex.Player ? TeamManager.instance.GetTeamLevel(team) : 1f;
        }

        public void RecalculateStats()
        {
            float oldHealth = maxHealth, oldShield = maxShield;
            level = CurrentLevel();
            // This stub applies only the BoostHp and BoostDamage items and the two buffs below,
            // while the game's RecalculateStats also applies the effects of most other items and
            // buffs.
            float up = level - 1f;
            if (autoCalculateLevelStats)
            {
                // Health, shield and damage grow by a fifth to three tenths of their base a level.
                levelMaxHealth = baseMaxHealth * 0.3f;
                levelMaxShield = baseMaxShield * 0.3f;
                levelRegen = baseRegen * 0.2f;
                levelDamage = baseDamage * 0.2f;
            }
            Inventory items = inventory;
            int boostHp = items ? items.GetItemCountEffective(RoR2Content.Items.BoostHp) : 0;
            int boostDamage = items ? items.GetItemCountEffective(RoR2Content.Items.BoostDamage) : 0;

            // Each BoostHp or BoostDamage item adds a tenth of the body's health or damage.
            maxHealth = (baseMaxHealth + levelMaxHealth * up) * (1f + 0.1f * boostHp);
            maxShield = baseMaxShield + levelMaxShield * up;
            regen = baseRegen + levelRegen * up;
            damage = (baseDamage + levelDamage * up) * (1f + 0.1f * boostDamage);
            // In this stub attack speed and crit take neither level nor items into account, while
            // the game adds per-level growth and item bonuses to both.
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            armor = baseArmor + levelArmor * up;
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * up) * (sprinting ? sprintingSpeedMultiplier : 1f);

            // SmallArmorBoost hardens, Cripple halves speed and softens.
            if (HasBuff(RoR2Content.Buffs.SmallArmorBoost)) armor += 100f;
            if (HasBuff(RoR2Content.Buffs.Cripple))
            {
                armor -= 20f;
                moveSpeed *= 0.5f;
            }

            if (healthComponent) healthComponent.OnMaximaChanged(oldHealth, oldShield);
        }

        // ---- inventory

        // Hooked (On.RoR2.CharacterBody.OnInventoryChanged): runs when the master's inventory
        // changes and when the body spawns.
        public void OnInventoryChanged()
        {
            On.RoR2.CharacterBody.RunOnInventoryChanged(this, self => self.RecalculateStats());
        }

        // Keeps one T on the body while stack > 0, with that stack; removes it at 0.
        public T AddItemBehavior<T>(int stack) where T : ItemBehavior
        {
            T behavior = GetComponent<T>();
            if (stack <= 0)
            {
                if (behavior) Destroy(behavior);
                return null;
            }
            if (!behavior)
            {
                behavior = gameObject.AddComponent<T>();
                behavior.body = this;
            }
            behavior.stack = stack;
            return behavior;
        }

        // ---- buffs

        public int GetBuffCount(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < buffCounts.Length ? buffCounts[(int)buffIndex] : 0;
        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public bool HasBuff(BuffIndex buffIndex) => GetBuffCount(buffIndex) > 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public void SetBuffCount(BuffIndex buffIndex, int count)
        {
            if (buffIndex < 0) return;
            ChangeBuffCount(buffIndex, Mathf.Max(0, count) - GetBuffCount(buffIndex));
            if (count <= 0) timedBuffs.RemoveAll(t => t.buff == buffIndex);
            RecalculateStats();
        }

        // A buff that lasts duration seconds; a buff that cannot stack is refreshed instead.
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef || buffDef.buffIndex < 0) return;
            if (!buffDef.canStack)
            {
                int i = timedBuffs.FindIndex(t => t.buff == buffDef.buffIndex);
                if (i >= 0)
                {
                    timedBuffs[i] = (buffDef.buffIndex, Mathf.Max(timedBuffs[i].timeLeft, duration));
                    return;
                }
                if (HasBuff(buffDef)) return;
            }
            timedBuffs.Add((buffDef.buffIndex, duration));
            ChangeBuffCount(buffDef.buffIndex, 1);
            RecalculateStats();
        }

        private void ChangeBuffCount(BuffIndex buffIndex, int change)
        {
            int i = (int)buffIndex;
            if (i >= buffCounts.Length) Array.Resize(ref buffCounts, Mathf.Max(i + 1, BuffCatalog.buffCount));
            buffCounts[i] = Mathf.Max(0, buffCounts[i] + change);
        }
    }
}
