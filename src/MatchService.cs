using ClientNetworking;
using ClientNetworking.Models.GameServer;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MatchLogic;
using SharedSDKUtils;

//--------------------------------------------------------------------//

namespace RainierClientSDK
{
    public class MatchService
    {
        #region Static Variables

        /// <summary>
        /// Delay in milliseconds used between retries and requeues in the message loop.
        /// </summary>
        private const int WAIT_FRAME = 36;
        /// <summary>
        /// A single instance is shared by every message handler call.
        /// </summary>
        private static readonly TattleTimers TattleTimers = new TattleTimers();

        /// <summary>
        /// Date the running CardDataBase was built on
        /// </summary>
        public static string cardDataBuildDate = "";

        /// <summary>
        /// Version number of the play mode cards being used
        /// </summary>
        public static string cardCacheVersion = "";

        #region Callbacks

        /// <summary>
        /// callback to receive new MatchCreated notice
        /// MatchCreated - struct containing initial information about the match
        /// </summary>
        public static Action<string, SharedSDKUtils.MatchCreated> receiveMatchCreated = null;

        /// <summary>
        /// callback to receive notification that opponent is ready to start
        /// when received, this player should send message to proceeed to start match
        /// </summary>
        public static Action<string, string> receiveMatchReadyUp = null;

        /// <summary>
        /// callback to receive new MatchOperationResult
        /// MatchOperationResult - class containing results of operation playerOperation started by the player
        /// e.g. - holding a card results in pos of entity change, or attack results in health loss for entity
        /// all results MUST be synchronized between both players
        /// or the player that failed to synchronize up will have their game end
        /// </summary>
        public static Action<string, MatchLogic.MatchOperationResult, List<ActionModification>> receiveMatchOperationResult = null;

        /// <summary>
        /// callback to receive PlayerSelection from the player to process
        /// PlayerSelection - request to apply a choice that the player has been asked
        /// e.g. - select a card as target for an action
        /// This message will have already been validated before being received
        /// </summary>
        public static Action<string, PlayerSelection> receivePlayerSelection = null;

        /// <summary>
        /// callback to receive OpponentSelection from the opponent to process
        /// OpponentSelection - request from the opponent to apply a choice that the opponent has been asked
        /// e.g. - select a card as target for an action
        /// This message will have already been validated before being received
        /// </summary>
        public static Action<string, OpponentSelectionInfo> receiveOpponentSelection = null;

        /// <summary>
        /// callback to receive MatchError
        /// MatchError - command from server with the outcome of the match
        /// </summary>
        public static Action<string, string> receiveMatchError = null;

        /// <summary>
        /// callback to receive end of match notice
        /// result - command from server with the outcome of the match
        /// </summary>
        public static Action<string> receiveMatchEnded = null;

        /// <summary>
        /// callback to receive emote messages from server
        /// emote - command from server with the emote from other player
        /// </summary>
        public static Action<string> receiveEmoteMessage = null;

        /// <summary>
        /// callback to receive general messages from server
        /// message - command from server with the message
        /// </summary>
        public static Action<string> receiveMatchMessage = null;

        /// <summary>
        /// callback to change the board state from what the server tells it
        /// board state - an object containing all the info needed to reset the cardbase and have the board match the state
        /// </summary>
        public static Action<string, MatchBoard> receiveChangeBoardState = null;

        /// <summary>
        /// callback to reload deck and handtrigger cards
        /// The cards will be reloaded starting at deckIndex and handIndex
        /// </summary>
        public static Action<string, ReloadCardDataContext> receiveReloadCardData = null;

        /// <summary>
        /// callback to set a save state string on your player instance
        /// mainly replicating the saveable board state for future reconnect messages
        /// </summary>
        public static Action<string, SaveBoardStateData> receiveSaveStateString = null;

        /// <summary>
        /// callback to inform a client of potential issues between server and client valid operations and board states.
        /// contains new valid operations and new state data to force a re-sync
        /// </summary>
        public static Action<string, CatchUpData> receiveMatchCatchUp = null;

        public static Action<string, string[]> receiveSaveOperationString = null;

        /// <summary>
        /// Tells the client to update its auto-ability count
        /// </summary>
        public static Action<string, int[]> receiveUpdateCardCount = null;

        /// <summary>
        /// Called when the SDK has successfully reconnected to the server.
        /// Useful for sending messages like CatchUp or Resync if needed.
        /// </summary>
        public static Action receiveReconnection = null;

        #endregion

        /// <summary>
        /// Timer that tracks how long a player has to ready up
        /// </summary>
        private static CancellationTokenSource readyTimer = null;

        /// <summary>
        /// True from the moment a ready-up timer is installed until it expires or is cancelled.
        /// </summary>
        public static bool isWaitingForReadyUp => readyTimer != null;

        /// <summary>
        /// unique identifier for a specific game
        /// </summary>
        public static string _gameID = "";

        /// <summary>
        /// queue of messages not yet sent to the client
        /// </summary>
        private static Queue<PlayerMessage> _playerMessages = new Queue<PlayerMessage>();

        /// <summary>
        /// List of currently active matches
        /// </summary>
        public static List<MatchInfo> activeMatches = new List<MatchInfo>();

        /// <summary>
        /// Toggle to run HandlePlayerMessages thread
        /// </summary>
        public static bool handleMessages = false;

        #region Match Timer Vars (MatchTimeoutService)

