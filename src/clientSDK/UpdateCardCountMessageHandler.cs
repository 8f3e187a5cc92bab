using MatchLogic;
using SharedSDKUtils;

namespace RainierClientSDK
{
    public class UpdateCardCountMessageHandler : IMessageHandler
    {
        public HandleMessageResult HandleMessage(HandleMessageContext context)
        {
            var value = context.ServerMessage.GetValue<int[]>();
            var playerIndex = value[0];
            var undefinedCardCount = value[1];

            context.MatchInfo.SetCountOfUndefinedCardsInPlayerDecks(playerIndex, undefinedCardCount);

            MatchService.receiveUpdateCardCount?.Invoke(context.MatchInfo.matchID, value);

            return HandleMessageResult.Success;
        }
    }
}
