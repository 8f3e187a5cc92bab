/*
 * Applies a match operation result from the server. Processing waits until the caches are
 * initialized and the result's messageIndex is in sequence. DerivedHandleMessage first cancels all
 * tattle timers and the ready timer. It then clears the resend flag, logs the operation, and
 * resets mySelectionID unless the operation is still in progress. Next it updates the match in
 * three steps and passes the result and its deltas to the static receiveMatchOperationResult
 * callback. If the game is not over, it restarts the timers for the new operation status.
 * LogMatchOperationResult builds one debug entry per result, with details that depend on the
 * operation type, and flushes the logger.
 */
using System.Collections.Generic;
using static MatchLogic.RainierServiceLogger;
using MatchLogic;
using SharedSDKUtils;
using System.Threading;

namespace RainierClientSDK
{
    public class MatchOperationMessageHandler : RequeuingMessageHandler
    {
        public MatchOperationMessageHandler(IGameDataCache gameDataCache, ICardCache cardCache)
            : base(new List<IRequeueCheck>
            {
                new UninitializedCachesCheck(gameDataCache, cardCache),
                new IncorrectMessageIndexCheck(context => context.ServerMessage.GetValue<MatchOperationResult>().messageIndex),
            })
        {
        }

        protected override HandleMessageResult DerivedHandleMessage(HandleMessageContext context)
        {
            MatchInfo match = context.MatchInfo;
            ServerMessage serverMessage = context.ServerMessage;
            ITattleTimers tattleTimers = context.TattleTimers;
            CancellationTokenSource readyTimer = context.ReadyTimer;

            MatchOperationResult matchOperationResult = serverMessage.GetValue<MatchOperationResult>();
                
            // Timers are cancelled before any state changes, so none fires while the result is
            // being applied. Both timer objects may be null; each use is guarded.
            if (tattleTimers != null) 
                tattleTimers.CancelAllTimers();
            readyTimer?.Cancel();

            //message received, do not need to resend now
            match.sendingMsg = false;
            LogMatchOperationResult(match, matchOperationResult);
                
            // clear selectionID to allow input again if op is accepted
            // leave it if op is in progress
            if (matchOperationResult.operationStatus != OperationStatus.OperationStatus_INPROGRESS)
                match.mySelectionID = "";

            // Results go in first, then match info, then the game-over check, so gameOver is read
            // at the branch below only after CheckIfGameIsOver has run.
            match.UpdateWithResults(matchOperationResult);
            match.UpdateMatchInfo(matchOperationResult);
            match.CheckIfGameIsOver(matchOperationResult);

            // Deltas are computed after the three updates. When nothing is subscribed, the
            // null-conditional invoke skips the call, and DeltasToPerform is not evaluated either.
            MatchService.receiveMatchOperationResult?.Invoke(serverMessage.matchID, matchOperationResult, match.DeltasToPerform(matchOperationResult));
            
            // On game over the handler returns before restarting timers, so they stay cancelled,
            // and the log is flushed.
            if (match.gameOver)
            {
                MatchLogic.RainierServiceLogger.Flush();
                return HandleMessageResult.Success;
            }
                
            // start timer after operation
            if (tattleTimers != null)
                tattleTimers.UpdateTimersForOperation(match, matchOperationResult.operationStatus);

            return HandleMessageResult.Success;
        }

