// Stand-in for the game's encounters: a CombatSquad of masters reports its defeat once every
// member's body is dead; a BossGroup beside it drops the reward then (the bosses' own pickups,
// its drop table, or an item of the reward tier) as droplets over its drop position, and the boss
// fight is over: the encounter object goes (and the stage's boss music with it). Also the
// teleporter, charged after it is used, and the combat directors (which spawn nothing here).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CombatSquad : MonoBehaviour
    {
        readonly List<CharacterMaster> members = new List<CharacterMaster>();

        bool defeatedServer;

        public event Action<CharacterMaster> onMemberAddedServer;
        public event Action onDefeatedServer;

        public void AddMember(CharacterMaster memberMaster)
        {
            if (!memberMaster || members.Contains(memberMaster))
                return;
            members.Add(memberMaster);
            onMemberAddedServer?.Invoke(memberMaster);
        }

        // A member is down when its master or its body is gone or its body is dead.
        static bool Defeated(CharacterMaster master)
        {
            var body = master ? master.GetBody() : null;
            return !body || !body.healthComponent || !body.healthComponent.alive;
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || defeatedServer || members.Count == 0)
                return;
            if (!members.TrueForAll(Defeated))
                return;
            defeatedServer = true;
            onDefeatedServer?.Invoke();
        }
    }

    public partial class BossGroup : MonoBehaviour
    {
        public bool shouldDisplayHealthBarOnHud;
        public bool shouldCreateObjectiveEntry = true;
        public bool forceTier3Reward;
        public float bossDropChance = 0.15f;
        public bool scaleRewardsByPlayerCount = true;
        public Transform dropPosition;
        public PickupDropTable dropTable;

        CombatSquad combatSquad;
        // The bosses' own pickups, gathered as they join; overridden when one of them says so.
        readonly List<PickupIndex> bossDrops = new List<PickupIndex>();
        bool bossDropsOverride;

        void Awake()
        {
            combatSquad = GetComponent<CombatSquad>();
            if (!combatSquad)
                return;
            combatSquad.onMemberAddedServer += OnMemberAddedServer;
            combatSquad.onDefeatedServer += DropRewards;
        }

        void OnMemberAddedServer(CharacterMaster master)
        {
            var rewards = master.bodyPrefab ? master.bodyPrefab.GetComponent<DeathRewards>() : null;
            if (!rewards)
                return;
            var pickup = PickupCatalog.FindPickupIndex(rewards.bossPickup.pickupName);
            if (pickup != PickupIndex.none)
                bossDrops.Add(pickup);
            if (rewards.bossDropTable)
            {
                var drop = rewards.bossDropTable.GenerateDrop();
                if (drop != PickupIndex.none)
                    bossDrops.Add(drop);
            }
            bossDropsOverride |= rewards.overrideBossDropRewards;
        }

        // One drop per participating player (or one), fanned out around the drop position; then the
        // fight is over and the encounter goes.
        void DropRewards()
        {
            int count = scaleRewardsByPlayerCount && Run.instance ? Mathf.Max(1, Run.instance.participatingPlayerCount) : 1;
            Vector3 at = dropPosition ? dropPosition.position : transform.position;
            for (int i = 0; i < count; i++)
            {
                PickupIndex drop;
                if (bossDrops.Count > 0 && (bossDropsOverride || UnityEngine.Random.value < bossDropChance))
                    drop = bossDrops[UnityEngine.Random.Range(0, bossDrops.Count)];
                else if (dropTable)
                    drop = dropTable.GenerateDrop();
                else
                    drop = RandomItemOfTier(forceTier3Reward ? ItemTier.Tier3 : ItemTier.Tier2);
                if (drop == PickupIndex.none)
                    continue;
                Vector3 velocity = Quaternion.AngleAxis(360f * i / count, Vector3.up) * new Vector3(0f, 20f, count > 1 ? 5f : 0f);
                PickupDropletController.CreatePickupDroplet(new UniquePickup(drop), at, velocity);
            }
            Destroy(gameObject);
        }

        static PickupIndex RandomItemOfTier(ItemTier tier)
        {
            var candidates = new List<PickupIndex>();
            for (int i = 0; i < ItemCatalog.itemCount; i++)
            {
                var def = ItemCatalog.GetItemDef((ItemIndex)i);
                if (def && def.tier == tier && !def.hidden)
                    candidates.Add(PickupCatalog.FindPickupIndex(def.itemIndex));
            }
            return candidates.Count > 0 ? candidates[UnityEngine.Random.Range(0, candidates.Count)] : PickupIndex.none;
        }
    }

    // The teleporter: used once it charges over chargeDuration seconds, then tells everyone.
    public partial class TeleporterInteraction : MonoBehaviour, IInteractable
    {
        public enum ActivationState
        {
            Idle,
            Charging,
            Charged
        }

        public static TeleporterInteraction instance { get; private set; }
        public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;

        public float chargeDuration = 90f;

        [NonSerialized]
        public ActivationState activationState;
        [NonSerialized]
        public float chargeFraction;

        void OnEnable()
        {
            instance = this;
        }

        void OnDisable()
        {
            if (instance == this)
                instance = null;
        }

        public Interactability GetInteractability(Interactor activator) =>
            activationState == ActivationState.Idle ? Interactability.Available : Interactability.Disabled;

        public void OnInteractionBegin(Interactor activator) => activationState = ActivationState.Charging;

        void FixedUpdate()
        {
            if (activationState != ActivationState.Charging)
                return;
            chargeFraction = Mathf.Min(1f, chargeFraction + Time.fixedDeltaTime / Mathf.Max(chargeDuration, 0.0001f));
            if (chargeFraction < 1f)
                return;
            activationState = ActivationState.Charged;
            onTeleporterChargedGlobal?.Invoke(this);
        }
    }

    // The stage's monster spawner; it spawns nothing here, but can be switched off.
    public partial class CombatDirector : MonoBehaviour
    {
        public static readonly List<CombatDirector> instancesList = new List<CombatDirector>();

        void OnEnable()
        {
            instancesList.Add(this);
        }

        void OnDisable()
        {
            instancesList.Remove(this);
        }
    }
}
