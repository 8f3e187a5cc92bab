/*
 * Updates timers per match operation status; cancels the match timer or every timer.
 */
using MatchLogic;

namespace RainierClientSDK {
    public interface ITattleTimers {
        public void UpdateTimersForOperation(MatchInfo matchInfo, OperationStatus operationStatus);
        public void CancelMatchTimer();
        public void CancelAllTimers();
    }
}
