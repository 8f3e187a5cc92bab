/*
 * Adds the CardSource list carried by a message to the card cache, but only once match info
 * exists.
 */
using MatchLogic;
using SharedSDKUtils;

namespace RainierClientSDK
{
    public class CardCacheMessageHandler : IMessageHandler
    {
        private readonly ICardCache _cardCache;

        public CardCacheMessageHandler(ICardCache cardCache)
        {
            _cardCache = cardCache;
        }

        public HandleMessageResult HandleMessage(HandleMessageContext context)
        {
            MatchInfo matchInfo = context.MatchInfo;
            ServerMessage serverMessage = context.ServerMessage;

            // Missing match info is treated as "too early": the message is requeued with a
            // printable note, not failed.
            if (matchInfo == null)
            {
                string printableMessage = $"--MatchService.HandlePlayerMessage {serverMessage.messageType}\n" +
                                          $"Received {serverMessage.messageType} when matchInfo is null. Placing back in queue\n" +
                                          $"MessageID:{serverMessage.messageID}";
                return HandleMessageResult.RequeueWithMessage(printableMessage);
            }

            var cardSources = serverMessage.GetValue<System.Collections.Generic.List<CardSource>>();
            // Adds to the cache without clearing it, unlike the full replacement done during a
            // card data reload.
            _cardCache.CacheCards(cardSources);
            
            return HandleMessageResult.Success;
        }
    }
}
