/*
 * Builds the crystal's networked body prefab from a cloned destructible pot, replacing its look
 * with EndCrystalVisual, adding a hurt box at core height and pinning it in place, then registers
 * it. Crystals are tracked in a shared list that EndCrystalVisual fills and empties; the count and
 * the enumeration skip destroyed or dead bodies instead of pruning the list. Spawning runs on the
 * server only, once per island pillar.
 */
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TheEndMod;

/// <summary>Network-capable End Crystals that mend the dragon while it is near them.</summary>
internal static class EndCrystals
{
    public static GameObject crystalBodyPrefab;
    public static GameObject crystalMasterPrefab;

    internal static readonly List<CharacterBody> crystals = new();
    /// <summary>
    /// Both rescan the whole list on each use; Alive is lazy, so it reflects the list at the moment
    /// it is enumerated.
    /// </summary>
    public static int AliveCount => crystals.Count(c => c && c.healthComponent && c.healthComponent.alive);
    public static IEnumerable<CharacterBody> Alive => crystals.Where(c => c && c.healthComponent && c.healthComponent.alive);

    public const float CoreHeight = 1.2f;

    public static void Init()
    {
        crystalBodyPrefab = PrefabAPI.InstantiateClone(
            Assets.Load<GameObject>("RoR2/Base/ExplosivePotDestructible/ExplosivePotDestructibleBody.prefab"),
            "EndCrystalBody", true);

        var body = crystalBodyPrefab.GetComponent<CharacterBody>();
        body.baseNameToken = "THEEND_CRYSTAL_NAME";
        body.baseMaxHealth = 220f;
        body.levelMaxHealth = 66f;
        // With auto level stats off, health grows by the values set here; level 3 gives 220 + 2 ×
        // 66 = 352.
        body.autoCalculateLevelStats = false;

        var modelLocator = crystalBodyPrefab.GetComponent<ModelLocator>();
        var modelTransform = modelLocator ? modelLocator.modelTransform : null;

        Awakening.SummoningCrystal.HidePot(crystalBodyPrefab);

        if (modelTransform)
        {
            var visual = new GameObject("EndCrystalVisual");
            visual.transform.SetParent(modelTransform, false);
            visual.AddComponent<EndCrystalVisual>();

            var cm = modelTransform.GetComponent<CharacterModel>();
            if (cm)
                cm.baseRendererInfos = new CharacterModel.RendererInfo[0];

            Awakening.SummoningCrystal.AddCoreHurtBox(crystalBodyPrefab, modelTransform, CoreHeight, 2.2f);
        }

        var rb = crystalBodyPrefab.GetComponent<Rigidbody>();
        if (rb)
        {
            // Kinematic and fully frozen, so hits and gravity cannot move the crystal off its
            // pillar.
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.constraints = RigidbodyConstraints.FreezeAll;
        }

        ContentAddition.AddBody(crystalBodyPrefab);
        LanguageAPI.Add("THEEND_CRYSTAL_NAME", "End Crystal");
    }

    public static void SpawnAll()
    {
        if (!NetworkServer.active) return;
        foreach (var p in EndIsland.pillars)
            SpawnOne(p.crystalPos);
    }

    public static CharacterBody SpawnOne(Vector3 pos)
    {
        if (!NetworkServer.active) return null;
        var go = Object.Instantiate(crystalBodyPrefab, pos, Quaternion.identity);
        NetworkServer.Spawn(go);
        return go.GetComponent<CharacterBody>();
    }
}
