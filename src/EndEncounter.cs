/*
 * Sets up three portal prefabs cloned from the shop portal, plus a winning game ending, then hooks
 * two events. When a teleporter finishes charging on stage 5, the server drops a portal to The End
 * beside it. When The End begins, EndAwakening starts the fight after three seconds. The dragon is
 * spawned with OnDragonDefeated as its callback. That callback spawns a victory exit over the
 * portal pool and a gateway that continues the run, so players choose between ending the run and
 * going on.
 */
using System.Collections;
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace TheEndMod;

/// <summary>
/// Wiring of the encounter: the portal that opens after stage 5, the exits that open once the dragon
/// is slain, and the start of the fight when The End is reached.
/// </summary>
internal static class EndEncounter
{
    public static GameObject endPortalPrefab;     // stage-5 → The End
    public static GameObject exitPortalPrefab;    // The End → ends the run in victory
    public static GameObject gatewayPrefab;       // the dragon's fountain → ordinary next stage
    public static GameEndingDef ending;

    /// <summary>
    /// Passed to BeginEntrance with the path below; index 1 is the point 24 above the origin, the
    /// lowest and most central one.
    /// </summary>
    public const int EntrancePassIndex = 1;

    public static void Init()
    {
        // ---------------- Portals ---------------------------------------------------------
        endPortalPrefab = PrefabAPI.InstantiateClone(Assets.Load<GameObject>(
            "RoR2/Base/PortalShop/PortalShop.prefab"), "PortalTheEnd", true);
        var sx = endPortalPrefab.GetComponent<SceneExitController>();
        // With the run's next-stage choice off, the portal leads to destinationScene, which is The
        // End.
        sx.useRunNextStageScene = false;
        sx.destinationScene = EndStage.sceneDef;
        sx.portalUsedAfterTeleporterEventFinish = false;
        var gi = endPortalPrefab.GetComponent<GenericInteraction>();
        if (gi) gi.contextToken = "THEEND_PORTAL_CONTEXT";
        Dragon.DragonAssets.Recolor(endPortalPrefab, new Color(0.25f, 0.05f, 0.4f));

        exitPortalPrefab = PrefabAPI.InstantiateClone(Assets.Load<GameObject>(
            "RoR2/Base/PortalShop/PortalShop.prefab"), "PortalTheEndExit", true);
        // Without a scene exit, activating this portal changes no scene; OnDragonDefeated attaches
        // the game-over listener instead.
        Object.DestroyImmediate(exitPortalPrefab.GetComponent<SceneExitController>());
        var egi = exitPortalPrefab.GetComponent<GenericInteraction>();
        if (egi) egi.contextToken = "THEEND_EXIT_CONTEXT";
        // The shop portal's own renderers and lights are hidden, and EndExitPool supplies the
        // visible surface.
        foreach (var r in exitPortalPrefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        foreach (var light in exitPortalPrefab.GetComponentsInChildren<Light>(true)) light.enabled = false;
        exitPortalPrefab.AddComponent<EndExitPool>();

        // The reward gateway sends the run on to the next stage.
        gatewayPrefab = PrefabAPI.InstantiateClone(Assets.Load<GameObject>(
            "RoR2/Base/PortalShop/PortalShop.prefab"), "PortalTheEndGateway", true);
        var gsx = gatewayPrefab.GetComponent<SceneExitController>();
        // With a null destination, the gateway goes to the run's chosen next stage, which
        // OnDragonDefeated picks before spawning it.
        gsx.useRunNextStageScene = true;
        gsx.destinationScene = null;
        gsx.portalUsedAfterTeleporterEventFinish = false;
        var ggi = gatewayPrefab.GetComponent<GenericInteraction>();
        if (ggi) ggi.contextToken = "THEEND_GATEWAY_CONTEXT";
        Dragon.DragonAssets.Recolor(gatewayPrefab, new Color(0.85f, 0.3f, 1f));
        foreach (var light in gatewayPrefab.GetComponentsInChildren<Light>(true)) light.intensity *= 0.3f;

        // ---------------- Ending -----------------------------------------------------------
        _ = RoR2Content.GameEndings.MainEnding;   // touch
        ending = ScriptableObject.CreateInstance<GameEndingDef>();
        ending.name = "TheEndDragonEnding";
        ending.endingTextToken = "THEEND_ENDING_TEXT";
        ending.backgroundColor = new Color(0.12f, 0.03f, 0.2f, 0.9f);
        ending.foregroundColor = new Color(0.85f, 0.5f, 1f);
        ending.isWin = true;
        ending.showCredits = true;
        ending.lunarCoinReward = 10;
        ending.gameOverControllerState = new EntityStates.SerializableEntityStateType(
            typeof(EntityStates.GameOver.FinishEndingContent));
        ContentAddition.AddGameEndingDef(ending);

        LanguageAPI.Add("THEEND_PORTAL_CONTEXT", "Enter the portal to The End");
        LanguageAPI.Add("THEEND_EXIT_CONTEXT", "Leave The End (end the run in victory)");
        LanguageAPI.Add("THEEND_GATEWAY_CONTEXT", "Enter the End Gateway (continue the run)");
        LanguageAPI.Add("THEEND_PORTAL_OPEN", "<style=cWorldEvent>An ancient portal hums open... something waits at The End.</style>");
        LanguageAPI.Add("THEEND_SHIELD_UP", "<style=cWorldEvent>The End Crystals shield the dragon. Destroy them all before it can be hurt!</style>");
        LanguageAPI.Add("THEEND_SHIELD_DOWN", "<style=cWorldEvent>The last End Crystal shatters... the dragon is vulnerable!</style>");
        LanguageAPI.Add("THEEND_DRAGON_SLAIN", "<style=cWorldEvent>The dragon is slain! Leave through the fountain to end the run in victory, or step into the End Gateway to keep going.</style>");
        LanguageAPI.Add("THEEND_ENDING_TEXT", "...and the dream ended.");

        // Every completed Teleporter on a stage 5 portals the player to The End.
        TeleporterInteraction.onTeleporterChargedGlobal += OnTeleporterCharged;

        Stage.onServerStageBegin += OnServerStageBegin;
    }

    static void OnTeleporterCharged(TeleporterInteraction tp)
    {
        if (!NetworkServer.active || !TheEndPlugin.portalAfterStage5.Value) return;
        var sceneDef = SceneCatalog.mostRecentSceneDef;
        if (!sceneDef || sceneDef.stageOrder != 5) return;   // stage 5 only
        // The point is 14 units to the teleporter's right. The ray starts 20 above it and reaches
        // 60 down, so ground from 20 above to 40 below snaps the portal onto it. With no hit, the
        // raw point is kept.
        var pos = tp.transform.position + tp.transform.right * 14f;   // a little clear of the machinery
        if (Physics.Raycast(pos + Vector3.up * 20f, Vector3.down, out var hit, 60f, LayerIndex.world.mask))
            pos = hit.point;
        // Forward is the teleporter's left, so the portal faces back toward the teleporter.
        var portal = Object.Instantiate(endPortalPrefab, pos, Quaternion.LookRotation(-tp.transform.right));
        NetworkServer.Spawn(portal);
        Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "THEEND_PORTAL_OPEN" });
    }

    /// <summary>Start the fight once The End stage begins.</summary>
    static void OnServerStageBegin(Stage stage)
    {
        // Does nothing on other stages or when the island wasn't built.
        if (stage.sceneDef != EndStage.sceneDef || !EndIsland.root)
            return;

        // Runs on the Stage object, so the 3 s wait is dropped if the stage goes away first.
        stage.StartCoroutine(RunFight());
    }

    // ---------------------------------------------------------------------------------------

    static readonly Vector3 EntranceStart = new Vector3(-38f, 78f, 258f);
    /// <summary>
    /// Offsets from EndIsland.Origin: from EntranceStart, far out and 78 up, the dragon dives to 24
    /// above the origin, then climbs away to the far side at z -130.
    /// </summary>
    static readonly Vector3[] EntrancePath = {
        new Vector3(-11f, 42f, 74f),
        new Vector3( 0f, 24f,   0f),
        new Vector3( 6f, 30f, -48f),
        new Vector3(11f, 48f, -78f),
        new Vector3(20f, 66f, -130f),
    };

    static IEnumerator RunFight()
    {
        yield return new WaitForSeconds(3f);
        Awakening.EndAwakening.Begin();
    }

    public static CharacterMaster SpawnDragon(bool entrance = false)
    {
        // Both spawn paths share this perch, 3 above the island's perch point.
        var perch = EndIsland.PerchPoint + Vector3.up * 3f;

        if (entrance)
        {
            var start = EndIsland.Origin + EntranceStart;
            // The initial heading points at the first path point, so the dragon starts out facing
            // along its route.
            var master = Dragon.DragonBody.Spawn(start, Quaternion.LookRotation(EndIsland.Origin + EntrancePath[0] - start), perch, OnDragonDefeated);
            var body   = master ? master.GetBody() : null;
            var ctrl   = body ? body.GetComponent<Dragon.DragonController>() : null;
            // Path offsets become world positions here; if the body or controller is missing, the
            // dragon spawns without an entrance.
            if (ctrl) ctrl.BeginEntrance(System.Array.ConvertAll(EntrancePath, p => EndIsland.Origin + p), EntrancePassIndex);
            return master;
        }

        // Without an entrance, it appears 55 up and 55% of the island radius out along +z, facing
        // -z, back across the origin.
        return Dragon.DragonBody.Spawn(
            EndIsland.Origin + new Vector3(0f, 55f, EndIsland.IslandRadius * 0.55f),
            Quaternion.LookRotation(Vector3.back), perch, OnDragonDefeated);
    }

    static void OnDragonDefeated()
    {
        Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "THEEND_DRAGON_SLAIN" });
        // The awakening is told only when an instance exists.
        if (Awakening.EndAwakening.instance)
            Awakening.EndAwakening.instance.OnDragonDefeatedServer();

        var exit = Object.Instantiate(exitPortalPrefab, EndIsland.PortalCenter + Vector3.up * 0.5f, Quaternion.identity);
        NetworkServer.Spawn(exit);
        // Activation grants the unlock, then ends the run with the custom ending; the guard
        // ignores later activations once game over has begun.
        exit.GetComponent<GenericInteraction>().onActivation.AddListener(_ =>
        {
            var run = Run.instance;
            if (!run || run.isGameOverServer) return;

            GrantEndRewards();
            run.BeginGameOver(ending);
        });

        // The next stage is picked from The End's destinations now, so the gateway's
        // useRunNextStageScene has a target.
        if (Run.instance) Run.instance.PickNextStageSceneFromCurrentSceneDestinations();

        // The fountain gateway continues the run to the next stage.
        var gatewayPos = EndIsland.Origin + new Vector3(0f, 0f, 26f);
        // Snaps to ground between 40 above and 40 below the fountain point.
        if (Physics.Raycast(gatewayPos + Vector3.up * 40f, Vector3.down, out var ghit, 80f, LayerIndex.world.mask))
            gatewayPos = ghit.point;
        var gateway = Object.Instantiate(gatewayPrefab, gatewayPos, Quaternion.LookRotation(Vector3.back));
        NetworkServer.Spawn(gateway);
    }

    /// <summary>Grants the dragon variant unlock when the run is ended through the exit.</summary>
    static void GrantEndRewards() => Skins.DragonSkins.GrantUnlock();
}

