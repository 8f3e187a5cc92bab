/*
 * A mock matchmaking service that runs over a MockPlatformClient. EnterMatchmaking stores the
 * settings and starts a polling thread. While the settings are set, that thread requests a match
 * from every listed player except this account, then asks for a fresh player list every three
 * seconds. Incoming proposals whose game type matches are accepted on a separate thread. A
 * JoinGame message clears the settings, which ends polling, and starts a message-handling thread
 * shared by all instances if none is alive. _matchMakeSettings is the single state that the
 * caller, the poll thread and the client callbacks share; null means idle.
 */
using MatchLogic;
using MockPlatformSDK;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using ClientNetworking;
using ClientNetworking.Models;
using ClientNetworking.Models.Matchmaking;
using SharedLogicUtils.source.Services.Query;
using SharedLogicUtils.source.Services.Query.Contexts;
using System.Collections.Concurrent;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.Utils;
using CancellationToken = ClientNetworking.Models.Matchmaking.CancellationToken;
using ErrorResponse = SharedLogicUtils.DataTypes.ErrorResponse;

namespace RainierClientSDK.source.Matchmaking
{
    public partial class MockMatchMakerService : IMatchMakerService
    {
        public MatchMakeSettings Settings => _matchMakeSettings;

        /// <summary>
        /// Being in matchmaking is defined only by the stored settings being non-null.
        /// </summary>
        public bool InMatchmaking => _matchMakeSettings != null;

        public Action<bool, ErrorResponse> onJoinMatchMake { get; set; }
        public Action<string, string> onJoinGame { get; set; }
        public Action<bool, ErrorResponse> onCancelMatchmake { get; set; }
        public Action<ErrorResponse> onCancelMatchmakeTimeout { get; set; }
        public Action<ErrorResponse> onReceiveMatchCreatedTimeout { get; set; }
        public Action<ErrorResponse> onJoinError { get; set; }
        public Action<ErrorResponse> onErrorMessage { get; set; }
        public Action<DirectMatchInvitation> onDirectMatchInvitation { get; set; }
        public Action<CancellationToken> onDirectMatchCancellation { get; set; }
        public Action<ErrorResponse> onDirectMatchTimeout { get; set; }

        MockPlatformClient client;
        private MatchMakeSettings _matchMakeSettings;

        private static Thread handleMessageThread;

        private List<MockPlayerListItem> activePlayers;

        public MockMatchMakerService(MockPlatformClient client)
        {
            // Starts as an empty read-only wrapper around a new dictionary.
            pendingDirectMatchInvitations = new
            ReadOnlyDictionary<string, DirectMatchInvitation>(
                new Dictionary<string, DirectMatchInvitation>());
            
            this.activePlayers = new List<MockPlayerListItem>();
            Console.WriteLine("---------------- starting matchmaker service for mock client ------------------");
            this.client = client;

            // These four subscriptions are undone in Destroy.
            this.client.OnPlayerList += OnPlayerList;
            this.client.OnMatchProposal += OnMatchProposal;
            this.client.OnJoinGame += OnJoinGame;
            this.client.OnCancelMatchmaking += OnCancelMatchmaking;    
        }

        public ReadOnlyDictionary<string, DirectMatchInvitation> pendingDirectMatchInvitations { get; }

        /// <summary>
        /// Clearing the settings makes WaitForMatch leave its loop at its next check. Nulling the
        /// static thread reference does not stop a running handler thread; it only lets the next
        /// join start a new one.
        /// </summary>
        public void Destroy()
        {
            this.client.OnPlayerList -= OnPlayerList;
            this.client.OnMatchProposal -= OnMatchProposal;
            this.client.OnJoinGame -= OnJoinGame;
            this.client.OnCancelMatchmaking -= OnCancelMatchmaking;
            _matchMakeSettings = null;
        
            handleMessageThread = null;
        }

        public void EnterMatchmaking(MatchmakingContext matchmakingContext)
        {
            if (matchmakingContext == null)
            {
                throw new ArgumentNullException(nameof(matchmakingContext));
            }
            
            // A second entry does not restart anything; it reports error 42064 through
            // onJoinMatchMake with false.
            if (_matchMakeSettings != null)
            {
                onJoinMatchMake?.Invoke(false, ErrorResponseUtils.GetErrorResponse(42064,"Already Matchmaking"));
                return;
            }
            _matchMakeSettings = new MatchMakeSettings(matchmakingContext.gameplayType,
                matchmakingContext.gameMode,
                matchmakingContext.lobbyCode,
                matchmakingContext.deckID);

            Console.WriteLine($"sending settings with game type '{_matchMakeSettings.DebugLobbyCode}'");
            RainierServiceLogger.Log($"sending settings with game type '{_matchMakeSettings.DebugLobbyCode}'");

            client.SendEnterMatchmaking(matchmakingContext);

            // The poll runs on its own thread and ends only once _matchMakeSettings becomes null,
            // whether through cancel, join or Destroy.
            Thread thread = new Thread(WaitForMatch);
            thread.Start();

            // Success is reported after the request is sent and the poll thread is running, with a
            // default ErrorResponse.
            onJoinMatchMake?.Invoke(true, new ErrorResponse());
        }

