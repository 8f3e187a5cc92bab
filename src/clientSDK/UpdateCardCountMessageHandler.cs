/*
 * Applies the server's undefined-card counts for both player decks to the match info, then
 * notifies the receiveUpdateCardCount subscribers.
 */
using MatchLogic;
using SharedSDKUtils;

namespace RainierClientSDK
{
    public class UpdateCardCountMessageHandler : IMessageHandler
    {
        public HandleMessageResult HandleMessage(HandleMessageContext context)
        {
            // Expects at least two entries, index 0 for player 1 and index 1 for player 2. Match
            // info must be non-null here.
            var value = context.ServerMessage.GetValue<int[]>();
            var p1DeckCount = value[0];
            var p2DeckCount = value[1];

            context.MatchInfo.SetCountOfUndefinedCardsInPlayerDecks(p1DeckCount, p2DeckCount);

            MatchService.receiveUpdateCardCount?.Invoke(context.MatchInfo.matchID, value);

            return HandleMessageResult.Success;
        }
    }
}