        /// <summary>
        /// time in seconds per match
        /// </summary>
        public static float matchTime = 1200.0f;

        /// <summary>
        /// toggle to have server use match timer
        /// if true, matchTimer needs to be enabled before match
        /// </summary>
        public static bool useMatchTimer = true;

        /// <summary>
        /// toggle to have server use operation timer
        /// if true, opTimer needs to be enabled before match
        /// </summary>
        public static bool useOperationTimer = true;

        /// <summary>
        /// toggle to have server use auto selection for player selection
        /// </summary>
        public static bool useAutoSelect = true;

        #endregion

        /// <summary>
        /// name of the saved board state file
        /// </summary>
        public static string boardStateFile = string.Empty;
        
        /// <summary>
        /// Flag indicating if game can send messages or if it should block them in case of forcing a reconnect attempt.
        /// </summary>
        internal static bool gameMessagingIsEnabled = true;
        
        /// <summary>
        /// Flag that overrides the GameMessaging status to be enabled again during the next SendGameMessages (indicating a reconnection just happened), so we can send a CatchUp message.
        /// </summary>
        internal static bool attemptedToSendMessageWhileDisconnected = false;

        /// <summary>
        /// callback to notify when sendMessage has completed
        /// matchID - identification of the game
        /// MessageType - The type of server message
        /// </summary>
        public static Action<string, string, MessageType> messageSent = null;

        #endregion //Static Variables

        #region Client / Server Messages

        /// <summary>
        /// A snapshot of the count taken under the queue lock. It can change as soon as the lock is
        /// released.
        /// </summary>
        public static int PlayerMessageCount()
        {
            int count = 0;
            lock (_playerMessages)
            {
                count = _playerMessages.Count;
            }

            return count;
        }

        /// <summary>
        /// Any status other than connected disables game messaging. Reconnecting re-enables it
        /// before the reconnection callback runs.
        /// </summary>
        internal static void NetworkStatusListener(NetworkStatus incomingStatus)
        {
            if (incomingStatus == NetworkStatus.connected)
            {
                gameMessagingIsEnabled = true;
                receiveReconnection?.Invoke();
            }
            else
            {
                gameMessagingIsEnabled = false;
            }
        }

        internal static void QueueReceivedPlayerMessage(IClient sdk, PlayerMessage message)
        {
            RainierServiceLogger.Log($"--MatchService.QueueMessageReceive\n" + $"MsgSize:{message.message.Length}", RainierServiceLogger.LogLevel.INFO);
            RainierServiceLogger.Flush();

            // The queue is shared with the handler thread, so every access goes through this lock.
            lock (_playerMessages)
            {
                _playerMessages.Enqueue(message);
            }

            receiveMatchMessage?.Invoke($"received message from match {message.gameId}");
        }

        /// <summary>
        /// Only in mock mode are card and game data cache updates applied straight away, bypassing
        /// the player message queue. Messages waiting on initialized caches can then succeed when
        /// they are retried.
        /// </summary>
        static void QueueReceiveMockCacheMessage(IClient sdk, PlayerMessage message)
        {

            if (!ClientHandler.instance.useMock)
                return;


            ServerMessage svrMessage = ServerMessage.GetServerMessage(message.message);
            if (svrMessage.messageType == MessageType.DATACACHECARDUPDATE)
            {
                CardCache.Add(svrMessage.GetValue<List<CardSource>>());
            }
            else if (svrMessage.messageType == MessageType.DATACACHEUPDATE)
            {
                GameDataCache.AddCachedObjects(svrMessage.GetValue<GameDataCacheMessage>());
            }

        }

        /// <summary>
        /// Returns true if matchinfo is null. The message will be put back in the queue.
        /// </summary>
        static bool MatchInfoOrCachesAreNullRequeue(PlayerMessage playerMessage, ServerMessage serverMessage, MatchInfo matchInfo)
        {
            if (matchInfo == null)
            {
                lock (_playerMessages)
                {
                    _playerMessages.Enqueue(playerMessage);
                    RainierServiceLogger.Log($"--MatchService.HandlePlayerMessage {serverMessage.messageType}\n" + $"Received {serverMessage.messageType} when matchInfo is null. Placing back in queue\n" + $"MessageID:{serverMessage.messageID}", RainierServiceLogger.LogLevel.INFO);
                    RainierServiceLogger.Flush();
                    Thread.Sleep(WAIT_FRAME);
                }

                return true;
            }
            else if (!GameDataCache.IsInitialized() || !CardCache.IsInitialized())
            {
                lock (_playerMessages)
                {
                    _playerMessages.Enqueue(playerMessage);
                    RainierServiceLogger.Log($"--MatchService.HandlePlayerMessage {serverMessage.messageType}\n" + $"Received {serverMessage.messageType} when Game/Card caches are not initialized. Placing back in queue\n" + $"MessageID:{serverMessage.messageID}\n" + $"GameDataCache:{GameDataCache.IsInitialized()}\n" + $"CardCache:{CardCache.IsInitialized()}", RainierServiceLogger.LogLevel.INFO);
                    RainierServiceLogger.Flush();
                    Thread.Sleep(WAIT_FRAME);
                }

                return true;
            }

            return false;
        }

