/*
 * Drives a client through queue matchmaking and friend direct matches over an IClient connection,
 * reporting every outcome through the public Action callbacks. Each entry point (EnterMatchmaking,
 * SendProposeDirectMatch, AcceptDirectMatchInvitation) creates a MatchMakeSettings with a random
 * transaction ID, and InMatchmaking stays true until ResetMatchmakingState clears it along with
 * the progress flags. Server messages arrive as client events: JoinGame starts joining,
 * cancellation and denial messages end the session, and direct match invitations are cached in a
 * concurrent dictionary keyed by the sender's account id. Fire-and-forget async loops wake every
 * Interval to time out proposals, cancel requests and the wait for MatchCreated, reading the
 * shared flags at each tick to decide whether to stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ClientNetworking;
using ClientNetworking.Models;
using ClientNetworking.Models.Friend;
using ClientNetworking.Models.GameServer;
using ClientNetworking.Models.Matchmaking;
using Newtonsoft.Json;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Logging;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedLogicUtils.Utils;
using SharedSDKUtils;
using RainierClientSDK.source.Utils;
using System.Net.Http;
using MatchLogic;
using System.Threading;
using CancellationToken = ClientNetworking.Models.Matchmaking.CancellationToken;
using ErrorResponse = SharedLogicUtils.DataTypes.ErrorResponse;

namespace RainierClientSDK.source.Matchmaking
{
    /// <summary>
    /// Subscribes to client events in its constructor, so each instance must be released with
    /// Destroy to detach those handlers.
    /// </summary>
    public class PlatformMatchMakerService : IMatchMakerService
    {
        private readonly IClient client;
        /// <summary>
        /// Null while idle. When set, it holds the current transaction ID, which incoming
        /// MatchmakingCancelled and JoinGame messages are compared against.
        /// </summary>
        private MatchMakeSettings settings;

        public MatchMakeSettings Settings => settings;
        public bool InMatchmaking => settings != null;
        public Action<bool, ErrorResponse> onJoinMatchMake { get; set; }
        public Action<string, string> onJoinGame { get; set; }
        public Action<bool, ErrorResponse> onCancelMatchmake { get; set; }
        public Action<ErrorResponse> onCancelMatchmakeTimeout { get; set; }
        public Action<ErrorResponse> onReceiveMatchCreatedTimeout { get; set; }
        public Action<ErrorResponse> onJoinError { get; set; }
        public Action<ErrorResponse> onErrorMessage { get; set; }
        public Action<ErrorResponse> onMatchmakingDenied { get; set; }
        public Action<DirectMatchInvitation> onDirectMatchInvitation { get; set; }
        public Action<CancellationToken> onDirectMatchCancellation { get; set; }
        public Action<ErrorResponse> onDirectMatchTimeout { get; set; }
        /// <summary>
        /// Read-only wrapper over the same ConcurrentDictionary, so callers see invitations added
        /// and removed by the handlers below as they happen.
        /// </summary>
        public ReadOnlyDictionary<string, DirectMatchInvitation> pendingDirectMatchInvitations { get; }
        /// <summary>
        /// Stored by OnSignedMatchContext. CancelDirectMatch needs it, JoinTheGameAsync waits for
        /// it when the JoinGame carries an mmToken, and it is cleared after that join call.
        /// </summary>
        private SignedMatchContext signedMatchContext;
        /// <summary>
        /// Runs MatchService.HandlePlayerMessages. It is started on the first accepted JoinGame and
        /// started again only if it is no longer alive.
        /// </summary>
        private Thread handleMessageThread;
        public readonly MatchMakerTimerSettings TimerSettings;
        private readonly ILogger logger;
        /// <summary>
        /// Source of the transaction IDs made by GenerateTransactionID.
        /// </summary>
        private Random idGenerator = new Random();
        private readonly ConcurrentDictionary<string, DirectMatchInvitation> cachedPendingDirectMatchInvitations = new ConcurrentDictionary<string, DirectMatchInvitation>();
        private MatchmakingContext matchmakingContext;
        /// <summary>
        /// Progress flags read by the timeout loops on every tick. ResetMatchmakingState clears all
        /// four, which makes a running loop stop or skip its timeout action.
        /// </summary>
        private bool proposingDirectMatch;
        private bool cancelRequested;
        private bool joiningGame;
        private bool receivedMatchCreated;

        /// <summary>
        /// Monitor object for multi-step work on the invitation cache, such as the scan-then-remove
        /// in OnDirectMatchCancellation, which the concurrent dictionary alone does not make
        /// atomic.
        /// </summary>
        private string cacheLock = "";

        public PlatformMatchMakerService(IClient client, ILogger logger, MatchMakerTimerSettings settings)
        {
            pendingDirectMatchInvitations = new ReadOnlyDictionary<string, DirectMatchInvitation>(cachedPendingDirectMatchInvitations);

            this.client = client;
            // Destroy must unsubscribe exactly this set of handlers, or the client keeps this
            // instance alive and keeps calling into it.
            this.client.OnJoinGame += JoinTheGameAsync;
            this.client.OnErrorMessage += OnErrorMessage;
            this.client.OnMatchmakingDenied += OnMatchmakingDenied;
            this.client.OnMatchmakingCancelled += OnMatchmakingCancelled;
            this.client.OnDirectMatchInvitation += OnDirectMatchInvitation;
            this.client.OnCancellationToken += OnDirectMatchCancellation;
            this.client.OnSignedMatchContext += OnSignedMatchContext;
            this.client.OnFriendOnlineStatus += RemoveAnyPendingMatchInvitationsIfFriendWentOffline;

            // Uses built-in timer defaults when the caller passes null.
            TimerSettings = settings ?? new MatchMakerTimerSettings(6000, 3000, 10000, 100);
            this.logger = logger;
        }

        public void Destroy()
        {
            // The cancel is sent before the handlers are removed, so any MatchmakingCancelled
            // reply arrives after unsubscription and triggers no callback. No state is reset here.
            RequestCancelMatchmakingOnDestroy();

            client.OnJoinGame -= JoinTheGameAsync;
            client.OnErrorMessage -= OnErrorMessage;
            client.OnMatchmakingDenied -= OnMatchmakingDenied;
            client.OnMatchmakingCancelled -= OnMatchmakingCancelled;
            client.OnDirectMatchInvitation -= OnDirectMatchInvitation;
            client.OnCancellationToken -= OnDirectMatchCancellation;
            client.OnSignedMatchContext -= OnSignedMatchContext;
            client.OnFriendOnlineStatus -= RemoveAnyPendingMatchInvitationsIfFriendWentOffline;
            // Only drops the reference; a running message thread is not stopped by this
            // assignment.
            handleMessageThread = null;
        }

        public void EnterMatchmaking(MatchmakingContext matchmakingContext)
        {
            if (matchmakingContext == null)
            {
                throw new ArgumentNullException(nameof(matchmakingContext));
            }                

            // The checks run in a fixed order: a null context throws, a disconnected client
            // reports through onJoinError, and a second call while matchmaking reports failure
            // through onJoinMatchMake.
            if(!client.IsConnected)
            {
                onJoinError?.Invoke(ErrorResponseUtils.GetErrorResponse(42022, "cannot matchmake because the client is not connected to the service."));
                return;
            }
            if (InMatchmaking)
            {
                onJoinMatchMake?.Invoke(false, ErrorResponseUtils.GetErrorResponse(42064, "Already Matchmaking"));
                return;
            }

            // Kept so ReceiveMatchCreatedTimeoutAsync can requeue with the same context after a
            // MatchCreated timeout.
            this.matchmakingContext = matchmakingContext;
            
            settings = new MatchMakeSettings(
                matchmakingContext.gameplayType,
                matchmakingContext.gameMode,
                matchmakingContext.lobbyCode,
                matchmakingContext.deckID,
                GenerateTransactionID());

            // The global MatchService options are copied into the context before ToByteArray
            // serialises it for the begin request.
            matchmakingContext.matchTime = MatchService.matchTime;
            matchmakingContext.useAutoSelect = MatchService.useAutoSelect;
            matchmakingContext.useMatchTimer = MatchService.useMatchTimer;
            matchmakingContext.useOperationTimer = MatchService.useOperationTimer;
            // JoinTheGameAsync rejects every JoinGame while _gameID is non-empty, so it is cleared
            // before the new request goes out.
            MatchService._gameID = "";

            logger?.Log($"client '{client.ClientId}' ({client.AccountId}) entering {matchmakingContext.gameMode} {matchmakingContext.lobbyCode} matchmaking with matchTransactionID {settings.matchTransactionID} \n" +
                $"'{matchmakingContext}'", LogFlag.INFO);
            client.SendBeginMatchmaking(settings.matchTransactionID, matchmakingContext.ToByteArray());
            // Success here only means the begin request was sent. A match is signalled later
            // through onJoinGame.
            onJoinMatchMake?.Invoke(true, new ErrorResponse());
        }

        public void SendProposeDirectMatch(FriendDirectMatchContext friendDirectMatchContext, SignedAccountId targetAccountId)
        {
            if(friendDirectMatchContext == null)
            {
                throw new ArgumentNullException(nameof(friendDirectMatchContext));
            }
                
            // Unlike EnterMatchmaking, this path does not check connection or InMatchmaking, and
            // it replaces any existing settings with a new FRIEND transaction.
            friendDirectMatchContext.gameplayType = GameplayType.FRIEND;
            friendDirectMatchContext.matchTime = MatchService.matchTime;
            friendDirectMatchContext.useAutoSelect = MatchService.useAutoSelect;
            MatchService._gameID = "";
            settings = new MatchMakeSettings(GameplayType.FRIEND, friendDirectMatchContext.gameMode, "", friendDirectMatchContext.deckID, GenerateTransactionID());
            ProposeDirectMatch proposeDirectMatch = new ProposeDirectMatch(0, targetAccountId, friendDirectMatchContext.ToByteArray());
            client.SendProposeDirectMatch(proposeDirectMatch);

            // Not awaited. The timeout loop runs alongside the caller and ends on its own when
            // proposingDirectMatch is cleared or a join begins.
            ProposeDirectMatchTimeoutAsync(proposeDirectMatch.targetAccountId);
        }

        /// <summary>
        /// Counts the remaining time down by one Interval per tick. For example, with a
        /// DirectMatchTimeout of 1 s and an Interval of 250 ms, the remaining time goes 750, 500,
        /// 250, 0, and the timeout branch runs on the fourth wake-up.
        /// </summary>
        private async void ProposeDirectMatchTimeoutAsync(SignedAccountId signedAccountId)
        {
            try
            {
                proposingDirectMatch = true;
                TimeSpan timer = TimerSettings.DirectMatchTimeout;
                while (timer.TotalMilliseconds > 0)
                {
                    await Task.Delay(TimerSettings.Interval);
                    timer -= TimerSettings.Interval;

                    // Checked before the timeout branch, so a reset (proposingDirectMatch cleared)
                    // or a join already in progress ends the loop without cancelling.
                    if (!proposingDirectMatch || joiningGame)
                    {
                        logger?.Log("DirectMatch timeout has been cancelled", LogFlag.INFO);
                        return;
                    }

                    if (timer.TotalMilliseconds <= 0)
                    {
                        switch (client.Status)
                        {
                            case NetworkStatus.Connected:
                                logger?.Log("Cancelling DirectMatch due to timeout", LogFlag.INFO);
                                // When CancelDirectMatch can send, it reports
                                // onCancelMatchmake(true) and resets state. The timeout callback
                                // below fires either way.
                                CancelDirectMatch(signedAccountId);
                                onDirectMatchTimeout?.Invoke(new ErrorResponse(42039, $"DirectMatch invitation not accepted after {TimerSettings.DirectMatchTimeout.TotalSeconds} seconds."));
                                break;
                            case NetworkStatus.Reconnecting:
                                logger?.Log("Failed to cancel DirectMatch by timeout because client is reconnecting. Wait and try again.", LogFlag.INFO);
                                // Restores one interval so the loop wakes once more and retries.
                                // This repeats for as long as the client stays in Reconnecting.
                                timer = TimerSettings.Interval;
                                break;
                            case NetworkStatus.Disconnected:
                            case NetworkStatus.Disconnecting:
                                logger?.Log("Failed to cancel DirectMatch by timeout because client is disconnected.", LogFlag.INFO);
                                // No cancel can be sent, so state is reset locally without any
                                // callback. The loop then exits because the remaining time is not
                                // positive.
                                ResetMatchmakingState();
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Log(ex.Message, LogFlag.ERROR);
                ResetMatchmakingState(); 
            }
        }

        /// <summary>
        /// Returns false and calls onError when there is no cached invitation from this account,
        /// when it has expired, or when its shared context cannot be decoded. Returns true once the
        /// accept has been sent.
        /// </summary>
        public bool AcceptDirectMatchInvitation(FriendDirectMatchContext friendDirectMatchContext, SignedAccountId fromAccountId, Action<ErrorResponse> onError)
        {
            DirectMatchInvitation invitation;
            lock (cacheLock)
            {
                // Keyed by the plain accountId, which matches the sourceAccountId key that
                // OnDirectMatchInvitation stores.
                cachedPendingDirectMatchInvitations.TryGetValue(fromAccountId.accountId, out invitation);
            }
            if (invitation == null)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42049, $"no direct match request from the account '{fromAccountId}'"));
                return false;
            }

            long utcTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // issuedAt is compared with the current Unix time in milliseconds. For example, with a
            // 10 s DirectMatchTimeout, an invitation issued 12,500 ms ago fails because 12500 >
            // 10000, and it is dropped from the cache.
            if (utcTimeMs - invitation.issuedAt > TimerSettings.DirectMatchTimeout.TotalMilliseconds)
            {
                lock (cacheLock)
                {
                    cachedPendingDirectMatchInvitations.TryRemove(fromAccountId.accountId, out _);
                }
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42066
                        , $"request is {(utcTimeMs - invitation.issuedAt) / 1000} second old, which is greater than the timeout of {TimerSettings.DirectMatchTimeout.TotalSeconds} seconds.\n" +
                               $"{nameof(utcTimeMs)}:{utcTimeMs}\n" +
                               $"{nameof(invitation.issuedAt)}:{ invitation.issuedAt}"));
                return false;
            }

            MatchSharedContext sharedContext;
            try
            {
                // When decoding fails, the invitation stays cached and the exception text is
                // returned under 42050.
                sharedContext = MatchSharedContext.FromBytes(invitation.sharedContext);
            }
            catch (Exception e)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42050, $"{e}"));
                return false;
            }

            // The accepter's context takes its mode and timer options from the inviter's shared
            // context but keeps its own deckID. inviteGuid carries the invitation's mmToken so the
            // accept can be tied back to that invitation.
            friendDirectMatchContext.gameplayType = GameplayType.FRIEND;
            friendDirectMatchContext.gameMode = sharedContext.gameMode;
            friendDirectMatchContext.matchTime = sharedContext.matchTime;
            friendDirectMatchContext.useAutoSelect = sharedContext.useAutoSelect;
            friendDirectMatchContext.useMatchTimer = sharedContext.useMatchTimer;
            friendDirectMatchContext.useOperationTimer = sharedContext.useOperationTimer;
            friendDirectMatchContext.inviteGuid = invitation.mmToken;
            MatchService._gameID = "";
            settings = new MatchMakeSettings(GameplayType.FRIEND, sharedContext.gameMode, "", friendDirectMatchContext.deckID, GenerateTransactionID());
            AcceptDirectMatch acceptDirectMatch = new AcceptDirectMatch(0, invitation, friendDirectMatchContext.ToByteArray());
            client.SendAcceptDirectMatch(acceptDirectMatch);
            // Removed only after the accept has been sent, so a failure in the earlier checks
            // leaves a valid invitation in place.
            lock (cacheLock)
            {
                cachedPendingDirectMatchInvitations.TryRemove(fromAccountId.accountId, out _);
            }

            return true;
        }

        private void OnDirectMatchInvitation(IClient sdk, DirectMatchInvitation message)
        {
            lock (cacheLock)
            {
                // A new invitation from the same sender replaces the earlier one, so at most one
                // invitation per sender is kept.
                cachedPendingDirectMatchInvitations.AddOrUpdate(message.sourceAccountId, s => message, (s, invitation) => message);
            }
            onDirectMatchInvitation?.Invoke(message);
        }

        /// <summary>
        /// The cancellation is matched by mmToken instead of by key. Only the first matching entry
        /// is removed, and the callback fires whether or not anything was removed.
        /// </summary>
        private void OnDirectMatchCancellation(IClient sdk, CancellationToken cancellationToken)
        {
            lock (cacheLock)
            {
                // These tokens are generated by the service, so they may not match by account Id
                // Try to find the matching invitation and remove it
                bool removeResult = false;
                // An empty key means no invitation carried this mmToken. TryRemove is then skipped
                // and removeResult stays false, which leads to the log line below.
                string key = "";
                foreach (var kvp in cachedPendingDirectMatchInvitations)
                {
                    if (kvp.Value.mmToken == cancellationToken.mmToken)
                    {
                        key = kvp.Key;
                        break;
                    }
                }
                if (!String.IsNullOrEmpty(key))
                {
                    removeResult = cachedPendingDirectMatchInvitations.TryRemove(key, out var dummy);
                }

                if (!removeResult)
                    logger?.Log($"Could not remove key {{{key}}} from pending direct matches because it was not present", LogFlag.INFO);
            }
            onDirectMatchCancellation?.Invoke(cancellationToken);
        }

        private void RemoveAnyPendingMatchInvitationsIfFriendWentOffline(IClient sdk, FriendOnlineStatusNotification notification)
        {
            lock (cacheLock)
            {
                // Short-circuit order: only offline notifications for accounts with a cached
                // invitation reach TryRemove. The warning is logged only if that removal then
                // fails.
                if (!notification.online && 
                    cachedPendingDirectMatchInvitations.ContainsKey(notification.accountId) &&
                    !cachedPendingDirectMatchInvitations.TryRemove(notification.accountId, out var dummy))
                    logger?.Log($"Could not remove key {{{notification.accountId}}} from pending direct matches because it was not present", LogFlag.WARNING);
            }
        }

        private void OnSignedMatchContext(IClient sdk, SignedMatchContext message)
        {
            signedMatchContext = message;
        }

        /// <summary>
        /// Sends a cancel on every call made while connected, but starts only one timeout loop
        /// because cancelRequested stays set until a reset. The confirmed result arrives later
        /// through OnMatchmakingCancelled.
        /// </summary>
        public void RequestCancelMatchmaking()
        {
            if (!InMatchmaking)
            {
                onCancelMatchmake?.Invoke(false, ErrorResponseUtils.GetErrorResponse(42065, "Not in matchmaking"));
                return;
            }
            if (client.Status == NetworkStatus.Connected)
            {
                client.SendCancelMatchmaking(settings.matchTransactionID);

                if (!cancelRequested)
                    RequestCancelMatchmakingTimeoutAsync();
            }
            else
            {
                onCancelMatchmake?.Invoke(false, ErrorResponseUtils.GetErrorResponse(42022, "cannot cancel matchnaking because the client is not connected to the service."));
            }
        }

        /// <summary>
        /// Best-effort cancel during Destroy. It fires no callbacks and leaves settings unchanged.
        /// </summary>
        private void RequestCancelMatchmakingOnDestroy()
        {
            if(settings != null && client.Status == NetworkStatus.Connected)
            {
                client.SendCancelMatchmaking(settings.matchTransactionID);
            }
        }

        /// <summary>
        /// Ends quietly once cancelRequested is cleared, which happens when OnMatchmakingCancelled
        /// resets state, or once a join has begun. Otherwise, after CancelMatchmakingTimeout it
        /// reports onCancelMatchmakeTimeout and resets locally.
        /// </summary>
        private async void RequestCancelMatchmakingTimeoutAsync()
        {
            try
            {
                cancelRequested = true;
                TimeSpan timer = TimerSettings.CancelMatchmakingTimeout;
                while (timer.TotalMilliseconds > 0)
                {
                    await Task.Delay(TimerSettings.Interval);
                    timer -= TimerSettings.Interval;

                    if (!cancelRequested || joiningGame)
                        break;

                    if (timer.TotalMilliseconds <= 0)
                    {
                        logger?.Log($"Cancellation request for {settings.matchTransactionID} did not receive a response after {TimerSettings.CancelMatchmakingTimeout.TotalSeconds} seconds. Resetting to initial state.", LogFlag.INFO);
                        onCancelMatchmakeTimeout?.Invoke(new ErrorResponse(42066,
                            $"Cancellation request for {settings.matchTransactionID} did not receive a response after {TimerSettings.CancelMatchmakingTimeout.TotalSeconds} seconds. Resetting to initial state."));
                        ResetMatchmakingState();
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Log(ex.Message, LogFlag.ERROR);
                ResetMatchmakingState();
            }
        }

        /// <summary>
        /// Started after a successful join. It subscribes to the static
        /// MatchService.receiveMatchCreated event and resets state once OnMatchCreated sets the
        /// flag, which ends InMatchmaking now that the game is running.
        /// </summary>
        private async void ReceiveMatchCreatedTimeoutAsync()
        {
            try
            {
                MatchService.receiveMatchCreated += OnMatchCreated;
                TimeSpan timer = TimerSettings.ReceiveMatchCreatedTimeout;
                while (timer.TotalMilliseconds > 0)
                {
                    await Task.Delay(TimerSettings.Interval);
                    timer -= TimerSettings.Interval;

                    // The flag is checked before the timeout branch. A MatchCreated that arrives
                    // during the final interval still counts as received.
                    if (receivedMatchCreated)
                    {
                        MatchService.receiveMatchCreated -= OnMatchCreated;
                        ResetMatchmakingState();
                        break;
                    }
                    if (timer.TotalMilliseconds <= 0)
                    {
                        // A FRIEND match gives up and reports the timeout. Any other gameplay type
                        // is reported and then queued again.
                        if (Settings.gameplayType == GameplayType.FRIEND)
                        {
                            logger?.Log($"Did not receive MatchCreated for game {settings.matchTransactionID} after {TimerSettings.ReceiveMatchCreatedTimeout.TotalSeconds} seconds. Resetting matchmaking state.", LogFlag.INFO);
                            onReceiveMatchCreatedTimeout?.Invoke(new ErrorResponse(42039,
                                $"Did not receive MatchCreated for game {settings.matchTransactionID} after {TimerSettings.ReceiveMatchCreatedTimeout.TotalSeconds} seconds. Resetting matchmaking state."));
                            ResetMatchmakingState();
                        }
                        else
                        {
                            logger?.Log($"Did not receive MatchCreated for game {settings.matchTransactionID} after {TimerSettings.ReceiveMatchCreatedTimeout.TotalSeconds} seconds. Requeueing.", LogFlag.INFO);
                            onReceiveMatchCreatedTimeout?.Invoke(new ErrorResponse(42066,
                                $"Did not receive MatchCreated for game {settings.matchTransactionID} after {TimerSettings.ReceiveMatchCreatedTimeout.TotalSeconds} seconds. Requeueing."));
                            ResetMatchmakingState();
                            // Requeueing uses the stored context with a new transaction ID. If the
                            // client has disconnected, EnterMatchmaking reports through
                            // onJoinError instead of sending.
                            EnterMatchmaking(matchmakingContext);
                        }

                        // Unsubscribed on every exit path, including the catch below, so the
                        // static event does not keep calling this instance.
                        MatchService.receiveMatchCreated -= OnMatchCreated;
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Log(ex.Message, LogFlag.ERROR);

                MatchService.receiveMatchCreated -= OnMatchCreated;
                ResetMatchmakingState();
            }
        }

        /// <summary>
        /// Requires a signedMatchContext from the server and a connected client; otherwise it only
        /// logs, with no callback and no reset. After sending, it reports success right away
        /// without waiting for a server reply.
        /// </summary>
        public void CancelDirectMatch(SignedAccountId signedAccountId)
        {
            if(signedMatchContext == null)
            {
                logger?.Log("Could not cancel direct match because the signed match context is null", LogFlag.INFO);
                return;
            }
            if(!client.IsConnected)
            {
                logger?.Log("Could not cancel direct match because the client isn't connected", LogFlag.INFO);
                return;
            }

            logger?.Log($"Cancelling direct match: {signedMatchContext}", LogFlag.INFO);
            client.SendCancelDirectMatch(new CancelDirectMatch(signedAccountId, signedMatchContext));

            var errorResponse = ErrorResponseUtils.GetErrorResponse(42066, "Cancel Matchmaking");
            onCancelMatchmake?.Invoke(true, errorResponse);

            ResetMatchmakingState();
        }

        /// <summary>
        /// Ignores cancellations when idle and those whose txid belongs to an earlier transaction,
        /// so a late reply cannot end a newer session.
        /// </summary>
        private void OnMatchmakingCancelled(IClient sdk, MatchmakingCancelled message)
        {
            if(!InMatchmaking)
            {
                logger?.Log($"OnMatchmakingCancelled will not invoke for '{message.txid}' because we are not in matchmaking", LogFlag.INFO);
                return;
            }
            // A matching cancellation is reported on both onJoinMatchMake(false) and
            // onCancelMatchmake(true) before state is cleared.
            if(settings.matchTransactionID == message.txid)
            {
                logger?.Log($"Matchmaking has been cancelled for matchTransactionId {settings.matchTransactionID}", LogFlag.INFO);
                var errorResponse = ErrorResponseUtils.GetErrorResponse(42066, "Cancel Matchmaking");
                onJoinMatchMake?.Invoke(false, errorResponse);
                onCancelMatchmake?.Invoke(true, errorResponse);

                ResetMatchmakingState();
            }
            else
            {
                logger?.Log($"OnMatchmakingCancelled will not invoke for '{message.txid}' because it does not match the current matchTransactionId '{settings.matchTransactionID}'", LogFlag.INFO);
            }
        }

        private void OnMatchmakingDenied(IClient sdk, MatchmakingDenied message)
        {
            // Error 16100 during an active session ends matchmaking. Its message is JSON; when it
            // cannot be parsed, the raw text is kept under error 42040.
            if (message.errorCode == 16100 && settings != null)
            {
                RainierResponse rainierResponse = new RainierResponse();
                try
                {
                    rainierResponse = JsonConvert.DeserializeObject<RainierResponse>(message.message);
                }
                catch (JsonException)
                {
                    rainierResponse.error = 42040;
                    rainierResponse.message = message.message;
                }
                var errorResponse = ErrorResponseUtils.GetErrorResponse(rainierResponse.error, rainierResponse.message);
                onJoinMatchMake?.Invoke(false, errorResponse);
                onCancelMatchmake?.Invoke(true, errorResponse);
                ResetMatchmakingState();
            }

            // Runs for every denial, including the 16100 case above, so onErrorMessage always sees
            // the raw server code and message.
            logger?.Log($"{message}", LogFlag.ERROR);
            onErrorMessage?.Invoke(new ErrorResponse(message.errorCode, message.message));
        }

        private void OnErrorMessage(IClient sdk, ErrorMessage message)
        {
            logger?.Log($"{message}", LogFlag.ERROR);
            onErrorMessage?.Invoke(new ErrorResponse(message.errorCode, message.message));
        }

        /// <summary>
        /// Only sets the flag. ReceiveMatchCreatedTimeoutAsync notices it at its next tick.
        /// </summary>
        private void OnMatchCreated(string e, MatchCreated _)
        {
            receivedMatchCreated = true;
        }

        /// <summary>
        /// The guards run in a fixed order: null message, already in a game, not matchmaking,
        /// already joining, then a transaction mismatch. A txid of 0 skips the transaction check.
        /// </summary>
        private async void JoinTheGameAsync(IClient sdk, JoinGame game)
        {
            try
            {
                if (game == null)
                {
                    logger?.Log("Received null JoinGame object from server. Ignoring.", LogFlag.WARNING);
                    return;
                }
                if (!String.IsNullOrEmpty(MatchService._gameID))
                {
                    logger?.Log($"Player could not join ticket {game.ticket} because they are currently in game {MatchService._gameID}", LogFlag.INFO);
                    return;
                }
                if (!InMatchmaking)
                {
                    logger?.Log($"Player could not join ticket {game.ticket} because they are not in matchmaking", LogFlag.INFO);
                    return;
                }
                if (joiningGame)
                {
                    logger?.Log($"Player could not join ticket {game.ticket} because they are currently joining another game", LogFlag.INFO);
                    return;
                }
                if (game.txid != 0 && settings?.matchTransactionID != game.txid)
                {
                    logger?.Log($"Player could not join ticket {game.ticket} because received transaction ID {game.txid} does not match expected {settings?.matchTransactionID}", LogFlag.INFO);
                    return;
                }
                // Set before the first await, so a second JoinGame arriving during the wait is
                // rejected. It also stops the proposal and cancel timeout loops.
                joiningGame = true;
                if (handleMessageThread == null || !handleMessageThread.IsAlive)
                {
                    handleMessageThread = new Thread(MatchService.HandlePlayerMessages);
                    handleMessageThread.Start();
                }

                if (game.mmToken != null)
                {
                    // Polls every Interval until OnSignedMatchContext stores the server's signed
                    // context, which the join request must carry.
                    while (signedMatchContext == null)
                    {
                        await Task.Delay(TimerSettings.Interval);
                    }
                    await sdk.JoinGameAsync(new JoinGameRequest(game.ticket, signedMatchContext), (currentSdk, message) => OnJoinGameSuccess(sdk, message, game.ticket), (currentSdk, response, error) => OnJoinGameFail(sdk, response, error));
                    // Cleared after the join call so a later join waits for a fresh context.
                    signedMatchContext = null;
                }
                else
                {
                    await client.JoinGameAsync(new JoinGameRequest(game.ticket, null), (currentSdk, message) => OnJoinGameSuccess(sdk, message, game.ticket), (currentSdk, response, error) => OnJoinGameFail(sdk, response, error));
                }
            }
            catch (Exception ex)
            {
                logger?.Log(ex.Message, LogFlag.ERROR);
                // Exceptions from the join path are turned into a 42055 failure and go through the
                // same callback and reset as a server-side failure.
                OnJoinGameFail(sdk, null, new ClientNetworking.Models.ErrorResponse(42055, ex.Message, null));
            }
        }

        /// <summary>
        /// Records the game id, which makes JoinTheGameAsync reject any further JoinGame.
        /// InMatchmaking stays true until ReceiveMatchCreatedTimeoutAsync sees MatchCreated or
        /// times out.
        /// </summary>
        private void OnJoinGameSuccess(IClient currentSdk, JoinGameResponse message, string ticket)
        {
            logger?.Log("client '" + currentSdk.ClientId + "' success joining game '" + message.gameId + "'", LogFlag.INFO);
            MatchService._gameID = message.gameId;
            onJoinGame?.Invoke(ticket, message.gameId);

            ReceiveMatchCreatedTimeoutAsync();
        }

        /// <summary>
        /// Any join failure clears the whole session, so the caller must start matchmaking again.
        /// </summary>
        private void OnJoinGameFail(IClient currentSdk, HttpResponseMessage response, ClientNetworking.Models.ErrorResponse error)
        {
            logger?.Log($"failure joining game '{error}'", LogFlag.ERROR);
            onJoinError?.Invoke(error.ToShared());
            ResetMatchmakingState();
        }

        /// <summary>
        /// NextDouble is in [0, 1), so the result is non-negative. For example, 0.25 gives about
        /// 2.3 × 10^18.
        /// </summary>
        private long GenerateTransactionID()
        {
            return (long)(idGenerator.NextDouble() * long.MaxValue);
        }

        /// <summary>
        /// Clears only the session settings and progress flags. matchmakingContext,
        /// signedMatchContext, the invitation cache and MatchService._gameID are left as they are.
        /// </summary>
        private void ResetMatchmakingState()
        {
            settings = null;    
            proposingDirectMatch = false;
            cancelRequested = false;
            joiningGame = false;
            receivedMatchCreated = false;
        }
    }
}
