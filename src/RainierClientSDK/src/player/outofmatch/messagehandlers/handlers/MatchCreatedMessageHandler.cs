/*
 * Handles a match-created message. It optionally clears the card and game-data caches, then stores
 * the card data build date and cache version on the match service. Next it registers a new
 * MatchInfo for this account and game, creates a bot for offline matches, and notifies listeners.
 * Finally it restarts the ready-up timer with the timeout the server sent.
 */
using MatchLogic;
using static MatchLogic.RainierServiceLogger;
using SharedSDKUtils;

namespace RainierClientSDK
{
    public class MatchCreatedMessageHandler : IMessageHandler
    {
        private readonly IGameDataCache _gameDataCache;
        private readonly ICardCache _cardCache;
        private readonly IMatchService _matchService;
        private readonly IRainierClient _rainierClient;

        public MatchCreatedMessageHandler(IGameDataCache gameDataCache,
            ICardCache cardCache,
            IMatchService matchService,
            IRainierClient rainierClient)
        {
            _gameDataCache = gameDataCache;
            _cardCache = cardCache;
            _matchService = matchService;
            _rainierClient = rainierClient;
        }

        public HandleMessageResult HandleMessage(HandleMessageContext context)
        {
            var serverMessage = context.ServerMessage;
            var matchCreated = serverMessage.GetValue<MatchCreated>();
            
            // Both caches are cleared only when the server sets clearCache; otherwise earlier
            // entries carry over into the new match.
            if (matchCreated.clearCache)
            {
                // Clear any remaining cached cards or game objects here...
                _cardCache.Clear();
                _gameDataCache.Clear();
            }

            Log($"--MatchService.OnMatchCreatedReceive\n" +
                $"{matchCreated.Print()}", RainierServiceLogger.LogLevel.DEBUG);

            _matchService.CardDataBuildDate = matchCreated.cardDataBuildDate;
            _matchService.CardCacheVersion = matchCreated.cardCacheVersion;
            // The MatchInfo takes the client's AccountID and the service's GameId, not IDs taken
            // from the message.
            _matchService.AddActiveMatch(new MatchInfo(_rainierClient.AccountID, 
                _matchService.GameId, matchCreated));
            // useAI is passed straight to CreateBot, so an offline match can have a bot whether or
            // not AI is used.
            if (matchCreated.offlineMatch)
                _matchService.CreateBot(matchCreated, matchCreated.useAI);

            _matchService.NotifyMatchCreated(serverMessage.matchID, matchCreated);
            // The timer restarts only after listeners have been notified of the new match.
            _matchService.RestartReadyUpTimer(matchCreated.readyUpTimeout);

            return HandleMessageResult.Success;
        }
    }
}
