// Stand-in for the card game's rules engine (MatchLogic): operations, their results and the deltas they carry.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace MatchLogic
{
    public class DateBasedVersion
    {
        public static readonly DateBasedVersion DefaultVersion = new DateBasedVersion();
    }

    public class SaveBoardStateData
    {
    }

    // The plain rules read nothing of the state an engine method is asked in.
    public class StateInformation
    {
        public StateInformation(MatchOperation operation, MatchEventType? triggerEvent = null, MatchAction currentAction = null)
        {
        }
    }

    public class PlayerOperation
    {
        public string operationID = Guid.NewGuid().ToString();
        public OperationType operationType;
        public string matchID;
        public string originEntityID;
        public string actionGuid;
        public string targetID;
        public BoardPos targetPos;
        public string accountID;

        public PlayerOperation()
        {
        }

        public PlayerOperation(OperationType operationType, string matchID, string originEntityID, string actionGuid = "", string targetID = "",
            BoardPos targetPos = BoardPos.UNKNOWN, string accountID = null)
        {
            this.operationType = operationType;
            this.matchID = matchID;
            this.originEntityID = originEntityID;
            this.actionGuid = actionGuid;
            this.targetID = targetID;
            this.targetPos = targetPos;
            this.accountID = accountID;
        }

        public string Metadata() => JsonConvert.SerializeObject(this);

        public string Print()
        {
            return $"PlayerOperation {operationID} {operationType} by {accountID} in match {matchID}\n"
                + $"origin:{originEntityID} action:{actionGuid} target:{targetID} targetPos:{targetPos}";
        }

        // A string.Format pattern: {0} is the card the operation starts from, {1} its target.
        public string PrintBreadcrumb()
        {
            switch (operationType)
            {
                case OperationType.USE_ACTION: return "Use {0}";
                case OperationType.PLACE_CARD: return "Place {0} at " + targetPos;
                case OperationType.ATTACH_CARD: return "Attach {0} to {1}";
                case OperationType.EVOLVE_CARD: return "Evolve {1} into {0}";
                case OperationType.RETREAT: return "Retreat {0}";
                default: return operationType.ToString();
            }
        }
    }

    public class MatchOperation
    {
        public string operationID = Guid.NewGuid().ToString();
        public string matchID;
        public int operationNumber;
        public MatchBoard workingBoard;
        public OperationStatus status = OperationStatus.Waiting;
        public PlayerOperation playerOperation;
        public int lastSentDeltaIndex;
        public List<ActionModification> actionModifications = new List<ActionModification>();
        internal PlayerSelection pendingSelection;
        internal PlayerSelection selectionAnswer;
        internal bool selectionComplete;
        internal MatchAction currentAction;
        internal int messageCount;
        internal int prizeCount;

        // The start of a match: both players' decks (card ids) on a new board. handCap is the number of prize cards
        // each player sets aside (OfflineAdapter passes its prize count); the stand-in keeps no match clocks.
        public MatchOperation(string matchID, GameMode gameMode, GameplayType gameplayType,
            string p1ID, string p1Name, string[] p1Deck, float p1MatchTime, bool p1UseMatchTimer, bool p1UseOperationTimer, bool p1UseAutoSelect,
            string p2ID, string p2Name, string[] p2Deck, float p2MatchTime, bool p2UseMatchTimer, bool p2UseOperationTimer, bool p2UseAutoSelect,
            DateBasedVersion version, MatchMode matchMode, int handCap, bool canUseDebug, Dictionary<string, bool> featureFlags)
        {
            this.matchID = matchID;
            prizeCount = handCap;
            playerOperation = new PlayerOperation(OperationType.NULL, matchID, "", accountID: "SERVER");
            workingBoard = new MatchBoard(featureFlags) { matchID = matchID, boardEntity = new BoardEntity(gameMode, canUseDebug) };
            workingBoard.SetBoardMatchMode(matchMode);
            workingBoard.player1 = new PlayerEntity { ownerPlayerId = p1ID, userName = p1Name, isPlayer1 = true };
            workingBoard.player2 = new PlayerEntity { ownerPlayerId = p2ID, userName = p2Name, isPlayer1 = false };
            workingBoard.p1Deck = p1Deck.Select(id => new CardEntity(id, BoardPos.p1Deck, BoardPos.UNKNOWN, BoardPos.p1Deck, workingBoard)).ToList();
            workingBoard.p2Deck = p2Deck.Select(id => new CardEntity(id, BoardPos.p2Deck, BoardPos.UNKNOWN, BoardPos.p2Deck, workingBoard)).ToList();
        }

        // The next operation of a match, played on a copy of the previous operation's board.
        public MatchOperation(PlayerOperation playerOperation, MatchOperation previousOperation)
        {
            this.playerOperation = playerOperation;
            matchID = previousOperation.matchID;
            operationNumber = previousOperation.operationNumber + 1;
            messageCount = previousOperation.messageCount;
            workingBoard = previousOperation.workingBoard.CopyMatchBoard();
        }

        public MatchOperation(MatchBoard board, bool complete) : this(board, null, null, null, null)
        {
            status = complete ? OperationStatus.Complete : OperationStatus.Waiting;
        }

        // An operation on an existing board, e.g. to test player operations against it.
        public MatchOperation(MatchBoard board, PlayerOperation playerOperation, PlayerSelection pendingSelection,
            List<ActionModification> actionModifications, string operationID)
        {
            workingBoard = board;
            matchID = board?.matchID;
            this.playerOperation = playerOperation;
            this.pendingSelection = pendingSelection;
            this.actionModifications = actionModifications ?? new List<ActionModification>();
            this.operationID = operationID ?? this.operationID;
            status = pendingSelection != null ? OperationStatus.HasUpdates : OperationStatus.Complete;
        }

        public void QueuePlayerOperation()
        {
            if (playerOperation.operationType == OperationType.NULL)
            {
                return;
            }
            var error = MatchRules.Validate(workingBoard, playerOperation);
            if (error != null)
            {
                RainierServiceLogger.Log($"Operation {playerOperation.operationType} refused: {error}", RainierServiceLogger.LogLevel.Warning);
            }
            status = error == null ? OperationStatus.Waiting : OperationStatus.Error;
        }

        // Plays the operation until it is complete or waits for a selection.
        public void Handle()
        {
            if (status == OperationStatus.Error || status == OperationStatus.Complete)
            {
                return;
            }
            if (pendingSelection != null)
            {
                if (!selectionComplete || !pendingSelection.Accepts(selectionAnswer))
                {
                    selectionComplete = false;
                    status = OperationStatus.HasUpdates;
                    return;
                }
                var answer = selectionAnswer;
                pendingSelection = selectionAnswer = null;
                selectionComplete = false;
                MatchRules.ApplySelection(this, answer);
            }
            else if (playerOperation.operationType == OperationType.NULL)
            {
                MatchRules.Deal(this);
            }
            else
            {
                MatchRules.Perform(this);
            }
            MatchRules.ContinueSetup(this);
            status = pendingSelection != null ? OperationStatus.HasUpdates : OperationStatus.Complete;
        }

        // The board was replaced: nothing is pending any more.
        public void OverrideBoard(MatchBoard board)
        {
            workingBoard = board;
            pendingSelection = selectionAnswer = null;
            status = OperationStatus.Complete;
        }

        public PlayerSelection GetPreviousSelection() => pendingSelection;

        public MatchAction GetCurrentAction() => currentAction;

        public void UpdateSelection(PlayerSelection selection)
        {
            if (pendingSelection != null && selection?.selectionID == pendingSelection.selectionID)
            {
                selectionAnswer = selection;
            }
        }

        public void UpdateSelectionAndMarkComplete(PlayerSelection selection)
        {
            UpdateSelection(selection);
            if (selectionAnswer != null)
            {
                selectionComplete = true;
                status = OperationStatus.Waiting;
            }
        }

        public bool IsAsOftenAsYouLikeToggledOnForParentAction() => currentAction?.asOftenAsYouLike == true;

        // An update that would end the game interrupts an action used as often as one likes.
        public bool HasAsOftenAsYouLikeInterrupt(StateInformation state, List<ActionModification> modifications)
        {
            return modifications.Exists(modification => modification is EndGameModification);
        }

        public void SetPlayerOperation(PlayerOperation operation)
        {
            playerOperation = operation;
        }

        public bool CanPerformOperation() => playerOperation != null && MatchRules.Validate(workingBoard, playerOperation) == null;

        // Performs the operation on this operation's board (callers keep a copy to restore) and tells whether the
        // acting player has not lost (unless allowLoss) and, with checkEndTurn, still has the turn.
        public bool CanPerformOperationWithoutLosing(bool allowLoss, bool checkEndTurn)
        {
            if (!CanPerformOperation())
            {
                return false;
            }
            var isPlayer1 = workingBoard.player1?.ownerPlayerId == playerOperation.accountID;
            var turn = workingBoard.boardEntity.GetMetaData<int>(MetaDataKey.isPlayer1Turn);
            status = OperationStatus.Waiting;
            Handle();
            var lost = workingBoard.isGameOver && !workingBoard.IsPlayerWinner(isPlayer1);
            var turnEnded = workingBoard.isGameOver || workingBoard.boardEntity.GetMetaData<int>(MetaDataKey.isPlayer1Turn) != turn;
            return (allowLoss || !lost) && !(checkEndTurn && turnEnded);
        }

        public MatchOperation CopyOperation()
        {
            return new MatchOperation(workingBoard.CopyMatchBoard(), playerOperation, pendingSelection?.CopySelection(), new List<ActionModification>(actionModifications), operationID)
            {
                matchID = matchID,
                operationNumber = operationNumber,
                status = status,
                lastSentDeltaIndex = lastSentDeltaIndex,
                selectionAnswer = selectionAnswer?.CopySelection(),
                selectionComplete = selectionComplete,
                currentAction = currentAction,
                messageCount = messageCount,
                prizeCount = prizeCount,
            };
        }

        // Each message built from the match for the client takes the next index.
        internal int NextMessageIndex() => ++messageCount;

        internal void Record(ActionModification modification) => actionModifications.Add(modification);

        // The status the client's MatchInfo expects for this operation, as seen by one player.
        internal OperationStatus ClientStatus(bool forPlayer1)
        {
            if (status == OperationStatus.HasUpdates)
            {
                return pendingSelection?.ForPlayer1() == forPlayer1 ? OperationStatus.ChooseDefinition : OperationStatus.Choose;
            }
            if (workingBoard.isGameOver)
            {
                return OperationStatus.Success;
            }
            return MatchRules.IsOnTurn(workingBoard, forPlayer1) ? OperationStatus.ChooseDefinition : OperationStatus.Waiting;
        }
    }

    public class MatchOperationResult : MatchTimerInfo
    {
        public string operationID;
        public int operationNumber;
        public int messageIndex;
        public OperationStatus operationStatus;
        public bool matchStarted;
        public PlayerOperation playerOperation;
        public List<MatchEntity> updatedEntities = new List<MatchEntity>();
        public List<ActionModification> actionModifications = new List<ActionModification>();
        public List<string> abilityBlockList = new List<string>();

        public MatchOperationResult()
        {
        }

        // The deltas of the operation from deltaIndex on, for player 1 when sendBoard, else for player 2.
        // An input update previews a selection: it changes no entity.
        public MatchOperationResult(MatchOperation operation, int deltaIndex, bool sendBoard, bool isInputUpdate, IMatchOperationResultEntityProvider entityProvider)
        {
            var board = operation.workingBoard;
            operationID = operation.operationID;
            operationNumber = operation.operationNumber;
            playerOperation = operation.playerOperation;
            actionModifications = operation.actionModifications.Skip(deltaIndex).ToList();
            if (!isInputUpdate)
            {
                updatedEntities = entityProvider.GetUpdatedEntities(board, actionModifications, sendBoard);
            }
            abilityBlockList = new List<string>(board.abilityBlockList);
            matchStarted = board.boardEntity.GetMetaData<int>(MetaDataKey.round) > 0;
            operationStatus = operation.ClientStatus(sendBoard);
            messageIndex = operation.NextMessageIndex();
        }

        public string Print()
        {
            return $"MatchOperationResult #{messageIndex} operation {operationID} ({operationNumber}) {operationStatus}: "
                + $"{updatedEntities.Count} entities, {actionModifications.Count} deltas\n"
                + string.Join("\n", actionModifications.Where(modification => modification != null).Select(modification => modification.description));
        }
    }

    public interface IMatchOperationResultEntityProvider
    {
        List<MatchEntity> GetUpdatedEntities(MatchBoard board, IEnumerable<ActionModification> modifications, bool forPlayer1);
    }

    public class MatchOperationResultEntityProviderFactory
    {
        private readonly bool useFilteredSerializedEntityProvider;

        public MatchOperationResultEntityProviderFactory(bool useFilteredSerializedEntityProvider)
        {
            this.useFilteredSerializedEntityProvider = useFilteredSerializedEntityProvider;
        }

        public IMatchOperationResultEntityProvider CreateMatchOperationResultEntityProvider()
        {
            return new MatchOperationResultEntityProvider(useFilteredSerializedEntityProvider);
        }
    }

    // The entities the deltas touched. Filtered: a card the player may not see goes as a hidden card holding only
    // its move; unfiltered, the client's board hides it on arrival.
    public class MatchOperationResultEntityProvider : IMatchOperationResultEntityProvider
    {
        private readonly bool filtered;

        public MatchOperationResultEntityProvider(bool filtered)
        {
            this.filtered = filtered;
        }

        public List<MatchEntity> GetUpdatedEntities(MatchBoard board, IEnumerable<ActionModification> modifications, bool forPlayer1)
        {
            var ids = modifications.Where(modification => modification != null).SelectMany(modification => modification.entityIDs).Distinct();
            var entities = ids.Select(board.GetEntityByID).Where(entity => entity != null).OrderBy(entity => entity is CardEntity ? 1 : 0).ToList();
            return entities.Select(entity => filtered && entity is CardEntity card && MatchBoard.IsHiddenFrom(card.currentPos, forPlayer1)
                ? new CardEntity(CardEntity.Hidden, card.currentPos, card.previousPos, card.currentPos, board)
                : entity).ToList();
        }
    }

    public class ActionModification
    {
        public string actionModificationID = Guid.NewGuid().ToString();
        // The action being resolved (its GUID), else the operation.
        public string actionProcessID;
        public string actionOriginEntityID;
        public string description;
        // The entities (top of their pile) the delta changed.
        public List<string> entityIDs = new List<string>();

        public ActionModification()
        {
        }

        public ActionModification(MatchOperation operation, string description, IEnumerable<MatchEntity> entities)
        {
            var action = operation.playerOperation?.actionGuid;
            actionProcessID = string.IsNullOrEmpty(action) ? operation.operationID : action;
            actionOriginEntityID = operation.playerOperation?.originEntityID;
            this.description = description;
            entityIDs = entities.Select(entity => entity.entityID).ToList();
        }

        public virtual string Print(MatchBoard board, bool verbose)
        {
            return verbose ? $"{description}\n{string.Join("\n", entityIDs.Select(id => board?.GetEntityByID(id)?.ToLogString() ?? id))}" : description;
        }
    }

    public class EndGameModification : ActionModification
    {
        // 1 or 2.
        public int winner;

        public EndGameModification()
        {
        }

        public EndGameModification(MatchOperation operation, int winner, string reason)
            : base(operation, $"Player {winner} wins: {reason}", new MatchEntity[0])
        {
            this.winner = winner;
        }
    }

    public class MetaDataDelta
    {
        public MetaDataKey metaDataKey;
        // Whole numbers are longs.
        public object value;
    }

    public class SetMetaDataModification : ActionModification
    {
        public List<MetaDataDelta> setMetaDataDeltas = new List<MetaDataDelta>();

        public SetMetaDataModification()
        {
        }

        public SetMetaDataModification(MatchOperation operation, MatchEntity entity, MetaDataKey key, object value)
            : base(operation, $"{key} of {entity.ToLogString()} = {value}", new[] { entity })
        {
            setMetaDataDeltas.Add(new MetaDataDelta { metaDataKey = key, value = value is int number ? (long)number : value });
        }
    }

    // What an attack would do to its target, worked out on the operation's board.
    public class ActionOutcome
    {
        public string originEntityID;
        public string targetEntityID;
        public int damage;
        public bool knocksOut;
        private readonly MatchOperation operation;
        private readonly MatchAction action;
        private readonly bool selfMeetsEnergyReq;

        public ActionOutcome(string originEntityID, string targetEntityID, MatchOperation operation)
            : this(originEntityID, targetEntityID, operation, null, null, true)
        {
        }

        public ActionOutcome(string originEntityID, string targetEntityID, MatchOperation operation, MatchAction originAction, MatchAction copiedAction, bool selfMeetsEnergyReq)
        {
            this.originEntityID = originEntityID;
            this.targetEntityID = targetEntityID;
            this.operation = operation;
            action = copiedAction ?? originAction;
            this.selfMeetsEnergyReq = selfMeetsEnergyReq;
        }

        public List<ActionOutcome> GetActionOutcome()
        {
            var board = operation.workingBoard;
            var attacker = board.GetEntityByID(originEntityID) as CardEntity;
            var target = board.GetEntityByID(targetEntityID) as CardEntity;
            var attack = (action ?? attacker?.GetActionByGUID(operation.playerOperation?.actionGuid)) as CardAction;
            if (attacker == null || target == null || attack == null || !selfMeetsEnergyReq)
            {
                return new List<ActionOutcome>();
            }
            damage = MatchRules.Damage(attacker, attack, target);
            knocksOut = target.damageCounters * 10 + damage >= target.GetTotalHP(null);
            return new List<ActionOutcome> { this };
        }
    }
}
