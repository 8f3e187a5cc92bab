/*
 * Provides the card info lookup by passing each request straight to the static CardInfo methods,
 * adding no caching or filtering.
 */
using System.Collections.Generic;
using CardDatabase.DataAccess;
using MatchLogic;

namespace RainierClientSDK
{
    public class CardInfoRetriever : ICardInfoRetriever
    {
        public ICardInfo Get(string entityId)
        {
            return CardInfo.Get(entityId);
        }

        public IEnumerable<ICardInfo> GetAllCardInfos()
        {
            return CardInfo.GetAllCardInfos();
        }        
    }
}
