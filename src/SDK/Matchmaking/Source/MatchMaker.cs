/*
 * A static entry point that routes matchmaking calls to a single IMatchMakerService held in a
 * MatchMakerHelper, and passes that service's events back to callers. Setup must run first: it
 * stores the service and wires the service's five timeout and invitation events to private relays,
 * which call the matching public static Action properties. EnterMatchmaking, SendDirectMatch and
 * AcceptDirectMatchInvitation each overwrite the service's onCancelMatchmake, onJoinError and
 * onJoinGame with lambdas bound to that call's arguments, so only the most recent call's callbacks
 * receive results. Disconnect detaches the relays, destroys the service and clears the helper. The
 * file also holds two settings types: timeout values, and one immutable set of matchmaking
 * parameters.
 */
using MatchLogic;
using System;
using System.Threading;
using ClientNetworking;
using ClientNetworking.Models;
using ClientNetworking.Models.Matchmaking;
using SharedLogicUtils.source.Services.Query.Contexts;
using CancellationToken = ClientNetworking.Models.Matchmaking.CancellationToken;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.Utils;
using System.Collections.Generic;
using ErrorResponse = SharedLogicUtils.DataTypes.ErrorResponse;

namespace RainierClientSDK.source.Matchmaking
{
    public static class MatchMaker
    {
        /// <summary>
        /// Null until Setup and again after Disconnect; the properties below tolerate that through
        /// ?., but every method that reads helper.service throws a NullReferenceException while it
        /// is null.
        /// </summary>
        static MatchMakerHelper helper;

        public static IReadOnlyDictionary<string, DirectMatchInvitation> pendingDirectMatchInvitations => helper?.service?.pendingDirectMatchInvitations;
        public static Action<ErrorResponse> onCancelMatchmakeTimeout { get; set; }
        public static Action<ErrorResponse> onReceiveMatchCreatedTimeout { get; set; }
        public static Action<DirectMatchInvitation> onDirectMatchInvitation { get; set; }
        public static Action<CancellationToken> onDirectMatchCancellation { get; set; }
        public static Action<ErrorResponse> onDirectMatchTimeout { get; set; }

        public static MatchMakeSettings Settings => helper?.service?.Settings;

        /// <summary>
        /// Comparing the nullable result with true turns a missing helper or service into false
        /// rather than null.
        /// </summary>
        public static bool InMatchmaking => helper?.service?.InMatchmaking == true;
        /// <summary>
        /// Each += here is matched by a -= on the same method group in Disconnect.
        /// </summary>
        public static void Setup(IMatchMakerService matchMakerService)
        {
            helper = new MatchMakerHelper(matchMakerService);

            helper.service.onCancelMatchmakeTimeout += OnCancelMatchmakeTimeout;
            helper.service.onReceiveMatchCreatedTimeout += OnReceiveMatchCreatedTimeout;
            helper.service.onDirectMatchInvitation += OnDirectMatchInvitation;
            helper.service.onDirectMatchCancellation += OnDirectMatchCancellation;
            helper.service.onDirectMatchTimeout += OnDirectMatchTimeout;
        }

        /// <summary>
        /// The relays read the public static property at the moment the event fires, so a listener
        /// assigned after Setup still receives events, and Disconnect can unsubscribe these exact
        /// method groups.
        /// </summary>
        private static void OnCancelMatchmakeTimeout(ErrorResponse obj)
        {
            onCancelMatchmakeTimeout?.Invoke(obj);
        }

        private static void OnReceiveMatchCreatedTimeout(ErrorResponse obj)
        {
            onReceiveMatchCreatedTimeout?.Invoke(obj);
        }

        private static void OnDirectMatchTimeout(ErrorResponse obj)
        {
            onDirectMatchTimeout?.Invoke(obj);
        }

        private static void OnDirectMatchInvitation(DirectMatchInvitation obj)
        {
            onDirectMatchInvitation?.Invoke(obj);
        }

        private static void OnDirectMatchCancellation(CancellationToken obj)
        {
            onDirectMatchCancellation?.Invoke(obj);
        }

