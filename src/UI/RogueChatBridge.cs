/*
 * Posts a message to game chat: it sends through the local player agent when one exists, otherwise
 * posts locally as the network's local player, and returns whether either path ran.
 */
using QualeTra.Core;
using Player;
using SNetwork;

namespace QualeTra.UI
{
    internal static class RogueChatBridge
    {
        public static bool TryPostHostMessage(string message)
        {
            try
            {
                if (PlayerManager.TryGetLocalPlayerAgent(out PlayerAgent localPlayerAgent) && localPlayerAgent != null)
                {
                    PlayerChatManager.WantToSentTextMessage(localPlayerAgent, message);
                    return true;
                }

                if (SNet.HasLocalPlayer && SNet.LocalPlayer != null)
                {
                    PlayerChatManager.PostChatMessageLocaly(SNet.LocalPlayer, message);
                    return true;
                }

                return false;
            }
            catch (System.Exception ex)
            {
                // Any exception is logged and reported as false instead of propagating.
                RogueLogger.Error("Failed to post KRP corruption reveal to chat.", ex);
                return false;
            }
        }
    }
}
