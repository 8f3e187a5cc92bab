/*
 * Keeps static code-card redemption state and helpers. After Setup supplies the services,
 * VerifyCodeCards and RedeemCodeCards forward coupon requests to the redemption service.
 * RedeemCodeCards also snapshots wallet balances before and after redeeming into two shared
 * dictionaries. TryGetCurrencyDifferenceSinceRedemption reads the change per currency from those
 * snapshots until the next reset or redemption clears them. Separately, item GUIDs or hi/lo pairs
 * are resolved into ItemData by probing compendiums in a fixed order. All state is static, so
 * every caller shares one set of services and snapshots.
 */
using ClientNetworking.Models.Commerce.Coupon;
using ErrorResponse = SharedLogicUtils.DataTypes.ErrorResponse;
using ItemData = SharedLogicUtils.source.DataTypes.ItemData;
using RainierClientSDK.source.CodeCardRedemption.DataTypes;
using RainierClientSDK.source.Query;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RainierClientSDK.source.Wallet;
using SharedLogicUtils.Config;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.source.DataTypes;

namespace RainierClientSDK.source.CodeCardRedemption
{
    public class CodeCardRedemption
    {
        /// <summary>
        /// Filled only by Setup, which must run first: the redeem and verify calls use the
        /// redemption service directly, and TryPopulateItemData uses the compendium loader
        /// directly.
        /// </summary>
        private static ICodeCardRedemptionService _codeCardRedemptionService;
        private static IConfigLoader _configLoader;
        private static ICompendiumLoader _compendiumLoader;
        private static WalletService _walletService;
        /// <summary>
        /// Balances read just before and just after the latest RedeemCodeCards call; each
        /// redemption clears and refills both.
        /// </summary>
        private static Dictionary<CurrencyType, long> _oldCurrencies = new Dictionary<CurrencyType, long>();
        private static Dictionary<CurrencyType, long> _newCurrencies = new Dictionary<CurrencyType, long>();
        
        public static Dictionary<CurrencyType, long> oldCurrencies => _oldCurrencies;
        public static Dictionary<CurrencyType, long> newCurrencies => _newCurrencies;

        /// <summary>
        /// Returns true only when both snapshots hold the currency and its balance changed. For
        /// example, old 100 and new 150 give diff 50 and true, while equal balances give diff 0 and
        /// false. If one snapshot lacks the currency, diff stays 0 but the value found on the other
        /// side is still returned.
        /// </summary>
        public static bool TryGetCurrencyDifferenceSinceRedemption(CurrencyType currencyType, out long diff, out long oldValue, out long newValue)
        {
            diff = 0;
            oldValue = 0;
            newValue = 0;

            var retVal = false;

            if (oldCurrencies != null && newCurrencies != null)
            {
                var foundOldValue = oldCurrencies.TryGetValue(currencyType, out oldValue);
                var foundNewValue = newCurrencies.TryGetValue(currencyType, out newValue);
                if (foundOldValue && foundNewValue)
                {
                    diff = newValue - oldValue;
                    retVal = diff != 0;
                }
            }

            return retVal;
        }

        public static void ResetCurrencyDifferenceSinceRedemption()
        {
            oldCurrencies.Clear();
            newCurrencies.Clear();
        }

        /// <summary>
        /// Status starts at Success because that is the enum's zero value, so a lookup that finds
        /// its item never has to set it.
        /// </summary>
        public class ItemInfo
        {
            public enum Status
            {
                Success = 0,
                Processing = 1,
                Failed_QueryError = 2,
                Failed_NoKeyInCompendium = 3,
                Failed_DeckAccessoryFailure = 4
            }

            public Status status;
            public ItemData itemData;
            public Action<ErrorResponse> externalErrorCallback;
            
            /// <summary>
            /// Marks the lookup as a query failure and forwards the error to the callback stored by
            /// TryGetItemDataFromGuid, if there is one.
            /// </summary>
            public void OnError(ErrorResponse errorResponse)
            {
                status = Status.Failed_QueryError;
                if (externalErrorCallback != null)
                {
                    externalErrorCallback(errorResponse);
                }
            }
        }

        public static void Setup(ICodeCardRedemptionService codeCardRedemptionService, WalletService walletService,
            IConfigLoader configLoader, ICompendiumLoader compendiumLoader)
        {
            _codeCardRedemptionService = codeCardRedemptionService;
            _configLoader = configLoader;
            _walletService = walletService;
            _compendiumLoader = compendiumLoader;
        }

        public static async Task<VerifyResponse> VerifyCodeCards(VerifyCouponsRequest request,
            Action<ClientNetworking.Models.ErrorResponse> onError = null)
        {
            var response = await _codeCardRedemptionService.VerifyCouponsAsync(request);

            if (onError != null && response.errorResponse != null)
            {
                onError(response.errorResponse);
            }

            return response;
        }

        /// <summary>
        /// Fetches balances from the wallet and copies each returned entry into refCurrencies,
        /// overwriting matching keys. Nothing happens if Setup gave no wallet service. No copy is
        /// made when refCurrencies or the wallet's cached currency is null. Without an onError, the
        /// error's first message goes to the console.
        /// </summary>
        static async Task RefreshCurrency(System.Action<ErrorResponse> onError, Dictionary<CurrencyType, long> refCurrencies=null)
        {
            if (_walletService != null)
            {
                var errorHandler = onError != null ? 
                        onError
                        : (er) => { Console.WriteLine(er.FirstError); };

                var queryCurrencies = await
                    _walletService.GetCurrencyAsync(errorHandler);
                
                if (refCurrencies != null && _walletService.currency != null)
                {
                    for (var it = queryCurrencies.GetEnumerator(); it?.MoveNext() == true;)
                    {
                        var kvp = it.Current;
                        refCurrencies[kvp.Key] = kvp.Value;
                    }
                }

            }
        }

