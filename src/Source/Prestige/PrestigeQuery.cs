using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.DataTypes.Prestige;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedLogicUtils.Utils;
using RainierClientSDK.Query;
using RainierClientSDK.source.Query;
using RainierClientSDK.source.Wallet;

namespace RainierClientSDK.source.Prestige
{
    /// <summary>
    /// A query class that is intended to be used with Setup and Claim Prestige Flow, and the Level Up Widget
    /// </summary>
#nullable enable
    public class PrestigeQuery
    {
        /// <summary>
        /// This is a value type. The cache and every method that returns it hand out copies, so a
        /// caller's edits never reach the cache.
        /// </summary>
        public struct PrestigeInfo
        {
            public uint CurrentPrestigeTier;
            public uint PendingPrestigeTier;
            public uint CurrentLevel;
            public uint PendingLevel;
            public uint CurrentPrestigeExperience;
            public uint PendingPrestigeExperience;
            public uint CurrentLevelExperience;
            public uint PendingLevelExperience;
            /// <summary>
            /// This is ulong while the other fields are uint, so it can exceed uint.MaxValue
            /// (4,294,967,295).
            /// </summary>
            public ulong TotalExperience;
            public uint CurrentMatchExperience;
            public uint PendingMatchExperience;
            public uint PreviousMatchExperience;

            /// <summary>
            /// Produces one "Name:value" line per field, ending with a newline, for logging.
            /// </summary>
            public override string ToString()
            {
                return $"CurrentPrestigeTier:{CurrentPrestigeTier}\n" +
                       $"PendingPrestigeTier:{PendingPrestigeTier}\n" +
                       $"CurrentLevel:{CurrentLevel}\n" +
                       $"PendingLevel:{PendingLevel}\n" +
                       $"CurrentPrestigeExperience:{CurrentPrestigeExperience}\n" +
                       $"PendingPrestigeExperience:{PendingPrestigeExperience}\n" +
                       $"CurrentLevelExperience:{CurrentLevelExperience}\n" +
                       $"PendingLevelExperience:{PendingLevelExperience}\n" +
                       $"TotalExperience:{TotalExperience}\n" +
                       $"CurrentMatchExperience:{CurrentMatchExperience}\n" +
                       $"PendingMatchExperience:{PendingMatchExperience}\n" +
                       $"PreviousMatchExperience:{PreviousMatchExperience}\n";
            }
        }

        private readonly IServiceQuery serviceQuery;
        private readonly WalletService walletService; 
        /// <summary>
        /// This is default(PrestigeInfo) until the first successful update, so every field reads 0
        /// before any server response.
        /// </summary>
        private PrestigeInfo cache;
        /// <summary>
        /// This is null until UpdatePrizeCache first runs; after that it is never null, only
        /// possibly empty. Keys stay in ascending order: keys added as 5, 2, 10 enumerate as 2, 5,
        /// 10.
        /// </summary>
        public SortedDictionary<int, List<LevelRewards>>? rewards {get; private set;}

        public PrestigeQuery(IServiceQuery serviceQuery, WalletService wallet)
        {
            this.serviceQuery = serviceQuery;
            this.walletService = wallet;
        }

        /// <summary>
        /// Get the local cache. The recommended way is to call <see cref="GetPrestigeInfoAsync"/> which has the option to force update from server.
        /// </summary>
        /// <returns></returns>
        public PrestigeInfo GetCachedPrestigeInfo()
        {
            return cache;
        }

