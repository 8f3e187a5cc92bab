using System;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Responses.Admin;

namespace RainierClientSDK.source.FTUEReset
{
    /// <summary>
    /// Static entry point for the FTUE reset. Setup must run before ResetFTUEIfNeeded, because the
    /// reset is forwarded to the stored query object.
    /// </summary>
    public static class FTUEReset 
    {
        private static FTUEResetQuery _ftueResetQuery;
        
        /// <summary>
        /// Sets up the FTUEResetQuery
        /// </summary>
        /// <param name="pFtueResetQuery">FTUEResetQuery object from Rainier</param>
        public static void Setup(FTUEResetQuery pFtueResetQuery)
        {
            // Replaces any earlier query object, so a second Setup call sends later resets to the
            // new one.
            _ftueResetQuery= pFtueResetQuery;
        }

        /// <summary>
        /// Sends a request to reset the player's FTUE if needed. If the player has already completed the FTUE or they've
        /// already performed the FTUE reset this call will do nothing.
        /// </summary>
        /// <param name="onError">OnError.</param>
        /// <returns>The ResetFTUEResponse object</returns>
        public static async Task<ResetFTUEResponse> ResetFTUEIfNeeded(Action<ErrorResponse> onError)
        {
            return await _ftueResetQuery?.PerformFTUEResetIfNeeded(onError);
        }
    }
}
