/*
 * Looks up card views by entity id, or enumerates all of them.
 */
namespace RainierClientSDK
{
    using System.Collections.Generic;
    using MatchLogic;

    public interface ICardInfoRetriever
    {
        ICardInfo Get(string entityId);
        IEnumerable<ICardInfo> GetAllCardInfos();
    }
}
