/*
 * Reloads card data from a ReloadCardDataContext payload during a match. It builds a
 * ClientCardDataReloader around the current match's board state and then notifies the match
 * service with the match ID and payload.
 */
using MatchLogic;
using SharedSDKUtils;

namespace RainierClientSDK
{
    public class ReloadCardDataMessageHandler : IMessageHandler
    {
        private readonly ICardCache _cardCache;
        private readonly ICardInfoRetriever _cardInfoRetriever;
        private readonly IMatchService _matchService;
        private readonly IPlayerInfoRetriever _playerInfoRetriever;

        public ReloadCardDataMessageHandler(ICardCache cardCache,
            ICardInfoRetriever cardInfoRetriever,
            IPlayerInfoRetriever playerInfoRetriever,
            IMatchService matchService)
        {
            _cardCache = cardCache;
            _cardInfoRetriever = cardInfoRetriever;
            _playerInfoRetriever = playerInfoRetriever;
            _matchService = matchService;
        }

        public HandleMessageResult HandleMessage(HandleMessageContext context)
        {
            var matchInfo = context.MatchInfo;
            // Unlike the card cache handler, missing match info fails here instead of requeueing,
            // so the message is not retried.
            if (matchInfo == null)
            {
                return HandleMessageResult.FailureWithMessage("Can't reload card data when not in-match");
            }
            
            var reloadCardData = context.ServerMessage.GetValue<ReloadCardDataContext>();
            // A new reloader is built for each message, tied to this payload, and the single
            // current board state is passed in as the only board to update.
            var clientCardDataReloader = new ClientCardDataReloader(_cardCache, matchInfo, _cardInfoRetriever, _playerInfoRetriever, reloadCardData);
            clientCardDataReloader.UpdateCardData(new[]
            {
                matchInfo.boardState
            });

            // Listeners are told only after the caches and card infos have been reloaded.
            _matchService.NotifyReceiveReloadCardData(matchInfo.matchID, reloadCardData);

            return HandleMessageResult.SuccessWithMessage("Successfully reloaded card data!");
        }
    }
}
