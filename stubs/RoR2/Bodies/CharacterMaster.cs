// Stand-in for the game's masters: CharacterMaster (the mind and inventory behind a body, which
// spawns that body), Inventory (item stacks and the equipment, telling the body when they change),
// MasterSummon (a live master and its body from a master prefab), DeathRewards (the experience
// a kill is worth to the killer's team, and the boss reward settings) and MasterSuicideOnTimer (a master that ends after a while).
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.None;

        // Set by MasterSummon.useAmbientLevel: the body's level follows the run's ambient level.
        [NonSerialized]
        public bool useAmbientLevel;

        private GameObject bodyInstance;

        public Inventory inventory => GetComponent<Inventory>();

        public CharacterBody GetBody() => bodyInstance ? bodyInstance.GetComponent<CharacterBody>() : null;

        // A live copy of bodyPrefab whose feet stand on position.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            GameObject go = Instantiate(bodyPrefab, position, rotation);
            var body = go.GetComponent<CharacterBody>();
            if (!body)
            {
                Destroy(go);
                return null;
            }
            bodyInstance = go;
            body.master = this;
            if (body.teamComponent) body.teamComponent.teamIndex = teamIndex;
            go.transform.position += position - body.footPosition;
            NetworkServer.Spawn(go);
            body.OnInventoryChanged();
            return body;
        }

        // Replaces the current body (if any) with a new one from bodyPrefab.
        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            if (bodyInstance) Destroy(bodyInstance);
            bodyInstance = null;
            return SpawnBody(footPosition, rotation);
        }

        // A master that is not a player's ends a moment after its body dies.
        internal void OnBodyDeath(CharacterBody body)
        {
            if (!GetComponent<PlayerCharacterMasterController>()) Destroy(gameObject, 1f);
        }
    }

    public partial class Inventory : MonoBehaviour
    {
        private int[] stacks = new int[0];
        private EquipmentIndex equipment = EquipmentIndex.None;

        public void GiveItem(ItemDef itemDef, int count = 1) => GiveItemPermanent(itemDef, count);

        public void GiveItemPermanent(ItemDef itemDef, int count = 1)
        {
            if (!itemDef || itemDef.itemIndex < 0 || count <= 0) return;
            int i = (int)itemDef.itemIndex;
            if (i >= stacks.Length) Array.Resize(ref stacks, Mathf.Max(i + 1, ItemCatalog.itemCount));
            stacks[i] += count;
            Changed();
        }

        public int GetItemCountEffective(ItemDef itemDef) => itemDef ? GetItemCountEffective(itemDef.itemIndex) : 0;

        public int GetItemCountEffective(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < stacks.Length ? stacks[(int)itemIndex] : 0;

        public int GetTotalItemCountOfTier(ItemTier tier)
        {
            int total = 0;
            for (int i = 0; i < stacks.Length; i++)
            {
                if (stacks[i] <= 0) continue;
                ItemDef def = ItemCatalog.GetItemDef((ItemIndex)i);
                if (def && def.tier == tier) total += stacks[i];
            }
            return total;
        }

        public EquipmentIndex GetEquipmentIndex() => equipment;

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex, bool isRemovingEquipment)
        {
            if (equipment == newEquipmentIndex) return;
            equipment = newEquipmentIndex;
            Changed();
        }

        private void Changed()
        {
            var master = GetComponent<CharacterMaster>();
            CharacterBody body = master ? master.GetBody() : null;
            if (body) body.OnInventoryChanged();
        }
    }

    public partial class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public bool useAmbientLevel;
        public Action<CharacterMaster> preSpawnSetupCallback;

        // A live master (team, level rule and the caller's set-up applied) and its body.
        public CharacterMaster Perform()
        {
            if (!masterPrefab) return null;
            GameObject go = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            var master = go.GetComponent<CharacterMaster>();
            if (!master)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }
            if (teamIndexOverride.HasValue) master.teamIndex = teamIndexOverride.Value;
            master.useAmbientLevel = useAmbientLevel;
            preSpawnSetupCallback?.Invoke(master);
            NetworkServer.Spawn(go);
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    // What a kill is worth: expReward goes to the killer's team (gold has no use in the stand-in).
    // The boss fields are read by the boss group that drops the reward.
    public partial class DeathRewards : MonoBehaviour
    {
        public uint goldReward;
        public uint expReward;
        public UnlockableDef logUnlockableDef;
        public PickupDropTable bossDropTable;
        public SerializablePickupIndex bossPickup;
        public bool overrideBossDropRewards;

        internal void Grant(DamageReport report)
        {
            if (report.attackerTeamIndex != TeamIndex.None) TeamManager.instance.GiveTeamExperience(report.attackerTeamIndex, expReward);
        }
    }

    // Kills the master's body and ends the master lifeTimer seconds after it was added.
    public partial class MasterSuicideOnTimer : MonoBehaviour
    {
        public float lifeTimer;

        private float age;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age < lifeTimer) return;
            var master = GetComponent<CharacterMaster>();
            CharacterBody body = master ? master.GetBody() : null;
            if (body && body.healthComponent) body.healthComponent.Suicide();
            Destroy(gameObject);
        }
    }
}
