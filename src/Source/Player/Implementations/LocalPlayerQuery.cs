using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MatchLogic;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Responses;

namespace RainierClientSDK.source.Player.Implementations
{
    /// <summary>
    /// Local player query that returns local player data.
    /// </summary>
    public class LocalPlayerQuery : IPlayerQuery
    {
        // A cache of the most recent personally. 
        private PlayerProfileInfo cachedInfo = new PlayerProfileInfo();

        /// <summary>
        /// Calls GetPlayerInfoAsync with local cache and default constructed as silent.
        /// </summary>
        /// <returns>Return PlayerInfo with local user data</returns>
        public async Task<PlayerProfileInfo> GetPlayerInfoAsync(Action<ErrorResponse>? onError)
        {
            // Nothing is awaited here, so the task is already complete when returned. The result
            // is the same PlayerProfileInfo instance held in cachedInfo, not a copy, so a caller
            // that edits it edits the cache.
            return cachedInfo;
        }

        /// <summary>
        /// Calls GetPlayerInfoAsync with local cache and default constructed as silent.
        /// </summary>
        /// <returns>Return PlayerInfo with local user data</returns>
        public PlayerProfileInfo GetCachedPlayerInfo()
        {
           // Returns the live cached object. Later setters on this query change what the caller
           // sees through it.
           return cachedInfo;
        }

        /// <summary>
        /// Calls SetActiveDeckAsync with local cache information.
        /// </summary>
        /// <param name="gameMode"></param>
        /// <param name="collectionID"></param>
        /// <returns>return PlayerInfo with local user data</returns>
        public async Task<PlayerProfileInfo> SetActiveDeckAsync(GameMode gameMode, string collectionID, Action<ErrorResponse>? onError)
        {
            // For GameMode.Constructed the ID is written under four mode keys, not one; see
            // SetActiveDeckForMode. This class never invokes onError.
            cachedInfo.SetActiveDeckForMode(gameMode,collectionID);
            return cachedInfo;
        }

        /// <summary>
        /// Unsets the active deck by calling SetActiveDeckAsync with empty deckID
        /// </summary>
        /// <param name="gameMode"></param>
        /// <returns>return updated PlayerProfileInfo</returns>
        public async Task<PlayerProfileInfo> UnsetActiveDeckAsync(GameMode gameMode, Action<ErrorResponse>? onError)
        {
            // Unsetting writes an empty ID instead of removing the key, so the mode keeps its
            // entry in activeDeckIDs.
            cachedInfo.SetActiveDeckForMode(gameMode,"");
            return cachedInfo;
        }
        
        /// <summary>
        /// SetChekpointAsync
        /// </summary>
        /// <param name="checkpoint">The checkpoint to which we are progressing to. 
        /// Passing a value less than or equal to 0 will do nothing and return a value of -1</param>
        /// <returns>The local player Checkpoint.</returns>
        public async Task<int> SetFTUECheckpointAsync(int checkpoint, int timeSpent, List<Dictionary<string, object>>? keysToAdd, bool checkQuest, Action<ErrorResponse>? onError)
        {
            cachedInfo.ftueCheckpoint = checkpoint; 
            return cachedInfo.ftueCheckpoint;
        }

        /// <summary>
        /// Gets the local player version.
        /// </summary>
        public async Task<FTUEVersionResponse> GetFTUEVersionAsync(Action<ErrorResponse>? onError)
        {
            // A new response is built on each call. Before any checkpoint is set, it carries the
            // field defaults: checkpoint 0 and version "1.0".
            return new FTUEVersionResponse(cachedInfo.ftueVersion, cachedInfo.ftueCheckpoint);
        }

        /// <summary>
        /// Sets the loccal cached playerInfo with localization selection
        /// </summary>
        public async Task<string> SetPreferredLocale(string locale, Action<ErrorResponse>? onError)
        {
            // The locale is stored as given, with no check against known locales.
            cachedInfo.preferredLocale = locale;
            return cachedInfo.preferredLocale;
        }

    }
        
    
}
