/*
 * A factory returns a handler for a given server message type and match; the handler maps a
 * context to a result.
 */
using SharedSDKUtils;

namespace RainierClientSDK {
    public interface IMessageHandler {
        public HandleMessageResult HandleMessage(HandleMessageContext context);
    }

    public interface IMessageHandlerFactory {
        IMessageHandler GetMessageHandler(MessageType serverMessageType, MatchInfo matchInfo);
    }
}
