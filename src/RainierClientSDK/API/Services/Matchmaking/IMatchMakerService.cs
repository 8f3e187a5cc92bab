using System;
using System.Collections.ObjectModel;
using ClientNetworking.Models.Matchmaking;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Contexts;
using SignedAccountId = ClientNetworking.Models.SignedAccountId;

namespace RainierClientSDK.source.Matchmaking {
    /// <summary>
    /// Callbacks are settable delegate properties, not events. Assigning one replaces the previous
    /// handler, and any holder of the interface can invoke or clear it.
    /// </summary>
    public interface IMatchMakerService {
        /// <summary>
        /// Settings associated with matchmaking
        /// </summary>
        public MatchMakeSettings Settings { get; }
        /// <summary>
        /// Invoked when MatchMaker successfully joins a match queue and a matchId is received
        /// </summary>
        public Action<bool, ErrorResponse> onJoinMatchMake { get; set; }
        /// <summary>
        /// Invoked when matched against another player
        /// </summary>
        public Action<string, string> onJoinGame { get; set; }

        /// <summary>
        /// Invoked when matchmaker successfully cancels a match queue
        /// </summary>
        public Action<bool, ErrorResponse> onCancelMatchmake { get; set; }
        /// <summary>
        /// Invoked when cancelling a match queue times out
        /// </summary>
        public Action<ErrorResponse> onCancelMatchmakeTimeout { get; set; }

        /// <summary>
        /// Invoked when the server takes too long to return ConfirmMatchMake
        /// </summary>
        public Action<ErrorResponse> onReceiveMatchCreatedTimeout { get; set; }
        /// <summary>
        /// Invoked when there is an error associated with joining a match queue
        /// </summary>
        public Action<ErrorResponse> onJoinError { get; set; }
        /// <summary>
        /// Used when receiving non-critical error messages (such as failing to invite a friend)
        /// </summary>
        public Action<ErrorResponse> onErrorMessage { get; set; }
        /// <summary>
        /// Invoked when the friend's client receives a request from the other friend to start a match
        /// </summary>
        public Action<DirectMatchInvitation> onDirectMatchInvitation { get; set; }
        /// <summary>
        /// Invoked when a pending direct match invitation was cancelled by the inviter.
        /// The payload contains the AccountID of the cancelling invite, who cancelled the invitation
        /// </summary>
        public Action<CancellationToken> onDirectMatchCancellation { get; set; }
        /// <summary>
        /// Invoked when the mm server was unable to find other friend's client
        /// </summary>
        public Action<ErrorResponse> onDirectMatchTimeout { get; set; }
        /// <summary>
        /// Read-only view keyed by string, so callers cannot add or remove invitations through it.
        /// </summary>
        public ReadOnlyDictionary<string, DirectMatchInvitation> pendingDirectMatchInvitations { get; }

        /// <summary>
        /// To avoid duplicate messages, we need to keep track of our current state
        /// between setting up networking, enter matchmaking, exit matchmaking in game,
        /// exit matchmaking after game
        /// </summary>
        public bool InMatchmaking { get; }

        public void Destroy();

        /// <summary>
        /// Sends JoinMatchmaking message to server with region mapping and player data
        /// </summary>
        public void EnterMatchmaking(MatchmakingContext matchmakingContext);

        /// <summary>
        /// Returns nothing, so this call gives the caller no direct result.
        /// </summary>
        public void SendProposeDirectMatch(FriendDirectMatchContext friendDirectMatchContext, SignedAccountId targetAccountId);
        
        /// <summary>
        /// Unlike the propose and cancel calls, this returns a bool and takes an onError callback.
        /// </summary>
        public bool AcceptDirectMatchInvitation(FriendDirectMatchContext friendDirectMatchContext, SignedAccountId targetAccountId, Action<ErrorResponse> onError);

        /// <summary>
        /// Sends cancel matchmaking message to server
        /// </summary>
        public void RequestCancelMatchmaking();

        /// <summary>
        /// Takes only the target account: no context, no error callback and no result.
        /// </summary>
        public void CancelDirectMatch(SignedAccountId targetAccountId);
    }
}
