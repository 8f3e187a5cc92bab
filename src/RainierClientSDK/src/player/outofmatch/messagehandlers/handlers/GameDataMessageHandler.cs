/*
 * Adds the cached objects from a GameDataCacheMessage payload to the game data cache.
 * MissingMatchInfoCheck is the only requeue check handed to the RequeuingMessageHandler base.
 */
using System.Collections.Generic;
using MatchLogic;

namespace RainierClientSDK
{
    public class GameDataMessageHandler : RequeuingMessageHandler
    {
        private readonly IGameDataCache _gameDataCache;

        public GameDataMessageHandler(IGameDataCache gameDataCache)
            : base(new List<IRequeueCheck> {
                MissingMatchInfoCheck.GetInstance(),
            })
        {
            _gameDataCache = gameDataCache;
        }

        protected override HandleMessageResult DerivedHandleMessage(HandleMessageContext context)
        {
            var serverMessage = context.ServerMessage;
            var cacheMessage = serverMessage.GetValue<GameDataCacheMessage>();
            _gameDataCache.AddCachedObjects(cacheMessage);

            return HandleMessageResult.Success;
        }
    }
}
