/*
 * Fetches an amount per currency type asynchronously, reporting failures through the optional
 * onError callback.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;

namespace RainierClientSDK.source.Wallet
{
    public interface IWallet
    {
        Task<Dictionary<CurrencyType, long>> GetCurrencyAsync(Action<ErrorResponse> onError = null);
    }
}
