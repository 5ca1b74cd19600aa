// Stand-in for the host's own content that the plug-in names: the hidden stat items (BoostHp,
// BoostDamage), the buffs (Immune, HiddenInvincibility, SmallArmorBoost, Cripple), the elite kinds
// and their equipment. Each def is made and registered with its catalog when first named.
using UnityEngine;

namespace RoR2
{
    public static partial class RoR2Content
    {
        public static partial class Items
        {
            public static readonly ItemDef BoostHp = Item("BoostHp");
            public static readonly ItemDef BoostDamage = Item("BoostDamage");
        }

        public static partial class Buffs
        {
            public static readonly BuffDef Immune = Buff("Immune", false, false);
            public static readonly BuffDef HiddenInvincibility = Buff("HiddenInvincibility", false, true);
            public static readonly BuffDef SmallArmorBoost = Buff("SmallArmorBoost", false, false);
            public static readonly BuffDef Cripple = Buff("Cripple", true, false);
        }

        public static partial class Equipment
        {
            public static readonly EquipmentDef EliteFireEquipment = EliteEquipment("EliteFireEquipment");
            public static readonly EquipmentDef EliteLightningEquipment = EliteEquipment("EliteLightningEquipment");
            public static readonly EquipmentDef EliteIceEquipment = EliteEquipment("EliteIceEquipment");
            public static readonly EquipmentDef ElitePoisonEquipment = EliteEquipment("ElitePoisonEquipment");
            public static readonly EquipmentDef EliteHauntedEquipment = EliteEquipment("EliteHauntedEquipment");
        }

        // The first three are the common elites, the last two the stronger ones met after a loop.
        public static partial class Elites
        {
            public static readonly EliteDef Fire = Elite("EliteFire", Equipment.EliteFireEquipment, 4f, 2f);
            public static readonly EliteDef Lightning = Elite("EliteLightning", Equipment.EliteLightningEquipment, 4f, 2f);
            public static readonly EliteDef Ice = Elite("EliteIce", Equipment.EliteIceEquipment, 4f, 2f);
            public static readonly EliteDef Poison = Elite("ElitePoison", Equipment.ElitePoisonEquipment, 18f, 6f);
            public static readonly EliteDef Haunted = Elite("EliteHaunted", Equipment.EliteHauntedEquipment, 18f, 6f);
        }

        internal static EliteDef[] eliteDefs => new[] { Elites.Fire, Elites.Lightning, Elites.Ice, Elites.Poison, Elites.Haunted, DLC1Content.Elites.Earth };

        /// <summary>
        /// Builds the def in code and registers it with its catalog on first use, whereas the game
        /// loads these defs from its content packs and fills its catalogs from them at startup.
        /// </summary>
        internal static ItemDef Item(string name)
        {
            var def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            def.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
            def.hidden = true;
            def.canRemove = false;
            ItemCatalog.Register(def);
            return def;
        }

        internal static BuffDef Buff(string name, bool isDebuff, bool isHidden)
        {
            var def = ScriptableObject.CreateInstance<BuffDef>();
            def.name = "bd" + name;
            def.isDebuff = isDebuff;
            def.isHidden = isHidden;
            BuffCatalog.Register(def);
            return def;
        }

        internal static EquipmentDef EliteEquipment(string name)
        {
            var def = ScriptableObject.CreateInstance<EquipmentDef>();
            def.name = name;
            def.nameToken = "EQUIPMENT_" + name.ToUpperInvariant() + "_NAME";
            def.canDrop = false;
            def.canBeRandomlyTriggered = false;
            EquipmentCatalog.Register(def);
            return def;
        }

        internal static EliteDef Elite(string name, EquipmentDef equipment, float healthBoost, float damageBoost)
        {
            var def = ScriptableObject.CreateInstance<EliteDef>();
            def.name = name;
            def.eliteEquipmentDef = equipment;
            def.healthBoostCoefficient = healthBoost;
            def.damageBoostCoefficient = damageBoost;
            return def;
        }
    }

    // The expansion's content the plug-in names: the Earth elite.
    public static partial class DLC1Content
    {
        public static partial class Equipment
        {
            public static readonly EquipmentDef EliteEarthEquipment = RoR2Content.EliteEquipment("EliteEarthEquipment");
        }

        public static partial class Elites
        {
            public static readonly EliteDef Earth = RoR2Content.Elite("EliteEarth", Equipment.EliteEarthEquipment, 4f, 2f);
        }
    }
}