        internal static void HandlePlayerMessages()
        {
            if (ClientHandler.instance == null)
            {
                return;
            }
            // Set on entry so the loop runs. Setup sets it back to false, which ends a running
            // loop at its next check.
            handleMessages = true;

            MessageHandlerFactory messageHandlerFactory = MessageHandlerFactory.GetInstance();

            while (handleMessages)
            {
                try
                {
                    // Game ID filtering applies only to the platform client. Mock and offline
                    // messages are handled whatever their gameId.
                    bool checkGameID = !ClientHandler.instance.useMock && !ClientHandler.instance.useOffline;

                    // Until a game ID is set, queued messages stay in the queue and this checks
                    // again every 300 ms.
                    if (checkGameID && string.IsNullOrEmpty(_gameID))
                    {
                        Thread.Sleep(300);
                        continue;
                    }

                    PlayerMessage message = null;

                    lock (_playerMessages)
                    {
                        if (_playerMessages.Count > 0)
                        {
                            RainierServiceLogger.Log($"--MatchService.DequeueMessageReceive\n",
                                RainierServiceLogger.LogLevel.INFO);
                            message = _playerMessages.Dequeue();
                        }
                    }

                    if (message == null)
                    {
                        Thread.Sleep(WAIT_FRAME);
                        continue;
                    }

                    // A message for another game has already been dequeued, so it is discarded
                    // rather than requeued.
                    if (checkGameID && message.gameId != _gameID)
                    {
                        RainierServiceLogger.Log($"--MatchService.HandlePlayerMessageReceive\nmessage.gameID " +
                                                    $"{message.gameId} does not equal MatchService._gameID " +
                                                    $"{_gameID}. Skipping this message",
                            RainierServiceLogger.LogLevel.INFO);
                        Thread.Sleep(WAIT_FRAME);
                        continue;
                    }

                    var recvMessage = ServerMessage.GetServerMessage(message.message);
                    RainierServiceLogger.Log($"--MatchService.HandlePlayerMessageReceive\n{recvMessage.Print()}", RainierServiceLogger.LogLevel.INFO);
                    
                    // match can be null when no active match has this ID. Handlers and
                    // HandleMessage must cope with that.
                    MatchInfo match = activeMatches.Find(x => x.matchID == recvMessage.matchID);
                    IMessageHandler messageHandler = messageHandlerFactory.GetMessageHandler(recvMessage.messageType, match);

                    // NullMessageHandler means the factory has no handler for this type. Such
                    // messages fall back to the built-in cases in HandleMessage.
                    if (!(messageHandler is NullMessageHandler))
                    {
                        // The current readyTimer reference is handed to the handler. A restart
                        // afterwards replaces the field, not this copy.
                        var handleMessageResult = messageHandler.HandleMessage(new HandleMessageContext(recvMessage, match, readyTimer, TattleTimers));

                        if (!string.IsNullOrEmpty(handleMessageResult.ResultMessage))
                        {
                            RainierServiceLogger.Log(handleMessageResult.ResultMessage,
                                handleMessageResult.Status == HandleMessageResultStatus.Failure ? RainierServiceLogger.LogLevel.ERROR : RainierServiceLogger.LogLevel.INFO);
                        }

                        //Re-queue
                        if (handleMessageResult.Status == HandleMessageResultStatus.Requeue)
                        {
                            lock (_playerMessages)
                            {
                                _playerMessages.Enqueue(message);
                                Thread.Sleep(WAIT_FRAME);
                                continue;
                            }
                        }
                    }
                    else if (!HandleMessage(recvMessage, message, match))
                    {
                        // A false result skips the flush below. Some branches have already
                        // flushed, and the others requeued the message.
                        continue;
                    }

                    RainierServiceLogger.Flush();
                }
                catch (Exception e)
                {
                    // Without this try/catch, an unhandled exception here would silently kill the thread
                    RainierServiceLogger.Log($"[HandlePlayerMessages] Unhandled exception: {e}", RainierServiceLogger.LogLevel.ERROR);
                    RainierServiceLogger.Flush();
                }
            } 

            
        }

