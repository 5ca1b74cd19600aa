// Stand-in for the game's run: the players' masters, the stages it goes through (each loaded as a
// scene, begun as a Stage, with the players' bodies placed at the scene's spawn points), the
// difficulty that grows with time and cleared stages, the next stage, unlocks and the game's end.
// Also Stage (the stage being played) and RoR2Application (the game's application object, which
// owns the console and raises the fixed-update event).
using System;
using System.Linq;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public partial class Run : MonoBehaviour
    {
        public const int StagesPerLoop = 5;

        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;

        [NonSerialized]
        public int stageClearCount;
        [NonSerialized]
        public SceneDef nextStageScene;

        // Seconds of play, counted while the run is not over.
        public float time { get; private set; }
        public bool isGameOverServer { get; private set; }
        public GameEndingDef gameOverEnding { get; private set; }

        public int loopClearCount => stageClearCount / StagesPerLoop;

        // Grows by a tenth per minute and by a fifth per cleared stage.
        public float difficultyCoefficient => (1f + 0.1f * time / 60f) * Mathf.Pow(1.2f, stageClearCount);

        // The level monsters spawn at: three levels per unit of difficulty above 1.
        public float ambientLevel => Mathf.Min(1f + 3f * (difficultyCoefficient - 1f), 99f);

        public int participatingPlayerCount => PlayerCharacterMasterController.instances.Count(p => p.isConnected);

        public int livingPlayerCount => PlayerCharacterMasterController.instances.Count(p =>
        {
            var body = p.isConnected && p.master ? p.master.GetBody() : null;
            return body && body.healthComponent && body.healthComponent.alive;
        });

        static Run()
        {
            SceneManager.populateScene = Host.Scenes.Populate;
        }

        void OnEnable()
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
        }

        void OnDisable()
        {
            if (instance == this)
                instance = null;
        }

        // The run's players' masters and their HUDs end with it.
        void OnDestroy()
        {
            foreach (var player in PlayerCharacterMasterController.instances.ToArray())
                Destroy(player.gameObject);
            foreach (var panel in FindObjectsOfType<ObjectivePanelController>())
                Destroy(panel.gameObject);
        }

        void Start()
        {
            SetupPlayers();
            onRunStartGlobal?.Invoke(this);
        }

        void FixedUpdate()
        {
            if (!isGameOverServer)
                time += Time.fixedDeltaTime;
        }

        public int GetDifficultyScaledCost(int baseCost) => Mathf.RoundToInt(baseCost * difficultyCoefficient);

        // Each player without a master gets one (kept across stages) for their chosen survivor, and a
        // local player the HUD's objective panel.
        void SetupPlayers()
        {
            foreach (var user in NetworkUser.readOnlyInstancesList)
            {
                if (user.master)
                    continue;
                var go = new GameObject("PlayerMaster");
                DontDestroyOnLoad(go);
                go.AddComponent<NetworkIdentity>();
                go.AddComponent<Inventory>();
                var master = go.AddComponent<CharacterMaster>();
                master.teamIndex = TeamIndex.Player;
                master.bodyPrefab = user.survivorPreference ? user.survivorPreference.bodyPrefab : null;
                var controller = go.AddComponent<PlayerCharacterMasterController>();
                controller.networkUser = user;
                user.masterController = controller;
                NetworkServer.Spawn(go);
                if (user.localUser != null)
                {
                    var hud = new GameObject("HUD");
                    DontDestroyOnLoad(hud);
                    hud.AddComponent<ObjectivePanelController>().master = master;
                }
            }
        }

        // Loads the scene of sceneDef (which places its own objects), begins its Stage and puts
        // each player's body at one of the scene's spawn points.
        public void AdvanceStage(SceneDef nextScene)
        {
            SetupPlayers();
            if (Stage.instance)
                stageClearCount++;
            nextStageScene = null;
            SceneCatalog.mostRecentSceneDef = nextScene;
            SceneManager.LoadScene(nextScene.cachedName);

            var stage = new GameObject("Stage").AddComponent<Stage>();
            stage.sceneDef = nextScene;
            var points = SpawnPoint.readOnlyInstancesList.ToArray();
            var players = PlayerCharacterMasterController.instances.Where(p => p.isConnected && p.master).ToArray();
            for (int i = 0; i < players.Length; i++)
            {
                var at = points.Length > 0 ? points[i % points.Length].transform : null;
                players[i].master.Respawn(at ? at.position : Vector3.zero, at ? at.rotation : Quaternion.identity);
            }
            Stage.RaiseServerStageBegin(stage);
        }

        // The next stage: drawn from the current scene's destinations.
        public void PickNextStageSceneFromCurrentSceneDestinations()
        {
            var current = SceneCatalog.mostRecentSceneDef;
            nextStageScene = current && current.destinationsGroup ? current.destinationsGroup.PickScene() : null;
        }

        public void GrantUnlockToAllParticipatingPlayers(UnlockableDef unlockableDef)
        {
            foreach (var player in PlayerCharacterMasterController.instances.ToArray())
                if (player.isConnected)
                    player.networkUser.ServerHandleUnlock(unlockableDef);
        }

        // Ends the run with that ending, once.
        public void BeginGameOver(GameEndingDef gameEndingDef)
        {
            if (isGameOverServer)
                return;
            isGameOverServer = true;
            gameOverEnding = gameEndingDef;
            Debug.Log($"Game over ({(gameEndingDef && gameEndingDef.isWin ? "won" : "lost")}): " +
                (gameEndingDef ? Language.GetString(gameEndingDef.endingTextToken) : ""));
        }
    }

    public partial class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onServerStageBegin;

        public SceneDef sceneDef;

        void OnEnable()
        {
            instance = this;
        }

        void OnDisable()
        {
            if (instance == this)
                instance = null;
        }

        internal static void RaiseServerStageBegin(Stage stage) => onServerStageBegin?.Invoke(stage);
    }

    public partial class RoR2Application : MonoBehaviour
    {
        public static event Action onFixedUpdate;

        void Awake()
        {
            DontDestroyOnLoad(gameObject);
            if (!GetComponent<Console>())
                gameObject.AddComponent<Console>();
        }

        void FixedUpdate() => onFixedUpdate?.Invoke();
    }
}
