/*
 * Splits match-info access three ways: reading actions by string key, fetching the current info,
 * and updating it from a player selection.
 */
namespace RainierClientSDK
{
    using MatchLogic;
    public interface IMatchInfo
    {
        MatchAction GetAction(string action);
    }

    public interface IMatchInfoRetriever
    {
        IMatchInfo GetMatchInfo();
    }

    public interface IMatchInfoUpdater
    {
        void UpdateMatchInfo(PlayerSelectionInfo playerSelectionInfo);
    }
}
