using System;
using System.Linq;
using System.Reflection;
using RoR2;
using TheEndMod.Dragon;
using TheEndMod.Skins;

namespace TheEndMod
{
    /// <summary>
    /// The typed commands' one console command: "theend &lt;method&gt; [args]" runs the public static
    /// string method of that name (any case) of DevCommands, DevCommandsEnd, DragonDev or
    /// DragonSkins, passing the rest of the line as its one argument (null when nothing follows),
    /// and logs what it returns.
    /// </summary>
    internal static class DevConsole
    {
        private static readonly Type[] Sources = { typeof(DevCommands), typeof(DevCommandsEnd), typeof(DragonDev), typeof(DragonSkins) };

        [ConCommand(commandName = "theend", flags = ConVarFlags.None, helpText = "theend <method> [args]: runs one of The End's typed commands.")]
        private static void CCTheEnd(ConCommandArgs args)
        {
            var method = args.Count == 0 ? null : Sources
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(m => m.ReturnType == typeof(string) && m.GetParameters().Length <= 1
                                     && string.Equals(m.Name, args[0], StringComparison.OrdinalIgnoreCase));
            if (method == null)
            {
                TheEndPlugin.log.LogWarning("theend: no command " + (args.Count == 0 ? "given" : args[0]));
                return;
            }
            string rest = args.Count > 1 ? string.Join(" ", args.userArgs.Skip(1)) : null;
            var result = method.Invoke(null, method.GetParameters().Length == 0 ? null : new object[] { rest });
            TheEndPlugin.log.LogInfo(result);
        }
    }
}