        /// <summary>
        /// Returns True if processing should go on, False if the calling code should skip to the next message.
        /// </summary>
        private static bool HandleMessage(ServerMessage recvMessage, PlayerMessage message, MatchInfo match)
        {
            if (recvMessage.messageType == MessageType.BOARD_STATE_MATCH_ERROR)
            {
                var msg = recvMessage.GetValue<string>();
                RainierServiceLogger.Log($"--MatchService.OnMatchErrorReceive\n" + $"MatchError:{msg}", RainierServiceLogger.LogLevel.INFO);

                receiveMatchError?.Invoke(recvMessage.matchID, msg);
            }
            else if (recvMessage.messageType == MessageType.BOARD_STATE_MATCH_END)
            {
                var result = recvMessage.GetValue<string>();
                receiveMatchEnded?.Invoke(result);
                RainierServiceLogger.Flush();
                return false;
            }
            else if (recvMessage.messageType == MessageType.BOARD_STATE_OP_MATCH_INPUT)
            {
                if (MatchInfoOrCachesAreNullRequeue(message, recvMessage, match))
                    return false;

                OpponentSelectionInfo incomingOpSelectionInfo = recvMessage.GetValue<OpponentSelectionInfo>();

                // An opponent selection more than one step ahead is put back until the earlier
                // messages arrive. So is one for a different operation. For example, with
                // currentMessageIndex 4, index 6 is requeued while 5 or lower goes on.
                if (incomingOpSelectionInfo.messageIndex > match.currentMessageIndex + 1 || match.currentOperationId != recvMessage.operationID)
                {
                    lock (_playerMessages)
                    {
                        _playerMessages.Enqueue(message);
                        RainierServiceLogger.Log($"--MatchService.OnOPMatchInputReceive\n" +
                                                    $"Received opponent selection with the incorrect MessageIndex. Placing back in queue\n" +
                                                    $"MessageID:{recvMessage.messageID}\n" +
                                                    $"CurrentMessageIndex '{match.currentMessageIndex}' but MessageIndex '{incomingOpSelectionInfo.messageIndex}'",
                            RainierServiceLogger.LogLevel.INFO);
                        RainierServiceLogger.Flush();
                        Thread.Sleep(WAIT_FRAME);
                    }

                    return false;
                }
                else if (match.opSelectionID == incomingOpSelectionInfo.selectionID && !incomingOpSelectionInfo.KeepOpenThroughFlaggedInterrupts)
                {
                    RainierServiceLogger.Flush();
                    return false;
                }

                // The match info is updated and the selection ID recorded before the callback
                // runs, so a repeat arriving later is recognised as a duplicate.
                match.UpdateMatchInfo(incomingOpSelectionInfo);
                match.opSelectionID = incomingOpSelectionInfo.selectionID;
                LogOpponentSelectionInfo(match, incomingOpSelectionInfo);

                receiveOpponentSelection?.Invoke(match.matchID, incomingOpSelectionInfo);
            }
            else if (recvMessage.messageType == MessageType.BOARD_STATE_MATCH_CATCH_UP)
            {
                if (MatchInfoOrCachesAreNullRequeue(message, recvMessage, match))
                    return false;

                ProcessMatchCatchUpMessage(recvMessage, match);

            }
            else if (recvMessage.messageType == MessageType.BOARD_STATE_UPDATE)
            {
                // Any board state update ends the ready-up wait. Cancelling sends the timer task
                // down its cancel path, so OpponentReadyTimeOut is not called.
                readyTimer?.Cancel();

                receiveChangeBoardState?.Invoke(recvMessage.matchID, recvMessage.GetValue<MatchBoard> ());
            }
            else
            {
                RainierServiceLogger.Log($"Unknown message type: '{recvMessage.messageType}'", RainierServiceLogger.LogLevel.INFO);
            }

            return true;
        }

        #region Match Catch Up

        internal static void ProcessMatchCatchUpMessage(ServerMessage recvMessage, MatchInfo matchInfo)
        {
            RainierServiceLogger.Log("ProcessMatchCatchUpMessage: Attempting to re-sync after receiving a MatchCatchUp message", RainierServiceLogger.LogLevel.INFO);
            if (recvMessage.messageType != MessageType.BOARD_STATE_MATCH_CATCH_UP)
            {
                RainierServiceLogger.Log($"ProcessMatchCatchUpMessage: Tried to process a '{recvMessage.messageType}' ", RainierServiceLogger.LogLevel.WARNING);
                return;
            }

            CatchUpData catchUpData = recvMessage.GetValue<CatchUpData>();

            // If the server wants to (for example: force our op + board state reset in case our player state is corrupted), then it sends the CatchUpData to override what we have.
            // If our MatchInfo does not match the server, we resolve this by sending a MatchCatchUp to the server.
            if (catchUpData != null && !IsMatchInfoInSync(matchInfo, catchUpData))
            {
                // Reset the local messaging queue since the server is overriding what we're sending/receiving (the only "real" time it's null is if the client has never played a match yet).
                lock (_playerMessages)
                {
                    if (_playerMessages.Count > 0)
                        _playerMessages.Clear();
                }

                // Sync up the matchInfo current operationID/messageIndex with the server value.
                matchInfo.SynchronizeCurrentOperationAndMessageIndexWithCatchUpData(catchUpData);

                // Whatever triggered this flag (likely lost connection), we have synchronized our information and can reset this boolean.
                attemptedToSendMessageWhileDisconnected = false;

                RainierServiceLogger.Flush();

                receiveMatchCatchUp?.Invoke(recvMessage.matchID, catchUpData);
            }
        }

        internal static bool IsMatchInfoInSync(MatchInfo matchInfo, CatchUpData catchUpData)
        {
            // Equal message indexes count as in sync only if nothing was sent while disconnected.
            // That flag forces a resync even when the indexes agree.
            if (matchInfo.currentMessageIndex == catchUpData.messageIndex && !attemptedToSendMessageWhileDisconnected)
            {
                RainierServiceLogger.Log($"ProcessMatchCatchUpMessage: MatchInfo is already up-to-date. messageIndex is {(matchInfo.currentMessageIndex)}", RainierServiceLogger.LogLevel.INFO);
                return true;
            }

            RainierServiceLogger.Log($"ProcessMatchCatchUpMessage: MatchInfo is out of sync with catch up data. matchInfo messageIndex is {(matchInfo.currentMessageIndex)}, catchUpData messsageIndex is {catchUpData.messageIndex}", RainierServiceLogger.LogLevel.INFO);
            return false;
        }

        #endregion //Match Catch Up

        #region Timers

