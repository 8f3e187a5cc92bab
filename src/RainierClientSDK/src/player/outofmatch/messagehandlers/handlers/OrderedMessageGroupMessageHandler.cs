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

            foreach (var serverMessage in messageList)
            {
                var handler = _messageHandlerFactory.GetMessageHandler(serverMessage.messageType, context.MatchInfo) ;
                 handler.HandleMessage(new HandleMessageContext(serverMessage,
                    context.MatchInfo,
                    readyTimer: context.ReadyTimer,
                    tattleTimers: context.TattleTimers));
            }
            
            return HandleMessageResult.Success;
        }
    }
}
