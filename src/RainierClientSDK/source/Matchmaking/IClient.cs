/*
 * Defines a matchmaking client contract and an implementation that forwards every member to a
 * wrapped Client. Status properties read through, handler properties get and set the client's own
 * handlers, and send and async methods pass their arguments on unchanged. Because the handlers
 * live on the wrapped client, setting one here replaces whatever any other holder of that client
 * set, and the reverse also holds. Callers that depend on IClient can use another implementation
 * in place of the wrapper.
 */
using Platform.Sdk;
using Platform.Sdk.Models;
using Platform.Sdk.Models.GameServer;
using Platform.Sdk.Models.Matchmaking;
using System.Threading.Tasks;

namespace RainierClientSDK.source.Matchmaking {
    public interface IClient {
        bool IsConnected { get; }
        string ClientId { get; }
        string AccountId { get; }
        NetworkStatus Status { get; }
        string CurrentRegion { get; }

        /// <summary>
        /// Handler properties are plain get and set, so assigning one replaces the current handler.
        /// </summary>
        MessageHandler<ErrorMessage> OnErrorMessage { get; set; }
        MessageHandler<CancellationToken> OnCancellationToken { get; set; }
        MessageHandler<MatchmakingCancelled> OnMatchmakingCancelled { get; set; }
        MessageHandler<MatchmakingDenied> OnMatchmakingDenied { get; set; }
        MessageHandler<JoinGame> OnJoinGame { get; set; }
        MessageHandler<DirectMatchInvitation> OnDirectMatchInvitation { get; set; }
        MessageHandler<SignedMatchContext> OnSignedMatchContext { get; set; }

        void SendBeginMatchmaking(long transactionId = 0, byte[] context = null);
        void SendCancelMatchmaking(long transactionId = 0);
        void SendCancelDirectMatch(CancelDirectMatch message);
        void SendProposeDirectMatch(ProposeDirectMatch message);
        void SendAcceptDirectMatch(AcceptDirectMatch message);

        /// <summary>
        /// Both callbacks are optional. The returned task and the callbacks are separate channels
        /// for the result.
        /// </summary>
        Task JoinGameAsync(JoinGameRequest request, ResponseHandler<JoinGameResponse> success = null, ErrorHandler failure = null);
        Task EnterRegionAsync(string region, ConnectedHandler connectionCallback = null, ConnectionErrorHandler failure = null);
    }

    public class IClientImpl : IClient {
        /// <summary>
        /// All state lives in the wrapped client, and this class holds none of its own.
        /// </summary>
        private readonly Client _client;

        public bool IsConnected => _client.IsConnected;

        public string ClientId => _client.ClientId;

        public string AccountId => _client.AccountId;

        public NetworkStatus Status => _client.Status;

        public string CurrentRegion => _client.CurrentRegion;

        /// <summary>
        /// Get and set go straight to the client's property, so a handler set here is the one
        /// stored on the client, and it overwrites the previous one.
        /// </summary>
        public MessageHandler<ErrorMessage> OnErrorMessage { get => _client.OnErrorMessage; set => _client.OnErrorMessage = value; }
        public MessageHandler<CancellationToken> OnCancellationToken { get => _client.OnCancellationToken; set => _client.OnCancellationToken = value; }
        public MessageHandler<MatchmakingCancelled> OnMatchmakingCancelled { get => _client.OnMatchmakingCancelled; set => _client.OnMatchmakingCancelled = value; }
        public MessageHandler<MatchmakingDenied> OnMatchmakingDenied { get => _client.OnMatchmakingDenied; set => _client.OnMatchmakingDenied = value; }
        public MessageHandler<JoinGame> OnJoinGame { get => _client.OnJoinGame; set => _client.OnJoinGame = value; }
        public MessageHandler<DirectMatchInvitation> OnDirectMatchInvitation { get => _client.OnDirectMatchInvitation; set => _client.OnDirectMatchInvitation = value; }
        public MessageHandler<SignedMatchContext> OnSignedMatchContext { get => _client.OnSignedMatchContext; set => _client.OnSignedMatchContext = value; }

        /// <summary>
        /// The client is stored as given, and every member then reads or calls it.
        /// </summary>
        public IClientImpl(Client client) {
            _client = client;
        }

        /// <summary>
        /// The default values match the interface's, so callers get the same defaults through
        /// either static type.
        /// </summary>
        public void SendBeginMatchmaking(long transactionId = 0, byte[] context = null) => _client.SendBeginMatchmaking(transactionId, context);

        public void SendCancelMatchmaking(long transactionId = 0) => _client.SendCancelMatchmaking(transactionId);

        public void SendProposeDirectMatch(ProposeDirectMatch message) => _client.SendProposeDirectMatch(message);

        public void SendCancelDirectMatch(CancelDirectMatch message) => _client.SendCancelDirectMatch(message);

        public void SendAcceptDirectMatch(AcceptDirectMatch message) => _client.SendAcceptDirectMatch(message);

        /// <summary>
        /// Awaiting the client's task makes its exceptions surface from this method's task as well.
        /// </summary>
        public async Task JoinGameAsync(JoinGameRequest request, ResponseHandler<JoinGameResponse> success = null, ErrorHandler failure = null) {
            await _client.JoinGameAsync(request, success, failure);
        }

        public async Task EnterRegionAsync(string region, ConnectedHandler connectionCallback = null, ConnectionErrorHandler failure = null) {
            await _client.EnterRegionAsync(region, connectionCallback, failure);
        }
    }
}