        /// <summary>
        /// Starts the ReadyUp timer
        /// </summary>
        internal static void RestartReadyUpTimer(uint readyUpTimeout)
        {
            if(readyTimer != null)
            {
                readyTimer.Cancel();
                readyTimer = null;
            }

            // The timeout gets five extra seconds on top of the value passed in, converted to
            // milliseconds. For example, 30 gives (30 + 5) * 1000 = 35000 ms. The arithmetic is
            // unsigned and is cast to int only at the Task.Delay call.
            var timeoutMS = (readyUpTimeout + 5) * 1000;
            // The timer runs on a background task, so this method returns at once. Callers cannot
            // assume readyTimer is set when it returns, and isWaitingForReadyUp can briefly read
            // false.
            Task.Factory.StartNew(async () =>
            {
                // Polls every 100 ms until no other timer is installed, so two restarts do not
                // both own readyTimer. The field was cleared just above, so this usually exits at
                // once.
                while(readyTimer != null)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(100));
                }

                // The local copy lets the task tell later whether readyTimer still points at its
                // own source, or whether a newer restart replaced it.
                var timer = readyTimer = new CancellationTokenSource();
                try
                {
                    await Task.Delay((int)timeoutMS, timer.Token);
                }
                catch
                {
                    // A cancel, from a restart or from a BOARD_STATE_UPDATE, clears the field only
                    // if it still holds this timer, and returns without calling the timeout. Any
                    // other exception falls through to the timeout path below.
                    if(timer.IsCancellationRequested)
                    {
                        timer.Dispose();
                        Interlocked.CompareExchange(ref readyTimer, null, timer);
                        return;
                    }
                }

                timer.Dispose();
                // The opponent timeout fires only if this timer was still the installed one. A
                // timer that was replaced in the meantime expires silently.
                if (Interlocked.CompareExchange(ref readyTimer, null, timer) == timer)
                    MatchUserOperations.OpponentReadyTimeOut("");
            });
        }

        #endregion //Timers

        #region Logging

        static void LogMatchOperationResult(MatchInfo match, MatchOperationResult obj)
        {
            string message = $"--MatchService.OnMatchOperationResultReceive\nLogMatchOperationResult\n{obj.Print()}\n";
            // Either card lookup can return null. The log then shows "Board" or an empty value
            // instead of card details.
            CardInfo sourceCard = CardInfo.Get(obj.playerOperation.originEntityID);
            CardInfo targetCard = CardInfo.Get(obj.playerOperation.targetID);

            MatchAction originAction = match.GetAction(obj.playerOperation.actionGuid);
            BoardPos pos = obj.playerOperation.targetPos;

            switch (obj.playerOperation.operationType)
            {
                case OperationType.CLICK:
                    message +=
                        $"RoundCount:{match.GetRoundCount()}\n" +
                        $"EntityID:{obj.playerOperation.originEntityID} POS:{(sourceCard == null ? "Board" : sourceCard.currentPos.ToString())} Name{(sourceCard == null ? "Board" : sourceCard.cardName)}\n" +
                        $" ActionName:{(originAction == null ? "PRIVATE" : originAction.actionName)}";
                    break;
                case OperationType.DRAG:
                    message += $"RoundCount:{match.GetRoundCount()}\n" +
                        $"EntityID:{(sourceCard == null ? "" : sourceCard.entityID)}\n FromPOS:{(sourceCard == null ? "" : sourceCard.currentPos.ToString())}\nCardName{(sourceCard == null ? "" : sourceCard.cardName)}\nToPos:{pos.ToString()}";
                    break;
                case OperationType.ATTACK:
                    message += $"RoundCount:{match.GetRoundCount()}\n" +
                        $"FromEntityID:{(sourceCard == null ? "" : sourceCard.entityID)}\n" +
                        $"FromPOS:{(sourceCard == null ? "" : sourceCard.currentPos.ToString())}\n" +
                        $"FromCard{(sourceCard == null ? "" : sourceCard.cardName)}\n" +
                        $"ToEntityID:{(targetCard == null ? "" : targetCard.entityID)}\n" +
                        $"ToPOS:{(targetCard == null ? "" : targetCard.currentPos.ToString())}\nToCard{(targetCard == null ? "" : targetCard.cardName)}\n";
                    break;
                case OperationType.TARGET:
                    message +=
                         $"RoundCount:{match.GetRoundCount()}\n" +
                         $"FromEntityID:{(sourceCard == null ? "" : sourceCard.entityID)}\n" +
                         $"FromPOS:{(sourceCard == null ? "" : sourceCard.currentPos.ToString())}\n" +
                         $"FromCard{(sourceCard == null ? "" : sourceCard.cardName)}\n" +
                         $"ToEntityID:{(targetCard == null ? "" : targetCard.entityID)}\n" +
                        $"ToPOS:{(targetCard == null ? "" : targetCard.currentPos.ToString())}\nToCard{(targetCard == null ? "" : targetCard.cardName)}\n";
                    break;
                case OperationType.DAMAGE:
                    message += 
                        $"EntityID:{(sourceCard == null ? "" : sourceCard.entityID)}\nCardName:{(sourceCard == null ? "" : sourceCard.cardName)}";
                    break;
                case OperationType.END:
                    message += $"RoundCount:{match.GetRoundCount()}";
                    break;
                case OperationType.SUSPEND:
                    message += $"RoundCount:{match.GetRoundCount()}";
                    break;
                case OperationType.UPDATE_RESULTS:
                case OperationType.UPDATE_PLAYER_SELECTION:
                    message += $"RoundCount:{match.GetRoundCount()}";
                    break;
                case OperationType.NULL:
                    break;
                case OperationType.FORFIEIT_GAME:
                    break;
                default:
                    message += $"unhandled type{obj.playerOperation.operationType}";
                    break;
            }
            RainierServiceLogger.Log(message, RainierServiceLogger.LogLevel.INFO);
            RainierServiceLogger.Flush();
        }

        static void LogOpponentSelectionInfo(MatchInfo match, OpponentSelectionInfo obj)
        {
            var sourceCard = CardInfo.Get(obj.originCardEntityID);
            var originAction = match.GetAction(obj.originActionRefID);

            RainierServiceLogger.Log($"--MatchService.OnOpponentSelectionReceive\n" +
                $"{obj.Print()}\nCardName:{(sourceCard == null ? "Board" :sourceCard.cardName)}\nActionName:{(originAction?.actionName ?? obj.originActionRefID)}", RainierServiceLogger.LogLevel.INFO);
            RainierServiceLogger.Flush();
        }

        #endregion //Logging

        #endregion // Client / Server Messages

        #region Public Server Interface Methods

        internal static void Setup()
        {
            #region Register CardCache

            MatchLogic.Utils.ServiceLocator.Instance.RegisterService<ICardCache>(new CardCacheAdapter());

            #endregion //Register CardCache

            ClientHandler.instance.ClearOnPlayerMessage();

            // In offline mode with mock also enabled, the mock client feeds only cache updates,
            // while player messages come from the offline client.
            if (ClientHandler.instance.useOffline)
            {
                ClientHandler.instance.OfflineClient.OnPlayerMessage += QueueReceivedPlayerMessage;
                if (ClientHandler.instance.useMock)
                    ClientHandler.instance.MockClient.OnPlayerMessage += QueueReceiveMockCacheMessage;
            }
            else if (ClientHandler.instance.useMock)
            {
                ClientHandler.instance.MockClient.OnPlayerMessage += QueueReceivedPlayerMessage;
                ClientHandler.instance.MockClient.OnNetworkStatusChange += NetworkStatusListener;
            }
            else
            {
                ClientHandler.instance.PlatformClient.OnPlayerMessage += QueueReceivedPlayerMessage;
                // Removing the handler before adding it keeps repeated Setup calls from
                // registering NetworkStatusListener twice.
                ClientHandler.instance.PlatformClient.OnNetworkStatusChange -= NetworkStatusListener;
                ClientHandler.instance.PlatformClient.OnNetworkStatusChange += NetworkStatusListener;
                // The delegate reads _gameID each time it is called, so later changes to the game
                // ID are seen without re-registering.
                ClientHandler.instance.PlatformClient.CurrentGameId = () => _gameID;
            }

            // Clearing matches and queued messages before the callbacks are reset means messages
            // from a previous session cannot reach new subscribers.
            CleanUpAllMatches();
            lock (_playerMessages)
            {
                _playerMessages.Clear();
            }

            #region Clear Match And Operation Callbacks

            // receiveMatchReadyUp, receiveEmoteMessage, receiveReloadCardData, receiveMatchCatchUp
            // and messageSent are not reset here.
            receiveMatchCreated = null;
            receiveMatchOperationResult = null;
            receivePlayerSelection = null;
            receiveOpponentSelection = null;
            receiveMatchError = null;
            receiveMatchEnded = null;
            receiveChangeBoardState = null;
            receiveSaveStateString = null;
            receiveSaveOperationString = null;
            receiveUpdateCardCount = null;
            receiveMatchMessage = null;
            receiveReconnection = null;

            #endregion //Clear Match And Operation Callbacks

            handleMessages = false;

            RainierServiceLogger.Log($"MatchLogicVersion: {typeof(MatchUtils).Assembly.GetName().Version}", RainierServiceLogger.LogLevel.INFO);
            RainierServiceLogger.Log($"\nRainierClientSDKVersion: {typeof(source.CardInfo.CardInfo).Assembly.GetName().Version}", RainierServiceLogger.LogLevel.INFO);

            RainierServiceLogger.Flush();
        }

        #region Match State and Room Connection Calls

        public static void CleanUpMatch(string matchID)
        {
            MatchInfo match = activeMatches.Find(x => x.matchID == matchID);
            if (match == null)
            {
                return;
            }

            // Only a match waiting for input is removed. A match that is still processing is left
            // in the list.
            if (match.matchState != MatchInfo.MatchState.WaitForInput)
            {
                return;
            }

            activeMatches.Remove(match);

            // Card info is shared across matches, so it is cleared only when the last match is
            // removed.
            if (activeMatches.Count == 0)
            {
                CardInfo.Clear();
            }
        }

        public static void CleanUpAllMatches()
        {
            // Matching state initialization
            _gameID = "";

            // Messaging state initialization
            attemptedToSendMessageWhileDisconnected = false;
            gameMessagingIsEnabled = true;

            // Match state initialization
            activeMatches.Clear();
            CardInfo.Clear();
        }

        /// <summary>
        /// tries to get the match info
        /// </summary>
        /// <param name="matchID"></param>
        /// <returns></returns>
        public static MatchInfo GetMatchInfo(string matchID = "")
        {
            MatchInfo match = activeMatches.Find(x => x.matchID == matchID);
            // When no match has this ID, including the default empty ID, the most recently added
            // match is returned. Null is returned only when the list is empty.
            if (match == null && activeMatches.Count > 0)
            {
                match = activeMatches.Last();
            }

            return match;
        }

        /// <summary>
        /// Sends a confirmation that this player is ready to start match
        /// </summary>
        /// <param name="match"></param>
        internal static void SendReadyUp(MatchInfo match)
        {
            RainierServiceLogger.Log("SendReadyUp", RainierServiceLogger.LogLevel.INFO);

            ServerMessage message = new ServerMessage(
                MessageType.READY_UP,
                match.matchID,
                ClientHandler.instance.accountID,
                match.gameID,
                match.matchID,
                match.currentMessageIndex
                );

            RainierServiceLogger.Log($"--MatchService.SendReadyUp\n", RainierServiceLogger.LogLevel.INFO);
            SendGameMessage(match.gameID, message, null);
        }

        #endregion //Match State and Room Connection Calls

        #region Send Match Operations

        internal static void SendOperation(PlayerOperation operation, MatchInfo match)
        {
            // Rejected only when the match is not idle and it is this player's turn. A non-idle
            // state on the opponent's turn still sends.
            if (match.matchState != MatchInfo.MatchState.WaitForInput && match.myPlayerInfo.isMyTurn)
            {
                RainierServiceLogger.Log($"--MatchService.SendOperationError: Unable to SendOperation while not idle\n{operation.Print()}", RainierServiceLogger.LogLevel.INFO);
                messageSent?.Invoke(match.matchID, $"Unable to SendOperation while not idle \n{operation.Print()}", MessageType.MATCH_OPERATION);
                return;
            }

            // Only one operation may be in flight per match. A second call is rejected until
            // sendingMsg is reset.
            if (match.sendingMsg)
            {
                RainierServiceLogger.Log($"--MatchService.SendOperationError: Unable to SendOperation: while one is in flight\n{operation.Print()}", RainierServiceLogger.LogLevel.INFO);
                messageSent?.Invoke(match.matchID, $"Unable to SendOperation: while one is in flight\n{operation.Print()}", MessageType.MATCH_OPERATION);
                return;
            }

            match.sendingMsg = true;
            ServerMessage message = new ServerMessage(MessageType.MATCH_OPERATION, operation, ClientHandler.instance.accountID, operation.operationID, match.matchID, match.currentMessageIndex);
            RainierServiceLogger.Log($"--MatchService.SendOperation\nMatchID:{message.matchID}" +
                $"\nMessageID:{message.messageID}\n{operation.Print()}",
                RainierServiceLogger.LogLevel.INFO);

            match.matchState = MatchInfo.MatchState.Processing;
            match.ClearUsableCards();

            messageSent?.Invoke(match.matchID, "", MessageType.MATCH_OPERATION);
            SendGameMessage(match.gameID, message, operation.Metadata());
        }

        internal static void SendPlayerSelection(PlayerSelection input, MatchInfo match)
        {
            // Rejected only when the match is not waiting for input and no selection is pending.
            // Either condition alone is enough to send.
            if (match.matchState != MatchInfo.MatchState.WaitForInput && match.mySelectionID == "")
            {
                RainierServiceLogger.Log($"--MatchService.SendPlayerSelection\nError: Unable to SendPlayerSelection while not waiting for input \n{input.Print()}", RainierServiceLogger.LogLevel.INFO);
                messageSent?.Invoke(match.matchID, $"Unable to SendPlayerSelection while not waiting for input\n{input.Print()}", MessageType.MATCH_PLAYER_SELECTION);
                return;
            }

            ServerMessage message = new ServerMessage(MessageType.MATCH_PLAYER_SELECTION, input, ClientHandler.instance.accountID, input.operationID, match.matchID, match.currentMessageIndex);

            RainierServiceLogger.Log($"--MatchService.SendPlayerSelection\nMatchID:{message.matchID}" +
                $"\nMessageID:{message.messageID} \n{input.Print()}",
                RainierServiceLogger.LogLevel.INFO);

            // The answered selection ID is kept in prevSelections and the pending one cleared, so
            // the same request is not answered twice.
            match.prevSelections.Add(match.mySelectionID);
            match.mySelectionID = "";

            match.matchState = MatchInfo.MatchState.Processing;
            match.ClearUsableCards();

            messageSent?.Invoke(match.matchID, "", MessageType.MATCH_PLAYER_SELECTION);
            SendGameMessage(match.gameID, message, null);
        }

        /// <summary>
        /// Unlike SendPlayerSelection, this leaves the state and the pending selection ID
        /// unchanged, so updates can be sent repeatedly.
        /// </summary>
        internal static void SendPlayerSelectionUpdate(PlayerSelection input, MatchInfo match)
        {
            if (match.matchState != MatchInfo.MatchState.WaitForInput && match.mySelectionID == "")
            {
                RainierServiceLogger.Log($"--MatchService.SendPlayerSelection\nError: Unable to SendPlayerSelection while not waiting for input \n{input.Print()}", RainierServiceLogger.LogLevel.INFO);
                messageSent?.Invoke(match.matchID, $"Unable to SendPlayerSelection while not waiting for input\n{input.Print()}", MessageType.MATCH_PLAYER_SELECTION_UPDATE);
                return;
            }

            ServerMessage message = new ServerMessage(MessageType.MATCH_PLAYER_SELECTION_UPDATE, input, ClientHandler.instance.accountID, input.operationID, match.matchID, match.currentMessageIndex);

            RainierServiceLogger.Log($"--MatchService.SendPlayerSelectionUpdate\nMatchID:{message.matchID}" +
                $"\nMessageID:{message.messageID} \n{input.Print()}",
                RainierServiceLogger.LogLevel.INFO);

            messageSent?.Invoke(match.matchID, "", MessageType.MATCH_PLAYER_SELECTION_UPDATE);
            SendGameMessage(match.gameID, message, null);
        }

        /// <summary>
        ///  NOT TO BE USED BY PLAYER
        /// This is a cleanup method intended for use only upon match deletion
        /// </summary>
        internal static void SendConcede(PlayerOperation operation, MatchInfo match)
        {
            if (match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: SendConcede" , RainierServiceLogger.LogLevel.INFO);
                RainierServiceLogger.Flush();
                return;
            }

            ServerMessage message = new ServerMessage(MessageType.MATCH_OPERATION, operation, ClientHandler.instance.accountID, operation.operationID, match.matchID, match.currentMessageIndex);

            RainierServiceLogger.Log($"--MatchService.SendConcede\nMatchID:{message.matchID}" +
                $"\nMessageID:{message.messageID}\n{operation.Print()}",
                RainierServiceLogger.LogLevel.INFO);

            match.matchState = MatchInfo.MatchState.Processing;
            match.ClearUsableCards();

            messageSent?.Invoke(message.matchID, "", MessageType.MATCH_OPERATION);
            SendGameMessage(match.gameID, message, operation.Metadata());
        }

        /// <summary>
        /// No MatchInfo is needed. The caller supplies the message index, and no local match state
        /// is changed.
        /// </summary>
        internal static void SendForcedConcede(PlayerOperation operation, string matchID, int messageIndex)
        {
            ServerMessage message = new ServerMessage(
                MessageType.MATCH_OPERATION,
                operation,
                ClientHandler.instance.accountID,
                operation.operationID,
                matchID,
                messageIndex
                );

            RainierServiceLogger.Log($"--MatchService.SendForcedConcede\nMatchID:{message.matchID}" +
                $"\nMessageID:{message.messageID}\n{operation.Print()}",
                RainierServiceLogger.LogLevel.INFO);

            messageSent?.Invoke(message.matchID, "", MessageType.MATCH_OPERATION);
            SendGameMessage(matchID, message, operation.Metadata());
        }

        #endregion //Send Match Operations

        #region Send Messages With Callbacks

        internal static void SendGameMessage(string gameID, ServerMessage serverMessage, string extendedMetadata = null)
        {
            #region Preprocessing Interception

            /******************************* Preprocessing Messages *****************************/

            // Check if messaging is enabled or if we attempted to send a message while disconnected.
            if (!gameMessagingIsEnabled)
            {
                attemptedToSendMessageWhileDisconnected = true;
                RainierServiceLogger.Log("Client attempted to perform an action while disconnected!", RainierServiceLogger.LogLevel.WARNING);
            }

            // Force a reSync due to the player's inability to send messages with a potential mismatched board state.
            if (serverMessage.messageType == MessageType.MATCH_CATCH_UP && attemptedToSendMessageWhileDisconnected)
            {
                gameMessagingIsEnabled = true;
                serverMessage.OverwriteDataWithNewObject(-1);

                RainierServiceLogger.Log("Forcing a re-sync due to potential mismatched board state.", RainierServiceLogger.LogLevel.INFO);
            }

            #endregion //Preprocessing Interception

            #region Sending Messages

            if (ClientHandler.instance.useOffline)
            {
                ClientHandler.instance.OfflineClient.SendGameMessage(serverMessage);
                return;
            }

            if (ClientHandler.instance.useMock)
            {
                ClientHandler.instance.MockClient.SendGameMessage(serverMessage);
                return;
            }

            bool resyncFlag = ClientHandler.instance.FeatureFlagService.IsFeatureEnabled("BoardResync");
            // On the platform client, with the BoardResync feature on, every message except a
            // catch-up is dropped after a send was attempted while disconnected. With the feature
            // off, such messages are still sent.
            if (serverMessage.messageType != MessageType.MATCH_CATCH_UP && attemptedToSendMessageWhileDisconnected && resyncFlag)
            {
                RainierServiceLogger.Log($"Player Message: {serverMessage.messageType} has been intercepted.", RainierServiceLogger.LogLevel.INFO);
                RainierServiceLogger.Log($"AttemptedToSendMessageWhileDisconnected = {attemptedToSendMessageWhileDisconnected}", RainierServiceLogger.LogLevel.INFO);
                RainierServiceLogger.Log($"ResyncFlag = {resyncFlag}", RainierServiceLogger.LogLevel.INFO);
                return;
            }

            // This produces text like "(idx 7) MATCH_OPERATION (...)". The brackets are kept even
            // when extendedMetadata is null.
            string metadata = $"(idx {serverMessage.messageIndex}) {serverMessage.messageType} ({extendedMetadata})";
            GameMessage gameMessage = new GameMessage
            {
                gameId = gameID,
                message = ServerMessage.GetJsonBytes(serverMessage),
                metadata = metadata
            };
            ClientHandler.instance.PlatformClient.SendGameMessage(gameMessage);

            #endregion //Sending Messages
        }

        #endregion //Send Messages With Callbacks

        #endregion //Public Server Interface Methods
    }
}
