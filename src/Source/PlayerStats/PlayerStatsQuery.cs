using System;
using System.Threading.Tasks;
using MatchLogic;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.DataTypes.PlayerStats;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedLogicUtils.Utils;
using RainierClientSDK.Query;
using RainierClientSDK.source.Query;
using RainierClientSDK.source.Wallet;
using SharedLogicUtils.source.DataTypes;

namespace RainierClientSDK.source.PlayerStats
{
#nullable enable
    /// <summary>
    /// the player stats query class that supports all player stats related queries
    /// </summary>
    public class PlayerStatsQuery
    {
        /// <summary>
        /// the object for service query
        /// </summary>
        private readonly IServiceQuery serviceQuery;

        /// <summary>
        /// This may be null. Both finalize methods check it before touching the cached balance, and
        /// report error 42048 when it is missing.
        /// </summary>
        private readonly WalletService walletService;
        
        private TrackedStats stats;
        private uint pendingMatchSoftCurrency;
        private uint pendingTotalSoftCurrency;

        public PlayerStatsQuery(
            IServiceQuery serviceQuery,
            WalletService wallet
            )
        {
            this.serviceQuery = serviceQuery;
            this.walletService = wallet;
        }

        /// <summary>
        /// This function calls the server to get the pending match currency.<br/><br/>
        /// 
        /// Example Usage:<br/><br/>
        /// 
        /// C#:<br/>
        /// var query = RainierClient.Instance().PlayerStats;<br/>
        /// int resultCurrency = await query.GetPendingMatchSoftCurrencyAsync(null);<em>//returns int</em><br/><br/>
        /// 
        /// Lua:<br/>
        /// local query = self.Client.PlayerStats<br/>
        /// local resultCurrency = query:GetPendingMatchCurrencyAsync(function(error) {}):ToCoroutine()<br/><br/>
        /// </summary>
        /// <returns>Returns the quantity of pending currency</returns>
        public async Task<int> GetPendingMatchSoftCurrencyAsync(Action<ErrorResponse>? onError)
        {
            // The lambda only forwards to onError, so with a null onError a server error goes
            // unreported. The int returned on failure is whatever SelectQueryAsync yields.
            return await serviceQuery.SelectQueryAsync<PlayerStatsContext, int>(
                new PlayerStatsContext("view-pending-match-currency"),
                errorResponse =>
                {
                    onError?.Invoke(errorResponse);
                });
        }
        
        /// <summary>
        /// This function calls the server to claim pending soft currency and gets the value of the currency.<br/><br/>
        /// 
        /// Example Usage:<br/><br/>
        /// 
        /// C#:<br/>
        /// var query = RainierClient.Instance().PlayerStats;<br/>
        /// int grantedCurrency = await query.FinalizeClaimPendingSoftCurrencyAsync(); <em>//returns int</em><br/><br/>
        /// 
        /// Lua:<br/>
        /// local query = self.Client.PlayerStats<br/>
        /// local resultCurrency = query:FinalizeClaimPendingSoftCurrencyAsync(function(error) {}):ToCoroutine()<br/><br/>
        /// </summary>
        /// <returns>Return the value of currency granted</returns>
        [Obsolete("Use FinalizeClaimPendingSoftCurrencyAsync with ActionGroupType")]
        public async Task<int> FinalizeClaimPendingSoftCurrencyAsync(Action<ErrorResponse>? onError)
        {
            // This sends the same command as the newer overload, but with no actionGroupType on
            // the context.
            int currencyAdded = await serviceQuery.SelectQueryAsync<PlayerStatsContext, int>(
                new PlayerStatsContext("grant-pending-stats-currency"),
                errorResponse =>
                {
                    onError?.Invoke(errorResponse);
                });
            
            // Only a positive grant touches the wallet cache. For example, a grant of 50 calls
            // UpdateCachedCurrency(softCurrency, 50). A grant of zero or less skips the update and
            // raises no error.
            if (walletService != null && currencyAdded > 0)
            {
                walletService.UpdateCachedCurrency(CurrencyType.softCurrency, currencyAdded);
            }
            else if (walletService == null)
            {
                // The granted amount is still returned below, even though the cached balance was
                // not updated.
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42048, "Wallet Service unavailable. Unable to display currency update.", null));
            }

