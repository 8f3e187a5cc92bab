// Stand-in for the platform client library (ClientNetworking): its delegates, network states and set-up types.
using System;
using System.Net.Http;
using ClientNetworking.Models;

namespace ClientNetworking
{
    public delegate void ResponseHandler<T>(IClient client, T response);

    public delegate void ErrorHandler(IClient client, HttpResponseMessage response, ErrorResponse error);

    public delegate void MessageHandler<T>(IClient client, T message);

    public delegate void ConnectedHandler(IClient client);

    public delegate void ConnectionErrorHandler(IClient client, string error);

    public delegate void NetworkStatusChangeHandler(NetworkStatus status);

    public delegate void ServerTimeAvailable();

    public delegate string GameIdProvider();

    public delegate void DisconnectRationaleHandler(IClient client, DisconnectRationale rationale);

    public delegate void ClaimChangeHandler<T>(IClient client, T value);

    // The callers spell the states as three library versions did; the spellings of one state share its value.
    public enum NetworkStatus
    {
        Disconnected,
        Connected,
        Reconnecting,
        Disconnecting,
        CLOSED = Disconnected,
        CONNECTED = Connected,
        connected = Connected,
    }

    public class DisconnectRationale
    {
    }

    public class InjectedNetworkEvent
    {
    }

    public class DeviceInfo
    {
    }

    public class SessionFlag
    {
    }

    public interface IStage
    {
    }

    // The stage of the in-process platform (InProcessPlatform), the only one there is here.
    public class InProcessStage : IStage
    {
    }

    public interface IClientLogger
    {
    }

    public class ClientConsoleLogger : IClientLogger
    {
    }

    public class WebSocketSettings
    {
        public TimeSpan InactivityHeartbeat { get; set; }
        public TimeSpan HeartbeatTimeout { get; set; }
        public TimeSpan ReconnectTimeout { get; set; }
    }

    public class ClientBuilder
    {
        // In-process there is no transport: the stage, logger, access key, device, user agent,
        // WebSocket settings, session fields and client version configure nothing.
        public ClientBuilder WithStage(IStage stage) => this;

        public ClientBuilder WithLogger(IClientLogger logger) => this;

        public ClientBuilder WithAccessKey(string accessKey) => this;

        public ClientBuilder WithDeviceInfo(string deviceId, string deviceType, string deviceOs) => this;

        public ClientBuilder WithUserAgentVersion(string userAgentVersion) => this;

        public ClientBuilder WithUserAgentComment(string userAgentComment) => this;

        public ClientBuilder WithWebSocketSettings(WebSocketSettings settings) => this;

        public ClientBuilder WithSessionField(string key, string value) => this;

        public ClientBuilder WithClientVersion(string clientVersion) => this;

        public IClient Build(string installId)
        {
            return new InProcessClient(installId);
        }
    }
}
