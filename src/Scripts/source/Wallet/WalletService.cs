/*
 * Keeps a local copy of currency balances, fed either with absolute balances from an IWallet or
 * with deltas, and raises callbacks when values change. currency is a read-only live view over the
 * cache, so holders of it see later updates without re-fetching. Increment and decrement callbacks
 * fire per currency inside the lock, with the signed size of the change. onCurrencyUpdated fires
 * once per call, after the lock is released.
 */
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.Config;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using SharedLogicUtils.Services;
using System.Collections.ObjectModel;
using SharedLogicUtils.DataTypes;

namespace RainierClientSDK.source.Wallet
{
    /// <summary>
    /// This is an approximation of the actual wallet and should be used primarily for UI.
    /// </summary>
    public class WalletService
    {
        private readonly IWallet service;

        /// <summary>
        /// Wraps currencyCache, so it reflects every later change but cannot be modified through
        /// it.
        /// </summary>
        public ReadOnlyDictionary<CurrencyType, long> currency { get; }

        public Action<ReadOnlyDictionary<CurrencyType, long>> onCurrencyUpdated { get; set; }
        /// <summary>
        /// Receives the change as a negative number.
        /// </summary>
        public Action<CurrencyType, long> onCurrencyDecremented { get; set; }
        public Action<CurrencyType, long> onCurrencyIncremented { get; set; }

        private readonly string cacheLock = "";
        private readonly Dictionary<CurrencyType, long> currencyCache = new Dictionary<CurrencyType, long>();

        public WalletService(IWallet wallet)
        {
            service  = wallet;
            currency = new ReadOnlyDictionary<CurrencyType, long>(currencyCache);
        }

        public async Task<ReadOnlyDictionary<CurrencyType, long>> GetCurrencyAsync(Action<ErrorResponse> onError)
        {
            // Fetched balances overwrite cached ones through SetCachedCurrency, and the live view
            // is returned rather than the wallet's dictionary.
            var response = await service.GetCurrencyAsync(onError);
            SetCachedCurrency(response);
            return currency;
        }

        /// <summary>
        /// Adds amount, which may be negative, to the cached balance, starting an unknown currency
        /// at 0. A zero amount raises only onCurrencyUpdated.
        /// </summary>
        public void UpdateCachedCurrency(CurrencyType type, long amount)
        {
            lock (cacheLock)
            {
                if (!currencyCache.ContainsKey(type))
                {
                    currencyCache.Add(type, 0);
                }
                currencyCache[type] += amount;

                // Invoke update actions
                if (amount > 0)
                {
                    onCurrencyIncremented?.Invoke(type, amount);
                }
                else if(amount < 0)
                {
                    onCurrencyDecremented?.Invoke(type, amount);
                }
            }

            // Raised after the lock is released, even when nothing changed.
            onCurrencyUpdated?.Invoke(currency);
        }
        
        /// <summary>
        /// Applies a batch of deltas in one lock; onCurrencyUpdated fires once for the whole batch,
        /// not once per currency.
        /// </summary>
        public void UpdateCachedCurrency(Dictionary<CurrencyType, long> amount)
        {
            lock (cacheLock)
            {
                foreach (var delta in amount)
                {
                    if (!currencyCache.ContainsKey(delta.Key))
                    {
                        currencyCache.Add(delta.Key, 0);
                    }
                    currencyCache[delta.Key] += delta.Value;

                    // Invoke update actions
                    if (delta.Value > 0)
                    {
                        onCurrencyIncremented?.Invoke(delta.Key, delta.Value);
                    }
                    else if (delta.Value < 0)
                    {
                        onCurrencyDecremented?.Invoke(delta.Key, delta.Value);
                    }
                }
            }

            onCurrencyUpdated?.Invoke(currency);
        }

        /// <summary>
        /// Overwrites cached balances with absolute values and reports the difference. Example:
        /// cached 100, incoming 70 gives change -30 and onCurrencyDecremented(type, -30).
        /// Currencies absent from amount keep their cached value.
        /// </summary>
        internal void SetCachedCurrency(Dictionary<CurrencyType, long> amount)
        {
            lock (cacheLock)
            {
                foreach (var balance in amount)
                {
                    // A new currency counts as previously 0, so a first balance of 40 reports an
                    // increment of 40.
                    if (!currencyCache.ContainsKey(balance.Key))
                    {
                        currencyCache.Add(balance.Key, 0);
                    }
                    var change = balance.Value - currencyCache[balance.Key];
                    currencyCache[balance.Key] = balance.Value;

                    // Invoke update actions
                    if (change > 0)
                    {
                        onCurrencyIncremented?.Invoke(balance.Key, change);
                    }
                    else if (change < 0)
                    {
                        onCurrencyDecremented?.Invoke(balance.Key, change);
                    }
                }
            }

            onCurrencyUpdated?.Invoke(currency);
        }
    }
}