        /// <summary>
        /// Card lookups use the static CardInfo.Get and may return null; every branch guards each
        /// field with a fallback string.
        /// </summary>
        private static void LogMatchOperationResult(MatchInfo match, MatchOperationResult obj)
        {
            string output = "--MatchService.OnMatchOperationResultReceive\n" +
                            "LogMatchOperationResult\n" +
                            $"{obj.Print()}\n";

            CardInfo originCard = CardInfo.Get(obj.playerOperation.originEntityID);
            CardInfo targetCard = CardInfo.Get(obj.playerOperation.targetID);
            MatchAction action = match.GetAction(obj.playerOperation.actionGuid);
            BoardPos targetPos = obj.playerOperation.targetPos;

            switch (obj.playerOperation.operationType)
            {
                // PlayCard logs "Board" for a missing origin card and "PRIVATE" when the action
                // GUID has no action in this match.
                case OperationType.OperationType_PlayCard:
                    output += $"RoundCount:{match.GetRoundCount()}\n" +
                              "EntityID:" + obj.playerOperation.originEntityID +
                              " POS:" + (originCard == null ? "Board" : originCard.currentPos.ToString()) +
                              " Name" + (originCard == null ? "Board" : originCard.cardName) +
                              "\n ActionName:" + (action == null ? "PRIVATE" : action.actionName);
                    break;
                case OperationType.OperationType_MoveCard:
                    output += $"RoundCount:{match.GetRoundCount()}\n" +
                              "EntityID:" + (originCard == null ? "" : originCard.entityID) +
                              "\n FromPOS:" + (originCard == null ? "" : originCard.currentPos.ToString()) +
                              "\nCardName" + (originCard == null ? "" : originCard.cardName) +
                              "\nToPos:" + targetPos;
                    break;
                case OperationType.OperationType_Attack:
                    output += $"RoundCount:{match.GetRoundCount()}\n" +
                              "FromEntityID:" + (originCard == null ? "" : originCard.entityID) +
                              "\nFromPOS:" + (originCard == null ? "" : originCard.currentPos.ToString()) +
                              "\nFromCard" + (originCard == null ? "" : originCard.cardName) +
                              "\nToEntityID:" + (targetCard == null ? "" : targetCard.entityID) +
                              "\nToPOS:" + (targetCard == null ? "" : targetCard.currentPos.ToString()) +
                              "\nToCard" + (targetCard == null ? "" : targetCard.cardName) +
                              "\n";
                     break;
                case OperationType.OperationType_Damage:
                    output += $"RoundCount:{match.GetRoundCount()}\n" +
                              "FromEntityID:" + (originCard == null ? "" : originCard.entityID) +
                              "\nFromPOS:" + (originCard == null ? "" : originCard.currentPos.ToString()) +
                              "\nFromCard" + (originCard == null ? "" : originCard.cardName) +
                              "\nToEntityID:" + (targetCard == null ? "" : targetCard.entityID) +
                              "\nToPOS:" + (targetCard == null ? "" : targetCard.currentPos.ToString()) +
                              "\nToCard" + (targetCard == null ? "" : targetCard.cardName) +
                              "\n";
                    break;
                // RemoveCard logs no round count, unlike the other card operations.
                case OperationType.OperationType_RemoveCard:
                    output += "EntityID:" + (originCard == null ? "" : originCard.entityID) +
                              "\nCardName:" + (originCard == null ? "" : originCard.cardName);
                    break;
                case OperationType.OperationType_EndTurn:
                    output += $"RoundCount:{match.GetRoundCount()}";
                    break;
                case OperationType.OperationType_EndRound:
                    output += $"RoundCount:{match.GetRoundCount()}";
                    break;
                // GameOver and Forfeit share one branch and log only the round count.
                case OperationType.OperationType_GameOver:
                case OperationType.OperationType_Forfeit:
                    output += $"RoundCount:{match.GetRoundCount()}";
                    break;
                // None, HealthPoint and MatchInProgress add nothing beyond the printed result.
                case OperationType.OperationType_None:
                    break;
                case OperationType.OperationType_HealthPoint:
                    break;
                case OperationType.OperationType_MatchInProgress:
                    break;
                // Any other type appends its name after "unhandled type", so new operation types
                // still show up in the log.
                default:
                    output += $"unhandled type{obj.playerOperation.operationType}";
                    break;
            }
            MatchLogic.RainierServiceLogger.Log(output, RainierServiceLogger.LogLevel.DEBUG);
            MatchLogic.RainierServiceLogger.Flush();
        }
    }
}
