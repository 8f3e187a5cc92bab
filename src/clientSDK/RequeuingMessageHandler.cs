/*
 * Defines a message handler base that runs a list of precondition checks before handling a
 * message. The first check that fires turns the result into a requeue, carrying that check's error
 * text; only if none fire does the subclass handle the message. Each check also counts a metric
 * when it builds its error message. The index and operation-id checks run the missing-match-info
 * test first, so they never read a null match info.
 */
using System;
using System.Collections.Generic;
using MatchLogic;
using SharedLogicUtils;
using SharedLogicUtils.source;

namespace RainierClientSDK
{
    public abstract class RequeuingMessageHandler : IMessageHandler
    {
        /// <summary>
        /// Checks run in list order, and only the first one that fires is reported.
        /// </summary>
        protected internal readonly IEnumerable<IRequeueCheck> _checks;

        protected RequeuingMessageHandler(List<IRequeueCheck> checks)
        {
            _checks = checks;
        }

        public HandleMessageResult HandleMessage(HandleMessageContext context)
        {
            foreach (var check in _checks)
            {
                if (check.ShouldRequeue(context))
                {
                    // Later checks are skipped once one fires, so order the list from most basic
                    // to most specific.
                    return HandleMessageResult.RequeueWithMessage(check.ErrorMessage(context));
                }
            }

            // Reached only when no check fires, including when the list is empty.
            return DerivedHandleMessage(context);
        }

        protected abstract HandleMessageResult DerivedHandleMessage(HandleMessageContext context);

        public class MissingMatchInfoCheck : IRequeueCheck
        {
            /// <summary>
            /// Requeues while no match info exists for the message.
            /// </summary>
            public bool ShouldRequeue(HandleMessageContext context) => context.MatchInfo == null;

            public string ErrorMessage(HandleMessageContext context)
            {
                var message = context.ServerMessage;
                Services.Metrics.Increment("msg.requeue.minfo",
                    $"({message.messageType}:{message.messageIndex})");
                return $"--MatchService.HandlePlayerMessage {message.messageType}\n"
                       + $"Received {message.messageType} when matchInfo is null. Placing back in queue\n"
                       + $"MessageID:" + message.messageID;
            }

            private MissingMatchInfoCheck() { }

            /// <summary>
            /// Returns a new instance on each call; the instance holds no state.
            /// </summary>
            public static MissingMatchInfoCheck GetInstance() => new MissingMatchInfoCheck();
        }

        public class UninitializedCachesCheck : IRequeueCheck
        {
            private readonly IGameDataCache _gameDataCache;
            private readonly ICardCache _cardCache;

            public UninitializedCachesCheck(IGameDataCache gameDataCache, ICardCache cardCache)
            {
                _gameDataCache = gameDataCache;
                _cardCache = cardCache;
            }

            /// <summary>
            /// Requeues while either cache is not initialized; both states are repeated in the
            /// metric and the message.
            /// </summary>
            public bool ShouldRequeue(HandleMessageContext context) =>
                !_gameDataCache.IsInitialized() || !_cardCache.IsInitialized();

            public string ErrorMessage(HandleMessageContext context)
            {
                var message = context.ServerMessage;
                Services.Metrics.Increment("msg.requeue.ucache",
                    $"({message.messageType}:{message.messageIndex}); {context.MatchInfo?.currentOperationId}; gdc:{_gameDataCache.IsInitialized()} cc:{_cardCache.IsInitialized()}");
                return $"--MatchService.HandlePlayerMessage {message.messageType}\n"
                       + $"Received {message.messageType} when Game/Card caches are not initialized. Placing back in queue\n"
                       + "MessageID:" + message.messageID + "\n"
                       + $"GameDataCache:{_gameDataCache.IsInitialized()}\n"
                       + $"CardCache:{_cardCache.IsInitialized()}";
            }
        }

