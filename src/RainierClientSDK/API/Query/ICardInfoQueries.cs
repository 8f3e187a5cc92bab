/*
 * Asynchronously fetches card source data for a list of card IDs as a read-only collection;
 * failures go to the error callback.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using MatchLogic;
using SharedLogicUtils.DataTypes;

namespace RainierClientSDK.source.CardInfo {
    public interface ICardInfoQueries {
        Task<ReadOnlyCollection<CardSource>> GetCardDataAsync(List<string> cardIDs, System.Action<ErrorResponse> onError);
    }
}