        public void RequestCancelMatchmaking()
        {
            if (_matchMakeSettings == null)
            {
                onCancelMatchmake?.Invoke(false, ErrorResponseUtils.GetErrorResponse(42065,"Not in matchmaking"));
                return; //not in matchmaking.
            }
            // Clearing the settings locally ends polling right away. The server's confirmation
            // later arrives through OnCancelMatchmaking.
            _matchMakeSettings = null;

            client.SendCancelMatchmaking();
        }

        private void OnCancelMatchmaking()
        {
            // One cancellation produces two callbacks, both carrying code 42066: a failed join on
            // onJoinMatchMake and a confirmed cancel on onCancelMatchmake.
            onJoinMatchMake?.Invoke(false, ErrorResponseUtils.GetErrorResponse(42066,"Cancel Matchmaking"));
            onCancelMatchmake?.Invoke(true, ErrorResponseUtils.GetErrorResponse(42066,"Matchmaking canceled"));
        }
        
        void WaitForMatch()
        {
            while (_matchMakeSettings != null)
            {
                // With four listed players including this account, one pass sends three requests
                // about 100 ms apart, then refreshes the list and sleeps 3000 ms.
                lock (activePlayers)
                {
                    foreach (MockPlayerListItem player in activePlayers)
                    {
                        if (player.accountId != ClientHandler.instance.accountID)
                        {
                            RequestMatch(player.accountId);
                            Thread.Sleep(100);
                        }
                    }    
                }
                
                RequestPlayerList();
                Thread.Sleep(3000);
            }
        }

        void RequestMatch(string playerID)
        {
            // Settings can be cleared during a pass, so each request checks again and then sends
            // nothing.
            if (_matchMakeSettings == null)
            {
                return;
            }
            client.SendRequestMatch(_matchMakeSettings.DebugLobbyCode, playerID);
        }

        void RequestPlayerList()
        {
            if (_matchMakeSettings == null)
            {
                return;
            }
            client.GetPlayerList(_matchMakeSettings.DebugLobbyCode);
        }

        private void OnPlayerList(IClient sdk, MockPlayerList message)
        {
            // Lists that arrive while idle are ignored. Otherwise the stored list is replaced by a
            // copy, not updated in place.
            if (_matchMakeSettings == null)
            {
                return;
            }
            lock (activePlayers)
            {
                activePlayers = message.players.ToList();
            }
        }

        private void OnMatchProposal(IClient sdk, MockMatchProposal message)
        {
            Console.WriteLine("MockMatchMakerService.OnMatchProposal");
            if (_matchMakeSettings == null)
            {
                Console.WriteLine($"MockMatchMakerService.OnMatchProposal Failed because _matchMakeSettings are null");
                return;
            }
            // A proposal is accepted only when its gameType equals the local key. For example,
            // "BattleRoyale" does not match a custom lobby code.
            if (_matchMakeSettings.DebugLobbyCode != message.gameType)
            {
                Console.WriteLine($"MockMatchMakerService.OnMatchProposal Failed because settings lobby code '{_matchMakeSettings.DebugLobbyCode}' does not match message.gameType '{message.gameType}'");
                return;
            }

            Thread thread = new Thread(AcceptMatch);
            // The requesting account id is passed as the thread's object argument and cast back in
            // AcceptMatch.
            thread.Start(message.requestingPlayer.accountId);
        }

        void AcceptMatch(object playerID)
        {
            // Reads the field once, so the settings cannot turn null between the check and the
            // send.
            MatchMakeSettings settings = _matchMakeSettings;
            if (settings == null)
            {
                return;
            }
            client.SendAcceptRequest(settings.DebugLobbyCode,
                (string)playerID);
        }

        void OnJoinGame(IClient sdk, JoinGame game)
        {
            Console.WriteLine($"MockMatchMakerService.OnJoinGame");
            // The ticket is passed as both arguments; MatchMaker forwards the second one as the
            // game id, so callers receive the ticket.
            onJoinGame?.Invoke(game.ticket, game.ticket);

            // Cleared after the callback, which ends the poll loop and makes later proposals and
            // player lists be ignored.
            _matchMakeSettings = null;

            // The thread field is static and shared across instances, so it is started only when
            // none exists or the previous one has finished.
            if (handleMessageThread == null || !handleMessageThread.IsAlive)
            {
                handleMessageThread = new Thread(MatchService.HandlePlayerMessages);
                handleMessageThread.Start();
            }
        }
    }
}
