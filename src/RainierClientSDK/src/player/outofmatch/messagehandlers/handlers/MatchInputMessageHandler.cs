/*
 * Applies a player selection received from the server to the local match. The base class gets
 * three requeue checks: caches initialized, message index in sequence (read from
 * PlayerSelectionInfo.messageIndex), and matching operation ID. DerivedHandleMessage clears the
 * resend flag and logs the selection. It then rejects a selection whose ID equals the current
 * mySelectionID, or that appears in prevSelections unless it is flagged to stay open through
 * interrupts. An accepted selection is stored as mySelectionID and applied through
 * MatchInfoUpdater. Reload-bullets action selections also get their outcomes added. Listeners are
 * notified only on this success path.
 */
using System;
using System.Collections.Generic;
using MatchLogic;
using SharedSDKUtils;
using static MatchLogic.RainierServiceLogger;

namespace RainierClientSDK
{
    public class MatchInputMessageHandler : RequeuingMessageHandler
    {
        private readonly IMatchService _matchService;
        private readonly IServiceLogger _logger;
        private readonly ICardInfoRetriever _cardInfoRetriever;
        private readonly ICardInfoUpdater _cardInfoUpdater;

        public MatchInputMessageHandler(IGameDataCache gameDataCache,
            ICardCache cardCache,
            IMatchService matchService,
            IServiceLogger logger,
            ICardInfoRetriever cardInfoRetriever,
            ICardInfoUpdater cardInfoUpdater)
            : base(new List<IRequeueCheck>
            {
                new UninitializedCachesCheck(gameDataCache, cardCache),
                new IncorrectMessageIndexCheck(context => context.ServerMessage.GetValue<PlayerSelectionInfo>().messageIndex),
                new MismatchedOperationIdCheck(context => context.ServerMessage.operationID),
            })
        {
            _matchService = matchService;
            _logger = logger;
            _cardInfoRetriever = cardInfoRetriever;
            _cardInfoUpdater = cardInfoUpdater;
        }

        /// <summary>
        /// Logs "Board" when no card info or card entity is found, and "null" when the action GUID
        /// has no action. The logger is flushed right after each entry.
        /// </summary>
        private void LogPlayerSelectionInfo(MatchInfo match, PlayerSelectionInfo obj)
        {
            var card = _cardInfoRetriever.Get(obj.playerSelection.originCardEntityID);
            var matchAction = match.GetAction(obj.playerSelection.originActionRefID);
            var printableMessage =
                $"--MatchService.OnPlayerSelectionReceive\n" +
                $"{obj.Print()}" +
                $"\nCardName:{card?.cardEntity?.cardName ?? "Board"}" +
                $"\nActionName:{matchAction?.actionName ?? "null"}" +
                $"\nActionGUID:{obj.playerSelection.originActionRefID}";
            _logger.Log(printableMessage, RainierServiceLogger.LogLevel.DEBUG);
            _logger.Flush();
        }

        protected override HandleMessageResult DerivedHandleMessage(HandleMessageContext context)
        {
            var serverMessage = context.ServerMessage;
            var match = context.MatchInfo;
            var selectionInfo = serverMessage.GetValue<PlayerSelectionInfo>();
                
            //message received, do not need to resend now
            match.sendingMsg = false;

            LogPlayerSelectionInfo(match, selectionInfo);

            // A repeat of the selection just applied returns Failure, not Requeue, so it is
            // dropped rather than retried.
            if (match.mySelectionID == selectionInfo.playerSelection.selectionID)
                return HandleMessageResult.FailureWithMessage($"--MatchService.OnMatchInputReceive\n" +
                                                              $"\nReceived Player selection with the same id\n" +
                                                              $"MessageID:{serverMessage.messageID}\n" +
                                                              $"SelectionID:{selectionInfo.playerSelection.selectionID}");

            //if a past selection is getting resent by the server
            //do NOT re-run this message
            //Except for interrupts where you can select without changing look
            if (!selectionInfo.playerSelection.KeepOpenThroughFlaggedInterrupts && match.prevSelections.Contains(selectionInfo.playerSelection.selectionID))
                return HandleMessageResult.FailureWithMessage($"--MatchService.OnMatchInputReceive\n" +
                                                              $"\nReceived Player old selection with the same id\n" +
                                                              $"MessageID:{serverMessage.messageID}\n" +
                                                              $"SelectionID:{selectionInfo.playerSelection.selectionID}");
                
            // Storing the ID before applying the update makes an immediate resend hit the check
            // above. MatchOperationMessageHandler resets it to "" once an operation is no longer
            // in progress.
            match.mySelectionID = selectionInfo.playerSelection.selectionID;
            match.MatchInfoUpdater.UpdateMatchInfo(selectionInfo);

            var playerSelection = selectionInfo.playerSelection;
            // The "as" cast yields null for any other selection kind, so only ActionSelection
            // reaches the subaction test.
            var actionSelection = playerSelection?.variableSelection as ActionSelection;
            
            if (actionSelection != null &&
                actionSelection.subActionType == SubAction.SubActionType.SubAction_Reload_Bullets)
            {
                _cardInfoUpdater.AddActionOutcomesForSelection(playerSelection.originCardEntityID,
                    actionSelection,
                    match,
                    _cardInfoRetriever);
            }

            // Runs after match info and any reload outcomes are updated, so listeners see the
            // applied state.
            _matchService.NotifyPlayerSelection(serverMessage.matchID, playerSelection);

            return HandleMessageResult.Success;
        }
    }
}
