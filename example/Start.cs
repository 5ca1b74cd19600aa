// The start: plays BepInEx's and the game's part around the plug-in, and no more. BepInEx creates
// the plug-in on its manager object; the game loads its content, runs its catalog set-up, starts a
// run with one local player on a stage-5 map, charges its teleporter and walks the player into the
// portal the plug-in opened beside it; typed lines then go to the game's console, and
// `wait <seconds>` lets the game run.
using System.Globalization;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Example
{
    public static class Start
    {
        public static LocalUser user;

        // BepInEx's part, then the game's content and catalog set-up.
        public static void Boot(string bepInExRoot)
        {
            Paths.BepInExRootPath = bepInExRoot;
            new GameObject("RoR2Application").AddComponent<RoR2Application>();
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            manager.AddComponent<TheEndMod.TheEndPlugin>();
            Host.Game.LoadContent();
        }

        // A run hosted here, with one local player on the stand-in survivor, on the stage of that
        // order, whose teleporter is then charged.
        public static void StartRun(int stageOrder = 5)
        {
            NetworkServer.active = true;
            user = user ?? Host.Game.AddLocalPlayer(Host.Game.survivor);
            var run = new GameObject("Run").AddComponent<Run>();
            Host.Loop.Step();
            run.AdvanceStage(SceneCatalog.FindSceneDef("stage" + stageOrder));
            Host.Loop.Step();
            var teleporter = TeleporterInteraction.instance;
            user.cachedBody.GetComponent<Interactor>().AttemptInteraction(teleporter.gameObject);
            while (teleporter && teleporter.activationState != TeleporterInteraction.ActivationState.Charged)
                Host.Loop.Step();
        }

        // The player walks into the portal the plug-in opened beside the teleporter and uses it,
        // and the game steps until the next stage has loaded; with no portal the player stays put.
        public static void EnterTheEnd()
        {
            var portal = Object.FindObjectOfType<SceneExitController>();
            if (!portal)
                return;
            var stage = SceneCatalog.mostRecentSceneDef;
            TeleportHelper.TeleportBody(user.cachedBody, portal.transform.position);
            user.cachedBody.GetComponent<Interactor>().AttemptInteraction(portal.gameObject);
            for (int i = 0; i < 500 && SceneCatalog.mostRecentSceneDef == stage; i++)
                Host.Loop.Step();
            Host.Loop.Step();
        }

        // One typed line: `wait <seconds>` steps the game, anything else goes to the console.
        public static void Type(string line)
        {
            var words = line.Trim().Split(' ', 2);
            if (words[0] == "wait")
                Host.Loop.Run(words.Length > 1 ? float.Parse(words[1], CultureInfo.InvariantCulture) : 1f);
            else if (words[0].Length > 0)
                RoR2.Console.instance.SubmitCmd(user.currentNetworkUser, line);
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            Start.Boot(args.Length > 0 ? args[0] : System.IO.Path.GetFullPath("BepInEx"));
            Start.StartRun();
            Start.EnterTheEnd();
            string line;
            while ((line = System.Console.ReadLine()) != null)
                Start.Type(line);
        }
    }
}
