// Stand-in for R2API.Utils: the network-compatibility mark of a plug-in and the helper that hands
// a plug-in's console commands to the game's console.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using RoR2;

namespace R2API.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        EveryoneNeedSameModVersion
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public partial class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }

        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod,
            VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion)
        {
            CompatibilityLevel = compatibility;
            VersionStrictness = versionStrictness;
        }
    }

    public static partial class CommandHelper
    {
        // Registers every static [ConCommand] method of the calling assembly with the console.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddToConsoleWhenReady()
        {
            // This stub registers the commands at once, while R2API waits until the game's console
            // has started.
            var assembly = Assembly.GetCallingAssembly();
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = Array.FindAll(e.Types, t => t != null);
            }
            foreach (var type in types)
                foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    foreach (ConCommandAttribute attribute in method.GetCustomAttributes(typeof(ConCommandAttribute), false))
                        RoR2.Console.RegisterCommand(attribute, method);
        }
    }
}
