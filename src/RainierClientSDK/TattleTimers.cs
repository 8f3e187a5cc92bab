/*
 * Arms timeout timers on the opponent's clocks. After each operation, the opponent's remaining
 * operation time plus a grace period, and separately the opponent's remaining match time, start
 * restartable timers whose callbacks report the timeout through the match user operations for that
 * match ID. The public constructor wires the default implementations, the internal one takes
 * substitutes, and the cancel methods stop the match timer alone or both timers.
 */
namespace RainierClientSDK
{
  public class TattleTimers : ITattleTimers
  {
    /// <summary>
    /// Seconds added to the opponent's operation time before it counts as timed out; selection gets
    /// the longer one.
    /// </summary>
    internal const float NormalOperationGracePeriod = 10f;
    internal const float SelectionGracePeriod = 15f;

    private readonly IMatchUserOperations _matchUserOperations;
    private readonly IRestartableTimer _operationTimer;
    private readonly IRestartableTimer _matchTimer;

    /// <summary>
    /// Creates the default adapter and two separate timers so the operation and match timeouts run
    /// on their own.
    /// </summary>
    public TattleTimers() : this (
      new MatchUserOperationsAdapter(),
      new RestartableTimer(),
      new RestartableTimer()
    ) { }

    internal TattleTimers(
      IMatchUserOperations matchUserOperations,
      IRestartableTimer operationTimer,
      IRestartableTimer matchTimer
    )
    {
      _matchUserOperations = matchUserOperations;
      _operationTimer = operationTimer;
      _matchTimer = matchTimer;
    }

    public void UpdateTimersForOperation(
      MatchInfo matchInfo, MatchLogic.OperationStatus operationStatus
    )
    {
      // Only the opponent's figures are read; this player's own time is never timed here.
      PlayerInfo opponentPlayerInfo = matchInfo.opPlayerInfo;
      if (opponentPlayerInfo.operationRemainingTime > 0)
      {
        // Example: 20 seconds remaining during Select arms 35 seconds, and any other status arms
        // 30.
        float gracePeriod = (operationStatus == MatchLogic.OperationStatus.Select)
          ? SelectionGracePeriod : NormalOperationGracePeriod;
        _operationTimer.StartTimer(
          opponentPlayerInfo.operationRemainingTime + gracePeriod,
          () => _matchUserOperations.OpponentOperationTimeOut(
            false,
            matchInfo.matchID
          )
        );
      }

      // The match timer is armed only while the opponent's clock is active and time remains, and
      // it adds no grace period.
      if (opponentPlayerInfo.timeActive && opponentPlayerInfo.matchRemainingTime > 0)
      {
        _matchTimer.StartTimer(
          opponentPlayerInfo.matchRemainingTime,
          () => _matchUserOperations.OpponentMatchTimeOut(matchInfo.matchID)
        );
      }
    }

    public void CancelMatchTimer()
    {
      _matchTimer.CancelTimer();
    }

    /// <summary>
    /// Cancels the match timer first, then the operation timer.
    /// </summary>
    public void CancelAllTimers()
    {
      CancelMatchTimer();
      _operationTimer.CancelTimer();
    }
  }
}
