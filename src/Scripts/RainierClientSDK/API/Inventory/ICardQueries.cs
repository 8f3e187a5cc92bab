/*
 * Card queries: Setup takes an inventory configuration and refresh flags, an asynchronous call
 * fetches card counts keyed by string, and a synchronous cached read writes into a map passed by
 * ref.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;

namespace RainierClientSDK.Inventory {
    public interface ICardQueries {
        Task<bool> Setup(Models.InventoryConfig inventoryConfig,
            System.Action<ErrorResponse> onError,
            bool forceUpdateCompendium = false,
            bool allItemsAlreadyLoadedFromService = false);

        Task<Dictionary<string, int>> GetCardsAsync(
            Dictionary<string, int> reference,
            System.Action<ErrorResponse> onError);

        void GetCachedCards(ref Dictionary<string, int> reference);
    }
}
