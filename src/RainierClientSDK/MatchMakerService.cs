/*
 * Handles matchmaking against an OfflineClient: entering stores the requested settings and
 * notifies the client, and the client's join-game and cancel events clear those settings and are
 * relayed to the public callbacks. The settings field is the only matchmaking state, so
 * InMatchmaking, the duplicate-entry check and the cancel check all read whether it is null. On a
 * join, a thread running MatchService.HandlePlayerMessages is started when no earlier one is
 * alive. That thread reference is static and so shared by every instance.
 */
using ClientNetworking;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.Utils;
using System;
using System.Collections.Generic;
using System.Threading;
using ClientNetworking.Models.Matchmaking;
using ClientNetworking.Models;
using SharedLogicUtils.source.Services.Query.Contexts;
using RainierClientSDK.source.Matchmaking;
using System.Collections.ObjectModel;
using ErrorResponse = SharedLogicUtils.DataTypes.ErrorResponse;

namespace RainierClientSDK
{
    public class OfflineMatchMakerService : IMatchMakerService
    {
        /// <summary>
        /// Set once in the constructor; its events drive OnJoinGame and OnCancelMatchmake until
        /// Destroy unsubscribes them.
        /// </summary>
        OfflineClient client;
        private MatchMakeSettings _matchMakeSettings;
        public MatchMakeSettings Settings => _matchMakeSettings;
        /// <summary>
        /// True from a successful EnterMatchmaking until a join, a client cancel or
        /// RequestCancelMatchmaking sets the settings back to null.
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
        public Action<ClientNetworking.Models.Matchmaking.CancellationToken> onDirectMatchCancellation { get; set; }
        public Action<ErrorResponse> onDirectMatchTimeout { get; set; }

        /// <summary>
        /// Wraps a dictionary that no other code holds, so the map always stays empty.
        /// </summary>
        public ReadOnlyDictionary<string, DirectMatchInvitation> pendingDirectMatchInvitations { get; } =
            new ReadOnlyDictionary<string, DirectMatchInvitation>(new Dictionary<string, DirectMatchInvitation>());

        /// <summary>
        /// Subscribing here means the client must outlive this service, or Destroy must be called
        /// to detach the handlers.
        /// </summary>
        public OfflineMatchMakerService(OfflineClient client)
        {
            this.client = client;
            this.client.OnJoinGame += new Action<IClient, JoinGame>(this.OnJoinGame);
            this.client.OnCancelMatchmake += new Action<ClientNetworking.Models.ErrorResponse>(this.OnCancelMatchmake);
        }

        private static Thread handleMessageThread;

        public void Destroy()
        {
            // Removing with new delegate instances works because delegate equality compares target
            // and method, so these match the handlers added in the constructor.
            client.OnJoinGame -= new Action<IClient, JoinGame>(OnJoinGame);
            client.OnCancelMatchmake -= new Action<ClientNetworking.Models.ErrorResponse>(OnCancelMatchmake);
            // Clearing the shared reference lets the next OnJoinGame, from any instance, start a
            // new message thread.
            handleMessageThread = null;
        }

        public void EnterMatchmaking(MatchmakingContext matchmakingContext)
        {
            if (matchmakingContext == null)
                throw new ArgumentNullException(nameof(matchmakingContext));

            // A second call reports failure through onJoinMatchMake and keeps the existing
            // settings unchanged.
            if (_matchMakeSettings != null)
            {
                onJoinMatchMake?.Invoke(false, ErrorResponseUtils.GetErrorResponse(42064, "Already Matchmaking"));
                return;
            }
            _matchMakeSettings = new MatchMakeSettings(matchmakingContext.gameplayType, matchmakingContext.gameMode, matchmakingContext.lobbyCode, matchmakingContext.deckID, 0);
            Console.WriteLine("Enter offline matchmaking");
            MatchLogic.RainierServiceLogger.Log("Enter offline matchmaking", MatchLogic.RainierServiceLogger.LogLevel.debug);
            // Success is reported right after the request is sent, without waiting for any reply
            // from the client.
            client.SendEnterMatchmaking();
            onJoinMatchMake?.Invoke(true, new ErrorResponse());
        }

        public void SendProposeDirectMatch(FriendDirectMatchContext friendDirectMatchContext, SignedAccountId targetAccountID)
        {
            throw new NotImplementedException();
        }

        public void SendProposeDirectMatch(MatchLogic.GameMode gameMode, string deckCollectionId, List<string> deckSets, string outfitCollectionId, SignedAccountId targetAccountId)
        {
            throw new NotImplementedException();
        }

        public bool AcceptDirectMatchInvitation(string deckCollectionId, List<string> deckSets, string outfitCollectionId, SignedAccountId fromAccountId, Action<ErrorResponse> onError)
        {
            throw new NotImplementedException();
        }

        public bool AcceptDirectMatchInvitation(FriendDirectMatchContext friendDirectMatchContext, SignedAccountId targetAccountId, Action<ErrorResponse> onError)
        {
            throw new NotImplementedException();
        }

        private void OnJoinGame(IClient sdk, JoinGame game)
        {
            Console.WriteLine("OfflineMatchMakerService.OnJoinGame");
            // Clearing the settings first means InMatchmaking is already false when the onJoinGame
            // callback runs.
            _matchMakeSettings = null;
            this.onJoinGame?.Invoke(game?.ticket, game?.ticket);
            // A new thread is created only when there is none or the previous one has finished, so
            // repeated joins do not run two handlers at once.
            if (handleMessageThread == null || (!handleMessageThread.IsAlive))
            {
                handleMessageThread = new Thread(MatchService.HandlePlayerMessages);
                handleMessageThread.Start();
            }
        }

        private void OnCancelMatchmake(ClientNetworking.Models.ErrorResponse response)
        {
            Console.WriteLine("OfflineMatchMakerService.OnCancelMatchmake");
            _matchMakeSettings = null;
            // The message comes from the first error in the client's response; the outcome is
            // reported as a successful cancel.
            this.onCancelMatchmake?.Invoke(true, ErrorResponseUtils.GetErrorResponse(42066, response.FirstError.message));
        }

        public void RequestCancelMatchmaking()
        {
            // Cancelling while not in matchmaking reports failure and sends nothing to the client.
            if (_matchMakeSettings == null)
            {
                onCancelMatchmake?.Invoke(false, ErrorResponseUtils.GetErrorResponse(42066, "Not in matchmaking"));
                return;
            }

            // Settings are cleared before the client is told, so InMatchmaking is already false
            // during the callbacks below.
            this._matchMakeSettings = null;
            client.SendCancelMatchmaking();
            // Listeners get two callbacks in this order: a failed join first, then a successful
            // cancel.
            onJoinMatchMake?.Invoke(false, ErrorResponseUtils.GetErrorResponse(42066, "Cancel Matchmaking"));
            this.onCancelMatchmake?.Invoke(true, ErrorResponseUtils.GetErrorResponse(42066, "Matchmaking canceled"));
        }

        public void CancelDirectMatch(SignedAccountId targetAccountId)
        {
            throw new NotImplementedException();
        }
    }
}
