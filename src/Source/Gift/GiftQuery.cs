/*
 * Keeps a client-side cache of gift state from the service. UpdateGiftInfoAsync reads the "gifts"
 * profile key to refresh the claimed list, and ClaimGiftAsync_V_1_0 runs the claim query, stores
 * the granted items and passes each one to OwnedItemsHelper. Both update paths write under
 * cacheLock. The public read-only collections wrap the private lists, so their contents change in
 * place and the collections are never replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RainierClientSDK.Inventory;
using RainierClientSDK.Query;
using RainierClientSDK.source.Query;
using Newtonsoft.Json;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedLogicUtils.source.DataTypes;
using System.Collections.ObjectModel;
using SharedLogicUtils.source.DataTypes.Analytics;

namespace RainierClientSDK.source.Gift
{
    public class GiftQuery
    {
        /// <summary>
        /// Set once in the constructor as a view over cacheClaimedGifts_V_1_0, so a reference a
        /// caller keeps reflects later cache updates.
        /// </summary>
        public ReadOnlyCollection<string> claimedGifts_V_1_0 { get; private set; }

        // A lock for updating the cache
        private string cacheLock = "";
        private readonly List<string> cacheClaimedGifts_V_1_0 = new List<string>();

        public readonly ReadOnlyCollection<ItemData> gifts_V_1_0;
        private readonly List<ItemData> cachedGifts_V_1_0;

        private readonly IServiceQuery serviceQuery;
        private readonly OwnedItemsHelper ownedItemsHelper;
        

        public GiftQuery(IServiceQuery serviceQuery, OwnedItemsHelper ownedItemsHelper)
        {
            this.serviceQuery = serviceQuery;
            this.ownedItemsHelper = ownedItemsHelper;
            this.claimedGifts_V_1_0 = new ReadOnlyCollection<string>(cacheClaimedGifts_V_1_0);

            this.cachedGifts_V_1_0 = new List<ItemData>();
            this.gifts_V_1_0 = new ReadOnlyCollection<ItemData>(cachedGifts_V_1_0);
        }
        
        /// <summary>
        /// Requests the gift info from the profile and updates the cache of claimed gifts
        /// </summary>
        /// <param name="onError">OnError.</param>
        public async Task UpdateGiftInfoAsync(Action<ErrorResponse> onError)
        {
            GiftQueryResponse response =
                await serviceQuery.GetProfileKeyAsync<GiftQueryResponse>("gifts", (errorResponse) =>
                {
                    onError?.Invoke(errorResponse);
                });

            // A null profile response is replaced with an empty one so the error check below gets
            // an object. If that empty response passes the check, the cache update clears the
            // claimed list, because claimedGiftValues is null.
            if (response == null)
            {
                response = new GiftQueryResponse();
            }

            if (!QueryUtils.CheckHasErrors(response, onError))
            {
                // update the cache
                UpdateGiftCache(response);
            }
        }

        /// <summary>
        /// Updates the cached gift info
        /// </summary>
        /// <param name="response">Response.</param>
        internal void UpdateGiftCache(GiftQueryResponse response)
        {
            lock (cacheLock)
            {
                // The list is cleared before it is refilled, so it mirrors exactly the values in
                // the profile response.
                cacheClaimedGifts_V_1_0.Clear();
                if (response.claimedGiftValues_V_1_0 != null)
                {
                    cacheClaimedGifts_V_1_0.AddRange(response.claimedGiftValues_V_1_0);
                }
            }
        }

        /// <summary>
        /// Requests to claim a gift then returns the response, if no errors updates cache
        /// </summary>
        /// <param name="gift">Gift.</param>
        /// <param name="onError">OnError.</param>
        public async Task<ReadOnlyCollection<ItemData>> ClaimGiftAsync_V_1_0(string gift, ActionGroupType actionGroupType, Action<ErrorResponse> onError)
        {
            var response = await serviceQuery.SelectQueryAsync<GiftContext, GiftClaimResponse>(
                new GiftContext(gift: gift, query: "gift-setup-claim-v-1-0")
                {
                    actionGroupType = actionGroupType
                },
                (errorResponse) =>
                {
                    onError?.Invoke(errorResponse);
                });

            // On error neither cache changes, and the returned collection still holds the items
            // from the previous successful claim.
            if (!QueryUtils.CheckHasErrors(response, onError))
            {
                UpdateGiftCache(response, onError);
            }
            // The same wrapper instance is returned on every call, so the next claim replaces its
            // contents.
            return this.gifts_V_1_0;
        }
        /// <summary>
        /// Updates the cached gift info
        /// </summary>
        /// <param name="response">Response.</param>
        public void UpdateGiftCache(GiftClaimResponse response, Action<ErrorResponse> onError)
        {
            lock (cacheLock)
            {
                cachedGifts_V_1_0.Clear();
                foreach (ItemData item in response.gifts_V_1_0)
                {
                    // Each item is copied field by field into a new ItemData, so the cache does
                    // not share instances with the response.
                    cachedGifts_V_1_0.Add(new ItemData{amount = item.amount, assetId = item.assetId,
                        clientId = item.clientId, contentLocId = item.contentLocId,
                        itemType = item.itemType, serviceId = item.serviceId});
                    ownedItemsHelper.AddItemsToCacheByItemData(item, onError);
                }

                // Unlike the profile path, this path leaves the claimed list untouched when the
                // claim response carries no claimedGifts value.
                if (response.claimedGifts_V_1_0 != null)
                {
                    cacheClaimedGifts_V_1_0.Clear();
                    cacheClaimedGifts_V_1_0.AddRange(response.claimedGifts_V_1_0);
                }
            }
        }
    }
}
