/*
 * Four query contexts for match data, each passing its query string to RainierContext: a board, a
 * list of card ids, an offline game mode and a match id.
 */
using System.Collections.Generic;
using MatchLogic;

namespace SharedLogicUtils.source.Services.Query.Contexts
{
    public class GameContext : RainierContext
    {
        public BoardEntity board;

        public GameContext(string query) : base(query)
        {
        }
    }

    public class CardInfoContext : RainierContext
    {
        public List<string> cardIDs;

        public CardInfoContext(string query) : base(query)
        {
        }
    }

    public class OfflineMatchContext : RainierContext
    {
        public GameMode gameMode;

        public OfflineMatchContext(string query) : base(query)
        {
        }
    }

    public class EndGameStatsContext : RainierContext
    {
        public string matchID;

        public EndGameStatsContext(string query) : base(query)
        {
        }
    }
}
