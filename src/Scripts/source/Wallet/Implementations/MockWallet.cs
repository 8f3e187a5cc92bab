/*
 * An IWallet that does no I/O. Grant, subtract and set calls complete at once with true and leave
 * the balances unchanged, and GetCurrencyAsync returns the dictionary held since construction.
 */
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.Config;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using SharedLogicUtils.DataTypes;

namespace RainierClientSDK.source.Wallet.Implementations
{
    public class MockWallet : IWallet
    {
        private Dictionary<CurrencyType, long> _wallet;

        /// <summary>
        /// Starts four currencies at 99999 each.
        /// </summary>
        public MockWallet() : this(new Dictionary<CurrencyType, long>
        {
            {CurrencyType.Softcurrency, 99999},
            {CurrencyType.DustSpark,    99999},
            {CurrencyType.HardCurrency, 99999},
            {CurrencyType.Energy,       99999},
        }) { }
        
        public MockWallet(Dictionary<CurrencyType, long> wallet)
        {
            _wallet = wallet;
        }

        public Task<bool> GrantCurrencyAsync(CurrencyType type, long amount, Action<ErrorResponse> onError = null) => Task.FromResult(true);

        public Task<bool> SubtractCurrencyAsync(CurrencyType type, long amount, Action<ErrorResponse> onError = null) => Task.FromResult(true);

        public Task<bool> SetCurrencyAsync(CurrencyType type, long amount, Action<ErrorResponse> onError = null) => Task.FromResult(true);

        /// <summary>
        /// Returns the same dictionary instance each time, so changes a caller makes to it appear
        /// in later calls.
        /// </summary>
        public Task<Dictionary<CurrencyType, long>> GetCurrencyAsync(Action<ErrorResponse> onError = null) => Task.FromResult(_wallet);

    }
}
