using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MatchLogic;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Responses;

namespace RainierClientSDK.source.Player 
{
    /// <summary>
    /// Player profile related class that provides access to all the player queries
    /// </summary>
    public static class Player
    {
        /// <summary>
        /// This stays null until Setup runs. Every static method below dereferences it, so calling
        /// one earlier throws NullReferenceException.
        /// </summary>
        public static IPlayerQuery PlayerQuery { get; private set; }
        
        // Should only be called once. Called inside RainierClient
        public static void Setup(IPlayerQuery query)
        { 
             // A later call replaces the query for all callers. Objects already returned by the
             // previous query keep their old state.
             PlayerQuery = query;
        }

        /// <summary>
        /// This function calls the server to get player info that is mostly local (active decks). It is a combination of multiple queries that include default decks, modded decks, and new decks that have never been played.
        /// </summary>
        /// <returns>Returns the PlayerProfileInfo after successfully updating cachedPlayerInfo</returns>
        public static async Task<PlayerProfileInfo> GetPlayerInfoAsync(Action<ErrorResponse>? onError)
        {
            // These wrappers add no logic of their own. onError is passed through unchanged, and
            // how errors are reported depends on the IPlayerQuery in use.
            return await PlayerQuery.GetPlayerInfoAsync(onError);
        }
        
        /// <summary>
        /// Calls GetPlayerInfoAsync with local cache and default constructed as silent.
        /// </summary>
        /// <returns>Return PlayerInfo with local user data</returns>
        public static PlayerProfileInfo GetCachedPlayerInfo()
        {
            // This call is synchronous and makes no request. It returns whatever the current
            // implementation holds.
            return PlayerQuery.GetCachedPlayerInfo();
        }

        /// <summary>
        /// Calls SetActiveDeckAsync with local cache information.
        /// </summary>
        /// <param name="gameMode"></param>
        /// <param name="collectionID"></param>
        /// <returns>return PlayerInfo with local user data</returns>
        public static async Task<PlayerProfileInfo> SetActiveDeckAsync(GameMode gameMode, string collectionID, Action<ErrorResponse>? onError)
        {
            return await PlayerQuery.SetActiveDeckAsync(gameMode, collectionID, onError);
        }

        /// <summary>
        /// Unsets the active deck by calling SetActiveDeckAsync with empty deckID
        /// </summary>
        /// <param name="gameMode"></param>
        /// <returns>return updated PlayerProfileInfo</returns>
        public static async Task<PlayerProfileInfo> UnsetActiveDeckAsync(GameMode gameMode, Action<ErrorResponse>? onError)
        {
            return await PlayerQuery.UnsetActiveDeckAsync(gameMode, onError);
        }
        
        /// <summary>
        /// SetChekpointAsync
        /// </summary>
        /// <param name="checkpoint">The checkpoint to which we are progressing to. 
        /// Passing a value less than or equal to 0 will do nothing and return a value of -1</param>
        /// <param name="keysToAdd">Additional elements to add to the checkpoint</param>
        /// <returns>The local player Checkpoint.</returns>
        public static async Task<int> SetFTUECheckpointAsync(int checkpoint, int timeSpent, List<Dictionary<string, object>>? keysToAdd, bool checkQuest, Action<ErrorResponse>? onError)
        {
            // keysToAdd may be null and is forwarded as is.
            return await PlayerQuery.SetFTUECheckpointAsync(checkpoint, timeSpent, keysToAdd, checkQuest, onError);        }

        /// <summary>
        /// Gets the local player version.
        /// </summary>
        public static async Task<FTUEVersionResponse> GetFTUEVersionAsync(Action<ErrorResponse>? onError)
        {
            return await PlayerQuery.GetFTUEVersionAsync(onError);
        }
        
        /// <summary>
        /// Sets the local cached playerInfo with localization selection
        /// </summary>
        public static async Task<string> SetPreferredLocaleAsync(string locale, Action<ErrorResponse>? onError)
        {
            return await PlayerQuery.SetPreferredLocale(locale, onError);
        }
    }

    /// <summary>
    /// This is a mutable data holder with public fields. A query may hand out the same instance
    /// more than once, so a caller's edits show up in later reads.
    /// </summary>
    public class PlayerProfileInfo
    {
        /// <summary>
        /// Dictionary containing deck id associated to game mode
        /// </summary>
        public System.Collections.Concurrent.ConcurrentDictionary<string, string> activeDeckIDs =
            new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

        /// <summary>
        /// The ftueCheckpoint associated to the user for how far we are 
        /// </summary>
        public int ftueCheckpoint;

        /// <summary>
        /// The version to which we are running for the player's ftue
        /// </summary>
        public string ftueVersion = "1.0";

        /// <summary>
        /// The player's preferred locale
        /// </summary>
        public string preferredLocale = "en";

        /// <summary>
        /// Flag to check if the player has a randomized avatar
        /// </summary>
        public bool hasRandomizedAvatar;

        /// <summary>
        /// Keys are GameMode.ToString() names, not the enum values. If an enum member is renamed,
        /// entries stored under the old name are no longer found.
        /// </summary>
        public string GetActiveDeckForMode(GameMode gameMode)
        {
            if (activeDeckIDs.TryGetValue(gameMode.ToString(), out var deckID))
            {
                return deckID;
            }

            // A mode with no entry yields an empty ID, not null and not an exception.
            return "";
        }

        public void SetActiveDeckForMode(GameMode gameMode, string deckID)
        {
            // This method never stores Constructed as a key itself. Instead it fans out to the
            // four modes below, so GetActiveDeckForMode(GameMode.Constructed) finds nothing
            // written here.
            if (gameMode == GameMode.Constructed)
            {
                // Each write is atomic on its own, but the four are not atomic together. A
                // concurrent reader can see some modes updated and others not.
                activeDeckIDs[GameMode.NormalDuel.ToString()] = deckID;
                activeDeckIDs[GameMode.ComplexDuel.ToString()] = deckID;
                activeDeckIDs[GameMode.HighLever.ToString()] = deckID;
                activeDeckIDs[GameMode.SealedDuel.ToString()] = deckID;
            }
            else
            {
                // The indexer adds or overwrites, so repeated sets for one mode keep only the last
                // ID.
                activeDeckIDs[gameMode.ToString()] = deckID;
            }
        }
    }
}