        public static async Task<RedeemResponse> RedeemCodeCards(RedeemCouponsRequest request,
            Action<ClientNetworking.Models.ErrorResponse> onError = null)
        {
            // Clears both snapshots, then fills oldCurrencies with the balances before redeeming;
            // the empty handler means wallet errors are not reported.
            ResetCurrencyDifferenceSinceRedemption();
            oldCurrencies.Clear();
            await RefreshCurrency((er) => {}, oldCurrencies);
            await Task.Delay(50);

            var response =
                await _codeCardRedemptionService.RedeemCouponsAsync(request);

            if (onError != null && response.errorResponse != null)
            {
                onError(response.errorResponse);
            }

            // Balances are read again into newCurrencies whether or not the redeem call reported
            // an error, so the difference can be taken afterwards.
            await Task.Delay(50);
            newCurrencies.Clear();
            await RefreshCurrency((er) => {}, newCurrencies);
            await Task.Delay(50);
            return response;
        }

        /// <summary>
        /// The name must contain "Currency" at index 2 or later. "HardCurrency" finds it at 4 and
        /// maps to HardCurrency, and an unlisted name ending in "Currency" maps to the generic
        /// Currency type. "Currency" alone (index 0) or a name without it (-1) returns the default
        /// ItemData with no amount set.
        /// </summary>
        public static ItemData GetCurrencyItemData(string currencyType, int amount)
        {
            ItemData itemData = default(ItemData);
            if (currencyType.IndexOf("Currency") > 1)
            {
                switch (currencyType)
                {
                    case "HardCurrency":
                        itemData.itemType = ItemData.ItemType.HardCurrency;
                        break;
                    case "SoftCurrency":
                        itemData.itemType = ItemData.ItemType.SoftCurrency;
                        break;
                    case "TokenCurrency":
                        itemData.itemType = ItemData.ItemType.TokenCurrency;
                        break;
                    default:
                        itemData.itemType = ItemData.ItemType.Currency;
                        break;
                }

                itemData.amount = amount;
            }

            return itemData;
        }

        public static ItemInfo TryGetItemDataFromHiLo(long hi, long lo, int amount, Action<ErrorResponse> onError)
        {
            return TryGetItemDataFromGuid(QueryUtils.ItemAmountToGuid(hi, lo), amount, onError);
        }

        /// <summary>
        /// On a hit, the found key becomes the asset, client and content-loc ids and the guid
        /// becomes the service id. On a miss, itemData is left untouched, so the next probe starts
        /// from the same data.
        /// </summary>
        private static bool TryPopulateItemData(ref ItemData itemData, string compendium, string guid,
            out string key)
        {
            if (_compendiumLoader.TryGetKey(compendium, guid, out key))
            {
                itemData.assetId = key;
                itemData.clientId = key;
                itemData.contentLocId = key;
                itemData.serviceId = guid;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Probes the booster, battle-box, card, avatar and deck-customization compendiums in that
        /// order and returns at the first hit, so a guid present in two compendiums takes the
        /// earlier type. onError is only stored on the result for later OnError calls; this method
        /// reports failure through status.
        /// </summary>
        public static ItemInfo TryGetItemDataFromGuid(string guid, int amount, Action<ErrorResponse> onError)
        {
            ItemInfo response = new ItemInfo();
            response.externalErrorCallback = onError;
            var key = "";
            ItemData itemData = new ItemData();
            itemData.amount = amount;
            
            if (TryPopulateItemData(ref itemData, "booster-compendium_0.0",
                guid, out key))
            {
                itemData.itemType = ItemData.ItemType.Booster;
                response.itemData = itemData;
                return response;
            }

            if (TryPopulateItemData(ref itemData,
                "battle-box-compendium_0.0", guid, out key))
            {
                itemData.itemType = ItemData.ItemType.BattleBox;
                response.itemData = itemData;
                return response;
            }

            if (TryPopulateItemData(ref itemData, "card-compendium",
                guid, out key))
            {
                itemData.itemType = ItemData.ItemType.Card;
                response.itemData = itemData;
                return response;
            }

            if (TryPopulateItemData(ref itemData,
                "avatar-compendium_0.0", guid, out key))
            {
                itemData.itemType = ItemData.ItemType.Avatar;
                response.itemData = itemData;
                return response;
            }

            // Deck-customization entries share one compendium, so the key's first two characters
            // pick the type: "cs" is Sleeves, "db" DeactiveBox and "cn" Coin. Any other prefix
            // keeps the populated data but is marked Failed_DeckAccessoryFailure.
            if (TryPopulateItemData(ref itemData,
                    "deck-customization-compendium_0.0", guid, out key) && !string.IsNullOrEmpty(key))
            {
                if (key.IndexOf("cs") == 0)
                {
                    itemData.itemType = ItemData.ItemType.Sleeves;
                    response.itemData = itemData;
                    return response;
                }

                if (key.IndexOf("db") == 0)
                {
                    itemData.itemType = ItemData.ItemType.DeactiveBox;
                    response.itemData = itemData;
                    return response;
                }
                
                if (key.IndexOf("cn") == 0)
                {
                    itemData.itemType = ItemData.ItemType.Coin;
                    response.itemData = itemData;
                    return response;
                }

                response.status = ItemInfo.Status.Failed_DeckAccessoryFailure;
                response.itemData = itemData;
                return response;
            }
            
            // No compendium knew the guid, so the result carries only the amount, with no ids or
            // type.
            response.status = ItemInfo.Status.Failed_NoKeyInCompendium;
            response.itemData = itemData;
            return response;
        }
    }
}