        /// <summary>
        /// Every field is copied one by one. A field added to PrestigeInfo must also be added here,
        /// or the cache keeps its old value.
        /// </summary>
        internal void UpdateCache(PrestigeQueryResponse response)
        {
            cache.CurrentPrestigeTier = response.CurrentPrestigeTier;
            cache.PendingPrestigeTier = response.PendingPrestigeTier;
            cache.CurrentLevel = response.CurrentLevel;
            cache.PendingLevel = response.PendingLevel;
            cache.CurrentPrestigeExperience = response.CurrentPrestigeExperience;
            cache.PendingPrestigeExperience = response.PendingPrestigeExperience;
            cache.CurrentLevelExperience = response.CurrentLevelExperience;
            cache.PendingLevelExperience = response.PendingLevelExperience;
            cache.TotalExperience = response.TotalExperience;
            cache.CurrentMatchExperience = response.CurrentMatchExperience;
            cache.PendingMatchExperience = response.PendingMatchExperience;
            cache.PreviousMatchExperience = response.PreviousMatchExperience;
        }

        internal void UpdatePrizeCache(PrestigeQueryResponse response, Action<ErrorResponse>? onError)
        {
            // Missing rewards are reported but do not stop the update. The cache is reset to empty
            // rather than keeping earlier rewards.
            if (response?.NewRewards == null)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42027, "Prestige rewards were null. Continuing with empty rewards cache.", null));
            }
            // Entries are copied into a new SortedDictionary, so later changes to the response's
            // map do not alter rewards. The List values themselves are still shared.
            rewards = response?.NewRewards != null ? new SortedDictionary<int, List<LevelRewards>>(response.NewRewards) : new SortedDictionary<int, List<LevelRewards>>();
        }

        /// <summary>
        /// This function updates the local cache of the user's Prestige Info. Can optionally force to not use the cache.<br/><br/>
        /// 
        /// Example Usage:<br/><br/>
        /// 
        /// C#:<br/>
        /// var query = RainierClient.Instance().PrestigeQuery;<br/>
        /// var prestigeInfo = await query.GetPrestigeInfoAsync(null, false); <em>//forceUpdate can be optionally passed to not use cache</em><br/><br/>
        /// 
        /// Lua:<br/>
        /// local query = self.Client.PrestigeQuery<br/>
        /// local resultPrestigeInfo = query:GetPrestigeInfoAsync(function(error) {}, false):ToCoroutine()<br/><br/>
        /// </summary>
        /// <param name="forceUpdate"></param>
        /// <param name="onError"></param>
        public async Task<PrestigeInfo> GetPrestigeInfoAsync(Action<ErrorResponse>? onError, bool forceUpdate = false)
        {
            // Without forceUpdate no request is sent. Before any successful update this returns
            // all zeros.
            if (!forceUpdate)
            {
                return cache;
            }

            var response = await serviceQuery.SelectQueryAsync<PrestigeContext, PrestigeQueryResponse>(
                new PrestigeContext("prestige-setup-get-info"),
                errorResponse =>
                {
                    onError?.Invoke(errorResponse);
                });

            // On error the cache is left unchanged, and the previous snapshot is returned.
            if (!QueryUtils.CheckHasErrors(response, onError))
            {
                UpdateCache(response);
            }

            return cache;
        }

        /// <summary>
        /// Calculates the experience and rewards for the player. Updates the cached Prestige Info and Rewards.<br/><br/>
        /// 
        /// Example Usage:<br/><br/>
        /// 
        /// C#:<br/>
        /// var query = RainierClient.Instance().PrestigeQuery;<br/>
        /// var prestigeRewards = await query.CalculateExperienceAndRewardsAsync(null); <em>// returns a dictionary of LevelRewards</em><br/><br/>
        /// 
        /// Lua:<br/>
        /// local query = self.Client.PrestigeQuery<br/>
        /// local resultPrestigeRewards = query:CalculateExperienceAndRewardsAsync(function(error) {}):ToCoroutine()<br/><br/>
        /// </summary>
        /// <param name="onError"></param>
        /// <returns></returns>
        public async Task<SortedDictionary<int, List<LevelRewards>>?> CalculateExperienceAndRewardsAsync(Action<ErrorResponse>? onError)
        {
            var response = await serviceQuery.SelectQueryAsync<PrestigeContext, PrestigeQueryResponse>(
                new PrestigeContext("prestige-calculate-experience-and-rewards"),
                errorResponse =>
                {
                    onError?.Invoke(errorResponse);
                });
            // PrestigeInfo and rewards are both updated only when the response has no errors.
            if (!QueryUtils.CheckHasErrors(response, onError))
            {
                UpdateCache(response);
                UpdatePrizeCache(response, onError);
            }
            // This returns the response's own map, not the sorted copy in rewards. It is null when
            // the response or its NewRewards is null.
            return response?.NewRewards;
        }

        /// <summary>
        /// Removes the pending Prestige Experience and Level. <br/><br/>
        /// 
        /// Example Usage:<br/><br/>
        /// 
        /// C#:<br/>
        /// var query = RainierClient.Instance().PrestigeQuery;<br/>
        /// var prestigeInfo = await query.FinalizeClaimPrestigeInfoAsync(); <em>//returns object of struct PrestigeInfo</em><br/><br/>
        /// 
        /// Lua:<br/>
        /// local query = self.Client.PrestigeQuery<br/>
        /// local resultPrestigeInfo = query:FinalizeClaimPrestigeInfoAsync():ToCoroutine()<br/><br/>
        /// </summary>
        /// <returns></returns>
        [Obsolete("replace with FinalizeClaimPrestigeInfoAsync using ActionGroupType")]
        public async Task<PrestigeInfo> FinalizeClaimPrestigeInfoAsync(Action<ErrorResponse>? onError)
        {
            // Delegates to the newer overload with ActionGroupType.none.
            return await FinalizeClaimPrestigeInfoAsync(ActionGroupType.none, onError);
        }

        /// <summary>
        /// Removes the pending Prestige Experience and Level. <br/><br/>
        /// 
        /// Example Usage:<br/><br/>
        /// 
        /// C#:<br/>
        /// var query = RainierClient.Instance().PrestigeQuery;<br/>
        /// var prestigeInfo = await query.FinalizeClaimPrestigeInfoAsync(); <em>//returns object of struct PrestigeInfo</em><br/><br/>
        /// 
        /// Lua:<br/>
        /// local query = self.Client.PrestigeQuery<br/>
        /// local resultPrestigeInfo = query:FinalizeClaimPrestigeInfoAsync():ToCoroutine()<br/><br/>
        /// </summary>
        /// <returns></returns>
        public async Task<PrestigeInfo> FinalizeClaimPrestigeInfoAsync(ActionGroupType actionGroupType, Action<ErrorResponse>? onError)
        {
            var response = await serviceQuery.SelectQueryAsync<PrestigeContext, PrestigeQueryResponse>(
                new PrestigeContext("prestige-finalize-prestige-update")
                {
                    actionGroupType = actionGroupType,
                },
                errorResponse =>
                {
                    onError?.Invoke(errorResponse);
                });
             
            // On error there is no wallet update and no cache change; the old snapshot is
            // returned.
            if (!QueryUtils.CheckHasErrors(response, onError))
            {
                // Update player currency to go from 0 to rewarded amount
                if (response.currencyGranted == null)
                {
                    // A missing grant or wallet is only reported. Both caches below still update.
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42027, "Currency grant was null when finalizing Prestige rewards. Unable to display currency update.", null));
                }
                else if (walletService == null)
                {
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42048, "Wallet Service unavailable. Unable to display currency update.", null));
                }
                else
                {
                    // This overload takes the whole currencyGranted value, unlike the
                    // type-and-amount call in PlayerStatsQuery.
                    walletService.UpdateCachedCurrency(response.currencyGranted);
                }

                // Rewards are refreshed before PrestigeInfo, so while UpdatePrizeCache may report
                // 42027 through onError, the cache still holds the values from before this call.
                UpdatePrizeCache(response, onError);
                UpdateCache(response);
            }

            // Returns a copy of the cache, updated only if the query succeeded.
            return cache;
        }
    }
}