        /// <summary>
        /// The service is started before the callbacks are replaced, so any onCancelMatchmake,
        /// onJoinError or onJoinGame the service raises synchronously inside EnterMatchmaking still
        /// reaches the handlers set by the previous call.
        /// </summary>
        public static void EnterMatchmaking(MatchmakingContext context, Action<string> onJoinGame, Action<ErrorResponse> onCancelGame)
        {
            helper.service.EnterMatchmaking(context);
            
            // The cancelled flag is dropped; a cancellation and a join error both reach the caller
            // as onCancelGame with the error only.
            helper.service.onCancelMatchmake = (cancelled, error) =>
            {
                onCancelGame?.Invoke(error);
            };

            helper.service.onJoinError = (error) =>
            {
                onCancelGame?.Invoke(error);
            };
            
            // The ticket is discarded and only the game id is passed on.
            helper.service.onJoinGame = (ticket, gameId) =>
            {
                onJoinGame?.Invoke(gameId);
            };
        }

        /// <summary>
        /// The callbacks are installed before the deck check, so they stay in place even when the
        /// proposal is never sent.
        /// </summary>
        public static void SendDirectMatch(FriendDirectMatchContext context, SignedAccountId friendID, Action<string> onJoinGame, Action<ErrorResponse> onCancelGame)
        {
            helper.service.onCancelMatchmake = (cancelled, error) =>
            {
                onCancelGame?.Invoke(error);
            };

            helper.service.onJoinError = (error) =>
            {
                onCancelGame?.Invoke(error);
            };
            
            helper.service.onJoinGame = (ticket, gameId) =>
            {
                onJoinGame?.Invoke(gameId);
            };

            // A null or empty deckID reports error 42060 through onCancelGame and returns without
            // contacting the service.
            if (String.IsNullOrEmpty(context.deckID))
            {
                onCancelGame?.Invoke(
                    ErrorResponseUtils.GetErrorResponse(42060,"No Active Deck"));
                return;
            }

            helper.service.SendProposeDirectMatch(context, friendID);
        }

        /// <summary>
        /// onError goes straight to the service, but a missing deck is reported through
        /// onCancelGame, not onError.
        /// </summary>
        public static void AcceptDirectMatchInvitation(FriendDirectMatchContext context, SignedAccountId fromAccountId, Action<string> onJoinGame, Action<ErrorResponse> onCancelGame, Action<ErrorResponse> onError)
        {
            helper.service.onCancelMatchmake = (cancelled, error) =>
            {
                onCancelGame?.Invoke(error);
            };

            helper.service.onJoinError = (error) =>
            {
                onCancelGame?.Invoke(error);
            };
            
            helper.service.onJoinGame = (ticket, gameId) =>
            {
                onJoinGame?.Invoke(gameId);
            };
            if (String.IsNullOrEmpty(context.deckID))
            {
                onCancelGame?.Invoke(
                    ErrorResponseUtils.GetErrorResponse(42060,"No Active Deck"));
                return;
            }

            helper.service.AcceptDirectMatchInvitation(context, fromAccountId, onError);
        }

        /// <summary>
        /// No local state is checked; with the mock service, a call outside matchmaking comes back
        /// as error 42065 on the onCancelMatchmake callback.
        /// </summary>
        public static void RequestCancelMatchmaking()
        {
            helper.service.RequestCancelMatchmaking();
        }

        public static void CancelDirectMatch(SignedAccountId friendId)
        {
            helper.service.CancelDirectMatch(friendId);
        }
        
        /// <summary>
        /// A second call, or a call before Setup, does nothing. The relays are detached before
        /// Destroy, so the teardown raises no events into them.
        /// </summary>
        public static void Disconnect()
        {
            if (helper != null)
            {
                helper.service.onCancelMatchmakeTimeout -= OnCancelMatchmakeTimeout;
                helper.service.onReceiveMatchCreatedTimeout -= OnReceiveMatchCreatedTimeout;
                helper.service.onDirectMatchInvitation -= OnDirectMatchInvitation;
                helper.service.onDirectMatchCancellation -= OnDirectMatchCancellation;
                helper.service.onDirectMatchTimeout -= OnDirectMatchTimeout;
                helper.Destroy();
                helper = null;
            }
        }
    }

