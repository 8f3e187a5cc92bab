/*
 * Simulates platform matchmaking and the game relay inside one process. Static dictionaries,
 * guarded by one lock, map install ids to stable account ids and account ids to logged-in clients,
 * while each client records its own lobby, game id and opponent. Matchmaking runs in this order:
 * enter a lobby, list its players, send a request to one of them, and have the requested player
 * accept. Accepting pairs both clients under a new game id and fires OnJoinGame on each. After
 * that, game messages go straight to the paired opponent's OnPlayerMessage as JSON bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClientNetworking;
using ClientNetworking.Models.GameServer;
using ClientNetworking.Models.Matchmaking;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedSDKUtils;

namespace MockPlatformSDK
{
    // The mock platform, in process: every client logged in here shares the lobbies and games below.
    public class MockPlatformClient : IMatchService
    {
        /// <summary>
        /// Guards the static maps and every client's lobby, game and opponent fields; each callback
        /// here is invoked only after the lock is released.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// Maps an install id to its account id, so logging in again from the same install gets the
        /// same account, even after a disconnect.
        /// </summary>
        private static readonly Dictionary<string, string> AccountIds = new Dictionary<string, string>();
        /// <summary>
        /// Holds only logged-in clients; a later login with the same account replaces the earlier
        /// client.
        /// </summary>
        private static readonly Dictionary<string, MockPlatformClient> Clients = new Dictionary<string, MockPlatformClient>();

        public Action<IClient, PlayerMessage> OnPlayerMessage;
        public Action<NetworkStatus> OnNetworkStatusChange;
        public Action<IClient, MockPlayerList> OnPlayerList;
        public Action<IClient, MockMatchProposal> OnMatchProposal;
        public Action<IClient, JoinGame> OnJoinGame;
        public Action OnCancelMatchmaking;

        private string accountId;
        private string lobby;
        private string gameId;
        private MockPlatformClient opponent;

        /// <summary>
        /// Builds a new item on each read, holding only the account id.
        /// </summary>
        private MockPlayerListItem PlayerListItem => new MockPlayerListItem { accountId = accountId };

        public Task Login(string installID, Action<IClient, string> onLogin)
        {
            lock (Lock)
            {
                if (!AccountIds.TryGetValue(installID, out accountId))
                {
                    accountId = Guid.NewGuid().ToString();
                    AccountIds[installID] = accountId;
                }
                Clients[accountId] = this;
            }

            // Every callback in this class gets null as its IClient argument.
            onLogin?.Invoke(null, accountId);
            OnNetworkStatusChange?.Invoke(NetworkStatus.connected);
            return Task.CompletedTask;
        }

        public void Disconnect()
        {
            lock (Lock)
            {
                Clients.Remove(accountId);
                if (opponent != null)
                {
                    // Unlinks the opponent as well, so its later game messages go nowhere instead
                    // of reaching this client.
                    opponent.opponent = null;
                }
                lobby = null;
                gameId = null;
                opponent = null;
            }

            // Fires CLOSED even when no game or lobby was active.
            OnNetworkStatusChange?.Invoke(NetworkStatus.CLOSED);
        }

        // no reader of the lobby's players shows a name, so the mock keeps none
        public void SetPlayerName(string playerName)
        {
        }

        public void SendEnterMatchmaking(MatchmakingContext matchmakingContext)
        {
            // The lobby the SDK names with MatchMakeSettings.DebugLobbyCode.
            lock (Lock)
            {
                // A custom match meets in the given lobby code; any other match meets in the game
                // mode's name, so players of one mode share a lobby.
                lobby = matchmakingContext.gameplayType == MatchLogic.GameplayType.CustomMatch
                    ? matchmakingContext.lobbyCode
                    : matchmakingContext.gameMode.ToString();
            }
        }

        public void SendCancelMatchmaking()
        {
            lock (Lock)
            {
                lobby = null;
            }

            // Fires even when the client was in no lobby.
            OnCancelMatchmaking?.Invoke();
        }

        public void GetPlayerList(string gameType)
        {
            List<MockPlayerListItem> players;
            lock (Lock)
            {
                // Lists every logged-in client in that lobby, including the caller when it is in
                // it.
                players = Clients.Values.Where(client => client.lobby == gameType).Select(client => client.PlayerListItem).ToList();
            }

            OnPlayerList?.Invoke(null, new MockPlayerList { players = players });
        }

        // A player is never proposed a match with themselves.
        public void SendRequestMatch(string gameType, string opponentID)
        {
            MockPlatformClient requested;
            lock (Lock)
            {
                // Returns silently when either player is outside that lobby or the opponent is not
                // logged in.
                if (opponentID == accountId || lobby != gameType || !Clients.TryGetValue(opponentID, out requested) || requested.lobby != gameType)
                {
                    return;
                }
            }

            // The requested client was looked up inside the lock, but its callback runs outside
            // it.
            requested.OnMatchProposal?.Invoke(null, new MockMatchProposal { gameType = gameType, requestingPlayer = PlayerListItem });
        }

        // Both players must still be matchmaking in the lobby, so of two crossing proposals only the first accepted makes a game.
        public void SendAcceptRequest(string gameType, string opponentID)
        {
            MockPlatformClient requester;
            string game = Guid.NewGuid().ToString();
            lock (Lock)
            {
                if (lobby != gameType || !Clients.TryGetValue(opponentID, out requester) || requester.lobby != gameType)
                {
                    return;
                }

                gameId = requester.gameId = game;
                // Both lobbies are cleared inside the same lock, so later player lists leave the
                // pair out.
                lobby = requester.lobby = null;
                opponent = requester;
                requester.opponent = this;
            }

            // The requester is told first and then this client; both get the same ticket.
            requester.OnJoinGame?.Invoke(null, new JoinGame { ticket = game });
            OnJoinGame?.Invoke(null, new JoinGame { ticket = game });
        }

        public void SendGameMessage(ServerMessage message)
        {
            MockPlatformClient receiver;
            string game;
            lock (Lock)
            {
                receiver = opponent;
                game = gameId;
            }

            // Sends nothing when there is no opponent; otherwise the message is serialized with
            // ServerMessage.GetJsonBytes and tagged with this client's game id.
            receiver?.OnPlayerMessage?.Invoke(null, new PlayerMessage { gameId = game, message = ServerMessage.GetJsonBytes(message) });
        }
    }
}
