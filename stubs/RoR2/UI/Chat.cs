// Stand-in for the game's chat: a broadcast message is built into its text (tokens resolved
// through Language) and printed as "[Chat] text".
using System.Linq;

namespace RoR2
{
    public static partial class Chat
    {
        public abstract partial class ChatMessageBase
        {
            public abstract string ConstructChatString();
        }

        // baseToken's text with paramTokens (each resolved too) formatted into it.
        public partial class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;

            public override string ConstructChatString()
            {
                if (paramTokens == null || paramTokens.Length == 0)
                    return Language.GetString(baseToken);
                return Language.GetStringFormatted(baseToken, paramTokens.Select(t => (object)Language.GetString(t)).ToArray());
            }
        }

        public static void SendBroadcastChat(ChatMessageBase message) => AddMessage(message.ConstructChatString());

        public static void AddMessage(string text)
        {
            System.Console.WriteLine("[Chat] " + text);
        }
    }
}
