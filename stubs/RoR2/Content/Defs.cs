// Stand-in for the game's item, equipment, buff and elite definitions: ItemDef (with its tier
// from an ItemTierDef), EquipmentDef, BuffDef, EliteDef (an elite kind, given by its equipment),
// and ColorCatalog's colour names. Each def gets its index when its catalog is set up.
using System;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex
    {
        None = -1
    }

    public enum EquipmentIndex
    {
        None = -1
    }

    public enum BuffIndex
    {
        None = -1
    }

    public enum ItemTier
    {
        Tier1,
        Tier2,
        Tier3,
        Lunar,
        Boss,
        NoTier,
        VoidTier1,
        VoidTier2,
        VoidTier3,
        VoidBoss
    }

    public enum ItemTag
    {
        Damage,
        Utility,
        OnKillEffect,
        SprintRelated
    }

    public static partial class ColorCatalog
    {
        public enum ColorIndex
        {
            Equipment
        }
    }

    public partial class ItemTierDef : ScriptableObject
    {
        public ItemTier tier;
    }

    public partial class ItemDef : ScriptableObject
    {
        [NonSerialized]
        public ItemIndex itemIndex = ItemIndex.None;

        public string nameToken;
        public string pickupToken;
        public string descriptionToken;
        public string loreToken;
        public ItemTierDef _itemTierDef;
        public ItemTag[] tags = new ItemTag[0];
        public bool canRemove = true;
        public bool hidden;
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;

        // Items with no tier def (the host's hidden stat items) have no tier.
        public ItemTier tier => _itemTierDef ? _itemTierDef.tier : ItemTier.NoTier;
    }

    public partial class EquipmentDef : ScriptableObject
    {
        [NonSerialized]
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;

        public string nameToken;
        public string pickupToken;
        public string descriptionToken;
        public string loreToken;
        public float cooldown = 60f;
        public bool canDrop = true;
        public bool enigmaCompatible;
        public bool canBeRandomlyTriggered = true;
        public bool appearsInSinglePlayer = true;
        public bool appearsInMultiPlayer = true;
        public ColorCatalog.ColorIndex colorIndex = ColorCatalog.ColorIndex.Equipment;
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;
    }

    public partial class BuffDef : ScriptableObject
    {
        [NonSerialized]
        public BuffIndex buffIndex = BuffIndex.None;

        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
        public Sprite iconSprite;
    }

    public partial class EliteDef : ScriptableObject
    {
        public EquipmentDef eliteEquipmentDef;
        public float healthBoostCoefficient = 1f;
        public float damageBoostCoefficient = 1f;

        // An elite kind can be spawned when its equipment is in the equipment catalog.
        public bool IsAvailable() => eliteEquipmentDef && eliteEquipmentDef.equipmentIndex != EquipmentIndex.None;

        // The elite kind whose equipment this is, if any.
        public static EliteDef FromEquipment(EquipmentIndex equipmentIndex)
        {
            if (equipmentIndex == EquipmentIndex.None) return null;
            foreach (EliteDef elite in RoR2Content.eliteDefs)
                if (elite.eliteEquipmentDef && elite.eliteEquipmentDef.equipmentIndex == equipmentIndex) return elite;
            return null;
        }
    }
}
