/*
 * Holds one match's server-side state and can copy it. The copy gets new PlayerInfo objects, a new
 * flag map, a new list of previous operations and the result of CurrentOperation.CopyOperation,
 * while the player settings objects and the previous operation objects themselves stay shared with
 * the original, so changes to those show in both.
 */
using System.Collections.Generic;
using System.Linq;
using MatchLogic;

namespace SharedSDKUtils
{
    // The match server's state of one match: its two players and the operations being played.
    public class GameState
    {
        public class PlayerInfo
        {
            public string playerName;
            public string playerID;
            public bool sentPlayerInfo;
            public PlayerSettings settings;
        }

        public string matchId;
        /// <summary>
        /// Two entries are created with the state, one per player, so indexes 0 and 1 hold non-null
        /// entries from the start.
        /// </summary>
        public PlayerInfo[] playerInfos = { new PlayerInfo(), new PlayerInfo() };
        public Dictionary<string, bool> featureFlags = new Dictionary<string, bool>();
        public GameMode gameMode;
        public bool CanUseDebug;
        public MatchOperation CurrentOperation;
        public List<MatchOperation> PreviousOperations = new List<MatchOperation>();

        // A copy whose current operation can be changed without touching this state.
        public GameState CopyState()
        {
            // A null current operation stays null in the copy.
            return new GameState
            {
                matchId = matchId,
                playerInfos = playerInfos.Select(info => new PlayerInfo
                {
                    playerName = info.playerName,
                    playerID = info.playerID,
                    sentPlayerInfo = info.sentPlayerInfo,
                    settings = info.settings,
                }).ToArray(),
                featureFlags = new Dictionary<string, bool>(featureFlags),
                gameMode = gameMode,
                CanUseDebug = CanUseDebug,
                CurrentOperation = CurrentOperation?.CopyOperation(),
                PreviousOperations = new List<MatchOperation>(PreviousOperations),
            };
        }
    }
}
