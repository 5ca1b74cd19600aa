// Stand-in for the game's damage and health: DamageInfo and DamageReport, the damage receivers,
// GlobalEventManager's global damage and death events, and HealthComponent, which takes damage
// (armor unless BypassArmor, crit doubles, shield first), heals, regenerates and dies (running
// the body's death behaviour and the global death event).
using System;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        BypassArmor = 1u << 0,
        BypassOneShotProtection = 1u << 1,
        DoT = 1u << 2
    }

    [Serializable]
    public partial struct DamageTypeCombo
    {
        public DamageType damageType;

        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo { damageType = type };

        public bool Has(DamageType type) => (damageType & type) != 0;
    }

    public enum DamageColorIndex : byte
    {
        Default,
        Bleed,
        Item,
        WeakPoint
    }

    // Which procs a chain of hits has already run; the stand-in runs no procs, so it holds nothing.
    [Serializable]
    public partial struct ProcChainMask
    {
    }

    public partial class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public bool crit;
        public Vector3 position;
        public Vector3 force;
        public float procCoefficient = 1f;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public bool rejected;
    }

    public partial class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly TeamIndex victimTeamIndex;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly TeamIndex attackerTeamIndex;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            victimBody = victim ? victim.body : null;
            victimTeamIndex = victimBody && victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = attackerBody && attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
        }
    }

    // Components on a body's object hear of each hit before it lands (and may reject it) and
    // after it has landed.
    public interface IOnIncomingDamageServerReceiver
    {
        void OnIncomingDamageServer(DamageInfo damageInfo);
    }

    public interface IOnTakeDamageServerReceiver
    {
        void OnTakeDamageServer(DamageReport damageReport);
    }

    public partial class GlobalEventManager
    {
        public static readonly GlobalEventManager instance = new GlobalEventManager();

        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;

        // The host's own on-hit item procs run here; the stand-in carries none of the host's
        // items, so a hit brings nothing more than its damage.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }

        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }

        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);

        internal static void CharacterDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
    }

    public partial class HealthComponent : MonoBehaviour
    {
        public bool dontShowHealthbar;

        [NonSerialized]
        public float health;
        [NonSerialized]
        public float shield;

        private bool dead;
        private bool filled;
        private CharacterBody cachedBody;

        public CharacterBody body => cachedBody ? cachedBody : (cachedBody = GetComponent<CharacterBody>());

        public float fullHealth => body ? body.maxHealth : 0f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public bool alive => filled && !dead && health > 0f;

        // Called by the body whenever its maxima change: the first time fills health and shield,
        // later a raised maximum adds the difference and a lowered one caps what is left.
        internal void OnMaximaChanged(float oldHealth, float oldShield)
        {
            if (dead) return;
            if (!filled)
            {
                filled = true;
                health = fullHealth;
                shield = fullShield;
                return;
            }
            health = Mathf.Min(health + Mathf.Max(0f, fullHealth - oldHealth), fullHealth);
            shield = Mathf.Min(shield + Mathf.Max(0f, fullShield - oldShield), fullShield);
        }

        private void FixedUpdate()
        {
            if (alive && body && body.regen > 0f) Heal(body.regen * Time.fixedDeltaTime, default, false);
        }

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null) return;
            TakeDamageProcess(damageInfo);
        }

        // Hooked (On.RoR2.HealthComponent.TakeDamageProcess): the subscribers run first, then the
        // hit itself.
        public void TakeDamageProcess(DamageInfo damageInfo)
        {
            On.RoR2.HealthComponent.RunTakeDamageProcess(this, damageInfo, (self, info) => self.ApplyDamage(info));
        }

        private void ApplyDamage(DamageInfo damageInfo)
        {
            if (!alive || damageInfo.rejected) return;
            foreach (var receiver in GetComponents<IOnIncomingDamageServerReceiver>()) receiver.OnIncomingDamageServer(damageInfo);
            if (body && (body.HasBuff(RoR2Content.Buffs.Immune) || body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)))
                damageInfo.rejected = true;
            if (damageInfo.rejected) return;

            float damage = Mathf.Max(0f, damageInfo.damage);
            if (damageInfo.crit) damage *= 2f;
            if (body && !damageInfo.damageType.Has(DamageType.BypassArmor))
            {
                // Positive armor takes away armor / (100 + armor) of the hit; negative armor adds
                // as much as the same amount of positive armor would take away.
                float armor = body.armor;
                damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }

            float left = damage;
            float fromShield = Mathf.Min(shield, left);
            shield -= fromShield;
            left -= fromShield;
            health -= left;

            CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (body) body.MarkInCombat();
            if (attackerBody) attackerBody.MarkInCombat();

            var report = new DamageReport(damageInfo, this);
            foreach (var receiver in GetComponents<IOnTakeDamageServerReceiver>()) receiver.OnTakeDamageServer(report);
            GlobalEventManager.ServerDamageDealt(report);
            if (health <= 0f) Die(report);
        }

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(health + amount, fullHealth);
            return health - before;
        }

        // Kills the body outright, whatever shields or buffs it has.
        public void Suicide(GameObject killerOverride = null)
        {
            if (!alive) return;
            var info = new DamageInfo
            {
                attacker = killerOverride,
                damage = combinedHealth,
                position = transform.position,
                damageType = DamageType.BypassArmor | DamageType.BypassOneShotProtection,
                procCoefficient = 0f
            };
            Die(new DamageReport(info, this));
        }

        private void Die(DamageReport report)
        {
            if (dead) return;
            dead = true;
            health = 0f;
            shield = 0f;
            var deathBehavior = GetComponent<CharacterDeathBehavior>();
            if (deathBehavior) deathBehavior.OnDeath();
            else Destroy(gameObject);
            var rewards = GetComponent<DeathRewards>();
            if (rewards) rewards.Grant(report);
            GlobalEventManager.CharacterDeath(report);
            if (body && body.master) body.master.OnBodyDeath(body);
        }
    }
}
