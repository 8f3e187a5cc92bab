/*
 * Wraps the client's coupon verify and redeem calls in result objects that carry a status, the
 * success payload and the error. After a successful redeem, it pushes every granted item, currency
 * amount and deck collection into the local caches held by the injected helpers. Each public call
 * rejects a null request with Fail_InvalidInput. Otherwise it presets Fail_NoResponse, so a call
 * whose handlers never fire still reports a failure. For each coupon result, the three static
 * helpers update inventory, then currency, then deck collections.
 */
using ClientNetworking;
using ClientNetworking.Models;
using ClientNetworking.Models.Commerce;
using ClientNetworking.Models.Commerce.Coupon;
using RainierClientSDK;
using RainierClientSDK.Inventory;
using RainierClientSDK.source.CodeCardRedemption.DataTypes;
using RainierClientSDK.source.Inventory.Deck;
using RainierClientSDK.source.Utils;
using RainierClientSDK.source.Wallet;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.Logging;
using SharedSDKUtils;
using System;
using System.Threading.Tasks;

namespace RainierClientSDK.source.CodeCardRedemption.Implementations
{
    public class PlatformCodeCardRedemptionService : ICodeCardRedemptionService
    {
        private readonly IClient client;
        private readonly ILogger logger;
        private readonly ICompendiumLoader compendiumLoader;
        private readonly DeckCollection deckCollection;
        private readonly WalletService walletService;
        private readonly OwnedItemsHelper ownedItemsHelper;

        public PlatformCodeCardRedemptionService(IClient client, ICompendiumLoader compendiumLoader, OwnedItemsHelper ownedItemsHelper, WalletService walletService, DeckCollection deckCollection, ILogger logger)
        {
            this.client = client;
            this.compendiumLoader = compendiumLoader;
            this.ownedItemsHelper = ownedItemsHelper;
            this.walletService = walletService;
            this.deckCollection = deckCollection;
            this.logger = logger;
        }

        public async Task<VerifyResponse> VerifyCouponsAsync(VerifyCouponsRequest request)
        {
            var response = new VerifyResponse();
            if (request == null)
            {
                response.status = Status.Fail_InvalidInput;
                await Task.Delay(1); // we need an await call inside this method
                return response;
            }

            // Set before the call so that, if neither handler runs, the caller gets
            // Fail_NoResponse rather than the enum's default status.
            response.status = Status.Fail_NoResponse;
            await client.VerifyCouponsAsync(request,
              new ResponseHandler<VerifyCouponsResponse>((IClient sdk, VerifyCouponsResponse message) =>
              {
                  response.status = Status.Success;
                  response.successResponse = message;
              }),
              new ErrorHandler((IClient sdk, System.Net.Http.HttpResponseMessage message, ErrorResponse error) =>
              {
                  // The error is stored even when it is null, and a null error leaves the status
                  // at Fail_NoResponse, so callers should test status rather than rely on
                  // errorResponse alone.
                  response.errorResponse = error;
                  if (error != null)
                  {
                      response.status = Status.Fail_ErrorResponse;
                  }
              })
            );

            return response;
        }

        public async Task<RedeemResponse> RedeemCouponsAsync(RedeemCouponsRequest request)
        {
            var response = new RedeemResponse();
            if (request == null)
            {
                response.status = Status.Fail_InvalidInput;
                await Task.Delay(1); // we need an await call inside this method
                return response;
            }

            response.status = Status.Fail_NoResponse;
            await client.RedeemCouponsAsync(request,
              new ResponseHandler<RedeemCouponsResponse>((IClient sdk, RedeemCouponsResponse message) =>
              {
                  response.status = Status.Success;
                  response.successResponse = message;
              }),
              new ErrorHandler((IClient sdk, System.Net.Http.HttpResponseMessage message, ErrorResponse error) =>
              {
                  // Same handling as verify: a null error keeps Fail_NoResponse, and only a real
                  // error object switches the status to Fail_ErrorResponse.
                  response.errorResponse = error;
                  if (error != null)
                  {
                      response.status = Status.Fail_ErrorResponse;
                  }
              })
            );

            // Caches change only on Success; any failure returns the response without touching
            // inventory, wallet or decks. Each helper returns early on its own null list, so a
            // coupon can grant any mix of items, currency and collections.
            if (response.status == Status.Success)
            {
                foreach (CouponRedeemData couponResult in response.successResponse.redeemCouponResults)
                {
                    UpdateCachedInventory(couponResult.grantedItems, compendiumLoader, ownedItemsHelper, logger);
                    UpdateCachedCurrency(couponResult.grantedCurrency, walletService, logger);
                    UpdateCachedDeckCollections(couponResult.grantedCollections, deckCollection);
                }
            }

            return response;
        }

        private static void UpdateCachedCurrency(System.Collections.Generic.List<PlayerCurrency> grantedCurrency, WalletService walletService, ILogger logger)
        {
            if (grantedCurrency == null)
            {
                return;
            }
            foreach (PlayerCurrency currencyData in grantedCurrency)
            {
                // TryParse sets currencyType to the enum's default value when the name does not
                // match, and the loop still goes on to the wallet call below after logging.
                if (!Enum.TryParse(currencyData.name, out CurrencyType currencyType))
                {
                    logger?.Log($"failed to find currency type for '{currencyData.name}'", LogFlag.Error);
                }
                walletService.UpdateCachedCurrency(currencyType, currencyData.count);
            }
        }

        private static void UpdateCachedInventory(System.Collections.Generic.List<PlayerItem> grantedInventoryItems, ICompendiumLoader compendiumLoader, OwnedItemsHelper ownedItemsHelper, ILogger logger)
        {
            if (grantedInventoryItems == null)
            {
                return;
            }
            foreach (PlayerItem playerItem in grantedInventoryItems)
            {
                // The item's identity arrives as separate hi and lo parts, which are joined into
                // one GUID string used both for the compendium lookup and as the cache key.
                string guidStr = InventoryServiceUtils.GuidStringFromHiLo(playerItem.hi, playerItem.lo);
                // Items with no compendium entry are logged and skipped, so nothing is added to
                // the cache for them.
                if (!compendiumLoader.TryGetKey(guidStr, out string compendiumKey))
                {
                    logger?.Log($"failed to find compendium entry for '{guidStr}'", LogFlag.Error);
                    continue;
                }
                // Adds playerItem.count under this GUID; failures come back through the callback
                // and are only logged, so the loop continues with the next item.
                ownedItemsHelper.AddItemsToCacheByGuid(guidStr, playerItem.count, (SharedLogicUtils.DataTypes.ErrorResponse response) =>
                {
                    logger?.Log($"{response}", LogFlag.Error);
                });
            }
        }

        private static void UpdateCachedDeckCollections(System.Collections.Generic.List<PlayerCollection> grantedCollections, DeckCollection deckCollection)
        {
            // This check comes before the null-list return, so a missing DeckCollection throws
            // even when a coupon grants no collections.
            if (deckCollection == null)
            {
                throw new NullReferenceException("missing DeckCollection");
            }
            if (grantedCollections == null)
            {
                return;
            }

            foreach (PlayerCollection playerCollection in grantedCollections)
            {
                deckCollection.AddOrUpdateCollection(playerCollection);
            }
        }
    }
}
