using RainierClientSDK.Inventory;
using RainierClientSDK.Query;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using SharedLogicUtils.source.DataTypes.Analytics;

namespace RainierClientSDK.source.Gift
{
    /// <summary>
    /// Static facade over one GiftQuery. Setup must run first, because every member dereferences
    /// helper.
    /// </summary>
    public class Gift
    {
        internal static GiftQuery helper;

        /// <summary>
        /// Sets up the gift handler
        /// </summary>
        /// <param name="serviceQuery">Query client.</param>
        /// <param name="ownedItemsHelper">Owned items helper.</param>
        public static async Task<bool> Setup(IServiceQuery serviceQuery, OwnedItemsHelper ownedItemsHelper)
        {
            // There is no await here, so the task completes synchronously and always reports true.
            helper = new GiftQuery(serviceQuery, ownedItemsHelper);
            return true;
        }

        public static async Task UpdateGiftInfoAsync(Action<ErrorResponse> onError)
        {
            await helper.UpdateGiftInfoAsync(onError);
        }

        /// <summary>
        /// A live read-only view over GiftQuery's list. Its contents change whenever the cache is
        /// updated, and reading it requires Setup first.
        /// </summary>
        public static ReadOnlyCollection<string> claimedGifts_V_1_0 => helper.claimedGifts_V_1_0;

        /// <summary>
        /// Method to get the CLIENTIDs from given gifts.Returns the Item Data list which has information about all the cards gifted and its amount; Cost-0,Gems,Gold etc.
        /// </summary>
        /// <returns>List Of ItemData where each entry has information about each card gifted and its amount.</returns>
        /// <param name="gift">The giftname for which we need the client IDs.</param>
        /// <param name="onError">OnError.</param>
        public static async Task<ReadOnlyCollection<ItemData>> ClaimGiftsAsync(string gift, ActionGroupType actionGroupType, Action<ErrorResponse> onError)
        {
            // Returns GiftQuery's shared view of the last claim's items, not a copy. A later claim
            // replaces its contents.
            return await helper.ClaimGiftAsync_V_1_0(gift, actionGroupType, onError);
        }
    }
}