/// <summary>Glowing star-textured pool surface for the exit portal.</summary>
internal class EndExitPool : MonoBehaviour
{
    /// <summary>
    /// Each pool owns its material, which Update scrolls.
    /// </summary>
    Material mat;
    float t;

    void Start()
    {
        // A 10.4 by 10.4 slab, 0.1 thick, is centred on PortalCenter. It is reparented with its
        // world position kept, so it stays at PortalCenter although the portal itself sits 0.5
        // higher.
        var surface = new GameObject("ExitPoolSurface");
        surface.transform.position = EndIsland.PortalCenter;
        var building = new MeshUtil.BoxBuilder(1f / 4f);
        float s = 10.4f;
        building.Box(Vector3.zero, new Vector3(s, 0.1f, s));
        surface.AddComponent<MeshFilter>().sharedMesh = building.ToMesh("ExitPool");
        mat = Assets.Lit("matExitPool", PixelTextures.White, Color.black, 0f,
            PixelTextures.PortalStars, Color.white, 4f);
        surface.AddComponent<MeshRenderer>().sharedMaterial = mat;
        surface.transform.SetParent(transform, true);
        var light = surface.AddComponent<Light>();
        light.color = new Color(0.4f, 1f, 0.8f);
        light.range = 14f;
        light.intensity = 1.2f;
    }

    void Update()
    {
        t += Time.deltaTime;
        // The emission texture scrolls slowly; after 100 s the offset is (2, 1.3).
        if (mat) mat.SetTextureOffset("_EmTex", new Vector2(t * 0.02f, t * 0.013f));
    }
}
