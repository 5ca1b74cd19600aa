// The game as the example starts it: the plug-in booted once per test run in its own BepInEx
// folder, a fresh run on a stage for the tests that need one, and typed lines that give back
// what they print.
using System;
using System.IO;
using Example;
using RoR2;
using Console = System.Console;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheEnd.Tests
{
    internal static class World
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "theend-tests-" + Environment.ProcessId, "BepInEx");
        private static string bootOutput;

        // What the start printed while the plug-in and the game's content loaded.
        public static string Boot() => bootOutput ??= Capture(() => Start.Boot(Root));

        // A new run (the last one ends) on the stage of that order, its teleporter charged.
        public static string NewRun(int stageOrder = 5)
        {
            Boot();
            return Capture(() =>
            {
                if (Run.instance)
                    UnityEngine.Object.DestroyImmediate(Run.instance.gameObject);
                Start.StartRun(stageOrder);
            });
        }

        public static string EnterTheEnd() => NewRun() + Capture(Start.EnterTheEnd);

        public static string Type(params string[] lines) => Capture(() =>
        {
            foreach (var line in lines)
                Start.Type(line);
        });

        private static string Capture(Action action)
        {
            var old = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(old);
            }
            return output.ToString();
        }
    }
}