    /// <summary>
    /// Holds the service for the static facade and passes teardown on to it.
    /// </summary>
    public class MatchMakerHelper
    {
        public readonly IMatchMakerService service;

        public MatchMakerHelper(IMatchMakerService matchMakerService)
        {
            service = matchMakerService;
        }

        public void Destroy()
        {
            service.Destroy();
        }
    }

    /// <summary>
    /// Timeout values grouped for a matchmaking timer. With the int constructor's defaults, the
    /// direct match timeout is 6000 ms (6 s), cancel matchmaking is 3000 ms, the wait for match
    /// creation is 10000 ms, and the interval is 100 ms.
    /// </summary>
    public class MatchMakerTimerSettings
    {
        public readonly TimeSpan DirectMatchTimeout;
        public readonly TimeSpan CancelMatchmakingTimeout;
        public readonly TimeSpan ReceiveMatchCreatedTimeout;
        public readonly TimeSpan Interval;

        public MatchMakerTimerSettings(int directMatchTimeoutMilliseconds = 6000, int cancelMatchmakingTimeoutMilliseconds = 3000, int receiveMatchCreateTimeoutMilliseconds = 10000, int intervalMilliseconds = 100)
        {
            // TimeSpan(0,0,0,0,ms) carries extra milliseconds into larger units, so 6000 becomes
            // 00:00:06.
            DirectMatchTimeout = new TimeSpan(0,0,0,0,directMatchTimeoutMilliseconds);
            CancelMatchmakingTimeout = new TimeSpan(0,0,0,0,cancelMatchmakingTimeoutMilliseconds);
            ReceiveMatchCreatedTimeout = new TimeSpan(0,0,0,0,receiveMatchCreateTimeoutMilliseconds);
            Interval = new TimeSpan(0,0,0,0,intervalMilliseconds);
        }
        
        public MatchMakerTimerSettings(TimeSpan directMatchTimeout, TimeSpan cancelMatchmakingTimeout, TimeSpan receiveMatchCreatedTimeout, TimeSpan interval)
        {
            DirectMatchTimeout = directMatchTimeout;
            CancelMatchmakingTimeout = cancelMatchmakingTimeout;
            ReceiveMatchCreatedTimeout = receiveMatchCreatedTimeout;
            Interval = interval;
        }
    }

    /// <summary>
    /// An immutable record of one matchmaking request. The constructor assigns every field, so the
    /// field initializers only apply before it runs. matchTransactionID defaults to 0 and is left
    /// out of ToString.
    /// </summary>
    public class MatchMakeSettings
    {
        public readonly GameplayType gameplayType = GameplayType.FreeMatch;
        public readonly GameMode gameMode = GameMode.BattleRoyale;
        public readonly string lobbyCode = "";
        public readonly string deckID = "";
        public readonly long matchTransactionID;
        /// <summary>
        /// For CustomMatch this returns the lobby code. Otherwise it returns the mode's name, so
        /// GameMode.BattleRoyale gives "BattleRoyale". The mock service uses this string as the
        /// game type key for player lists, requests and proposal matching.
        /// </summary>
        public string DebugLobbyCode => gameplayType == GameplayType.CustomMatch ? lobbyCode : gameMode.ToString();

        public MatchMakeSettings(GameplayType gameplayType, GameMode gameMode, string lobbyCode, string deckID, long matchTransactionID = 0L)
        {
            this.gameplayType = gameplayType;
            this.gameMode = gameMode;
            this.lobbyCode = lobbyCode;
            this.deckID = deckID;
            this.matchTransactionID = matchTransactionID;
        }

        public override string ToString()
        {
            return "MatchMakeSettings: " +
                $"gameplayType: '{gameplayType}', " +
                  $"gameMode: '{gameMode}', " +
                  $"lobbyCode: '{lobbyCode}', " +
                  $"deckID: '{deckID}'";
        }
    }
}
