/*
 * Fetches the state of one match from MatchService on every call, by the match ID fixed at
 * construction, returned either as IMatchInfo or as the concrete MatchInfo.
 */
using MatchLogic;

namespace RainierClientSDK
{
    public class MatchInfoRetriever: IMatchInfoRetriever
    {
        private readonly string _matchId;

        public MatchInfoRetriever(string matchId)
        {
            _matchId = matchId;
        }

        public IMatchInfo GetMatchInfo()
        {
            return this.GetActiveMatchInfo();
        }

        public MatchInfo GetActiveMatchInfo()
        {
            return MatchService.GetMatchInfo(_matchId);
        }

    }
}