        public class IncorrectMessageIndexCheck : IRequeueCheck
        {
            private readonly Func<HandleMessageContext, int> _getHandledMessageIndex;

            public IncorrectMessageIndexCheck(Func<HandleMessageContext, int> getHandledMessageIndex)
            {
                _getHandledMessageIndex = getHandledMessageIndex;
            }

            public int GetHandledMessageIndex(HandleMessageContext context) => _getHandledMessageIndex(context);

            /// <summary>
            /// Requeues when the handled index is more than one past the current index. With a
            /// current index of 4, index 5 is expected: 5 or lower passes, while 6 or higher is
            /// requeued. The null test comes first, so currentMessageIndex is read only when match
            /// info exists.
            /// </summary>
            public bool ShouldRequeue(HandleMessageContext context) =>
                MissingMatchInfoCheck.GetInstance().ShouldRequeue(context)
                || GetHandledMessageIndex(context) > context.MatchInfo.currentMessageIndex + 1;

            public string ErrorMessage(HandleMessageContext context)
            {
                // The null case reuses the missing-match-info text and metric, because the index
                // comparison needs match info.
                if (MissingMatchInfoCheck.GetInstance().ShouldRequeue(context))
                {
                    return MissingMatchInfoCheck.GetInstance().ErrorMessage(context);
                }
                
                var message = context.ServerMessage;
                var receivedIndex = GetHandledMessageIndex(context);
                Services.Metrics.Increment("msg.requeue.idx",
                    $"({message.messageType}:{message.messageIndex}); exp:{context.MatchInfo.currentMessageIndex + 1} rx:{receivedIndex}");
                return $"--MatchService.HandlePlayerMessage {message.messageType}\n"
                       + $"Received match operation with the incorrect index. Placing back in queue\n"
                       + $"MessageID:" + message.messageID + "\n"
                       + $"Expected {context.MatchInfo.currentMessageIndex + 1} but received {receivedIndex}\n";
            }
        }

        public class MismatchedOperationIdCheck : IRequeueCheck
        {
            private readonly Func<HandleMessageContext, string> _getHandledMessageOperationId;

            public MismatchedOperationIdCheck(Func<HandleMessageContext, string> getHandledMessageOperationId)
            {
                _getHandledMessageOperationId = getHandledMessageOperationId;
            }

            public string GetHandledMessageOperationId(HandleMessageContext context) =>
                _getHandledMessageOperationId(context);

            /// <summary>
            /// Requeues on any difference in operation ID, compared as strings, once match info is
            /// known to exist.
            /// </summary>
            public bool ShouldRequeue(HandleMessageContext context) =>
                MissingMatchInfoCheck.GetInstance().ShouldRequeue(context)
                || context.MatchInfo.currentOperationId != _getHandledMessageOperationId(context);

            public string ErrorMessage(HandleMessageContext context)
            {
                if (MissingMatchInfoCheck.GetInstance().ShouldRequeue(context))
                {
                    return MissingMatchInfoCheck.GetInstance().ErrorMessage(context);
                }
                
                var message = context.ServerMessage;
                var receivedOperationId = _getHandledMessageOperationId(context);
                Services.Metrics.Increment("msg.requeue.opid",
                    $"({message.messageType}:{message.messageIndex}); exp:{context.MatchInfo.currentOperationId} rx:{receivedOperationId}");
                return $"--MatchService.HandlePlayerMessage {message.messageType}\n"
                       + $"Received match operation with mismatched operation id. Placing back in queue\n"
                       + $"MessageID:" + message.messageID + "\n"
                       + "Expected " + context.MatchInfo.currentOperationId + " but received " + receivedOperationId + "\n";
            }
        }

        /// <summary>
        /// A check answers whether to requeue, and builds the text reported when it does.
        /// </summary>
        public interface IRequeueCheck
        {
            bool ShouldRequeue(HandleMessageContext context);
            string ErrorMessage(HandleMessageContext context);
        }
    }
}
