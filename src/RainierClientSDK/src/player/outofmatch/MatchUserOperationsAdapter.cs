/*
 * Forwards each call with its arguments unchanged to the static MatchUserOperations, so callers
 * can depend on IMatchUserOperations instead.
 */
namespace RainierClientSDK
{
    public class MatchUserOperationsAdapter : IMatchUserOperations
    {
        public void OpponentOperationTimeOut(bool debug, string matchID)
        {
            MatchUserOperations.OpponentOperationTimeOut(debug, matchID);
        }

        public void OpponentMatchTimeOut(string matchID = "")
        {
            MatchUserOperations.OpponentMatchTimeOut(matchID);
        }
    }
}
