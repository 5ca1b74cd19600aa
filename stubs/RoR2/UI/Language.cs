// Stand-in for the game's Language: the token -> text table of the current language. The game's
// own few format tokens the plug-in builds on are here; LanguageAPI adds the plug-in's.
using System.Collections.Generic;

namespace RoR2
{
    public static partial class Language
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>
        {
            ["UNLOCK_VIA_ACHIEVEMENT_FORMAT"] = "Unlock by completing \"{0}\": {1}",
            ["UNLOCKED_FORMAT"] = "Unlocked \"{0}\": {1}",
        };

        public static void SetString(string token, string text) => strings[token] = text;

        // An unknown token reads as itself.
        public static string GetString(string token) =>
            token != null && strings.TryGetValue(token, out var text) ? text : token;

        public static string GetStringFormatted(string token, params object[] args) =>
            string.Format(GetString(token), args);
    }
}
