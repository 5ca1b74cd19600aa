using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using TheEndMod.Mobs;

namespace TheEndMod.Items
{
    // The whole of the items side: Elytra, Shulker Shell, Dragon's Breath, Chorus Fruit and the Ender Pearl.
    //
    // Everything here is built at runtime - primitives for the models, pixel art for the icons - because there are no asset bundles.
    internal static class EndItems
    {
        // --- Tier names --------------------------------------------------
        // The vanilla tiers, by asset path.
        public const string Tier1 = "RoR2/Base/Common/Tier1Def.asset";
        public const string Tier2 = "RoR2/Base/Common/Tier2Def.asset";
        public const string Tier3 = "RoR2/Base/Common/Tier3Def.asset";
        public const string Lunar = "RoR2/Base/Common/LunarTierDef.asset";

        // --- Drop tables -------------------------------------------------
        public static ExplicitPickupDropTable wardenDropTable;

        public static void Init()
        {
            Elytra.Init();
            ShulkerShell.Init();
            DragonsBreath.Init();
            ChorusFruit.Init();
            EnderPearl.Init();

            // The warden's drop: the end's loot items, and nothing else.
            wardenDropTable = ScriptableObject.CreateInstance<ExplicitPickupDropTable>();
            wardenDropTable.name = "dtObsidianWarden";
            // This flag stops Unity unloading the table as an unreferenced asset between scenes,
            // which would leave a destroyed table behind.
            wardenDropTable.hideFlags = HideFlags.DontUnloadUnusedAsset; // built at runtime; must not be unloaded as unused
            // Weights sum to 10: Elytra 10%, Shulker Shell 50%, Dragon's Breath 40%.
            wardenDropTable.pickupEntries = new[]
            {
                new ExplicitPickupDropTable.PickupDefEntry { pickupDef = Elytra.itemDef, pickupWeight = 1f },
                new ExplicitPickupDropTable.PickupDefEntry { pickupDef = ShulkerShell.itemDef, pickupWeight = 5f },
                new ExplicitPickupDropTable.PickupDefEntry { pickupDef = DragonsBreath.itemDef, pickupWeight = 4f }
            };

            On.RoR2.CharacterBody.OnInventoryChanged += (orig, self) =>
            {
                // The original runs first so the inventory is already updated before the Elytra
                // count is read.
                orig(self);
                var inv = self.inventory;
                // A body without an inventory gets count 0, which removes any existing
                // ElytraBehavior.
                self.AddItemBehavior<ElytraBehavior>(inv ? inv.GetItemCountEffective(Elytra.itemDef) : 0);
            };

            GlobalEventManager.onCharacterDeathGlobal += MobLoot;
        }

        // What the end's own bodies carry out of it when a player kills them: sometimes a shell off a shulker, a pearl off an enderman.
        private static void MobLoot(DamageReport report)
        {
            // Only monster deaths on the server, and only from player-team attackers, can drop
            // loot.
            if (!NetworkServer.active || !report.victimBody || report.victimTeamIndex != TeamIndex.Monster) return;
            if (!report.attackerBody || report.attackerTeamIndex != TeamIndex.Player) return;

            // Matched by prefix because spawned bodies carry suffixed names such as "(Clone)".
            var name = report.victimBody.name;
            var drop = PickupIndex.none;
            // 4% for shulkers and 2% for endermen, and the roll is adjusted by the killer's luck.
            if (name.StartsWith("ShulkerBody") && Util.CheckRoll(4f, report.attackerMaster))
                drop = PickupCatalog.FindPickupIndex(ShulkerShell.itemDef.itemIndex);
            else if (name.StartsWith("EndermanBody") && Util.CheckRoll(2f, report.attackerMaster))
                drop = PickupCatalog.FindPickupIndex(EnderPearl.equipmentDef.equipmentIndex);

            if (drop != PickupIndex.none)
                PickupDropletController.CreatePickupDroplet(new UniquePickup(drop), report.victimBody.corePosition + Vector3.up, Vector3.up * 15f);
        }

        // --- Registration helpers ----------------------------------------

        public static ItemDef MakeItem(string name, string tierAddress, ItemTag[] tags, Sprite icon, GameObject model)
        {
            var def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            // Must build the same token stems as Tokens, so both use the same name for one item.
            var upper = "THEEND_ITEM_" + name.ToUpperInvariant();
            def.nameToken = upper + "_NAME";
            def.pickupToken = upper + "_PICKUP";
            def.descriptionToken = upper + "_DESC";
            def.loreToken = upper + "_LORE";
            def._itemTierDef = Assets.Load<ItemTierDef>(tierAddress);
            def.tags = tags;
            def.canRemove = true;
            def.hidden = false;
            def.pickupIconSprite = icon;
            def.pickupModelPrefab = model;
            ContentAddition.AddItemDef(def);
            return def;
        }

        public static void Tokens(string name, string displayName, string pickup, string desc, string lore)
        {
            var upper = "THEEND_ITEM_" + name.ToUpperInvariant();
            LanguageAPI.Add(upper + "_NAME", displayName);
            LanguageAPI.Add(upper + "_PICKUP", pickup);
            LanguageAPI.Add(upper + "_DESC", desc);
            LanguageAPI.Add(upper + "_LORE", lore);
        }

        // The pickup model prefab, optionally with a glow.
        public static GameObject PickupModel(string name, float pixelScale, System.Action<Transform> build, Color? glow = null)
        {
            var host = new GameObject(name);
            var mdl = new GameObject("mdl" + name);
            mdl.transform.SetParent(host.transform, false);
            mdl.transform.localScale = Vector3.one * pixelScale;
            build(mdl.transform);
            // Only a non-null glow colour adds a light to the pickup model.
            if (glow != null)
            {
                var light = mdl.AddComponent<Light>();
                light.color = glow.Value;
                light.range = 4f;
                light.intensity = 1.2f;
            }
            // The clone is made without network registration since a pickup model is display only,
            // and the template is destroyed afterwards.
            var prefab = PrefabAPI.InstantiateClone(host, name, false);
            Object.DestroyImmediate(host);
            return prefab;
        }

        public static Transform Mesh(Transform parent, string name, Material mat, System.Action<MeshUtil.BoxBuilder> build, Vector3? pos = null, Quaternion? rot = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos ?? Vector3.zero;
            go.transform.localRotation = rot ?? Quaternion.identity;
            // 0.0625 is one sixteenth, so a 16-texel texture spans 16 pixel units of box, one texel
            // per pixel.
            var b = new MeshUtil.BoxBuilder(BoxModel.Px);
            build(b);
            go.AddComponent<MeshFilter>().sharedMesh = b.ToMesh("mesh" + name);
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        public static Dictionary<char, Color32> Pal(params (char, int, int, int)[] e) => PixelArt.Palette(e);
    }
}
