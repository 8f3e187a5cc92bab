namespace RainierClientSDK
{
    public interface IMatchUserOperations
    {
        /// <summary>
        ///      Tell the platfom opponent timed out
        /// </summary>
        void OpponentOperationTimeOut(bool debug=false, string matchID="");

        /// <summary>
        ///      Tell the platform opponent's match timer ran out.
        /// </summary>
        ///<param name="matchID">
        ///		Identifier of the match.
        ///</param>
        void OpponentMatchTimeOut(string matchID = "");
    }
}
