/*
 * Two query contexts that add player-specific fields to the base query. Each constructor only
 * passes the query to RainierContext, so every added field keeps its default until a caller sets
 * it.
 */
using System.Collections.Generic;
using MatchLogic;

namespace SharedLogicUtils.source.Services.Query.Contexts
{
    public class PlayerContext : RainierContext
    {
        public GameMode gameModeForDeck;
        public string deckToSetActive;
        public int checkpointToSetFTUE;
        public List<Dictionary<string, object>> analyticsKeys_V_5_6_0;
        public int addTimeInFTUE;
        public string localeToSet;

        public PlayerContext(string query) : base(query)
        {
        }
    }

    public class PlayerStatsContext : RainierContext
    {
        public GameplayType gameplayType;
        public GameMode gameMode;

        public PlayerStatsContext(string query) : base(query)
        {
        }
    }
}
