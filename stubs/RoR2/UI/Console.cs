// Stand-in for the game's console: commands are static methods marked [ConCommand], registered
// by name; a submitted line is split into words, the first names the command (any case) and the
// rest are its arguments.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum ConVarFlags
    {
        None = 0
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public partial class ConCommandAttribute : Attribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText = "";
    }

    public partial struct ConCommandArgs
    {
        public List<string> userArgs;

        public int Count => userArgs.Count;
        public string this[int i] => userArgs[i];
    }

    public partial class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }

        static readonly Dictionary<string, (ConCommandAttribute attribute, MethodInfo method)> commands =
            new Dictionary<string, (ConCommandAttribute, MethodInfo)>(StringComparer.OrdinalIgnoreCase);

        internal static void RegisterCommand(ConCommandAttribute attribute, MethodInfo method) =>
            commands[attribute.commandName] = (attribute, method);

        void Awake()
        {
            instance = this;
        }

        /// <summary>
        /// Here sender is ignored, and the ConCommandArgs passed to a command carry no sender; the
        /// game's ConCommandArgs carry the submitting NetworkUser.
        /// </summary>
        public void SubmitCmd(NetworkUser sender, string cmd)
        {
            var words = Split(cmd);
            if (words.Count == 0)
                return;
            string name = words[0];
            words.RemoveAt(0);
            if (!commands.TryGetValue(name, out var command))
            {
                Debug.Log($"Command \"{name}\" not found.");
                return;
            }
            var args = new ConCommandArgs { userArgs = words };
            try
            {
                command.method.Invoke(null, new object[] { args });
            }
            catch (TargetInvocationException e)
            {
                Debug.Log($"Command \"{name}\" failed: {e.InnerException}");
            }
        }

        // Words are split on white space; double quotes keep spaces inside one word.
        static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line ?? "")
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any)
                        words.Add(word.ToString());
                    word.Clear();
                    any = false;
                }
                else
                {
                    word.Append(c);
                    any = true;
                }
            }
            if (any)
                words.Add(word.ToString());
            return words;
        }
    }
}

namespace RoR2.ConVar
{
    // The console's variables. The plug-in imports the namespace but defines none.
    public abstract partial class BaseConVar
    {
    }
}
