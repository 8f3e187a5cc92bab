/*
 * An IWallet that reads balances through IServiceQuery and, when a feature flag allows, folds a
 * soft-currency conversion into the result. GetCurrencyAsync fetches the wallet and then checks
 * for a positive DustSpark balance with "ConvertSoftCurrencyToHardCurrency" enabled. If both hold,
 * it runs the "inventory-setup-convert-softcurrency" inventory query and applies the returned
 * amount to the fetched dictionary before returning it. Without a FeatureFlagService the
 * conversion is never attempted.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ClientNetworking;
using RainierClientSDK.Query;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.FeatureFlags;
using SharedLogicUtils.source.Services.Query.Contexts;

namespace RainierClientSDK.source.Wallet.Implementations
{
    public class PlatformWallet : IWallet
    {
        private readonly IServiceQuery serviceQuery;
        private readonly FeatureFlagService featureFlagService;

        public PlatformWallet(IServiceQuery serviceQuery, FeatureFlagService featureFlagService = null)
        {
            this.serviceQuery = serviceQuery;
            this.featureFlagService = featureFlagService;
        }

        public async Task<bool> GrantCurrencyAsync(CurrencyType type, long amount, Action<ErrorResponse> onError = null)
        {
            return false;
        }

        public async Task<bool> SubtractCurrencyAsync(CurrencyType type, long amount, Action<ErrorResponse> onError = null)
        {
            return false;
        }

        public async Task<bool> SetCurrencyAsync(CurrencyType type, long amount, Action<ErrorResponse> onError = null)
        {
            return false;
        }

        public async Task<Dictionary<CurrencyType, long>> GetCurrencyAsync(Action<ErrorResponse> onError = null)
        {
            var currencyDictionary = await serviceQuery.GetCurrencyAsync(onError);
            
            // Mutates currencyDictionary in place, so the caller receives the adjusted balances.
            await ModifyWalletIfSoftCurrencyIsConvertedAsync(currencyDictionary, onError);

            return currencyDictionary;
        }

        private async Task ModifyWalletIfSoftCurrencyIsConvertedAsync(Dictionary<CurrencyType, long> currencyDictionary, Action<ErrorResponse> onError = null)
        {
            if (ShouldRunSoftCurrencyConversionQuery(currencyDictionary))
            {
                // The query's long result is taken as the converted amount; query errors go to
                // onError.
                var amount = await serviceQuery.SelectQueryAsync<InventoryContext, long>(new InventoryContext("inventory-setup-convert-softcurrency"), errorResponse => onError?.Invoke(errorResponse));
                
                // A zero or negative result leaves the fetched balances as they are.
                if (amount > 0)
                {
                    currencyDictionary.TryGetValue(CurrencyType.Softcurrency, out var currentWalletSoftCurrency);

                    // Example: soft currency 100, DustSpark 20, query returns 50 gives soft
                    // currency 150 and DustSpark 0. A missing soft-currency entry counts as 0.
                    currencyDictionary[CurrencyType.Softcurrency] = currentWalletSoftCurrency + amount;
                    currencyDictionary[CurrencyType.DustSpark]    = 0;
                }
            }
        }

        /// <summary>
        /// The conditions short-circuit, so the feature flag is checked only when DustSpark is
        /// present and positive.
        /// </summary>
        private bool ShouldRunSoftCurrencyConversionQuery(Dictionary<CurrencyType, long> currencyDictionary)
        {
            var hasDustSpark = currencyDictionary.TryGetValue(CurrencyType.DustSpark, out var dustSparkQuantity);
            return hasDustSpark && dustSparkQuantity > 0 && featureFlagService != null && featureFlagService.IsFeatureEnabled("ConvertSoftCurrencyToHardCurrency");
        }
    }
}
