/*
 * Describes a newly created match for the clients, with Print giving indented JSON for logging;
 * PlayerDetails is built from the server's per-player info plus an entity id and a deck size.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SharedSDKUtils
{
    // Sent to both players once the match server has set up a match.
    public class MatchCreated
    {
        public string matchId;
        public PlayerDetails[] players;
        public Dictionary<string, bool> featureSet = new Dictionary<string, bool>();
        public string gameDataBuildDate;
        public string cardDataBuildDate;
        public string cardCacheVersion;
        public bool offlineMatch;
        public bool clearCache;
        public bool useAI;
        public uint readyUpTimeout;

        public string Print()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    public class PlayerDetails
    {
        public string playerId;
        public string playerName;
        public string playerEntityId;
        public int deckSize;

        /// <summary>
        /// This private constructor, marked for Json.NET, lets deserialization create an instance
        /// and fill its fields without the public constructor's player info.
        /// </summary>
        [JsonConstructor]
        private PlayerDetails()
        {
        }

        /// <summary>
        /// Copies only the id and name from the given info; a null playerInfo throws
        /// NullReferenceException.
        /// </summary>
        public PlayerDetails(GameState.PlayerInfo playerInfo, string playerEntityId, int deckSize)
        {
            playerId = playerInfo.playerID;
            playerName = playerInfo.playerName;
            this.playerEntityId = playerEntityId;
            this.deckSize = deckSize;
        }
    }
}
