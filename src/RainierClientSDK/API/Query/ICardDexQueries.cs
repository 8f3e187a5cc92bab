/*
 * Card dex queries: two asynchronous server fetches, one for entries keyed by string and one for
 * overall status, each reporting failures through an error callback, plus three synchronous calls
 * that record client-side seen, viewed and accessed-time state.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ClientNetworking.Models.Inventory;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.CardDex;

namespace RainierClientSDK.source.CardDex {
    public interface ICardDexQueries {
        Task<Dictionary<string, CardDexEntry>> GetCardDexEntriesAsync(System.Action<ErrorResponse> onError);
        Task<CardDexStatusResponse> GetCardDexStatusAsync(System.Action<ErrorResponse> onError);
        
        // Local state methods (not server-side)
        void MarkClassificationCompletedAsSeenForSet(string setId, CardDexClassification classification);
        
        void MarkCardDexEntriesAsViewed(List<string> cardIds);
        
        void SetCardDexAccessedTimestamp(long timestamp);
    }
}
