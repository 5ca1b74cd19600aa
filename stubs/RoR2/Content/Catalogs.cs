// Stand-in for the game's item, equipment and buff catalogs: each numbers its defs in the order
// they are registered (the host's own content when first named, the plug-in's when the content
// is set up) and finds them by index or name.
using System.Collections.Generic;

namespace RoR2
{
    public static partial class ItemCatalog
    {
        private static readonly List<ItemDef> defs = new List<ItemDef>();

        public static int itemCount => defs.Count;

        public static void Register(ItemDef def)
        {
            if (!def || def.itemIndex != ItemIndex.None) return;
            def.itemIndex = (ItemIndex)defs.Count;
            defs.Add(def);
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < defs.Count ? defs[(int)itemIndex] : null;

        public static ItemIndex FindItemIndex(string itemName)
        {
            foreach (ItemDef def in defs)
                if (def.name == itemName) return def.itemIndex;
            return ItemIndex.None;
        }
    }

    public static partial class EquipmentCatalog
    {
        private static readonly List<EquipmentDef> defs = new List<EquipmentDef>();

        public static int equipmentCount => defs.Count;

        public static void Register(EquipmentDef def)
        {
            if (!def || def.equipmentIndex != EquipmentIndex.None) return;
            def.equipmentIndex = (EquipmentIndex)defs.Count;
            defs.Add(def);
        }

        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex) => equipmentIndex >= 0 && (int)equipmentIndex < defs.Count ? defs[(int)equipmentIndex] : null;
    }

    public static partial class BuffCatalog
    {
        private static readonly List<BuffDef> defs = new List<BuffDef>();

        public static int buffCount => defs.Count;

        public static void Register(BuffDef def)
        {
            if (!def || def.buffIndex != BuffIndex.None) return;
            def.buffIndex = (BuffIndex)defs.Count;
            defs.Add(def);
        }

        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < defs.Count ? defs[(int)buffIndex] : null;
    }
}
