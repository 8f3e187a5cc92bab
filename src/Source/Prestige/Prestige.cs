/*
 * Static front for prestige queries: Setup builds one shared PrestigeQuery from the service query
 * and wallet service, and every other method forwards to that instance, returning its result
 * unchanged. Setup must run first; until then helper is null and each call throws a
 * NullReferenceException. Calling Setup again replaces the instance for all later calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RainierClientSDK.Query;
using RainierClientSDK.source.Wallet;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.DataTypes.Prestige;
using SharedLogicUtils.Services.Query.Contexts;
using SharedLogicUtils.Services.Query.Responses;
using SharedLogicUtils.source.Services.Query.Contexts;

namespace RainierClientSDK.source.Prestige
{
    public static class Prestige
    {
        /// <summary>
        /// Shared by every method below; being internal, other code in the same assembly can reach
        /// the same instance.
        /// </summary>
        internal static PrestigeQuery helper;

        /// <summary>
        /// Always returns true; nothing in this method reports failure.
        /// </summary>
        public static bool Setup(IServiceQuery serviceQuery, WalletService walletService)
        {
            helper = new PrestigeQuery(serviceQuery, walletService);
            return true;
        }

        public static PrestigeQuery.PrestigeInfo GetCachedInfo()
        {
            return helper.GetCachedPrestigeInfo();
        }

        public static async Task<PrestigeQuery.PrestigeInfo> GetPrestigeInfoAsync(Action<ErrorResponse> onError, bool forceUpdate = false)
        {
            return await helper.GetPrestigeInfoAsync(onError, forceUpdate);
        }

        public static async Task<SortedDictionary<int, List<LevelRewards>>> CalculateExperienceAndRewardsAsync(Action<ErrorResponse> onError)
        {
            return await helper.CalculateExperienceAndRewardsAsync(onError);
        }

        /// <summary>
        /// Overload without an action group type, marked obsolete in favour of the one below, which
        /// otherwise forwards the same way.
        /// </summary>
        [Obsolete("replace with FinalizeClaimPrestigeInfoAsync using ActionGroupType")]
        public static async Task<PrestigeQuery.PrestigeInfo> FinalizeClaimPrestigeInfoAsync(Action<ErrorResponse> onError)
        {
            return await helper.FinalizeClaimPrestigeInfoAsync(onError);
        }

        public static async Task<PrestigeQuery.PrestigeInfo> FinalizeClaimPrestigeInfoAsync(ActionGroupType actionGroupType, Action<ErrorResponse> onError)
        {
            return await helper.FinalizeClaimPrestigeInfoAsync(actionGroupType, onError);
        }
    }
}
