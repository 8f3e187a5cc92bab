/*
 * Fallback for unmapped message types: returns success with a message naming the type, so the
 * message is neither retried nor failed.
 */
using SharedSDKUtils;

namespace RainierClientSDK
{
    public class NullMessageHandler : IMessageHandler
    {
        public HandleMessageResult HandleMessage(HandleMessageContext context)
        {
            return HandleMessageResult.SuccessWithMessage($"No message handler supported for messages of type {context.ServerMessage.messageType}");
        }
    }
}
