/*
 * Forwards an opponent's emote to the receiveEmoteMessage subscribers unless the opponent is
 * muted. It fails when no match info exists.
 */
using MatchLogic;
using SharedSDKUtils;

namespace RainierClientSDK
{
    public class SendEmoteMessageHandler : IMessageHandler
    {
        public HandleMessageResult HandleMessage(HandleMessageContext context)
        {
            if (context.MatchInfo == null)
            {
                return HandleMessageResult.FailureWithMessage("--MatchInfo returned null!\n" 
                                                              + "Calling from: SendEmoteMessageHandler");
            }

            // A muted opponent still yields success, but the emote is dropped without notifying
            // anyone.
            if (!context.MatchInfo.isMyOpponentMuted)
            {
                MatchService.receiveEmoteMessage?.Invoke(context.ServerMessage.GetValue<string>());
                return HandleMessageResult.SuccessWithMessage("Received opponent avatar: " +
                                                              context.ServerMessage.GetValue<string>());
            }

            return HandleMessageResult.SuccessWithMessage("Opponent is muted");
        }
    }
}
