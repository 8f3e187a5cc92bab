/*
 * Handles a server request to ready up. It requeues until match info exists and the caches are
 * initialized, then cancels the match timer and notifies ready-up. The game ID is fixed when the
 * handler is built, not read from the message.
 */
using System.Collections.Generic;
using MatchLogic;

namespace RainierClientSDK
{
    public class MatchRequestReadyMessageHandler : RequeuingMessageHandler
    {
        private readonly IMatchService _matchService;
        private readonly string _gameId;

        public MatchRequestReadyMessageHandler(IMatchService matchService, IGameDataCache gameDataCache, ICardCache cardCache, string gameId)
            : base(new List<IRequeueCheck>
            {
                MissingMatchInfoCheck.GetInstance(),
                new UninitializedCachesCheck(gameDataCache, cardCache),
            })
        {
            _matchService = matchService;
            _gameId = gameId;
        }

        protected override HandleMessageResult DerivedHandleMessage(HandleMessageContext context)
        {
            context.TattleTimers?.CancelMatchTimer();

            // The match ID comes from the message, while the game ID is the one the factory read
            // when it built this handler.
            _matchService.NotifyMatchReadyUp(_gameId, context.ServerMessage.matchID);
            
            return HandleMessageResult.Success;
        }
    }
}
