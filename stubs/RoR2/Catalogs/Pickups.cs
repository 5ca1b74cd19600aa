// Stand-in for the game's pickups: PickupIndex (one per item and per equipment), the catalog that
// gives them out and finds them by item, equipment or internal name ("ItemIndex.Name",
// "EquipmentIndex.Name"), and drop tables that pick one by weight.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);

        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value < 0 ? -1 : value;
        }

        public PickupDef pickupDef => PickupCatalog.GetPickupDef(this);

        public string GetPickupNameToken() => pickupDef?.nameToken ?? "???";

        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override string ToString() => pickupDef?.internalName ?? "PickupIndex.none";
    }

    // One pickup as it is handed around (droplets, pickups on the ground).
    [Serializable]
    public partial struct UniquePickup
    {
        public PickupIndex pickupIndex;

        public UniquePickup(PickupIndex pickupIndex)
        {
            this.pickupIndex = pickupIndex;
        }
    }

    // A pickup named in a prefab by its internal name.
    [Serializable]
    public partial struct SerializablePickupIndex
    {
        public string pickupName;
    }

    public partial class PickupDef
    {
        public PickupIndex pickupIndex;
        public string internalName;
        public string nameToken;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public static partial class PickupCatalog
    {
        static readonly List<PickupDef> pickups = new List<PickupDef>();
        static readonly Dictionary<ItemIndex, PickupIndex> byItem = new Dictionary<ItemIndex, PickupIndex>();
        static readonly Dictionary<EquipmentIndex, PickupIndex> byEquipment = new Dictionary<EquipmentIndex, PickupIndex>();
        static readonly Dictionary<string, PickupIndex> byName = new Dictionary<string, PickupIndex>();

        // Items and equipment registered since the last look get their pickups, appended so
        // indices already handed out keep their meaning.
        static void Refresh()
        {
            for (int i = 0; i < ItemCatalog.itemCount; i++)
            {
                var index = (ItemIndex)i;
                if (byItem.ContainsKey(index))
                    continue;
                var def = ItemCatalog.GetItemDef(index);
                if (!def)
                    continue;
                byItem[index] = Add(new PickupDef { internalName = "ItemIndex." + def.name, nameToken = def.nameToken, itemIndex = index });
            }
            for (int i = 0; i < EquipmentCatalog.equipmentCount; i++)
            {
                var index = (EquipmentIndex)i;
                if (byEquipment.ContainsKey(index))
                    continue;
                var def = EquipmentCatalog.GetEquipmentDef(index);
                if (!def)
                    continue;
                byEquipment[index] = Add(new PickupDef { internalName = "EquipmentIndex." + def.name, nameToken = def.nameToken, equipmentIndex = index });
            }
        }

        static PickupIndex Add(PickupDef def)
        {
            def.pickupIndex = new PickupIndex(pickups.Count);
            pickups.Add(def);
            byName[def.internalName] = def.pickupIndex;
            return def.pickupIndex;
        }

        public static PickupDef GetPickupDef(PickupIndex pickupIndex)
        {
            // Every lookup first adds pickups for items and equipment registered since the last
            // call. The game's catalog is built once at start-up and also holds pickups for other
            // things, such as artifacts and coins, which never exist here.
            Refresh();
            return pickupIndex.value >= 0 && pickupIndex.value < pickups.Count ? pickups[pickupIndex.value] : null;
        }

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex)
        {
            Refresh();
            return byItem.TryGetValue(itemIndex, out var index) ? index : PickupIndex.none;
        }

        public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex)
        {
            Refresh();
            return byEquipment.TryGetValue(equipmentIndex, out var index) ? index : PickupIndex.none;
        }

        public static PickupIndex FindPickupIndex(string pickupName)
        {
            Refresh();
            return pickupName != null && byName.TryGetValue(pickupName, out var index) ? index : PickupIndex.none;
        }

        // The pickup of an item or equipment definition; none for anything else.
        internal static PickupIndex FindPickupIndex(UnityEngine.Object def)
        {
            switch (def)
            {
                case ItemDef item when item: return FindPickupIndex(item.itemIndex);
                case EquipmentDef equipment when equipment: return FindPickupIndex(equipment.equipmentIndex);
                default: return PickupIndex.none;
            }
        }
    }

    public abstract partial class PickupDropTable : ScriptableObject
    {
        /// <summary>
        /// Takes no random generator, unlike the game's GenerateDrop, which draws from the
        /// Xoroshiro128Plus passed to it. Drops from these tables therefore follow
        /// UnityEngine.Random, not a run's seed.
        /// </summary>
        public abstract PickupIndex GenerateDrop();
    }

    // A table of listed pickups, one drawn by weight.
    public partial class ExplicitPickupDropTable : PickupDropTable
    {
        [Serializable]
        public partial struct PickupDefEntry
        {
            public UnityEngine.Object pickupDef;
            public float pickupWeight;
        }

        public PickupDefEntry[] pickupEntries = new PickupDefEntry[0];

        public override PickupIndex GenerateDrop()
        {
            float total = 0f;
            foreach (var entry in pickupEntries)
                if (PickupCatalog.FindPickupIndex(entry.pickupDef) != PickupIndex.none)
                    total += Mathf.Max(0f, entry.pickupWeight);
            float roll = UnityEngine.Random.value * total;
            foreach (var entry in pickupEntries)
            {
                var index = PickupCatalog.FindPickupIndex(entry.pickupDef);
                if (index == PickupIndex.none || entry.pickupWeight <= 0f)
                    continue;
                roll -= entry.pickupWeight;
                if (roll <= 0f)
                    return index;
            }
            return PickupIndex.none;
        }
    }
}
