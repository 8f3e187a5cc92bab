/*
 * Runs each message in a group in list order, each through a handler from the factory, sharing the
 * group's match info and timers.
 */
using SharedSDKUtils;

namespace RainierClientSDK
{
    public class OrderedMessageGroupMessageHandler : IMessageHandler
    {
        private readonly IMessageHandlerFactory _messageHandlerFactory;

        public OrderedMessageGroupMessageHandler(IMessageHandlerFactory messageHandlerFactory)
        {
            _messageHandlerFactory = messageHandlerFactory;
        }

        public HandleMessageResult HandleMessage(HandleMessageContext context)
        {
            var messageList = context.ServerMessage.GetValue<System.Collections.Generic.List<ServerMessage>>();
            var result = HandleMessageResult.Success;

            // An empty list returns Success.
            foreach (var serverMessage in messageList)
            {
                var handler = _messageHandlerFactory.GetMessageHandler(serverMessage.messageType, context.MatchInfo) ;
                var messageResult = handler.HandleMessage(new HandleMessageContext(serverMessage,
                    context.MatchInfo,
                    readyTimer: context.ReadyTimer,
                    tattleTimers: context.TattleTimers));
                // The first Requeue stops the loop and is returned. Earlier messages in the group
                // have already run, and later ones have not.
                if (messageResult.Status == HandleMessageResultStatus.Requeue)
                    return messageResult;
                // A failure does not stop the loop; later messages still run, and the last failure
                // is returned. Example: ok, fail A, ok, fail B returns fail B.
                if (messageResult.Status == HandleMessageResultStatus.Failure)
                    result = messageResult;
            }
            
            return result;
        }
    }
}
