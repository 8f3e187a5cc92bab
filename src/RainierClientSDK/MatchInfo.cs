/*
 * Keeps one client's picture of a match (seats, board, entities, timers, turn and selection state)
 * and updates it from server messages. The internal constructor finds the local seat by matching
 * the account ID against the two players and builds a board whose decks are padded with "PRIVATE"
 * placeholder cards. Each MatchOperationResult normally goes through UpdateWithResults, which sets
 * matchState and the message index and stores the result in history, and through UpdateMatchInfo,
 * which applies entities, timers, turn and derived flags. Placeholders are tracked per board
 * position and swapped out as real cards are revealed. PrintMatchLog replays the stored history on
 * a fresh board, then puts the live state back.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using MatchLogic;
using MatchLogic.Utils;
using Newtonsoft.Json;
using SharedSDKUtils;

namespace RainierClientSDK
{
    public class MatchInfo : IMatchInfo, IMatchInfoUpdater, IPlayerInfoRetriever
    {
        /// <summary>
        /// Upper bound in seconds for a per-operation timer. GetValidatedDuration rejects a
        /// computed remaining time above it and keeps the server-sent duration instead.
        /// </summary>
        private const int MAX_ACTION_WAIT_TIME = 90;
        /// <summary>
        /// Upper bound in seconds for a whole-match timer, used the same way for match remaining
        /// time.
        /// </summary>
        private const int MAX_MATCH_TIME = 1200;
        /// <summary>
        /// Reset to false by UpdateMatchBoard during a full resync.
        /// </summary>
        public bool sendingMsg = false;
        /// <summary>
        /// Set together with gameOver by CheckIfGameIsOver from the first EndGameModification in a
        /// result.
        /// </summary>
        public int winner = 0;
        public bool gameOver = false;
        /// <summary>
        /// Cached result of MatchUserOperations.CanEndTurn. It is recomputed after every full
        /// update, by PrintGameDump and by UpdateEndTurn.
        /// </summary>
        public bool canEndTurn = false;
        /// <summary>
        /// Cached result of MatchUserOperations.CanRetreat, refreshed at the same points as
        /// canEndTurn.
        /// </summary>
        public bool canRetreat = false;
        /// <summary>
        /// Highest message index accepted so far. The update methods only move it forward, but
        /// catch-up synchronization overwrites it directly.
        /// </summary>
        public int currentMessageIndex;
        public OperationStatus currentOperationStatus;
        public PlayerInfo myPlayerInfo;
        public PlayerInfo opPlayerInfo;
        /// <summary>
        /// A MatchOperation over the current boardState with every other argument null. It is
        /// rebuilt after each entity update so that StateInformation and the user-operation checks
        /// see the latest board.
        /// </summary>
        public MatchOperation testMatchOperation;
        /// <summary>
        /// Built from testMatchOperation after entities are applied, and used to generate effect
        /// and ability blockers. It stays unset until the first update.
        /// </summary>
        internal StateInformation stateInformation;
        public bool isUnityPlayer = false;
        public readonly string accountID;
        public bool amIMuted;
        public bool isMyOpponentMuted;
        public string matchID { get; private set; }
        public string gameID { get; private set; }
        public bool isPlayer1 { get; internal set; }
        public bool matchStarted { get; private set; }
        /// <summary>
        /// Mapping from OperationStatus: Success, Waiting, Revise and BadAction give Idle; Choose
        /// gives Processing; ChooseDefinition gives WaitForInput.
        /// </summary>
        public enum MatchState { Idle = 0, WaitForInput, Processing };
        /// <summary>
        /// Starts in Processing until the first result or catch-up sets it.
        /// </summary>
        public MatchState matchState = MatchState.Processing;

        internal MatchBoard boardState { get; private set; }
        /// <summary>
        /// Non-null only while PrintMatchLog replays history. During that time it holds the live
        /// board.
        /// </summary>
        internal MatchBoard savedBoardState { get; private set; }
        
        /// <summary>
        /// Defaults to this instance unless the internal constructor is given another updater.
        /// </summary>
        public IMatchInfoUpdater MatchInfoUpdater { get; private set; }
        public string mySelectionID = "";
        public string opSelectionID = "";
        public List<String> prevSelections = new List<string>();
        public string currentOperationId = "";

        /// <summary>
        /// Known entities with real IDs, at most one per entityID. Placeholders never enter this
        /// list. The list object also serves as the lock for the update methods.
        /// </summary>
        private List<MatchEntity> matchEntities = new List<MatchEntity>();
        /// <summary>
        /// Copy of the board's full entity list, taken at the end of each UpdateMatchEntities.
        /// Every action lookup searches this snapshot under its own lock.
        /// </summary>
        private List<MatchEntity> cachedAllEntityList = new List<MatchEntity>();
        /// <summary>
        /// Placeholder cards grouped by the board position they occupy. Within each list the oldest
        /// comes first, and RemoveUndefined always takes index 0.
        /// </summary>
        private Dictionary<BoardPos, List<CardEntity>> undefinedCards = new Dictionary<BoardPos, List<CardEntity>>();
        /// <summary>
        /// Every result passed to UpdateWithResults, in arrival order. PrintMatchLog replays this
        /// queue.
        /// </summary>
        private ConcurrentQueue<MatchOperationResult> allOperations = new ConcurrentQueue<MatchOperationResult>();

        /// <summary>
        /// Turn counter used only while printing the match log. PrintMatchLog resets it to -1, and
        /// PrintMatchOperationResult increments it when a turn change is seen.
        /// </summary>
        private int printTurn = -1;
        /// <summary>
        /// Position of the modification within the current action header of the printed log.
        /// </summary>
        private int printAction;
        /// <summary>
        /// IDs of action modifications already handed out by DeltasToPerform, so a delta is
        /// returned only once even if the server sends it again.
        /// </summary>
        private HashSet<string> performedDeltas = new HashSet<string>();

        /// <summary>
        /// Creates an instance with no players or board. The board is supplied later through
        /// SetBoard or UpdateMatchBoard.
        /// </summary>
        public MatchInfo()
        {
            MatchInfoUpdater = this;
        }

        /// <summary>
        /// Adopts the given board and its matchID as is. No placeholders are added.
        /// </summary>
        public void SetBoard(MatchBoard board)
        {
            matchID = board.matchID;
            boardState = board;
        }

        /// <summary>
        /// players[0] is treated as player 1, so the local seat comes from comparing its playerId
        /// with accountID. For example, if accountID equals players[1].playerId, then isPlayer1 is
        /// false and myPlayerInfo is built from players[1].
        /// </summary>
        internal MatchInfo(string accountID, string gameID, MatchCreated matchCreated, IMatchInfoUpdater matchInfoUpdater = null)
        {
            MatchInfoUpdater = matchInfoUpdater ?? this;
            this.gameID = gameID;
            this.accountID = accountID;
            isPlayer1 = matchCreated.players[0].playerId.Equals(accountID);
            if (isPlayer1)
            {
                myPlayerInfo = new PlayerInfo(matchCreated.players[0]);
                opPlayerInfo = new PlayerInfo(matchCreated.players[1]);
                myPlayerInfo.isPlayer1 = true;
                opPlayerInfo.isPlayer1 = false;
            }
            else
            {
                myPlayerInfo = new PlayerInfo(matchCreated.players[1]);
                opPlayerInfo = new PlayerInfo(matchCreated.players[0]);
                myPlayerInfo.isPlayer1 = false;
                opPlayerInfo.isPlayer1 = true;
            }

            matchID = matchCreated.matchId;

            // Deck sizes are passed in player order (players[0] then players[1]), not in
            // local/opponent order, because the board stores decks by p1/p2.
            CreateNewBoardState(matchCreated.featureSet, matchCreated.players[0].deckSize, matchCreated.players[1].deckSize);

            // Gives the user-operation checks a board to look at before any update arrives.
            // stateInformation is not built until the first UpdateMatchInfo.
            testMatchOperation = new MatchOperation(boardState, null, null, null, null);
            RainierServiceLogger.Log("\nSetup Match (" + matchID + ") between " + myPlayerInfo.details.playerName + " and " + opPlayerInfo.details.playerName + "  first status:" + isPlayer1 + "\n", RainierServiceLogger.LogLevel.Trace);
            RainierServiceLogger.Flush();
        }

        /// <summary>
        /// Replaces boardState with an empty board for the given feature set, then fills both decks
        /// with placeholders up to the given sizes.
        /// </summary>
        private void CreateNewBoardState(Dictionary<string, bool> featureSet, int p1DeckSize, int p2DeckSize)
        {
            boardState = new MatchBoard(featureSet);
            SetCountOfUndefinedCardsInPlayerDecks(p1DeckSize, p2DeckSize);
        }

        /// <summary>
        /// Adds placeholders until each deck reaches the target count and never removes any. For
        /// example, if p1Deck holds 3 cards and newP1DeckCount is 5, two placeholders are added; a
        /// target of 2 adds nothing.
        /// </summary>
        public void SetCountOfUndefinedCardsInPlayerDecks(int newP1DeckCount, int newP2DeckCount)
        {
            for (int i = boardState.p1Deck.Count; i < newP1DeckCount; i++)
            {
                CardEntity unCard = new CardEntity("PRIVATE", BoardPos.p1Deck, BoardPos.p1Deck, BoardPos.p1Deck,
                    boardState);
                AddUndefined(unCard, true);
            }

            for (int i = boardState.p2Deck.Count; i < newP2DeckCount; i++)
            {
                CardEntity unCard = new CardEntity("PRIVATE", BoardPos.p2Deck, BoardPos.p2Deck, BoardPos.p2Deck,
                    boardState);
                AddUndefined(unCard, true);
            }
        }

        /// <summary>
        /// Registers a placeholder under its currentGamePos in undefinedCards. When addToBoard is
        /// true it is also placed into the matching board collection. Single-slot positions (active
        /// spots and stadium) are filled only if empty, but the card is still registered. UNKNOWN
        /// and board positions are registered without being placed.
        /// </summary>
        private void AddUndefined(CardEntity unCard, bool addToBoard)
        {
            // The first placeholder at a position creates its list. Later ones are appended, which
            // keeps the list in oldest-first order for RemoveUndefined.
            if (undefinedCards.TryGetValue(unCard.currentGamePos, out var list))
            {
                list.Add(unCard);
            }
            else
            {
                undefinedCards.Add(unCard.currentGamePos, new List<CardEntity> {unCard});
            }

            if (addToBoard)
            {
                switch (unCard.currentGamePos)
                {
                    case BoardPos.p1HiddenPending:
                        boardState.p1HiddenPending.Add(unCard);
                        break;
                    case BoardPos.p2HiddenPending:
                        boardState.p2HiddenPending.Add(unCard);
                        break;
                    case BoardPos.p1VisiblePending:
                        boardState.p1VisiblePending.Add(unCard);
                        break;
                    case BoardPos.p2VisiblePending:
                        boardState.p2VisiblePending.Add(unCard);
                        break;
                    case BoardPos.p1Deck:
                        boardState.p1Deck.Add(unCard);
                        break;
                    case BoardPos.p2Deck:
                        boardState.p2Deck.Add(unCard);
                        break;
                    case BoardPos.p1Hand:
                        boardState.p1Hand.Add(unCard);
                        break;
                    case BoardPos.p2Hand:
                        boardState.p2Hand.Add(unCard);
                        break;
                    case BoardPos.p1Bench:
                        boardState.p1Bench.Add(unCard);
                        break;
                    case BoardPos.p2Bench:
                        boardState.p2Bench.Add(unCard);
                        break;
                    case BoardPos.p1Active:
                        // An occupied active slot is left untouched, so the placeholder exists
                        // only in undefinedCards until something clears that slot.
                        if (boardState.p1Active == null)
                        {
                            boardState.p1Active = unCard;
                        }
                        break;
                    case BoardPos.p2Active:
                        if (boardState.p2Active == null)
                        {
                            boardState.p2Active = unCard;
                        }

                        break;
                    case BoardPos.p1Prize:
                        boardState.p1Prize.Add(unCard);
                        break;
                    case BoardPos.p2Prize:
                        boardState.p2Prize.Add(unCard);
                        break;
                    case BoardPos.p1Discard:
                        boardState.p1Discard.Add(unCard);
                        break;
                    case BoardPos.p2Discard:
                        boardState.p2Discard.Add(unCard);
                        break;
                    case BoardPos.p1LostZone:
                        boardState.p1LostZone.Add(unCard);
                        break;
                    case BoardPos.p2LostZone:
                        boardState.p2LostZone.Add(unCard);
                        break;
                    case BoardPos.stadium:
                        if (boardState.stadium == null)
                        {
                            boardState.stadium = unCard;
                        }

                        break;
                    case BoardPos.UNKNOWN:
                    case BoardPos.board:
                        break;
                }
            }
        }

        /// <summary>
        /// Removes the oldest placeholder registered at the given position, from both its board
        /// collection and undefinedCards. For single-slot positions the slot is cleared only if it
        /// holds that exact placeholder. A missing or empty list means nothing is left to remove,
        /// so the call does nothing.
        /// </summary>
        private void RemoveUndefined(BoardPos unPrev)
        {
            if (undefinedCards.TryGetValue(unPrev, out var list))
            {
                if (list.Count > 0)
                {
                    CardEntity uCard = list[0];
                    switch (unPrev)
                    {
                        case BoardPos.p1HiddenPending:
                            boardState.p1HiddenPending.Remove(uCard);
                            break;
                        case BoardPos.p2HiddenPending:
                            boardState.p2HiddenPending.Remove(uCard);
                            break;
                        case BoardPos.p1VisiblePending:
                            boardState.p1VisiblePending.Remove(uCard);
                            break;
                        case BoardPos.p2VisiblePending:
                            boardState.p2VisiblePending.Remove(uCard);
                            break;
                        case BoardPos.p1Deck:
                            boardState.p1Deck.Remove(uCard);
                            break;
                        case BoardPos.p2Deck:
                            boardState.p2Deck.Remove(uCard);
                            break;
                        case BoardPos.p1Hand:
                            boardState.p1Hand.Remove(uCard);
                            break;
                        case BoardPos.p2Hand:
                            boardState.p2Hand.Remove(uCard);
                            break;
                        case BoardPos.p1Bench:
                            boardState.p1Bench.Remove(uCard);
                            break;
                        case BoardPos.p2Bench:
                            boardState.p2Bench.Remove(uCard);
                            break;
                        case BoardPos.p1Active:
                            if (boardState.p1Active == uCard)
                            {
                                boardState.p1Active = null;
                            }

                            break;
                        case BoardPos.p2Active:
                        {
                            if (boardState.p2Active == uCard)
                            {
                                boardState.p2Active = null;
                            }
                        }
                            break;
                        case BoardPos.p1Prize:
                            boardState.p1Prize.Remove(uCard);
                            break;
                        case BoardPos.p2Prize:
                            boardState.p2Prize.Remove(uCard);
                            break;
                        case BoardPos.p1Discard:
                            boardState.p1Discard.Remove(uCard);
                            break;
                        case BoardPos.p2Discard:
                            boardState.p2Discard.Remove(uCard);
                            break;
                        case BoardPos.p1LostZone:
                            boardState.p1LostZone.Remove(uCard);
                            break;
                        case BoardPos.p2LostZone:
                            boardState.p2LostZone.Remove(uCard);
                            break;
                        case BoardPos.stadium:
                        {
                            if (boardState.stadium == uCard)
                            {
                                boardState.stadium = null;
                            }
                        }
                            break;
                        // For these positions the method returns before RemoveAt, so any
                        // placeholder registered there stays in undefinedCards.
                        default:
                        case BoardPos.UNKNOWN:
                        case BoardPos.board:
                            return;
                    }

                    // The list entry is removed only after the board removal, so the board
                    // collection and the placeholder list shrink together.
                    undefinedCards[unPrev].RemoveAt(0);
                }
                // else already processed this undefined card
            }
         }

        /// <summary>
        /// Maps the result's status onto matchState. Choose, Revise and BadAction also clear
        /// opSelectionID. An unrecognised status throws before the message index, operation ID or
        /// history are touched.
        /// </summary>
        internal void UpdateWithResults(MatchOperationResult result)
        {
            switch (result.operationStatus)
            {
                case OperationStatus.Success:
                    matchState = MatchState.Idle;
                    break;
                case OperationStatus.Choose:
                    opSelectionID = "";
                    matchState = MatchState.Processing;
                    break;
                case OperationStatus.ChooseDefinition:
                    matchState = MatchState.WaitForInput;
                    
                    break;
                case OperationStatus.Revise:
                    opSelectionID = "";
                    matchState = MatchState.Idle;
                    break;
                case OperationStatus.Waiting:
                    
                    matchState = MatchState.Idle;
                    break;
                case OperationStatus.BadAction:
                    opSelectionID = "";
                    matchState = MatchState.Idle;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(result.operationStatus), "Unhandled OperationStatus: " + result.operationStatus);
            }
 
            // An equal index is accepted, so repeated messages at the same index pass. A lower
            // index is reported as a critical error and the index is left alone, but the result is
            // still recorded below. For example, with current 7 and result 5, the index stays 7
            // while currentOperationId changes and the result is queued.
            if (result.messageIndex >= currentMessageIndex)
            {
                currentMessageIndex = result.messageIndex;
                RainierServiceLogger.Log($"{nameof(MatchInfo)}.{nameof(UpdateWithResults)}: Updated {nameof(currentMessageIndex)} to {currentMessageIndex} in response to {nameof(MatchOperationResult)} with operationID {result.operationID}", RainierServiceLogger.LogLevel.Trace);
                RainierServiceLogger.Flush();
            }
            else
            {
                CriticalErrorLogger.LogCriticalError($"MatchOperationResult {nameof(result.messageIndex)} {result.messageIndex} is not greater than {nameof(currentMessageIndex)} {currentMessageIndex}");
            }

            // The operation ID and status are overwritten even when the message index was rejected
            // above.
            currentOperationId = result.operationID;
            currentOperationStatus = result.operationStatus;
            // Stored so that PrintMatchLog can replay the full sequence later.
            allOperations.Enqueue(result);
        }

        /// <summary>
        /// Applies a server result under the matchEntities lock. Entities go first, because the
        /// rebuilt operation and state information, and everything after the timers, read the
        /// updated board.
        /// </summary>
        internal void UpdateMatchInfo(MatchOperationResult matchOperationResult)
        {
            lock (matchEntities)
            {
                UpdateMatchEntities(matchOperationResult.updatedEntities);
                testMatchOperation = new MatchOperation(boardState, null, null, null, null);
                stateInformation = new StateInformation(testMatchOperation);
                // Copied straight from the result every time, so a later result can set it back to
                // false.
                matchStarted = matchOperationResult.matchStarted;

                UpdatePlayerInfoTimers(
                    matchOperationResult.p1TimeIsActive,
                    matchOperationResult.p1MatchTimeRemaining,
                    matchOperationResult.p1MatchEndTime,
                    matchOperationResult.p1OperationTimeRemaining,
	                matchOperationResult.p1OperationEndTime,
                    matchOperationResult.p2TimeIsActive,
                    matchOperationResult.p2MatchTimeRemaining,
                    matchOperationResult.p2MatchEndTime,
                    matchOperationResult.p2OperationTimeRemaining,
                    matchOperationResult.p2OperationEndTime);

                // Turn, blockers and derived flags are computed only once both player entities
                // exist. Until then they keep their previous values.
                if (boardState.player1 != null && boardState.player2 != null)
                {
                    SetPlayerTurn();

                    // Cached effects are cleared before the blocker list is generated, so the list
                    // reflects the current state and not effects applied earlier.
                    boardState.ClearCachedEffects();
                    boardState.GenerateEffectBlockerList(stateInformation);
                    // Ability blocks sent by the server are applied after the locally generated
                    // effect blockers.
                    boardState.SetAbilityBlockers(matchOperationResult.abilityBlockList);

                    myPlayerInfo.Update();
                    opPlayerInfo.Update();
                    // Refreshes card info for this match now that entities, turn and blockers are
                    // current. The two permission flags below read that state.
                    CardInfo.UpdateAll(matchID);
                    canEndTurn = MatchUserOperations.CanEndTurn(this);
                    canRetreat = MatchUserOperations.CanRetreat(this);
                }

                // Runs at the end of each full update, after all logging for it has happened.
                RainierServiceLogger.Clear();
            }
        }

        /// <summary>
        /// Assigns the p1/p2 values to the local and opponent PlayerInfo according to isPlayer1.
        /// Each remaining time is first checked against its end timestamp. matchFinishTime is now
        /// plus that many seconds; for example, a validated 300 s gives now + 300 s.
        /// </summary>
        private void UpdatePlayerInfoTimers(
            bool p1TimeIsActive,
            float p1MatchTimeRemaining,
            long p1MatchEndTime,
            float p1OperationTimeRemaining,
            long p1OperationEndTime,
            bool p2TimeIsActive,
            float p2MatchTimeRemaining,
            long p2MatchEndTime,
            float p2OperationTimeRemaining,
            long p2OperationEndTime)
        {
            // Read once, so both players' finish times share the same reference instant.
            var now = TimeProvider.source.DateTimeProvider.UtcNowTimeTraveled;

            if (isPlayer1)
            {
                myPlayerInfo.timeActive = p1TimeIsActive;
                myPlayerInfo.matchRemainingTime = GetValidatedDuration(p1MatchTimeRemaining, p1MatchEndTime, MAX_MATCH_TIME);
                myPlayerInfo.operationRemainingTime = GetValidatedDuration(p1OperationTimeRemaining, p1OperationEndTime, MAX_ACTION_WAIT_TIME);
                myPlayerInfo.matchFinishTime = now.AddSeconds(myPlayerInfo.matchRemainingTime);
                
                opPlayerInfo.timeActive = p2TimeIsActive;
                opPlayerInfo.matchRemainingTime = GetValidatedDuration(p2MatchTimeRemaining, p2MatchEndTime, MAX_MATCH_TIME);
                opPlayerInfo.operationRemainingTime = GetValidatedDuration(p2OperationTimeRemaining, p2OperationEndTime, MAX_ACTION_WAIT_TIME);
                opPlayerInfo.matchFinishTime = now.AddSeconds(opPlayerInfo.matchRemainingTime);
            }
            else
            {
                myPlayerInfo.timeActive = p2TimeIsActive;
                myPlayerInfo.matchRemainingTime = GetValidatedDuration(p2MatchTimeRemaining, p2MatchEndTime, MAX_MATCH_TIME);
                myPlayerInfo.operationRemainingTime = GetValidatedDuration(p2OperationTimeRemaining, p2OperationEndTime, MAX_ACTION_WAIT_TIME);
                myPlayerInfo.matchFinishTime = now.AddSeconds(myPlayerInfo.matchRemainingTime);
                
                opPlayerInfo.timeActive = p1TimeIsActive;
                opPlayerInfo.matchRemainingTime = GetValidatedDuration(p1MatchTimeRemaining, p1MatchEndTime, MAX_MATCH_TIME);
                opPlayerInfo.operationRemainingTime = GetValidatedDuration(p1OperationTimeRemaining, p1OperationEndTime, MAX_ACTION_WAIT_TIME);
                opPlayerInfo.matchFinishTime = now.AddSeconds(opPlayerInfo.matchRemainingTime);
            }
        }

        /// <summary>
        /// Applies timer values from catch-up data with the same seat mapping as a live update.
        /// </summary>
        public void SynchronizePlayerTimersWithCatchUpData(CatchUpData catchUpData)
        {
            UpdatePlayerInfoTimers(
                catchUpData.p1TimeIsActive,
                catchUpData.p1MatchTimeRemaining,
                catchUpData.p1MatchEndTime,
                catchUpData.p1OperationTimeRemaining,
                catchUpData.p1OperationEndTime,
                catchUpData.p2TimeIsActive,
                catchUpData.p2MatchTimeRemaining,
                catchUpData.p2MatchEndTime,
                catchUpData.p2OperationTimeRemaining,
                catchUpData.p2OperationEndTime);
        }

        /// <summary>
        /// Overwrites all three values without the forward-only check used for live messages, so
        /// catch-up can move currentMessageIndex backwards.
        /// </summary>
        public void SynchronizeCurrentOperationAndMessageIndexWithCatchUpData(CatchUpData catchUpData)
        {
            currentOperationId = catchUpData.operationId;
            currentOperationStatus = catchUpData.operationStatus;
            currentMessageIndex = catchUpData.messageIndex;
        }

        /// <summary>
        /// Uses the same status mapping as UpdateWithResults, but does not clear opSelectionID for
        /// Choose, Revise or BadAction.
        /// </summary>
        public void SynchronizeMatchStateWithCatchUpData(CatchUpData catchUpData)
        {
            switch (catchUpData.operationStatus)
            {
                case OperationStatus.BadAction:
                case OperationStatus.Success:
                case OperationStatus.Waiting:
                case OperationStatus.Revise:
                    matchState = MatchState.Idle;
                    break;
                case OperationStatus.Choose:
                    matchState = MatchState.Processing;
                    break;
                case OperationStatus.ChooseDefinition:
                    matchState = MatchState.WaitForInput;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(currentOperationStatus), "Unhandled OperationStatus: " + currentOperationStatus);
            }
        }

        /// <summary>
        /// Keeps the existing selection ID when the catch-up data carries no player selection.
        /// </summary>
        public void SynchronizeMySelectionIDWithCatchUpData(CatchUpData catchUpData)
        {
            if (catchUpData.playerSelectionInfo?.playerSelection != null)
            {
                mySelectionID = catchUpData.playerSelectionInfo.playerSelection.selectionID;
            }
        }

        /// <summary>
        /// Keeps the existing opponent selection ID when the catch-up data has no opponent
        /// selection info.
        /// </summary>
        public void SynchronizeOpSelectionIDWithCatchUpData(CatchUpData catchUpData)
        {
            if (catchUpData.opponentSelectionInfo != null)
            {
                opSelectionID = catchUpData.opponentSelectionInfo.selectionID;
            }
        }

        /// <summary>
        /// Applies the local player's selection data. Unlike the result path, it calls
        /// SetPlayerTurn without checking that both player entities exist, logs a lower index only
        /// at trace level, and generates ability blockers instead of effect blockers. It also
        /// leaves matchStarted and cached effects alone.
        /// </summary>
        public void UpdateMatchInfo(PlayerSelectionInfo playerSelectionInfo)
        {
            lock (matchEntities)
            {
                UpdateMatchEntities(playerSelectionInfo.cardEntities);
                testMatchOperation = new MatchOperation(boardState, null, null, null, null);
                stateInformation = new StateInformation(testMatchOperation);
                

                UpdatePlayerInfoTimers(
                    playerSelectionInfo.p1TimeIsActive,
                    playerSelectionInfo.p1MatchTimeRemaining,
                    playerSelectionInfo.p1MatchEndTime,
                    playerSelectionInfo.p1OperationTimeRemaining,
                    playerSelectionInfo.p1OperationEndTime,
                    playerSelectionInfo.p2TimeIsActive,
                    playerSelectionInfo.p2MatchTimeRemaining,
                    playerSelectionInfo.p2MatchEndTime,
                    playerSelectionInfo.p2OperationTimeRemaining,
                    playerSelectionInfo.p2OperationEndTime);
                

                // SetPlayerTurn writes to myPlayerInfo and opPlayerInfo, so this path expects both
                // to be set, as the internal constructor does.
                SetPlayerTurn();

                // As with results, an equal index is accepted and a lower one leaves
                // currentMessageIndex unchanged.
                if (playerSelectionInfo.messageIndex >= currentMessageIndex)
                {
                    currentMessageIndex = playerSelectionInfo.messageIndex;
                }
                else
                {
                    RainierServiceLogger.Log($"PlayerSelectionInfo messageIndex {playerSelectionInfo.messageIndex} is not greater than currentMessageIndex {currentMessageIndex}", RainierServiceLogger.LogLevel.Trace);
                }

                boardState.GenerateBlockAbilityList(stateInformation);
                // The false argument is the only difference from the card info refresh in the
                // result path.
                CardInfo.UpdateAll(matchID, false);
                canEndTurn = MatchUserOperations.CanEndTurn(this);
                canRetreat = MatchUserOperations.CanRetreat(this);
                RainierServiceLogger.Clear();
            }
        }

        /// <summary>
        /// Opponent selection data changes only timers and the message index. Entities, board and
        /// turn flags are left unchanged.
        /// </summary>
        internal void UpdateMatchInfo(OpponentSelectionInfo opSelectionInfo)
        {
            lock (matchEntities)
            {
                UpdatePlayerInfoTimers(
                    opSelectionInfo.p1TimeIsActive,
                    opSelectionInfo.p1MatchTimeRemaining,
                    opSelectionInfo.p1MatchEndTime,
                    opSelectionInfo.p1OperationTimeRemaining,
                    opSelectionInfo.p1OperationEndTime,
                    opSelectionInfo.p2TimeIsActive,
                    opSelectionInfo.p2MatchTimeRemaining,
                    opSelectionInfo.p2MatchEndTime,
                    opSelectionInfo.p2OperationTimeRemaining,
                    opSelectionInfo.p2OperationEndTime
                );
                if (opSelectionInfo.messageIndex >= currentMessageIndex)
                {
                    currentMessageIndex = opSelectionInfo.messageIndex;
                }
                else
                {
                    RainierServiceLogger.Log($"OpponentSelectionInfo messageIndex {opSelectionInfo.messageIndex} is not greater than currentMessageIndex {currentMessageIndex}", RainierServiceLogger.LogLevel.Trace);
                }
            }
        }
        
        /// <summary>
        /// Applies changed entities in order. A "PRIVATE" card moves one placeholder from its
        /// previousGamePos to its current position. Any other entity replaces the stored entry with
        /// the same ID. Cards then go through CardEntityUpdater, which reports placeholders to
        /// register and previous positions whose placeholders must go. Non-card entities are handed
        /// to the board as root entities.
        /// </summary>
        internal void UpdateMatchEntities(List<MatchEntity> modifiedEntities)
        {

            foreach (var entity in modifiedEntities)
            {
                // Placeholder updates carry no stable identity, so the oldest placeholder at the
                // old position is dropped and this one takes its place.
                if (entity.entityID == "PRIVATE" && entity is CardEntity unCard)
                {
                    RemoveUndefined(unCard.previousGamePos);
                    AddUndefined(unCard, true);
                    continue;
                }
                // Removing and then adding keeps one entry per entityID, with the updated entity
                // moved to the end of the list.
                var curEntity = matchEntities.FirstOrDefault(x => x.entityID == entity.entityID);
                if (curEntity != null)
                    matchEntities.Remove(curEntity);

                matchEntities.Add(entity);
                if (entity is CardEntity cardEntity)
                {
                    var cardEntityUpdater =
                        new CardEntityUpdater(boardState, cardEntity, isPlayer1, matchID, matchEntities);
                    CardEntityUpdateResult updateResult = cardEntityUpdater.UpdateCardEntity();
                    foreach (var cardEntityToAdd in updateResult.NewlyUndefinedCards)
                    {
                        // These placeholders are only registered in undefinedCards. With
                        // addToBoard false, no board collection is touched here.
                        AddUndefined(cardEntityToAdd, false);
                    }

                    foreach (var prevPos in updateResult.NewlyDefinedCardPreviousPositions)
                    {
                        // Each reported position gives up its oldest placeholder, because a real
                        // card revealed from there now stands in for it.
                        RemoveUndefined(prevPos);
                    }

                    continue;
                }

                // Entities other than cards are placed by the board itself, using their currentPos
                // and the local seat.
                boardState.SetRootEntities(entity, entity.currentPos, isPlayer1);
            }

            // The snapshot is taken after all entities are applied, so action lookups see the
            // complete updated set.
            SaveAllEntityList(boardState.AllEntityList());
            // Player entity IDs can be assigned only once both player entities exist on the board,
            // and only when seat info was set up by the internal constructor.
            if (myPlayerInfo != null && boardState.player2 != null && boardState.player1 != null)
            {
                myPlayerInfo.matchID = matchID;
                opPlayerInfo.matchID = matchID;

                if (isPlayer1)
                {
                    myPlayerInfo.entityID = boardState.player1.entityID;
                    opPlayerInfo.entityID = boardState.player2.entityID;
                }
                else
                {
                    myPlayerInfo.entityID = boardState.player2.entityID;
                    opPlayerInfo.entityID = boardState.player1.entityID;
                }
            }
        }

        /// <summary>
        /// Recomputes canEndTurn from the current state and returns it.
        /// </summary>
        public bool UpdateEndTurn()
        {
            canEndTurn = MatchUserOperations.CanEndTurn(this);
            return canEndTurn;
        }
        /// <summary>
        /// Recomputes canRetreat from the current state and returns it.
        /// </summary>
        public bool UpdateRetreat()
        {
            canRetreat = MatchUserOperations.CanRetreat(this);
            return canRetreat;
        }

        /// <summary>
        /// Builds a debug text made of a header (the raw isPlayer1Turn metadata, both players,
        /// round count) followed by the board's own print. Returns an empty string when there is no
        /// board entity, or when any step throws, after logging the stack trace.
        /// </summary>
        public string PrintBoard()
        {
            var currentBoard = boardState;
            if (currentBoard.boardEntity == null)
            {
                RainierServiceLogger.Log("Board Is Null?", RainierServiceLogger.LogLevel.Trace);
                return "";
            }

            try
            {
                var boardEntity = currentBoard.boardEntity;
                string boardString = "Board Print out\n\n" + "Current player is " +
                             boardEntity.GetMetaData<int>(MetaDataKey.isPlayer1Turn).ToString();
                boardString += "\nplayer 1: " + currentBoard.player1.userName + " EntityID:" +
                               currentBoard.player1.entityID + " AccountID:" + currentBoard.player1.ownerPlayerId;
                boardString += "\nplayer 2: " + currentBoard.player2.userName + " EntityID:" +
                               currentBoard.player2.entityID + " AccountID:" + currentBoard.player2.ownerPlayerId;
                boardString += "\nRound Count: " + GetRoundCount();
                boardString += "\n\n";
                boardString += currentBoard.PrintBoard();
                return boardString;
            }
            catch (Exception e)
            {
                RainierServiceLogger.Log("Failed to print board:\n" + e.StackTrace, RainierServiceLogger.LogLevel.Trace);
                return "";
            }
        }

        /// <summary>
        /// Refreshes card info and the two permission flags first, so the logged dump matches the
        /// current state, then logs the board between start and end markers.
        /// </summary>
        public void PrintGameDump()
        {
            RainierServiceLogger.Log($"//------GameDump for MatchID:{this.matchID}", RainierServiceLogger.LogLevel.Trace);
            CardInfo.UpdateAll(this.matchID, true);
            this.canEndTurn = MatchUserOperations.CanEndTurn(this);
            this.canRetreat = MatchUserOperations.CanRetreat(this);
            RainierServiceLogger.Log(PrintBoard(), RainierServiceLogger.LogLevel.Trace);
            RainierServiceLogger.Flush();
            RainierServiceLogger.Log($"//------EndGameDump", RainierServiceLogger.LogLevel.Trace);
        }


        /// <summary>
        /// Clears usable-card data held by CardInfo for this match.
        /// </summary>
        public void ClearUsableCards()
        {
            CardInfo.ClearAllUsableCardData(matchID);
        }

        /// <summary>
        /// Linear search under the update lock. Returns null for an unknown ID, and placeholders
        /// are never found because they are not stored here.
        /// </summary>
        public MatchEntity GetMatchEntity(string entityID)
        {
            lock (matchEntities)
            {
                return matchEntities.FirstOrDefault(x => x.entityID == entityID);
            }
        }

        /// <summary>
        /// Delegates to the board's own position lookup and takes no lock.
        /// </summary>
        public List<MatchEntity> GetMatchEntities(BoardPos boardPos)
        {
            return boardState.GetEntitiesByPos(boardPos);
        }

        /// <summary>
        /// Looks up an action by its GUID in the cached entity snapshot.
        /// </summary>
        public MatchAction GetAction(string actionGuid)
        {
            
            return GetActionByGUID(actionGuid);
        }

        /// <summary>
        /// Matches either the bracketed form "[name]" or the plain name, with ordinal comparison.
        /// Each entity's actions are checked first, then, for cards, its temporary actions. The
        /// first match wins. For example, "[Draw]" and "Draw" both find an action named Draw; an
        /// action with a null name matches "[]" or "".
        /// </summary>
        public MatchAction GetActionByName(string actionName)
        {
            lock (cachedAllEntityList)
            {
                foreach (var entity in cachedAllEntityList)
                {
                    foreach (var cachedAction in entity.GetAllActions())
                    {
                        if (actionName.Equals("[" + cachedAction.actionName + "]", StringComparison.Ordinal))
                            return cachedAction;

                        if (actionName.Equals(cachedAction.actionName ?? "", StringComparison.Ordinal))
                            return cachedAction;
                    }

                    if (entity is CardEntity ce)
                    {
                        foreach (var cachedAction in ce.GetTemporaryActions())
                        {
                            if (actionName.Equals("[" + cachedAction.actionName + "]", StringComparison.Ordinal))
                                return cachedAction;

                            if (actionName.Equals(cachedAction.actionName ?? "", StringComparison.Ordinal))
                                return cachedAction;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Same search as GetActionByName, except that TriggeredAction instances are skipped in
        /// both passes, so only actions a player can use directly are returned.
        /// </summary>
        public MatchAction GetUseActionByName(string actionName)
        {
            lock (cachedAllEntityList)
            {
                foreach (var entity in cachedAllEntityList)
                {
                    foreach (var cachedAction in entity.GetAllActions())
                    {
                        if (cachedAction is TriggeredAction)
                            continue;

                        if (actionName.Equals("[" + cachedAction.actionName + "]", StringComparison.Ordinal))
                            return cachedAction;

                        if (actionName.Equals(cachedAction.actionName ?? "", StringComparison.Ordinal))
                            return cachedAction;
                    }

                    if (entity is CardEntity ce)
                    {
                        foreach (var cachedAction in ce.GetTemporaryActions())
                        {
                            if (cachedAction is TriggeredAction)
                                continue;

                            if (actionName.Equals("[" + cachedAction.actionName + "]", StringComparison.Ordinal))
                                return cachedAction;

                            if (actionName.Equals(cachedAction.actionName ?? "", StringComparison.Ordinal))
                                return cachedAction;
                        }
                    }
                }
                return null;
            }
        }


        /// <summary>
        /// Copies the given list, so later changes to the board's list do not alter the cached
        /// snapshot until the next save.
        /// </summary>
        public void SaveAllEntityList(List<MatchEntity> entityList)
        {
            lock (cachedAllEntityList)
            {
                cachedAllEntityList = new List<MatchEntity>(entityList);
            }
        }

        /// <summary>
        /// Adds only CardEntity items, with no check for duplicate IDs, and drops one placeholder
        /// at each card's current position. Other entities are ignored, and the board collections
        /// other than placeholder removal are not touched.
        /// </summary>
        public void SetMatchEntitiesList(List<MatchEntity> entityList)
        {
            lock (matchEntities)
            {
                foreach (var entity in entityList)
                {
                    if (entity is CardEntity ce)
                    {
                        matchEntities.Add(ce);
                        RemoveUndefined(ce.currentGamePos);
                    }
                        
                }
            }
        }

        /// <summary>
        /// Returns the first action, including card temporary actions, whose actionGuid equals the
        /// argument ordinally, or null if none does.
        /// </summary>
        private MatchAction GetActionByGUID(string actionGuid)
        {
            lock (cachedAllEntityList)
            {
                foreach (var entity in cachedAllEntityList)
                {
                    foreach (var cachedAction in entity.GetAllActions())
                    {
                        if (cachedAction.actionGuid.Equals(actionGuid, StringComparison.Ordinal))
                            return cachedAction;
                    }

                    if (entity is CardEntity ce)
                    {
                        foreach (var cachedAction in ce.GetTemporaryActions())
                        {
                            if (cachedAction.actionGuid.Equals(actionGuid, StringComparison.Ordinal))
                                return cachedAction;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Compares the argument with each action's actionSourceID parsed as an int. A source ID
        /// that fails to parse gives 0, so asking for 0 also matches the first action with a
        /// non-numeric source ID. For example, "12" matches 12.
        /// </summary>
        public MatchAction GetActionByIntID(int actionID)
        {
            lock (cachedAllEntityList)
            {
                foreach (var entity in cachedAllEntityList)
                {
                    foreach (var cachedAction in entity.GetAllActions())
                    {
                        int.TryParse(cachedAction.actionSourceID, out int sourceIntID);
                        if (sourceIntID == actionID)
                            return cachedAction;
                    }

                    if (entity is CardEntity ce)
                    {
                        foreach (var cachedAction in ce.GetTemporaryActions())
                        {
                            int.TryParse(cachedAction.actionSourceID, out int sourceIntID);
                            if (sourceIntID == actionID)
                                return cachedAction;
                        }
                    }
                }
                return null;
            }
        }

        
        
        /// <summary>
        /// Reads the round from board metadata, or 0 when there is no board entity yet.
        /// </summary>
        public int GetRoundCount()
        {
            return boardState.boardEntity?.GetMetaData<int>(MetaDataKey.round) ?? 0;
        }
        /// <summary>
        /// Sets turn flags from the isPlayer1Turn metadata: 0 marks both players as on turn, 1
        /// means player 1, 2 means player 2. Any other combination falls to the last branch and
        /// gives the turn to the opponent. For example, the local player 2 seeing value 1 ends in
        /// that branch. Without a board entity, neither player is on turn.
        /// </summary>
        public void SetPlayerTurn()
        {
            if (boardState.boardEntity == null)
            {
                myPlayerInfo.isMyTurn = false;
                opPlayerInfo.isMyTurn = false;
            }
            else if (boardState.boardEntity.GetMetaData<int>(MetaDataKey.isPlayer1Turn) == 0)
            {
                myPlayerInfo.isMyTurn = true;
                opPlayerInfo.isMyTurn = true;
            }
            else if (boardState.boardEntity.GetMetaData<int>(MetaDataKey.isPlayer1Turn) == 1 && isPlayer1)
            {
                myPlayerInfo.isMyTurn = true;
                opPlayerInfo.isMyTurn = false;
            }
            else if (boardState.boardEntity.GetMetaData<int>(MetaDataKey.isPlayer1Turn) == 2 && !isPlayer1)
            {
                myPlayerInfo.isMyTurn = true;
                opPlayerInfo.isMyTurn = false;
            }
            else
            {
                myPlayerInfo.isMyTurn = false;
                opPlayerInfo.isMyTurn = true;
            }
        }

        /// <summary>
        /// Only the first EndGameModification is used. Without one nothing changes, so gameOver is
        /// never reset here.
        /// </summary>
        internal void CheckIfGameIsOver(MatchOperationResult obj)
        {
            var endGameModification = obj.actionModifications.Find(x => x is EndGameModification);
            if (endGameModification != null)
            {
                var egm = endGameModification as EndGameModification;
                winner = egm.winner;
                gameOver = true;
            }
        }

        /// <summary>
        /// Filters the result's modification list in place: entries whose IDs were already
        /// performed are removed, and the rest are recorded as performed. The loop runs backwards
        /// so removing an entry does not shift indices still to be visited. The returned list is
        /// the same object held by the result.
        /// </summary>
        public List<ActionModification> DeltasToPerform(MatchOperationResult matchOperationResult)
        {
            for (int i = matchOperationResult.actionModifications.Count - 1; i >= 0; i--)
            {
                var delta = matchOperationResult.actionModifications[i];
                if (performedDeltas.Contains(delta.actionModificationID))
                    matchOperationResult.actionModifications.Remove(delta);
                else
                {
                    performedDeltas.Add(delta.actionModificationID);
                }
            }

            return matchOperationResult.actionModifications;
        }

        /// <summary>
        /// Replaces only the board reference. Entities, placeholders and derived flags are left as
        /// they are.
        /// </summary>
        internal void SetMatchBoard(MatchBoard matchBoard)
        {
            boardState = matchBoard;
        }

        /// <summary>
        /// Full resync from a supplied board. It clears entities, placeholders and CardInfo,
        /// creates an empty board with the same features, adds a placeholder for each card of the
        /// source at its previous position, and resets selections and state to Idle/Revise. It then
        /// feeds the top-level entities through UpdateMatchEntities, which consumes placeholders as
        /// real cards arrive, and rebuilds all derived state.
        /// </summary>
        public void UpdateMatchBoard(MatchBoard mb)
        {
            matchEntities.Clear();
            undefinedCards.Clear();
            CardInfo.Clear();

            boardState = new MatchBoard(mb.featureSet);
            var existingEntities = mb.AllEntityList();
            foreach (var entity in existingEntities)
            {
                if (entity is CardEntity oldCard)
                {
                    // Uses the card's previousGamePos for all three positions and no board, so
                    // AddUndefined places it into the new boardState by that position.
                    var newCard = new CardEntity("PRIVATE", oldCard.previousGamePos, oldCard.previousGamePos,
                        oldCard.previousGamePos, null);
                    AddUndefined(newCard, true);
                }
            }

            mySelectionID = "";
            opSelectionID = "";
            matchState = MatchState.Idle;
            currentOperationStatus = OperationStatus.Revise;
            sendingMsg = false;

            existingEntities.RemoveAll(x => (x is CardEntity c && !string.IsNullOrEmpty(c.currentParentEntityID)));
            // currentParentEntityID is null if top of pile - no foreach child needed. Have to remove child of champ first 
            UpdateMatchEntities(existingEntities);

            testMatchOperation = new MatchOperation(boardState, null, null, null, null);
            stateInformation = new StateInformation(testMatchOperation);

            // myPlayerInfo is null when the instance came from the parameterless constructor. In
            // that case player updates are skipped.
            if (myPlayerInfo != null)
            {
                myPlayerInfo.Update();
                opPlayerInfo.Update();
            }

            SetPlayerTurn();
            CardInfo.UpdateAll(matchID);
            canEndTurn = MatchUserOperations.CanEndTurn(this);
            canRetreat = MatchUserOperations.CanRetreat(this);
            RainierServiceLogger.Clear();
        }

        /// <summary>
        /// Clears applied effects cached on each entity in the current snapshot, under the snapshot
        /// lock.
        /// </summary>
        public void ClearCachedEffects()
        {
            lock (cachedAllEntityList)
            {
                foreach (var entity in cachedAllEntityList)
                {
                    entity.cachedAppliedEffectList.Clear();
                }
            }
        }
        /// <summary>
        /// endTimeTicks is a DateTime tick value (100 ns units) compared with the time-traveled UTC
        /// clock. For example, an end 45 s ahead with maxTime 90 returns 45.0, while an end 100 s
        /// ahead with maxTime 90 falls back to the server-sent originalDuration.
        /// </summary>
        internal float GetValidatedDuration(float originalDuration, long endTimeTicks, int maxTime)
        {
            if (endTimeTicks == 0) // Don't use time calculation if endTimeTicks not included
                return originalDuration;

            var remainingTime = new TimeSpan(endTimeTicks - TimeProvider.source.DateTimeProvider.UtcNowTimeTraveled.Ticks).TotalSeconds;
            if (remainingTime <= 0)                 // Return originalDuration if server time is in future or invalid
                return originalDuration;

            if (remainingTime > maxTime) // Return originalDuration if time is out of range for operation
                return originalDuration;

            return (float)remainingTime;
        }
        /// <summary>
        /// Returns the live board. While PrintMatchLog is replaying, this is the temporary replay
        /// board.
        /// </summary>
        public MatchBoard GetBoardState()
        {
            return boardState;
        }

        /// <summary>
        /// Compares the entity's isPlayer1 with the local seat. The entity must be present in
        /// matchEntities, since GetMatchEntity returns null otherwise.
        /// </summary>
        public bool IsMyEntity(string entityID)
        {
            return GetMatchEntity(entityID).isPlayer1 == isPlayer1;
        }

        /// <summary>
        /// Works only when more than one operation has been recorded; otherwise it returns an empty
        /// string. The live state is stashed, all recorded results are replayed through
        /// UpdateMatchInfo on a fresh board so names and actions are looked up as they were at each
        /// point, the text is written, and the stashed state is then put back. The lock is held
        /// throughout.
        /// </summary>
        public string PrintMatchLog(bool verbose)
        {
            var sb = new StringBuilder();
            lock (matchEntities)
            {
                if (allOperations.Count > 1)
                {
                    var t1 = "\t";
                    var t2 = "\t\t";
                    var t3 = "\t\t\t";
                    var t4 = "\t\t\t\t";

                    var player1Key = boardState.player1.ownerPlayerId;
                    var player2Key = boardState.player2.ownerPlayerId;


                    sb.AppendLine($"MatchInfo");
                    sb.AppendLine($"{t1}MatchID: {matchID}");
                    sb.AppendLine($"{t1}PlayerA: {player1Key} ({boardState.player1.userName})");
                    sb.AppendLine($"{t1}PlayerB: {player2Key} ({boardState.player2.userName})");
                    var startingPlayingID = 0;
                    // The starting player is derived from parity. If isPlayer1Turn and round are
                    // both odd or both even, the starting player is PlayerB, otherwise PlayerA.
                    // For example, turn value 1 with round 3 gives PlayerB, and turn value 1 with
                    // round 2 gives PlayerA.
                    if ((boardState.boardEntity.GetMetaData<int>(MetaDataKey.isPlayer1Turn) % 2) ==
                        (boardState.boardEntity.GetMetaData<int>(MetaDataKey.round) % 2))
                        startingPlayingID = 2;
                    else
                        startingPlayingID = 1;

                    sb.AppendLine($"{t1}StartingPlayer: {(startingPlayingID == 1 ? "PlayerA" : "PlayerB")}");
                    sb.AppendLine($"{t1}Turns:");
                    // Starts at -2 so that it differs from printTurn's initial -1, which forces
                    // the first turn header to print.
                    var currentOpID = -2;
                    printTurn = -1;
                    var currentOp = "";
                    var currentAction = "";

                    //---------------------------------------------------------
                    //Setup data for Logging Operations
                    //---------------------------------------------------------
                    CardInfo.PrepForMatchLogs();

                    // The live entity list is copied and then emptied, so the replay starts with
                    // no entities and the copy is reinstated afterwards.
                    var _matchEntities = new List<MatchEntity>(matchEntities);
                    matchEntities.Clear();
                    
                    // Shallow copy: the snapshot keeps the original per-position lists, while
                    // replay works on a new, empty dictionary.
                    var _undefinedCards = new Dictionary<BoardPos, List<CardEntity>>(undefinedCards);
                    undefinedCards = new Dictionary<BoardPos, List<CardEntity>>();

                    var _cachedAllEntityList = cachedAllEntityList;
                    var _testMatchOperation = testMatchOperation;
                    var _stateInformation = stateInformation;
                    var _matchStarted = matchStarted;
                    var _canEndTurn = canEndTurn;
                    var _canRetreat = canRetreat;
                    var _myPlayerInfo = myPlayerInfo;
                    var _opPlayerInfo = opPlayerInfo;
                    // Fresh PlayerInfo objects with the same details and seat, so replayed timers
                    // and turn flags do not touch the live ones.
                    myPlayerInfo = new PlayerInfo(_myPlayerInfo.details) { isPlayer1 = _myPlayerInfo.isPlayer1 };
                    opPlayerInfo = new PlayerInfo(_opPlayerInfo.details) { isPlayer1 = _opPlayerInfo.isPlayer1 };

                    savedBoardState = boardState;
                    // The replay board gets deck placeholders sized from the player details,
                    // passing player 1's deck size first whichever seat is local.
                    CreateNewBoardState(boardState.featureSet, (isPlayer1 ? myPlayerInfo : opPlayerInfo).details.deckSize, (isPlayer1 ? opPlayerInfo : myPlayerInfo).details.deckSize);

                    // Enumerating a ConcurrentQueue walks a snapshot of its contents, so results
                    // queued during the replay are not included.
                    foreach (var operationResult in allOperations)
                    {
                        UpdateMatchInfo(operationResult);
                        
                        // A new operation header is written only when the operation ID changes.
                        // Consecutive results with the same ID add their actions under the
                        // existing header.
                        if (operationResult.operationID != currentOp)
                        {
                            // A turn header is written only when printTurn has moved since the
                            // last header. PrintMatchOperationResult advances printTurn while
                            // printing earlier results.
                            if (currentOpID != printTurn)
                            {
                                currentOpID = printTurn;

                                sb.AppendLine($"{t2}TurnNumber: {printTurn}");
                                // Operations before the first turn change are labelled as the
                                // starting coin flip.
                                if (printTurn == -1)
                                {
                                    sb.AppendLine($"{t2}PlayerTurn: StartingCoinFlip");
                                }
                                else
                                {
                                    sb.AppendLine($"{t2}PlayerTurn: {operationResult.playerOperation.accountID}");
                                }
                                sb.AppendLine($"{t2}Operations:");
                            }

                            currentOp = operationResult.operationID;
                            //Points to the beginning of the log entry
                            sb.AppendLine($"{t3}OperationNumber: {operationResult.operationNumber}");

                            // The initiator is PlayerA or PlayerB by owner account ID. Any other
                            // account ID is labelled Server.
                            if (operationResult.playerOperation.accountID == player1Key)
                                sb.AppendLine($"{t4}InitiatingPlayer: PlayerA");
                            else if (operationResult.playerOperation.accountID == player2Key)
                                sb.AppendLine($"{t4}InitiatingPlayer: PlayerB");
                            else
                                sb.AppendLine($"{t4}InitiatingPlayer: Server");

                            if(verbose)
                                sb.AppendLine($"{t4}OperationID: {operationResult.operationID}");

                            sb.AppendLine($"{t4}OperationType: {operationResult.playerOperation.operationType}");
                            var cardInfo = CardInfo.Get(operationResult.playerOperation.originEntityID);
                            if (cardInfo != null)
                            {
                                sb.AppendLine($"{t4}OperationCardName: {cardInfo.cardName} ({cardInfo.cardSourceID})");
                                if(verbose)
                                    sb.AppendLine($"{t4}OperationCardID: {cardInfo.entityID}");
                            }

                            // Resolved against the replayed entity snapshot, so the name reflects
                            // the state at this point in the history.
                            if (GetAction(operationResult.playerOperation.actionGuid) != null)
                                sb.AppendLine($"{t4}OperationActionName: {GetAction(operationResult.playerOperation.actionGuid).actionName}");
                            sb.AppendLine($"{t4}Actions:");
                        }


                        // Passes the last process ID of the previous result, so an action that
                        // spans several results does not repeat its header.
                        sb.AppendLine(PrintMatchOperationResult(operationResult, currentAction, verbose));
                        currentAction = operationResult.actionModifications.Count > 0
                            ? operationResult.actionModifications.Last().actionProcessID
                            : "";

                    }
                    

                    // Pairs with PrepForMatchLogs above.
                    CardInfo.Restore();

                    //Restore Previous Game State
                    boardState = savedBoardState;
                    // Cleared again so that savedBoardState is non-null only during the replay.
                    savedBoardState = null;
                    matchEntities = _matchEntities;
                    undefinedCards = _undefinedCards;
                    cachedAllEntityList = _cachedAllEntityList;
                    testMatchOperation = _testMatchOperation;
                    stateInformation = _stateInformation;
                    matchStarted = _matchStarted;
                    canEndTurn = _canEndTurn;
                    canRetreat = _canRetreat;
                    myPlayerInfo = _myPlayerInfo;
                    opPlayerInfo = _opPlayerInfo;
                    
                    
                }
                

            }
            return sb.ToString();
        }

        /// <summary>
        /// Prints each non-null modification. A new action header is written whenever
        /// actionProcessID differs from the previous one, and printAction restarts at 0 under each
        /// header. processID is a local copy, so the caller tracks the last process ID itself.
        /// </summary>
        private string PrintMatchOperationResult(MatchOperationResult mor, string processID, bool verbose)
        {
            var t7 = "\t\t\t\t\t";
            var t8 = "\n\t\t\t\t\t\t";
            var sb = new StringBuilder();

            for (int i = 0; i < mor.actionModifications.Count; i++)
            {
                var am = mor.actionModifications[i];
                if (am != null)
                {
                    if (am.actionProcessID != processID)
                    {
                        processID = am.actionProcessID;
                        if (GetAction(processID) != null)
                            sb.AppendLine(t7 + $"ActionName: " + GetAction(processID).actionName);
                        var cardInfo = CardInfo.Get(am.actionOriginEntityID);
                        if (cardInfo != null)
                        {
                            sb.AppendLine(t7 + $"ActionCardName: " + cardInfo.cardName + " (" + cardInfo.cardSourceID + ")");
                            if(verbose)
                                sb.AppendLine(t7 + $"ActionCardID: {cardInfo.entityID}");
                        }
                        if(verbose)
                            sb.AppendLine(t7 + $"ActionProcessID: {processID}");
                        sb.AppendLine(t7 + $"ActionModifications:");
                        printAction = 0;
                    }

                    sb.AppendLine("\t\t\t\t\t-ActionModification " + printAction + "-");
                    // The modification's multi-line print is trimmed and each inner line break is
                    // re-indented one level deeper than the header.
                    sb.AppendLine("\t\t\t\t\t\t" + am.Print(boardState, verbose).Trim().Replace("\n", t8));
                    
                    if (am is SetMetaDataModification metaDataDelta)
                    {
                        var foundDelta = metaDataDelta.setMetaDataDeltas.Find(turn => turn.metaDataKey == MetaDataKey.isPlayer1Turn);
                        // Only a positive isPlayer1Turn value counts as a turn change. A value of
                        // 0, which SetPlayerTurn treats as both players' turn, does not advance
                        // printTurn.
                        if (foundDelta != null && (long) foundDelta.value > 0)
                        {
                            printTurn++;
                        }
                    }

                    printAction++;
                }
            }
            return sb.ToString();
        }
        
        /// <summary>
        /// Yields the local player's info first, then the opponent's, skipping either one that is
        /// null.
        /// </summary>
        public IEnumerable<IPlayerInfo> GetAllPlayerInfos()
        {
            if (myPlayerInfo != null)
                yield return myPlayerInfo;
            if (opPlayerInfo != null)
                yield return opPlayerInfo;
        }
    }
}
