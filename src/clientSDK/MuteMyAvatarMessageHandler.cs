/*
 * Stores the server's flag saying whether the local avatar is muted on the match info. It fails
 * without changing anything when no match info exists yet.
 */
using MatchLogic;
using SharedSDKUtils;

namespace RainierClientSDK
{
    public class MuteMyAvatarMessageHandler : IMessageHandler
    {
        public HandleMessageResult HandleMessage(HandleMessageContext context)
        {
            if (context.MatchInfo == null)
            {
                return HandleMessageResult.FailureWithMessage("--MatchInfo returned null!\n" +
                                                              "Calling from: MuteMyAvatarMessageHandler");
            }

            context.MatchInfo.amIMuted = context.ServerMessage.GetValue<bool>();
            // The success text reads the flag from the message again and echoes it.
            return HandleMessageResult.SuccessWithMessage("Mute my avatar: " + context.ServerMessage.GetValue<bool>());
        }
    }
}
