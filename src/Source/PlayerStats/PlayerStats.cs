using System;
using System.Threading.Tasks;
using MatchLogic;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.DataTypes.PlayerStats;
using RainierClientSDK.Query;
using RainierClientSDK.source.Wallet;

namespace RainierClientSDK.source.PlayerStats
{
    /// <summary>
    /// PlayerStats class that provides an instance of <see cref="PlayerStatsQuery"/> to support all player stats queries.
    /// </summary>
    public class PlayerStats
    {
        /// <summary>
        /// This stays null until Setup runs. Every method below throws NullReferenceException if
        /// called earlier.
        /// </summary>
        private static PlayerStatsQuery helper;
        
        // Should only be called once. Called inside RainierClient
        public static void Setup(IServiceQuery serviceQuery, WalletService walletService)
        {
            // The field is static and shared. A second Setup replaces the query for every caller,
            // and the new one may have a null WalletService.
            helper = new PlayerStatsQuery(serviceQuery, walletService);
        }
        
        /// <summary>
        /// This function gets and updates the pending currency earned to match in the current day.<br/><br/>
        /// 
        /// Example Usage:<br/><br/>
        /// 
        /// C#:<br/>
        /// int pendingcurrency = await ((RainierClient)RainierClient.instance()).PlayerStats.GetPendingMatchCurrencyAsync(null); <em>//returns int</em><br/><br/>
        /// 
        /// Lua:<br/>
        /// local query = self.Client.PlayerStats<br/>
        /// local resultCurrency = query:GetPendingMatchCurrencyAsync(function(error) {}):ToCoroutine()<br/><br/>
        /// </summary>
        /// <returns>Returns the quantity of pending currency</returns>
        public static async Task<int> GetPendingMatchCurrencyAsync(Action<ErrorResponse>? onError)
        {
            // This wrapper adds no logic. The result and any error reporting come from
            // PlayerStatsQuery.
            return await helper.GetPendingMatchSoftCurrencyAsync(onError);
        }
        
        /// <summary>
        /// This function calls the server to claim pending soft currency and gets the value of the currency.
        /// </summary>
        /// <returns>Return the value of currency granted</returns>
        [Obsolete("Use FinalizeClaimPendingSoftCurrencyAsync with ActionGroupType")]
        public static async Task<int> FinalizeClaimPendingSoftCurrencyAsync(Action<ErrorResponse>? onError)
        {
            // This overload is marked Obsolete. It sends the grant request without setting
            // actionGroupType on the context.
            return await helper.FinalizeClaimPendingSoftCurrencyAsync(onError);
        }
        
        /// <summary>
        /// This function calls the server to claim pending soft currency and gets the value of the currency.
        /// </summary>
        /// <returns>Return the value of currency granted</returns>
        public static async Task<int> FinalizeClaimPendingSoftCurrencyAsync(ActionGroupType actionGroupType, Action<ErrorResponse>? onError)
        {
            // The wallet cache is updated inside the query, and only when the granted amount is
            // positive.
            return await helper.FinalizeClaimPendingSoftCurrencyAsync(actionGroupType, onError);
        }
        
        /// <summary>
        /// This function calls the server to get the player stats for current gameplay type and mode.<br/><br/>
        /// 
        /// Example Usage:<br/><br/>
        /// 
        /// C#:<br/>
        /// TrackedStats ts = await ((RainierClient)RainierClient.instance()).PlayerStats.GetPlayerStatsAsync(GameplayType.PVE, GameMode.Constructed, null);<br/>
        /// int currency = (int)ts.statistics[TrackedStatType.SoftCurrencyEarned];<em>//returns int</em><br/><br/>
        /// 
        /// Lua:<br/>
        /// local query = self.Client.PlayerStats<br/>
        /// local trackedStats = query:GetPlayerStatsAsync(MatchLogic.GameplayType.PVE, MatchLogic.GameMode.Constructed, function(error) {}):ToCoroutine()<br/>
        /// local resultCurrency = trackedStats.statistics:get_Item(SharedLogicUtils.PlayerStats.TrackedStatType.SoftCurrencyEarned)<br/><br/>
        /// </summary>
        /// <returns>Returns the dictionary of stats</returns>
        public static async Task<TrackedStats> GetPlayerStatsAsync(GameplayType gameplayType, GameMode gameMode, Action<ErrorResponse>? onError)
        {
            // The TrackedStats is taken directly from the server response; PlayerStatsQuery
            // handles the errors.
            return await helper.GetPlayerStatsAsync(gameplayType, gameMode, onError);
        }
        
        /// <summary>
        /// This function calls the server to get all the player stats.<br/><br/>
        /// 
        /// Example Usage:<br/><br/>
        /// 
        /// C#:<br/>
        /// AllStatsResult allStatsResult = await ((RainierClient)RainierClient.instance()).PlayerStats.GetAllPlayerStatsAsync(null);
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
        public static async Task<AllStatsResult> GetAllPlayerStatsAsync(Action<ErrorResponse>? onError)
        {
            // When the query fails, the result holds an empty dictionary rather than null.
            return await helper.GetAllPlayerStatsAsync(onError);
        }
    }
}
