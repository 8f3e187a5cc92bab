/*
 * Carries the one global-message handler given to the constructor, exposed read-only so it cannot
 * be replaced later; null is accepted as given.
 */
using ClientNetworking;
using ClientNetworking.Models.WebSocket;

namespace RainierClientSDK
{
    public class ClientMessageHandler
    {
        public MessageHandler<GlobalMessage> OnGlobalMessage { get; }

        public ClientMessageHandler(MessageHandler<GlobalMessage> onGlobalMessage)
        {
            OnGlobalMessage = onGlobalMessage;
        }    
    }
}
