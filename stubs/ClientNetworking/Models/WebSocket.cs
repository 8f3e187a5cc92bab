// Stand-in for the platform client library (ClientNetworking): messages pushed over the client's connection.
namespace ClientNetworking.Models.WebSocket
{
    public class GlobalMessage
    {
    }

    public class PingPayload
    {
    }

    public class SessionUpdatePayload
    {
    }

    // Derives from the game's own error message (errorCode, message), so that handlers written
    // against SharedSDKUtils.ErrorMessage subscribe to IClient.OnErrorMessage as well.
    public class ErrorMessage : SharedSDKUtils.ErrorMessage
    {
    }
}
