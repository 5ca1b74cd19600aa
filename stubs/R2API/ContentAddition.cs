// Stand-in for R2API's ContentAddition: what a plug-in adds goes into the game's content registry
// (ContentManager) and, for the kinds the game numbers, into their catalogs, which give indices.
using System;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static partial class ContentAddition
    {
        public static bool AddBody(GameObject bodyPrefab) => Add(ref ContentManager.bodyPrefabs, bodyPrefab);
        public static bool AddMaster(GameObject masterPrefab) => Add(ref ContentManager.masterPrefabs, masterPrefab);
        public static bool AddProjectile(GameObject projectilePrefab) => Add(ref ContentManager.projectilePrefabs, projectilePrefab);
        public static bool AddSkillDef(SkillDef skillDef) => Add(ref ContentManager.skillDefs, skillDef);
        public static bool AddSkillFamily(SkillFamily skillFamily) => Add(ref ContentManager.skillFamilies, skillFamily);
        public static bool AddSceneDef(SceneDef sceneDef) => Add(ref ContentManager.sceneDefs, sceneDef);
        public static bool AddGameEndingDef(GameEndingDef gameEndingDef) => Add(ref ContentManager.gameEndingDefs, gameEndingDef);

        public static bool AddEffect(GameObject effectPrefab)
        {
            if (!effectPrefab || Array.Exists(ContentManager.effectDefs, d => d.prefab == effectPrefab))
                return false;
            ContentManager.Add(ref ContentManager.effectDefs, new EffectDef(effectPrefab));
            return true;
        }

        public static SerializableEntityStateType AddEntityState(Type entityStateType, out bool wasAdded)
        {
            wasAdded = entityStateType != null && typeof(EntityState).IsAssignableFrom(entityStateType)
                && Array.IndexOf(ContentManager.entityStateTypes, entityStateType) < 0;
            if (wasAdded)
                ContentManager.Add(ref ContentManager.entityStateTypes, entityStateType);
            return new SerializableEntityStateType(entityStateType);
        }

        public static bool AddItemDef(ItemDef itemDef)
        {
            if (!Add(ref ContentManager.itemDefs, itemDef))
                return false;
            ItemCatalog.Register(itemDef);
            return true;
        }

        public static bool AddEquipmentDef(EquipmentDef equipmentDef)
        {
            if (!Add(ref ContentManager.equipmentDefs, equipmentDef))
                return false;
            EquipmentCatalog.Register(equipmentDef);
            return true;
        }

        public static bool AddBuffDef(BuffDef buffDef)
        {
            if (!Add(ref ContentManager.buffDefs, buffDef))
                return false;
            BuffCatalog.Register(buffDef);
            return true;
        }

        public static bool AddUnlockableDef(UnlockableDef unlockableDef)
        {
            if (!unlockableDef || Array.IndexOf(ContentManager.unlockableDefs, unlockableDef) >= 0)
                return false;
            UnlockableCatalog.Register(unlockableDef);
            return true;
        }

        // Adds what is not there yet; false for nothing or a repeat.
        static bool Add<T>(ref T[] array, T value) where T : UnityEngine.Object
        {
            // This stub accepts content at any time, while R2API rejects additions once the
            // matching catalog has already initialized.
            if (!value || Array.IndexOf(array, value) >= 0)
                return false;
            ContentManager.Add(ref array, value);
            return true;
        }
    }
}