            return currencyAdded;
        }
        
        /// <summary>
        /// This function calls the server to claim pending soft currency and gets the value of the currency.<br/><br/>
        /// 
        /// Example Usage:<br/><br/>
        /// 
        /// C#:<br/>
        /// var query = RainierClient.Instance().PlayerStats;<br/>
        /// int grantedCurrency = await query.FinalizeClaimPendingSoftCurrencyAsync(); <em>//returns int</em><br/><br/>
        /// 
        /// Lua:<br/>
        /// local query = self.Client.PlayerStats<br/>
        /// local resultCurrency = query:FinalizeClaimPendingSoftCurrencyAsync(function(error) {}):ToCoroutine()<br/><br/>
        /// </summary>
        /// <returns>Return the value of currency granted</returns>
        public async Task<int> FinalizeClaimPendingSoftCurrencyAsync(ActionGroupType actionGroupType, Action<ErrorResponse>? onError)
        {
            // The only difference from the obsolete overload is that the context carries
            // actionGroupType.
            int currencyAdded = await serviceQuery.SelectQueryAsync<PlayerStatsContext, int>(
                new PlayerStatsContext("grant-pending-stats-currency")
                {
                    actionGroupType = actionGroupType,
                },
                errorResponse =>
                {
                    onError?.Invoke(errorResponse);
                });
            
            // Same rule as the obsolete overload: the wallet is updated only for a positive grant,
            // and a missing wallet reports 42048.
            if (walletService != null && currencyAdded > 0)
            {
                walletService.UpdateCachedCurrency(CurrencyType.softCurrency, currencyAdded);
            }
            else if (walletService == null)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42048, "Wallet Service unavailable. Unable to display currency update.", null));
            }

            return currencyAdded;
        }

        /// <summary>
        /// This function calls the server to get the player stats for current gameplay type and mode.<br/><br/>
        /// 
        /// Example Usage:<br/><br/>
        /// 
        /// C#:<br/>
        /// var query = RainierClient.Instance().PlayerStats;<br/>
        /// TrackedStats ts = await query.GetPlayerStatsAsync(GameplayType.PVE, GameMode.Constructed, null);<br/>
        /// int currency = (int)ts.statistics[TrackedStatType.SoftCurrencyEarned];<em>//returns int</em><br/><br/>
        /// 
        /// Lua:<br/>
        /// local query = self.Client.PlayerStats<br/>
        /// local trackedStats = query:GetPlayerStatsAsync(MatchLogic.GameplayType.PVE, MatchLogic.GameMode.Constructed, function(error) {}):ToCoroutine()<br/>
        /// local resultCurrency = trackedStats.statistics:get_Item(SharedLogicUtils.PlayerStats.TrackedStatType.SoftCurrencyEarned)<br/><br/>
        /// </summary>
        /// <returns>Returns the dictionary of stats</returns>
        public async Task<TrackedStats> GetPlayerStatsAsync(GameplayType gameplayType, GameMode gameMode, Action<ErrorResponse>? onError)
        {
            // gameplayType and gameMode both go into the context, selecting one stats set, e.g.
            // PVE with Constructed.
            var response = await serviceQuery.SelectQueryAsync<PlayerStatsContext, PlayerStatsResponse>(
                new PlayerStatsContext("read-player-stats")
                {
                    gameplayType = gameplayType,
                    gameMode = gameMode,
                },
                errorResponse =>
                {
                    onError?.Invoke(errorResponse);
                });

            QueryUtils.CheckHasErrors(response, onError);

            return response.trackedStats;
        }
        
        /// <summary>
        /// This function calls the server to get all the player stats.<br/><br/>
        /// 
        /// Example Usage:<br/><br/>
        /// 
        /// C#:<br/>
        /// var query = RainierClient.Instance().PlayerStats;<br/>
        /// AllStatsResult allStatsResult = await query.GetAllPlayerStatsAsync(null);
        /// TrackedStats ts = allStatsResult.gameTypeAndModeStats["ConstructedPVE"];<br/>
        /// int currency = (int)ts.statistics[TrackedStatType.SoftCurrencyEarned];<em>//returns int</em><br/><br/>
        /// 
        /// Lua:<br/>
        /// local query = self.Client.PlayerStats<br/>
        /// local allStatsResult = query:GetAllPlayerStatsAsync(function(error) {}):ToCoroutine()<br/>
        /// local trackedStats = allStatsResult.gameTypeAndModeStats:get_Item("ConstructedPVE")<br/>
        /// local resultCurrency = trackedStats.statistics:get_Item(SharedLogicUtils.PlayerStats.TrackedStatType.SoftCurrencyEarned)<br/><br/>
        /// </summary>
        /// <returns>Returns the dictionary of stats</returns>
        public async Task<AllStatsResult> GetAllPlayerStatsAsync(Action<ErrorResponse>? onError)
        {
            var response = await serviceQuery.SelectQueryAsync<PlayerStatsContext, PlayerStatsAllStatsResponse>(
                new PlayerStatsContext("read-all-player-stats"),
                errorResponse =>
                {
                    onError?.Invoke(errorResponse);
                });
            
            // A new result is created on every call, so a failed query returns an empty, non-null
            // dictionary.
            var allStatsResponse = new AllStatsResult();
            if (!QueryUtils.CheckHasErrors(response, onError))
            {
                // The response's dictionary is assigned by reference, not copied.
                allStatsResponse.gameTypeAndModeStats = response.gameTypeAndModeStats;
            }
            
            return allStatsResponse;
        }
    }
}
