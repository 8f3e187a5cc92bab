/*
 * Turns a local player's match actions into PlayerOperation objects or ServerMessage objects and
 * hands them to MatchService, and checks ahead of time whether such operations are allowed. Each
 * public action method resolves a MatchInfo through MatchService.GetMatchInfo, logs and returns
 * early when none is found, logs the details, builds the operation with an internal Create*
 * factory, raises OnBeforeSendOperation (except for concede and selections), sends, then flushes
 * RainierServiceLogger. The Can* and Should* methods build the same operations but only test them
 * against match.testMatchOperation. Restricted checks work on a copy that is put back afterwards.
 * When no account is given, ClientHandler.instance.accountID is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MatchLogic;
using Newtonsoft.Json;
using SharedLogicUtils;
using SharedSDKUtils;

namespace RainierClientSDK
{
    /// <summary>
    /// Holds no per-match state of its own; every method works on a MatchInfo fetched by ID or
    /// passed in, and the only static member is the OnBeforeSendOperation event.
    /// </summary>
    public static class MatchUserOperations
    {
        /// <summary>
        /// Raised just before MatchService.SendOperation in UseCard, AttackCard, PlaceCard,
        /// AttachCard, EvolveCard, EndTurn and Retreat. It is not raised for concedes, emotes,
        /// timeouts or selections. It is invoked with ?. so having no subscribers is fine.
        /// </summary>
        public static event OnBeforeSendOperationEventHandler OnBeforeSendOperation;

        /// <summary>
        /// The first argument is the operation's breadcrumb, already formatted with card names
        /// where the caller has them; the second is the operation's Metadata() string.
        /// </summary>
        public delegate void OnBeforeSendOperationEventHandler(string breadcrumb, string context);
        
        #region PlayerOperation Creations

        /// <summary>
        /// Builds a USE_ACTION operation whose target is the opposing side's active entity. When
        /// player is 1, or player is 0 and the local client is player 1, the target is p2Active;
        /// otherwise it is p1Active. For example, player 0 with isPlayer1 false gives p1Active, and
        /// player 2 also gives p1Active.
        /// </summary>
        internal static PlayerOperation CreateUseCardOperation(string fromEntityID, string actionGuid, MatchInfo match, string accountID = null, int player = 0)
        {
            // Stays empty when the opposing side has no active entity, so the operation is still
            // built with a blank target instead of failing.
            string matchingPlayerActiveEntityId = "";
            MatchEntity matchingPlayerActive = (player == 1 || (player == 0 && match.isPlayer1))? match.boardState.p2Active : match.boardState.p1Active;

            if (matchingPlayerActive != null)
            matchingPlayerActiveEntityId = matchingPlayerActive.entityID;
            return new PlayerOperation(OperationType.USE_ACTION, match.matchID, fromEntityID, actionGuid, 
                matchingPlayerActiveEntityId, accountID: accountID ?? ClientHandler.instance.accountID);
        }

        /// <summary>
        /// A placement carries only the source card and the board position; the action GUID and
        /// target entity fields are left as empty strings.
        /// </summary>
        internal static PlayerOperation CreatePlaceCardOperation(string fromEntityID, BoardPos targetPos, MatchInfo match, string accountID = null)
        {
            return new PlayerOperation(OperationType.PLACE_CARD, match.matchID, fromEntityID, "", "", targetPos, accountID ?? ClientHandler.instance.accountID);
        }

        internal static PlayerOperation CreateAttachCardOperation(string fromEntityID, string targetEntityID, MatchInfo match, string accountID = null)
        {
            // The target's current position goes along with its ID; if GetMatchEntity finds
            // nothing, BoardPos.UNKNOWN is used instead of throwing.
            BoardPos targetEntityPos = match.GetMatchEntity(targetEntityID)?.currentPos ?? BoardPos.UNKNOWN;
            
            return new PlayerOperation(OperationType.ATTACH_CARD, match.matchID, fromEntityID, "", targetEntityID, targetEntityPos, accountID ?? ClientHandler.instance.accountID);
        }

        /// <summary>
        /// Builds an EVOLVE_CARD operation. It takes the triggered action GUID of the evolving card
        /// (filtered to MatchEventType.TRIGGERED) from the test operation's working board, not from
        /// the match entity list.
        /// </summary>
        internal static PlayerOperation CreateEvolveCardOperation(string fromEntityID, string targetEntityID, MatchInfo match, string accountID = null)
        {
            BoardPos targetEntityPos = match.GetMatchEntity(targetEntityID)?.currentPos ?? BoardPos.UNKNOWN;
            // Remains empty when the source ID does not resolve to a CardEntity on the working
            // board.
            string triggeredAction = "";
            CardEntity cardEntity =
                match.testMatchOperation.workingBoard.GetEntityByID(fromEntityID) as CardEntity;
            if (cardEntity != null)
            {
                triggeredAction = cardEntity.GetTriggeredActionGUIDWithEventFilter(MatchEventType.TRIGGERED);
            }
            
            return new PlayerOperation(OperationType.EVOLVE_CARD, match.matchID, fromEntityID, triggeredAction, targetEntityID, targetEntityPos, accountID ?? ClientHandler.instance.accountID);
        }

        /// <summary>
        /// Unlike CreateUseCardOperation, this uses the player's own active entity as the source:
        /// P1_ACTIVE for player 1, or for player 0 when the local client is player 1, and otherwise
        /// P2_ACTIVE. It requires at least one entity at that position, because element [0] is read
        /// directly.
        /// </summary>
        internal static PlayerOperation CreateEndTurnOperation(MatchInfo match, string accountID = null, int player = 0, bool timedOut = false)
        {
            var matchingPlayerActiveEntityId = (player == 1 || (player == 0 && match.isPlayer1)) ? match.GetMatchEntities(BoardPos.P1_ACTIVE)[0].entityID : match.GetMatchEntities(BoardPos.P2_ACTIVE)[0].entityID;
            // The timedOut flag only changes the operation type, to END_TURN_TIMEOUT; every other
            // field is built the same way.
            OperationType op = timedOut ? OperationType.END_TURN_TIMEOUT : OperationType.END_TURN;
            
            return new PlayerOperation(op, 
                                       match.matchID, 
                                       matchingPlayerActiveEntityId, 
                                       String.Empty, 
                                       String.Empty, 
                                       accountID: accountID ?? ClientHandler.instance.accountID);
        }

        /// <summary>
        /// Uses the player's own retreat pile, chosen by the same player/isPlayer1 rule as end
        /// turn, and takes its first entity as the source. An empty pile gives an empty source ID,
        /// and the position is default(BoardPos).
        /// </summary>
        internal static PlayerOperation CreateRetreatOperation(MatchInfo match, string accountID = null, int player = 0)
        {
            List<MatchEntity> matchingPlayerRetreatPile = (player == 1 || (player == 0 && match.isPlayer1))? match.GetMatchEntities(BoardPos.P1_RETREAT) : match.GetMatchEntities(BoardPos.P2_RETREAT);
            string matchingPlayerRetreatPileId = "";
            if (matchingPlayerRetreatPile.Count > 0)
                matchingPlayerRetreatPileId = matchingPlayerRetreatPile[0].entityID;
            return new PlayerOperation(OperationType.RETREAT, match.matchID, matchingPlayerRetreatPileId, "", "", default(BoardPos), accountID ?? ClientHandler.instance.accountID);
        }

        /// <summary>
        /// The source entity is the player info entity: the opponent's when isBot is true,
        /// otherwise the local player's.
        /// </summary>
        internal static PlayerOperation CreateConcedeOperation(MatchInfo match, string accountID = null, bool isBot = false)
        {
            string entityId = isBot ? match.opPlayerInfo.entityID : match.myPlayerInfo.entityID;
            return new PlayerOperation(OperationType.CONCEDE, match.matchID, entityId, accountID: accountID ?? ClientHandler.instance.accountID);
        }
        /// <summary>
        /// Needs only a match ID and no MatchInfo, so a concede can be built even when the match is
        /// not found locally. The source entity is left empty and the account is always the
        /// client's own.
        /// </summary>
        internal static PlayerOperation CreateForcedConcedeOperation(string matchID)
        {
            return new PlayerOperation(OperationType.CONCEDE, matchID, "", accountID: ClientHandler.instance.accountID);
        }

        #endregion
        #region Starts the match
        /// <summary>
        /// Looks up the match and asks MatchService to send the ready-up. If the match is not
        /// found, it only logs and flushes.
        /// </summary>
        public static void MatchReadyUp(string matchID = "")
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: MatchReadyUp");
                RainierServiceLogger.Flush();
                return;
            }
            
            MatchService.SendReadyUp(match);
            RainierServiceLogger.Flush();
        }

        #endregion
        #region User Match Operations
        /// <summary>
        /// Formats the operation's breadcrumb with the given arguments
        /// </summary>
        /// <param name="playerOperation"></param>
        /// <returns></returns>
        static string Format(this PlayerOperation playerOperation, params object[] args)
        {
            return string.Format(playerOperation.PrintBreadcrumb(), args);
        }

        /// <summary>
        /// Maps a missing card to an empty string, so log lines and breadcrumbs can still be built
        /// when CardInfo.Get finds nothing for an ID.
        /// </summary>
        static string GetCardName(this CardInfo card)
        {
            if (card == null)
            {
                return string.Empty;
            }

            return card.cardName;
        }

        /// <summary>
        /// Sends a USE_ACTION aimed at the opposing active entity. actionGuid must resolve through
        /// match.GetAction, because actionName is read from the result without a null check.
        /// activeCard, on the other hand, may be null.
        /// </summary>
        public static void UseCard(string fromEntityID, string actionGuid, string matchID = "")
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: UseCard");
                RainierServiceLogger.Flush();
                return;
            }
            
            MatchAction action = match.GetAction(actionGuid);
            CardInfo activeCard = CardInfo.Get(fromEntityID);
            string playerLogValue = GetCardName(activeCard);

            RainierServiceLogger.Log("--MatchUserOperations.UseCard \n MatchID:" + match.matchID + "\n"
                                     + $"RoundCount:{match.GetRoundCount()}\n"
                                     + "EntityID:" + fromEntityID + " POS:" + (activeCard == null ? "" : activeCard.currentPos.ToString()) + " Name" + playerLogValue + "\n ActionName:" + action.actionName);

            PlayerOperation playerOperation = CreateUseCardOperation(fromEntityID, actionGuid, match);
            // Subscribers get the operation before it reaches MatchService, with the source card's
            // name filled into the breadcrumb.
            OnBeforeSendOperation?.Invoke(playerOperation.Format(playerLogValue), playerOperation.Metadata());
            MatchService.SendOperation(playerOperation, match);
            RainierServiceLogger.Flush();
        }

        /// <summary>
        /// Builds exactly the same USE_ACTION operation as UseCard, through CreateUseCardOperation.
        /// Only the log text differs: here it omits the card position. The same non-null action is
        /// required.
        /// </summary>
        public static void AttackCard(string fromEntityID, string actionGuid, string matchID = "")
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: AttackCard");
                RainierServiceLogger.Flush();
                return;
            }
            
            MatchAction action = match.GetAction(actionGuid);
            CardInfo activeCard = CardInfo.Get(fromEntityID);
            string playerLogValue = GetCardName(activeCard);

            RainierServiceLogger.Log("--MatchUserOperations.AttackCard \nMatchID:" + match.matchID + "\n"
                                     + $"RoundCount:{match.GetRoundCount()}\n"
                                     + "EntityID:" + fromEntityID + "\nName" + playerLogValue + "\n ActionName:" + action.actionName);

            PlayerOperation playerOperation = CreateUseCardOperation(fromEntityID, actionGuid, match);
            OnBeforeSendOperation?.Invoke(playerOperation.Format(playerLogValue), playerOperation.Metadata());
            MatchService.SendOperation(playerOperation, match);
            RainierServiceLogger.Flush();
        }

        /// <summary>
        /// Sends a PLACE_CARD for the dragged card to targetPos. The log records both the card's
        /// current position (blank if unknown) and the destination.
        /// </summary>
        public static void PlaceCard(string fromEntityID, BoardPos targetPos, string matchID = "")
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: PlaceCard");
                RainierServiceLogger.Flush();
                return;
            }
            
            CardInfo draggedCard = CardInfo.Get(fromEntityID);
            string playerLogValue = GetCardName(draggedCard);

            RainierServiceLogger.Log("--MatchUserOperations.PlaceCard \nMatchID:" + match.matchID + "\n" 
                                     + $"RoundCount:{match.GetRoundCount()}\n"
                                     + "EntityID:" + fromEntityID + "\n FromPOS:" + (draggedCard == null ? "" : draggedCard.currentPos.ToString())
                                     +"\nCardName" + playerLogValue + "\nToPos:" + targetPos.ToString());


            // The operation carries no target entity, so the breadcrumb is formatted with the
            // dragged card's name only.
            PlayerOperation playerOperation = CreatePlaceCardOperation(fromEntityID, targetPos, match);
            OnBeforeSendOperation?.Invoke(playerOperation.Format(playerLogValue), playerOperation.Metadata());
            MatchService.SendOperation(playerOperation, match);
            RainierServiceLogger.Flush();
        }

        /// <summary>
        /// Sends an ATTACH_CARD from the dragged card onto targetEntityID. Both cards are looked up
        /// only for logging and the breadcrumb; either may be missing without stopping the send.
        /// </summary>
        public static void AttachCard(string fromEntityID, string targetEntityID, string matchID = "")
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: AttachCard");
                RainierServiceLogger.Flush();
                return;
            }
            
            CardInfo draggedCard = CardInfo.Get(fromEntityID);
            CardInfo targetCard = CardInfo.Get(targetEntityID);
            string draggedCardLogValue = GetCardName(draggedCard);
            string targetCardLogValue = GetCardName(targetCard);

            RainierServiceLogger.Log("--MatchUserOperations.AttachCard \nMatchID:" + match.matchID + "\n" 
                                     + $"RoundCount:{match.GetRoundCount()}\n"
                                     + "FromEntityID:" + fromEntityID + "\n" + $"FromPOS:{draggedCard?.currentPos}\n"
                                     +"FromCard" + draggedCardLogValue + "\nToEntityID:" + targetEntityID + "\n"
                                     + $"ToPOS:{targetCard?.currentPos}\n" + "ToCard" + targetCardLogValue + "\n");

            PlayerOperation playerOperation = CreateAttachCardOperation(fromEntityID, targetEntityID, match);
            // Two names are passed, so the breadcrumb's first placeholder gets the attached card
            // and its second gets the target.
            OnBeforeSendOperation?.Invoke(playerOperation.Format(draggedCardLogValue, targetCardLogValue), playerOperation.Metadata());
            MatchService.SendOperation(playerOperation, match);
            RainierServiceLogger.Flush();
        }

        /// <summary>
        /// Sends an EVOLVE_CARD from the dragged card onto targetEntityID. It follows AttachCard
        /// step for step, except that the operation builder also looks up the triggered action on
        /// the working board.
        /// </summary>
        public static void EvolveCard(string fromEntityID, string targetEntityID, string matchID = "")
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: EvolveCard");
                RainierServiceLogger.Flush();
                return;
            }
            
            CardInfo draggedCard = CardInfo.Get(fromEntityID);
            CardInfo targetCard = CardInfo.Get(targetEntityID);
            string draggedCardLogValue = GetCardName(draggedCard);
            string targetCardLogValue = GetCardName(targetCard);

            RainierServiceLogger.Log("--MatchUserOperations.EvolveCard \nMatchID:" + match.matchID + "\n" 
                                     + $"RoundCount:{match.GetRoundCount()}\n"
                                     + "FromEntityID:" + fromEntityID + "\n" + $"FromPOS:{draggedCard?.currentPos}\n"
                                     +"FromCard" + draggedCardLogValue + "\nToEntityID:" + targetEntityID + "\n"
                                     + $"ToPOS:{targetCard?.currentPos}\n" + "ToCard" + targetCardLogValue + "\n");

            PlayerOperation playerOperation = CreateEvolveCardOperation(fromEntityID, targetEntityID, match);
            OnBeforeSendOperation?.Invoke(playerOperation.Format(draggedCardLogValue, targetCardLogValue), playerOperation.Metadata());
            MatchService.SendOperation(playerOperation, match);
            RainierServiceLogger.Flush();
        }

        /// <summary>
        /// Ends the local player's turn; timedOut makes it an END_TURN_TIMEOUT. No card names are
        /// involved, so the breadcrumb goes to subscribers unformatted.
        /// </summary>
        public static void EndTurn(string matchID = "", bool timedOut = false)
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: EndTurn");
                RainierServiceLogger.Flush();
                return;
            }
            RainierServiceLogger.Log("--MatchUserOperations.EndTurn \nMatchID:" + match.matchID + "\n" 
                                     + $"RoundCount:{match.GetRoundCount()}\n");

            // Only timedOut is passed, so the account and player fall back to the client's account
            // and the isPlayer1 side.
            PlayerOperation playerOperation = CreateEndTurnOperation(match, timedOut: timedOut);
            OnBeforeSendOperation?.Invoke(playerOperation.PrintBreadcrumb(), playerOperation.Metadata());
            MatchService.SendOperation(playerOperation, match);
            RainierServiceLogger.Flush();
        }

        /// <summary>
        /// Concedes for the local player through MatchService.SendConcede instead of SendOperation,
        /// and raises no OnBeforeSendOperation. Afterward it counts a "concede" metric tagged with
        /// the round and current message index.
        /// </summary>
        public static void Concede(string matchID =  "")
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: Concede");
                RainierServiceLogger.Flush();
                return;
            }
            
            RainierServiceLogger.Log("--MatchUserOperations.Concede \nMatchID:" + match.matchID + "\n"
                                     + $"RoundCount:{match.GetRoundCount()}\n");
            PlayerOperation playerOperation = CreateConcedeOperation(match);
            MatchService.SendConcede(playerOperation, match);

            SharedLogicUtils.source.Services.Metrics.Increment("concede", $"round:{match.GetRoundCount()} idx:{match.currentMessageIndex}");
            RainierServiceLogger.Flush();
        }

        /// <summary>
        /// Sends a concede even when the match cannot be found locally. An empty or null matchID
        /// returns silently. A missing match is logged, and the concede is still sent with message
        /// index -1, which also appears in the metric tag.
        /// </summary>
        public static void SendForcedConcede(string matchID)
        {
            if(string.IsNullOrEmpty(matchID))
            {
                return;
            }

            var match = MatchService.GetMatchInfo(matchID);
            int messageIndex = -1;
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: SendForcedConcede");   
                RainierServiceLogger.Flush(); 
            }
            else
            {
                messageIndex = match.currentMessageIndex;
            }

            var concedeOperation = CreateForcedConcedeOperation(matchID);
            MatchService.SendForcedConcede(concedeOperation, matchID, messageIndex);
            SharedLogicUtils.source.Services.Metrics.Increment("concede", $"idx:{messageIndex}");
            RainierServiceLogger.Flush();
        }

        /// <summary>
        /// Retreats the local player's active card. It reads the first entity of the player's
        /// retreat pile and that card's entityID directly, so the pile must be non-empty and
        /// CardInfo.Get must find the card. CanRetreat checks the first of these.
        /// </summary>
        public static void Retreat(string matchID = "")
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: Retreat");
                RainierServiceLogger.Flush();
                return;
            }
            
            List<MatchEntity> matchingPlayerRetreatPile = match.isPlayer1 ? match.GetMatchEntities(BoardPos.P1_RETREAT) : match.GetMatchEntities(BoardPos.P2_RETREAT);
            CardInfo activeCard = CardInfo.Get(matchingPlayerRetreatPile[0].entityID);
            string playerLogValue = GetCardName(activeCard);
            
            

            RainierServiceLogger.Log("--MatchUserOperations.Retreat \nMatchID:" + match.matchID + "\n" 
                                     + $"RoundCount:{match.GetRoundCount()}\n"
                                     + "EntityID:" + activeCard.entityID + "\nCardName:" + playerLogValue);

            // Called with player 0, so the factory picks the same retreat pile as the isPlayer1
            // test above; the source ID therefore matches the card just logged.
            PlayerOperation playerOperation = CreateRetreatOperation(match);
            OnBeforeSendOperation?.Invoke(playerOperation.Format(playerLogValue), playerOperation.Metadata());
            MatchService.SendOperation(playerOperation, match);
            RainierServiceLogger.Flush();
        }
        /// <summary>
        /// Mutes or unmutes the opponent's emotes.
        /// </summary>
        /// <param name="mute"></param>
        /// <param name="matchID"></param>
        public static void MuteOpponentAvatarEmote(bool mute = false, string matchID = "")
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: MuteOpponentAvatarEmote");
                RainierServiceLogger.Flush();
                return;
            }
            match.isMyOpponentMuted = mute;
            // Each game message gets a new GUID as its operation ID; the same pattern is used by
            // the emote and timeout senders below.
            string operationID = Guid.NewGuid().ToString();
            RainierServiceLogger.Log("--MatchUserOperations.MuteOpponentAvatarEmote \nMatchID:" + match.matchID + "accountID:" + ClientHandler.instance.accountID);
            ServerMessage message = new ServerMessage(MessageType.MUTE_OPPONENT_EMOTE, mute, ClientHandler.instance.accountID, operationID, match.matchID, match.currentMessageIndex);
            MatchService.SendGameMessage(match.gameID, message); 
            // The metric tag includes the mute flag's text (True or False) along with the message
            // index.
            SharedLogicUtils.source.Services.Metrics.Increment("emotes.muted", $"{mute} idx:{match.currentMessageIndex}");
            RainierServiceLogger.Flush();
        }
        /// <summary>
        /// Sends emote to match opponent.
        /// </summary>
        /// <param name="emoteName"></param>
        /// <param name="matchID"></param>
        public static void SendEmote(string emoteName, string matchID = "")
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);

            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: SendEmote");
                RainierServiceLogger.Flush();
                return;
            }
            
            if (match.amIMuted)
            {
                return;
            }
            
            string operationID = Guid.NewGuid().ToString();
            RainierServiceLogger.Log("--MatchUserOperations.SendEmote \nMatchID:" + match.matchID + "Emote:" + emoteName + "EmoteOperationID:" + operationID);
            ServerMessage message = new ServerMessage(MessageType.SEND_EMOTE, emoteName, ClientHandler.instance.accountID, operationID, match.matchID, match.currentMessageIndex); 
            // The emote name is passed a second time as the third argument of SendGameMessage,
            // besides being the message payload.
            MatchService.SendGameMessage(match.gameID, message, emoteName);
            SharedLogicUtils.source.Services.Metrics.Increment("emote.sent", $"idx:{match.currentMessageIndex}");
            RainierServiceLogger.Flush();
        }
        /// <summary>
        /// Lets someone know their opponent didn't hit ready up before timeout
        /// </summary>
        /// <param name="matchID"></param>
        public static void OpponentReadyTimeOut(string matchID = "")
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);

            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: OpponentReadyTimeOut");
                RainierServiceLogger.Flush();
                return;
            }
            
            string operationID = Guid.NewGuid().ToString();
            RainierServiceLogger.Log("--MatchUserOperations.OpponentReadyTimeOut \n");
            ServerMessage message = new ServerMessage(MessageType.OPPONENT_READY_TIMEDOUT, "", ClientHandler.instance.accountID, operationID, match.matchID, match.currentMessageIndex); 
            MatchService.SendGameMessage(match.gameID, message);
            SharedLogicUtils.source.Services.Metrics.Increment("battle.ready.timeout", $"idx:{match.currentMessageIndex}");
            RainierServiceLogger.Flush();
        }
        /// <summary>
        /// Lets someone know their opponent didn't perform an operation before timeout
        /// </summary>
        /// <param name="debug"></param>
        /// <param name="matchID"></param>
        public static void OpponentOperationTimeOut(bool debug = false, string matchID = "")
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: OpponentOperationTimeOut");
                RainierServiceLogger.Flush();
                return;
            }
            
            string operationID = Guid.NewGuid().ToString();
            RainierServiceLogger.Log("--MatchUserOperations.OpponentOperationTimeOut \nMatchID:" + match.matchID + "OperationID:" + operationID);
            ServerMessage message = new ServerMessage(MessageType.OPPONENT_OPERATION_TIMEDOUT, debug, ClientHandler.instance.accountID, operationID, match.matchID, match.currentMessageIndex); 
            MatchService.SendGameMessage(match.gameID, message);
            SharedLogicUtils.source.Services.Metrics.Increment("tattle.timer.timeout", $"idx:{match.currentMessageIndex}");
            RainierServiceLogger.Flush();
        }
        /// <summary>
        /// Server tells other player that matchtimed out
        /// </summary>
        /// <param name="matchID"></param>
        public static void OpponentMatchTimeOut(string matchID = "")
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: OpponentMatchTimeOut");
                RainierServiceLogger.Flush();
                return;
            }
            
            string operationID = Guid.NewGuid().ToString();
            RainierServiceLogger.Log("--MatchUserOperations.OpponentMatchTimeOut \nMatchID:" + match.matchID + "OperationID:" + operationID);
            ServerMessage message = new ServerMessage(MessageType.OPPONENT_MATCH_TIME_OUT, "", ClientHandler.instance.accountID, operationID, match.matchID, match.currentMessageIndex); 
            MatchService.SendGameMessage(match.gameID, message);
            SharedLogicUtils.source.Services.Metrics.Increment("battle.over.timeout", $"opponent battle timeout: idx:{match.currentMessageIndex}");
            RainierServiceLogger.Flush();
        }

        /// <summary>
        /// Sends PlayerSelection to other player.
        /// </summary>
        /// <param name="playerSelection"></param>
        public static void SelectInput(PlayerSelection playerSelection, string matchID = "")
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: SelectInput");
                RainierServiceLogger.Flush();
                return;
            }
            
            if (match.mySelectionID == "")
            {
                RainierServiceLogger.Log("--Selection ID is blank!\nCalling from: SelectInput");
                RainierServiceLogger.Flush();
                return;
            }
            MatchAction action = match.GetAction(playerSelection.originActionRefID);
            // Prefers the origin action's name. If the action is not found, it uses the second
            // item of the first locParams entry whose key is "action_name". If there is none, it
            // uses "Unknown Action Name". For example, an unresolved action with locParams
            // [("action_name","Tackle")] logs "Tackle".
            string actionName = action != null ? action.actionName : playerSelection.variableSelection.locParams?.FirstOrDefault(x => x.Item1 == "action_name")?.Item2 ?? "Unknown Action Name";
            
            RainierServiceLogger.Log("--MatchUserOperations.SelectInput \nMatchID:" + match.matchID + "\n" 
                                     + $"RoundCount:{match.GetRoundCount()}\n"
                                     + "ActionName:" + actionName + "\nSelectionID:" + playerSelection.selectionID + "\nSelectionReference:" +
                                     playerSelection.variableSelection.variableSelectionSettings.selectionID +
                                     "\nSelectionType:" + playerSelection.variableSelection.variableSelectionSettings.selectionMethod + "\nSelectionPlayer:" +
                                     playerSelection.variableSelection.variableSelectionSettings.selectionPlayer);


            MatchService.SendPlayerSelection(playerSelection, match);
            RainierServiceLogger.Flush();
        }


        /// <summary>
        /// Sends Player Selection Update to other player.
        /// </summary>
        /// <param name="playerSelection"></param>
        public static void SendInputUpdate(PlayerSelection playerSelection, string matchID = "")
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: SendInputUpdate");
                RainierServiceLogger.Flush();
                return;
            }
            
            if (match.mySelectionID == "")
            {
                RainierServiceLogger.Log("--Selection ID is blank!\nCalling from: SendInputUpdate");
                RainierServiceLogger.Flush();
                return;
            }
            MatchAction action = match.GetAction(playerSelection.originActionRefID);
            
            RainierServiceLogger.Log("--MatchUserOperations.SendInputUpdate \nMatchID:" + match.matchID + "\n" 
                                     + $"RoundCount:{match.GetRoundCount()}\n"
                                     + "ActionName:" + action?.actionName + "\nSelectionID:" + playerSelection.selectionID + "\nSelectionReference:" +
                                     playerSelection.variableSelection.variableSelectionSettings.selectionID +
                                     "\nSelectionType:" + playerSelection.variableSelection.variableSelectionSettings.selectionMethod + "\nSelectionPlayer:" +
                                     playerSelection.variableSelection.variableSelectionSettings.selectionPlayer);

            MatchService.SendPlayerSelectionUpdate(playerSelection, match);
            RainierServiceLogger.Flush();
        }

        /// <summary>
        /// sends a message from a player to their opponent
        /// </summary>
        /// <param name="gameID">GameId the message is being sent to</param>
        /// <param name="message">the message being sent</param>
        public static void SendGameMessage(string gameID, ServerMessage message)
        {
            MatchService.SendGameMessage(gameID, message);
        }

        /// <summary>
        /// Chooses how strict the Can* checks are. None runs the test operation's plain
        /// CanPerformOperation on the live test state. CheckLoss also rejects operations that would
        /// lose the match. CheckLossOrEndTurn also rejects those that would end the turn.
        /// </summary>
        public enum CanPerformRestriction
        {
            None,
            CheckLoss,
            CheckLossOrEndTurn
        }
        
        /// <summary>
        /// Determines whether the Use Card should be allowed. 
        /// </summary>
        /// <param name="fromEntityID">The entity ID of the Card that should use the card</param>
        /// <param name="actionGuid">The GUID of the action that should be used</param>
        /// <returns>Returns whether the Use Card operation was successful or not</returns>
        public static bool CanUseCard(string fromEntityID, string actionGuid, string matchID = "", string accountId = null, int player = 0, CanPerformRestriction restriction = CanPerformRestriction.None)
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: CanUseCard");
                RainierServiceLogger.Flush();
                return false;
            }
            
            if (match.matchState == MatchInfo.MatchState.Processing || match.sendingMsg)
                return false;
            
            PlayerOperation playerOperation = CreateUseCardOperation(fromEntityID, actionGuid, match, accountId, player);

            return CanPerformOperation(match, playerOperation, restriction);
        }
        /// <summary>
        /// Determines whether the Place Card operation should be allowed. 
        /// </summary>
        /// <param name="fromEntityID">The active Card's Entity ID</param>
        /// <param name="targetPos">The target's position ON THE BOARD</param>
        /// <returns>Returns whether the Place Card operation was successful or not</returns>
        public static bool CanPlaceCard(string fromEntityID, BoardPos targetPos, string matchID = "", string accountId = null, CanPerformRestriction restriction = CanPerformRestriction.None)
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: CanPlaceCard");
                RainierServiceLogger.Flush();
                return false;
            }
            
            if (match.matchState == MatchInfo.MatchState.Processing || match.sendingMsg)
                return false;
            
            PlayerOperation playerOperation = CreatePlaceCardOperation(fromEntityID, targetPos, match, accountId);

            return CanPerformOperation(match, playerOperation, restriction);
        }
        /// <summary>
        /// Determines whether the Attach Card operation should be allowed. 
        /// </summary>
        /// <param name="fromEntityID">Card that should be attached to other Card</param>
        /// <param name="targetEntityID">Card that should get an attachment</param>
        /// <returns>Returns whether the Attach Card operation was successful or not</returns>
        public static bool CanAttachCard(string fromEntityID, string targetEntityID, string matchID = "", string accountId = null, CanPerformRestriction restriction = CanPerformRestriction.None)
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: CanAttachCard");
                RainierServiceLogger.Flush();
                return false;
            }
            
            if (match.matchState == MatchInfo.MatchState.Processing || match.sendingMsg)
                return false;
            
            PlayerOperation playerOperation = CreateAttachCardOperation(fromEntityID, targetEntityID, match, accountId);

            return CanPerformOperation(match, playerOperation, restriction);
        }

        /// <summary>
        /// Determines whether the Evolve Card operation should be allowed. 
        /// </summary>
        /// <param name="fromEntityID">Card that should evolve onto the targetEntityID</param>
        /// <param name="targetEntityID">Card that the newly evolved card be placed on top of</param>
        /// <returns>Returns whether the Evolve Card operation was successful or not</returns>
        public static bool CanEvolveCard(string fromEntityID, string targetEntityID, string matchID = "", string accountId = null, CanPerformRestriction restriction = CanPerformRestriction.None)
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: CanEvolveCard");
                RainierServiceLogger.Flush();
                return false;
            }
            
            if (match.matchState == MatchInfo.MatchState.Processing || match.sendingMsg)
                return false;
            
            PlayerOperation playerOperation = CreateEvolveCardOperation(fromEntityID, targetEntityID, match, accountId);

            return CanPerformOperation(match, playerOperation, restriction);
        }


        /// <summary>
        /// Determines whether the End Turn operation should be allowed. 
        /// </summary>
        /// <returns>Returns whether the End Turn operation was successful or not</returns>
        public static bool CanEndTurn(MatchInfo match, string accountId, int player, CanPerformRestriction restriction)
        {
            RainierServiceLogger.Log("CanEndTurn");
            
            if (match.matchState == MatchInfo.MatchState.Processing || match.sendingMsg)
            {
                RainierServiceLogger.Log($"CanEndTurn result:{false.ToString()}");
                return false;
            }
            
            PlayerOperation playerOperation = CreateEndTurnOperation(match, accountId, player);

            var result = CanPerformOperation(match, playerOperation, restriction);
            
            RainierServiceLogger.Log($"CanEndTurn result:{result.ToString()}");
            return result;
        }

        /// <summary>
        /// Determines whether the End Turn operation should be allowed. 
        /// </summary>
        /// <returns>Returns whether the End Turn operation was successful or not</returns>
        public static bool CanEndTurn(string matchID = "", string accountId = null, int player = 0, CanPerformRestriction restriction = CanPerformRestriction.None)
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: CanEndTurn");
                RainierServiceLogger.Flush();
                return false;
            }
            return CanEndTurn(match, accountId, player, restriction);
        }
        
        /// <summary>
        /// Tests for the match's own account, passing player 1 or 2 explicitly from isPlayer1 with
        /// no restriction.
        /// </summary>
        public static bool CanEndTurn(MatchInfo match)
        {
            return CanEndTurn(match, match.accountID, match.isPlayer1 ? 1 : 2, CanPerformRestriction.None);
        }

        /// <summary>
        /// Determines whether the Retreat operation should be allowed. 
        /// </summary>
        /// <returns>Returns whether the Retreat operation was successful or not</returns>
        public static bool CanRetreat(MatchInfo match, string accountId, int player, CanPerformRestriction restriction)
        {
            RainierServiceLogger.Log("CanRetreat");
            bool result;
            if ((player == 1 || (player == 0 && match.isPlayer1)? match.GetMatchEntities(BoardPos.P1_RETREAT) : match.GetMatchEntities(BoardPos.P2_RETREAT)).Count == 0 || match.matchState == MatchInfo.MatchState.Processing
                 || match.sendingMsg)
            {
                result = false;
            }
            else
            {
                PlayerOperation playerOperation = CreateRetreatOperation(match, accountId, player);
                result = CanPerformOperation(match, playerOperation, restriction);
            }
            
            RainierServiceLogger.Log($"CanRetreat result:{result.ToString()}");
            return result;
        }
        
        /// <summary>
        /// Determines whether the Retreat operation should be allowed. 
        /// </summary>
        /// <returns>Returns whether the Retreat operation was successful or not</returns>
        public static bool CanRetreat(string matchID = "", string accountId = null, int player = 0, CanPerformRestriction restriction = CanPerformRestriction.None)
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: CanRetreat");
                RainierServiceLogger.Flush();
                return false;
            }
            return CanRetreat(match, accountId, player, restriction);
        }
        
        /// <summary>
        /// Same as the CanEndTurn(MatchInfo) shortcut: the match's own account, player 1 or 2 from
        /// isPlayer1, no restriction.
        /// </summary>
        public static bool CanRetreat(MatchInfo match)
        {
            return CanRetreat(match, match.accountID, match.isPlayer1 ? 1 : 2, CanPerformRestriction.None);
        }


        /// <summary>
        /// Decides whether attaching an energy card to targetEntityID is still worth doing for the
        /// attack actionGuid. It answers false while processing or sending, and otherwise passes
        /// the attach operation to ShouldPerformAttachEnergyOperation.
        /// </summary>
        public static bool ShouldAttachEnergyCard(string fromEntityID, string targetEntityID, string actionGuid, int missingEnergy, string matchID = "", string accountId = null, CanPerformRestriction restriction = CanPerformRestriction.None)
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: ShouldAttachEnergyCard");
                RainierServiceLogger.Flush();
                return false;
            }
            
            if (match.matchState == MatchInfo.MatchState.Processing || match.sendingMsg)
                return false;
            
            PlayerOperation playerOperation = CreateAttachCardOperation(fromEntityID, targetEntityID, match, accountId);

            // targetEntityID is passed as the attacker, because the card receiving the energy is
            // the one whose attack cost is checked.
            return ShouldPerformAttachEnergyOperation(match, playerOperation, targetEntityID, actionGuid, missingEnergy, restriction);
        }

        /// <summary>
        /// Returns an empty list, not null, when the match is missing. Otherwise it reads the
        /// entity's applied or visual status effects from the live board state, using state
        /// information built over the test operation.
        /// </summary>
        internal static List<AppliedStatusEffect> GetStatusEffects(string fromEntityID, string matchID = "")
        {
            MatchInfo match = MatchService.GetMatchInfo(matchID);
            if(match == null)
            {
                RainierServiceLogger.Log("--MatchInfo returned null!\nCalling from: GetStatusEffects");
                RainierServiceLogger.Flush();
                return new List<AppliedStatusEffect>();
            }
            
            MatchEntity entity = match.GetMatchEntity(fromEntityID);
            StateInformation stateInfo = new StateInformation(match.testMatchOperation, null);
            return match.boardState.GetAppliedOrVisualStatusEffects(entity, stateInfo);
        }
        
        #endregion
        #region Utilties/Utilities
        /// <summary>
        /// Sets the new <see cref="PlayerOperation"/> in the Test Match Operation in order to see
        /// if that operation can be performed without losing the game and without ending the Turn
        /// </summary>
        /// <param name="match"></param>
        /// <param name="playerOperation">The PlayerOperation to test</param>
        /// <returns>Returns whether the operation can let the player continue playing (or not)</returns>
        private static bool CanPerformOperation(MatchInfo match, PlayerOperation playerOperation, CanPerformRestriction restriction)
        {
            switch (restriction)
            {
                case CanPerformRestriction.None:
                    match.testMatchOperation.SetPlayerOperation(playerOperation);
                    return match.testMatchOperation.CanPerformOperation();
                default:
                    // Create a copy of the operation to be restored; call the method to test; then restore the backup
                    var backup = match.testMatchOperation.CopyOperation();
                    match.testMatchOperation.SetPlayerOperation(playerOperation);
                    bool result = match.testMatchOperation.CanPerformOperationWithoutLosing(false,  restriction == CanPerformRestriction.CheckLossOrEndTurn);
                    // Assigning the copy back, not undoing the changes, is what restores the
                    // state. Any other reference held to the previous test operation keeps the
                    // simulated changes.
                    match.testMatchOperation = backup;
                    
                    return result;
            }
        }

        /// <summary>
        /// Simulates the attach first. The result stays false if that would lose the match, or with
        /// CheckLossOrEndTurn if it would end the turn. When the simulation passes, the attacker's
        /// total energy after the attach is compared with the attack's cost, and the energy types
        /// that MatchUtils.EnergyValueContained adds to the list are counted.
        /// </summary>
        private static bool ShouldPerformAttachEnergyOperation(MatchInfo match, PlayerOperation playerOperation, string attackerID, string attackGuid, int missingEnergy, CanPerformRestriction restriction)
        {
            var backup = match.testMatchOperation.CopyOperation();
            match.testMatchOperation.SetPlayerOperation(playerOperation);
            // Unlike CanPerformOperation, None is not handled separately here: it also goes
            // through CanPerformOperationWithoutLosing, with the end-turn check off.
            bool result = match.testMatchOperation.CanPerformOperationWithoutLosing(false, restriction == CanPerformRestriction.CheckLossOrEndTurn);

            if (result)
            {
                StateInformation stateInfo = new StateInformation(match.testMatchOperation, null);
                List<string> energyTypesThatFulfillAttack = new List<string>();
                if (match.testMatchOperation.workingBoard.GetEntityByID(attackerID) is CardEntity cardEntity)
                {
                    if (match.testMatchOperation.workingBoard.GetActionByGUID(attackGuid) is CardAction attackAction)
                    {
                        MatchUtils.EnergyValueContained(cardEntity.GetTotalEnergy(stateInfo), cardEntity.GetEnergyCost(stateInfo, attackAction), energyTypesThatFulfillAttack);
                        // Answers true only when fewer energy types fulfil the attack than
                        // missingEnergy. For example, with missingEnergy 2 a list of one entry
                        // gives true, and a list of two gives false.
                        result = energyTypesThatFulfillAttack.Count < missingEnergy;
                    }
                    else
                    {
                        result = false;
                    }
                }
                else
                {
                    result = false;
                }
            }
            
            // The copy is restored on every path, whether the simulation failed, the attacker or
            // action was not found, or the energy check ran.
            match.testMatchOperation = backup;
            return result;
        }
        #endregion
    }
}
