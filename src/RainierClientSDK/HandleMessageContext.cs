/*
 * Holds the pieces that message handling needs: the server message and the match info. The ready
 * timer and tattle timers stay null when a caller leaves them out.
 */
using MatchLogic;
using SharedSDKUtils;
using System.Threading;

namespace RainierClientSDK
{
    public class HandleMessageContext
    {
        public ServerMessage ServerMessage { get; }

        public MatchInfo MatchInfo { get; }

        public CancellationTokenSource ReadyTimer { get; }

        public ITattleTimers TattleTimers { get; }

        /// <summary>
        /// Both timer arguments are optional, so code that reads ReadyTimer or TattleTimers must
        /// allow for null.
        /// </summary>
        public HandleMessageContext(ServerMessage serverMessage, MatchInfo matchInfo, CancellationTokenSource readyTimer = null, ITattleTimers tattleTimers = null)
        {
            ServerMessage = serverMessage;
            MatchInfo = matchInfo;
            ReadyTimer = readyTimer;
            TattleTimers = tattleTimers;
        }
    }
}
