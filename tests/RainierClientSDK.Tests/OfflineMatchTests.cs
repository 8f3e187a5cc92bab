using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ClientNetworking.Models.GameServer;
using MatchLogic;
using RainierClientSDK.Inventory;
using RainierClientSDK.source.Matchmaking;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedSDKUtils;
using Xunit;
using static RainierClientSDK.Tests.TestPlatform;
using ErrorResponse = SharedLogicUtils.DataTypes.ErrorResponse;
using PlayerFacade = RainierClientSDK.source.Player.Player;

namespace RainierClientSDK.Tests
{
    // An offline match against the OfflineAI bot, played through the facades the game calls after LocalRainierClient
    // has set the SDK up: MatchMaker -> OfflineClient -> OfflineMessageHandler -> OfflineAdapter and back through
    // MatchService's handlers, heard through the MatchService callbacks.
    public class OfflineMatchTests : IDisposable
    {
        /// <summary>
        /// Card ids as the card data names them: the player's deck is built from the first two, the
        /// bot's from the last two.
        /// </summary>
        private const string Sparkmouse = "swsh12-5_111";
        private const string LightningEnergy = "ec_4";
        private const string Emberpup = "sv1-002";
        private const string FireEnergy = "ec_2";

        /// <summary>
        /// Every MatchService callback feeds this one queue. xUnit builds a new instance of the
        /// class for each test, so nothing heard carries over between tests.
        /// </summary>
        private readonly MatchEvents events = new MatchEvents();
        private ClientHandler handler;

        /// <summary>
        /// Stops the bot and drops the connection so the next test's set-up does not meet a bot
        /// still playing. Both steps tolerate a test that ended before a bot or handler existed.
        /// </summary>
        public void Dispose()
        {
            OfflineAdapter.GetBot()?.StopAI();
            handler?.Disconnect();
        }

        [Fact]
        public async Task PlaysAMatchAgainstTheBotFromMatchCreatedToGameOver()
        {
            await SetUpOfflineAsync();

            MatchCreated created = await EnterMatchAsync();

            Assert.True(created.offlineMatch);
            // Seat order: the local player sits first and the bot second, which is why the winner
            // below is 2.
            Assert.Equal(new[] { "LocalPlayer", OfflineAI.AccountID }, created.players.Select(player => player.playerId));
            // 60 cards less the opening hand (HandSize 7 in gameData.json)
            Assert.Equal(new[] { 53, 53 }, created.players.Select(player => player.deckSize));
            MatchUserOperations.MatchReadyUp();
            await ChooseActiveAsync();
            MatchInfo match = MatchService.GetMatchInfo();
            // The predicate reads the match state, not the result, so it holds on whichever result
            // leaves round 1 at the player's turn.
            await events.Next<MatchOperationResult>(result => match.myPlayerInfo.isMyTurn && match.GetRoundCount() == 1);

            // The first card in the player's hand that may go to the bench. EnterMatchAsync's deck
            // makes sure one is left after the active choice.
            CardInfo basic = CardInfo.GetAllCardInfos().First(card => card.isMyCard && card.placeableBoardPos.Contains(BoardPos.P1All5Benched));
            MatchUserOperations.PlaceCard(basic.entityID, BoardPos.P1All5Benched);
            await events.Next<MatchOperationResult>(result => result.playerOperation.operationType == OperationType.PLACE_CARD);
            // The same CardInfo object now shows the new position once the PLACE_CARD result has
            // been applied.
            Assert.Equal(BoardPos.p1Bench, basic.currentPos);
            MatchUserOperations.EndTurn();
            // Everything the bot does on its turn is skipped over; only its END_TURN is awaited.
            MatchOperationResult botEndsItsTurn = await events.Next<MatchOperationResult>(result =>
                result.playerOperation.accountID == OfflineAI.AccountID && result.playerOperation.operationType == OperationType.END_TURN);
            Assert.Equal(OperationStatus.ChooseDefinition, botEndsItsTurn.operationStatus);
            var botActive = (CardEntity)match.GetMatchEntities(BoardPos.p2Active).Single();
            // The bot's deck holds 4 Emberpup among 60 cards, so its only possible active is an
            // Emberpup. It carries the one energy attached on the bot's turn.
            Assert.Equal((Emberpup, 1), (botActive.cardSourceID, botActive.attachedEnergy.Count));
            MatchUserOperations.Concede();
            // Only results after the bot's END_TURN are searched, so this is the first Success
            // that follows the concession.
            MatchOperationResult last = await events.Next<MatchOperationResult>(result => result.operationStatus == OperationStatus.Success);

            // Winners are numbered by seat: conceding hands the match to the bot in seat 2.
            Assert.Contains(last.actionModifications, delta => delta is EndGameModification end && end.winner == 2);
            Assert.True(match.gameOver);
            Assert.Equal(2, match.winner);
        }

        // The log replays the operations heard so far on a board of its own, in the order they came.
        [Fact]
        public async Task TheMatchLogReplaysTheOperationsInOrderAndLeavesTheMatchAsItWas()
        {
            MatchInfo match = await MyFirstTurnAsync();
            CardInfo basic = CardInfo.GetAllCardInfos().First(card => card.isMyCard && card.placeableBoardPos.Contains(BoardPos.P1All5Benched));
            MatchUserOperations.PlaceCard(basic.entityID, BoardPos.P1All5Benched);
            await events.Next<MatchOperationResult>(result => result.playerOperation.operationType == OperationType.PLACE_CARD);
            // Both values are captured before printing, to show that printing the log leaves them
            // untouched.
            MatchOperation checks = match.testMatchOperation;
            DateTime finish = match.myPlayerInfo.matchFinishTime;

            string log = match.PrintMatchLog(false);

            // Relies on the log writing each operation as "OperationNumber: n".
            var numbers = Regex.Matches(log, @"OperationNumber: (\d+)").Select(number => int.Parse(number.Groups[1].Value)).ToList();
            // At least two numbers are needed for the order check below to mean anything.
            Assert.True(numbers.Count > 1);
            // OrderBy keeps equal numbers, so this asserts the numbers never decrease.
            Assert.Equal(numbers.OrderBy(number => number), numbers);
            Assert.Same(checks, match.testMatchOperation);
            Assert.Equal(finish, match.myPlayerInfo.matchFinishTime);
        }

        // The game may name a card the SDK holds no card info for: the operation still goes to the server.
        [Fact]
        public async Task OperationsOnACardWithoutCardInfoStillGoOut()
        {
            MatchInfo match = await MyFirstTurnAsync();
            var sent = new List<string>();
            // The event is static, so the handler is removed in finally; otherwise it would
            // outlive this test.
            MatchUserOperations.OnBeforeSendOperationEventHandler heard = (breadcrumb, context) => sent.Add(breadcrumb);
            MatchUserOperations.OnBeforeSendOperation += heard;
            try
            {
                // "unseen" names no card the SDK knows. The attack's guid is found by name among
                // the match's actions.
                MatchUserOperations.AttackCard("unseen", match.GetActionByName("Zap").actionGuid);
                MatchUserOperations.PlaceCard("unseen", BoardPos.P1All5Benched);
                MatchUserOperations.AttachCard("unseen", "unseen too");
                MatchUserOperations.EvolveCard("unseen", "unseen too");
            }
            finally
            {
                MatchUserOperations.OnBeforeSendOperation -= heard;
            }

            // One breadcrumb per call: all four operations reached the send.
            Assert.Equal(4, sent.Count);
        }

        [Fact]
        public async Task CancellingOfflineMatchmakingReachesTheGame()
        {
            await SetUpOfflineAsync();
            var cancelled = new List<ErrorResponse>();

            // Only the cancellation matters here, so the join callback does nothing.
            MatchMaker.EnterMatchmaking(new MatchmakingContext { gameMode = GameMode.local_pvp }, gameId => { }, cancelled.Add);
            // Read before cancelling, to show there was matchmaking to cancel.
            bool wasMatchmaking = MatchMaker.InMatchmaking;
            MatchMaker.RequestCancelMatchmaking();

            Assert.True(wasMatchmaking);
            Assert.False(MatchMaker.InMatchmaking);
            // The test expects exactly this code and message from the offline cancellation.
            Assert.Equal((42066, "Matchmaking canceled"), (cancelled.Single().FirstError.code, cancelled.Single().FirstError.message));
        }

        [Fact]
        public async Task OfflineMatchmakingTellsTheGameThatItJoined()
        {
            await SetUpOfflineAsync();
            var joined = NewSource<string>();

            // An error becomes an exception, so a failure shows up rather than a hang.
            MatchMaker.EnterMatchmaking(new MatchmakingContext { gameMode = GameMode.local_pvp }, gameId => joined.TrySetResult(gameId),
                error => joined.TrySetException(new Exception(error.ToString())));
            await Within(joined);

            Assert.False(MatchMaker.InMatchmaking);
        }

        // On the platform the bot's settings come from a query: when it fails, the offline client hears that the match is not made.
        [Fact]
        public async Task AFailedQueryForTheBotsSettingsCancelsTheOfflineMatch()
        {
            // No handler for the bot's settings is registered after the reset. The test expects
            // the query to fail with code 24011.
            ClientNetworking.InProcessPlatform.Reset();
            PlatformRainierClient rainier = await SetUpPlatformAsync("offline-platform");
            handler = ClientHandler.instance;
            // Offline mode makes MatchMaker go through the platform client's OfflineClient.
            await handler.SwitchOffline(true, new MatchMakerTimerSettings());
            var cancelled = NewSource<ClientNetworking.Models.ErrorResponse>();
            // The failure is heard on the offline client's OnError, so the matchmaking callbacks
            // below are left empty.
            rainier.OfflineClient.OnError = (client, message, error) => cancelled.TrySetResult(error);

            MatchMaker.EnterMatchmaking(new MatchmakingContext { gameMode = GameMode.local_pvp }, gameId => { }, error => { });

            Assert.Equal(24011, (await Within(cancelled)).FirstError.code);
        }

        [Fact]
        public async Task AnOperationTheRulesRefuseIsReportedAndChangesNothing()
        {
            await SetUpOfflineAsync();
            await EnterMatchAsync();
            await ChooseActiveAsync();
            MatchInfo match = MatchService.GetMatchInfo();
            await events.Next<MatchOperationResult>(result => match.myPlayerInfo.isMyTurn && match.GetRoundCount() == 1);
            CardEntity active = match.GetBoardState().p1Active;
            // The deck holds 56 Sparkmouse, so one is still in hand after choosing the active
            // card.
            CardInfo basic = CardInfo.GetAllCardInfos().First(card => card.isMyCard && card.currentPos == BoardPos.p1Hand && card.cardSourceID == Sparkmouse);

            // The SDK's own check already says no; the operation is still sent to prove the rules
            // refuse it too.
            Assert.False(MatchUserOperations.CanPlaceCard(basic.entityID, BoardPos.P1ActiveCenter));
            MatchUserOperations.PlaceCard(basic.entityID, BoardPos.P1ActiveCenter);
            MatchError refused = await events.Next<MatchError>();

            Assert.Contains("Error while queueing Player", refused.Text);
            Assert.Equal(BoardPos.p1Hand, basic.currentPos);
            // Same, not Equal: the active entity object must not have been replaced.
            Assert.Same(active, match.GetBoardState().p1Active);
        }

        [Fact]
        public async Task ASelectionOfTwoCardsForTheActiveSpotIsRefused()
        {
            await SetUpOfflineAsync();
            await EnterMatchAsync();
            PlayerSelection choose = await events.Next<PlayerSelection>();
            MatchInfo match = MatchService.GetMatchInfo();
            var group = ((EntitySelection)choose.variableSelection).selectionGroups[0];

            // The hand has 7 cards and at most 4 are energy, so at least 3 Basics are valid
            // options and Take(2) finds two.
            group.selectedOptions.AddRange(group.validOptions.Take(2).Select(option => option.cardAddress));
            MatchUserOperations.SelectInput(choose);
            MatchError refused = await events.Next<MatchError>();

            Assert.Contains("Selection Failed Validate", refused.Text);
            Assert.Null(match.GetBoardState().p1Active);
        }

        // While the player chooses the active card nothing else is under way: the connection then delivers the
        // server's next two results in the wrong order.
        [Fact]
        public async Task AResultAheadOfTheNextIndexWaitsInTheQueueForTheMissingOne()
        {
            await SetUpOfflineAsync();
            await EnterMatchAsync();
            await events.Next<PlayerSelection>();
            MatchInfo match = MatchService.GetMatchInfo();
            // While the selection is pending nothing else is under way, so the server's next
            // result would be index + 1.
            int index = match.currentMessageIndex;

            // index + 2 comes first and must be held until index + 1 arrives.
            Deliver(match, MessageType.MATCH_OPERATION, Result(match, index + 2));
            Deliver(match, MessageType.MATCH_OPERATION, Result(match, index + 1));
            MatchOperationResult first = await events.Next<MatchOperationResult>();
            MatchOperationResult second = await events.Next<MatchOperationResult>();

            Assert.Equal(new[] { index + 1, index + 2 }, new[] { first.messageIndex, second.messageIndex });
            // The index ends at the last result applied, not the last one received.
            Assert.Equal(index + 2, match.currentMessageIndex);
        }

        // The same, the early result coming in an ordered group of messages.
        [Fact]
        public async Task AGroupHoldingAResultAheadOfTheNextIndexWaitsForTheMissingOne()
        {
            await SetUpOfflineAsync();
            await EnterMatchAsync();
            await events.Next<PlayerSelection>();
            MatchInfo match = MatchService.GetMatchInfo();
            int index = match.currentMessageIndex;
            // The early result is wrapped inside an ordered group message instead of being sent on
            // its own.
            var ahead = new ServerMessage(MessageType.MATCH_OPERATION, Result(match, index + 2), OfflineAI.AccountID, match.currentOperationId, match.matchID);

            Deliver(match, MessageType.ORDERED_CLIENT_MESSAGE_GROUP, new List<ServerMessage> { ahead });
            Deliver(match, MessageType.MATCH_OPERATION, Result(match, index + 1));
            // Only once the missing index + 1 is applied does the grouped result follow.
            await events.Next<MatchOperationResult>(result => result.messageIndex == index + 1);

            Assert.Equal(index + 2, (await events.Next<MatchOperationResult>()).messageIndex);
        }

        // A server may seat the local player second.
        [Fact]
        public async Task TheLocalPlayerSeatedSecondOwnsTheirEntities()
        {
            await SetUpOfflineAsync();
            await EnterMatchAsync();
            // Not player 1, yet owned by the local player. Its entityID is what the players list
            // below names.
            var me = new PlayerEntity { isPlayer1 = false, ownerPlayerId = "LocalPlayer" };
            // A second MATCH_CREATED, with a new match id and the bot listed first. It travels on
            // the first match's routing, and the match is then found under "seated-second".
            Deliver(MatchService.GetMatchInfo(), MessageType.MATCH_CREATED, new MatchCreated
            {
                matchId = "seated-second",
                players = new[]
                {
                    new PlayerDetails(new GameState.PlayerInfo { playerID = OfflineAI.AccountID, playerName = "Professor" }, "", 60),
                    new PlayerDetails(new GameState.PlayerInfo { playerID = "LocalPlayer", playerName = "Me" }, me.entityID, 60),
                },
            });
            await events.Next<MatchCreated>();
            MatchInfo second = MatchService.GetMatchInfo("seated-second");
            // Index 1: the first result of the new match.
            MatchOperationResult result = Result(second, 1);
            result.updatedEntities.Add(me);

            Deliver(second, MessageType.MATCH_OPERATION, result);
            // Filtered by match id, since the first match may still be producing results of its
            // own.
            await events.Next<MatchOperationResult>(heard => heard.playerOperation.matchID == second.matchID);

            // Ownership has to follow the seat, not isPlayer1.
            Assert.True(second.IsMyEntity(me.entityID));
        }

        [Fact]
        public async Task CatchUpResyncsOnlyAMatchThatIsBehind()
        {
            await SetUpOfflineAsync();
            await EnterMatchAsync();
            await events.Next<PlayerSelection>();
            MatchInfo match = MatchService.GetMatchInfo();
            int index = match.currentMessageIndex;

            // Same index as the match is at: this catch-up is not passed on. The first CatchUpData
            // heard must be the second one.
            Deliver(match, MessageType.BOARD_STATE_MATCH_CATCH_UP, new CatchUpData { messageIndex = index, operationId = "in-sync", operationStatus = OperationStatus.ChooseDefinition });
            Deliver(match, MessageType.BOARD_STATE_MATCH_CATCH_UP, new CatchUpData { messageIndex = index + 5, operationId = "server-op", operationStatus = OperationStatus.Waiting });
            CatchUpData caughtUp = await events.Next<CatchUpData>();

            Assert.Equal("server-op", caughtUp.operationId);
            // A match that is behind takes the server's index, operation id and status.
            Assert.Equal(index + 5, match.currentMessageIndex);
            Assert.Equal("server-op", match.currentOperationId);
            Assert.Equal(OperationStatus.Waiting, match.currentOperationStatus);
        }

        // LocalRainierClient.Setup offline, as the game starts the SDK.
        private async Task SetUpOfflineAsync()
        {
            await SetUpAsync(new LocalRainierClient(), "offline-install", false);
            handler = ClientHandler.instance;
            // All callbacks share one queue, so Next sees events of every type in the order they
            // arrived.
            MatchService.receiveMatchCreated = (matchId, created) => events.Add(created);
            MatchService.receiveMatchOperationResult = (matchId, result, deltas) => events.Add(result);
            MatchService.receivePlayerSelection = (matchId, selection) => events.Add(selection);
            MatchService.receiveOpponentSelection = (matchId, selection) => events.Add(selection);
            MatchService.receiveMatchError = (matchId, error) => events.Add(new MatchError(error));
            MatchService.receiveMatchCatchUp = (matchId, catchUp) => events.Add(catchUp);
        }

        // The player's active deck holds enough Basics that one is left in hand after choosing the active card;
        // the bot is given its deck as the game gives it.
        private async Task<MatchCreated> EnterMatchAsync()
        {
            // 56 Basics + 4 energy = 60 cards. A hand of 7 always holds at least 3 Basics.
            var deck = new DeckInfo { deckName = "Sparks", cards = { [Sparkmouse] = 56, [LightningEnergy] = 4 } };
            // The deck must be in the collection before SetActiveDeckAsync names it by
            // collectionID.
            InventoryService.deck.UpdateCollection(deck, Fail);
            await PlayerFacade.SetActiveDeckAsync(GameMode.local_pvp, deck.collectionID, Fail);
            // Set before matchmaking, since the match is built with the bot's settings when it is
            // entered.
            OfflineAdapter.SetOpponentCustomization(new PlayerSettings
            {
                name = "Professor",
                deckInfo = new DeckInfo { deckName = "Embers", cards = { [Emberpup] = 4, [FireEnergy] = 56 } },
            });

            // Matchmaking errors are queued as MatchError, so a waiting Next lists them in its
            // timeout message.
            MatchMaker.EnterMatchmaking(new MatchmakingContext { gameMode = GameMode.local_pvp, deckID = deck.collectionID },
                gameId => { }, error => events.Add(new MatchError(error.ToString())));
            return await events.Next<MatchCreated>();
        }

        // Both players choose their active card; the player previews the first Basic offered, then picks it.
        private async Task ChooseActiveAsync()
        {
            PlayerSelection choose = await events.Next<PlayerSelection>();
            var group = ((EntitySelection)choose.variableSelection).selectionGroups[0];
            group.selectedOptions.Add(group.validOptions[0].cardAddress);
            // A preview of the choice: the server answers it with an INPROGRESS result.
            // SelectInput below then commits the choice.
            MatchUserOperations.SendInputUpdate(choose);
            Assert.Equal(OperationStatus.OperationStatus_INPROGRESS, (await events.Next<MatchOperationResult>()).operationStatus);
            MatchUserOperations.SelectInput(choose);
            // The bot's choice arrives as an opponent selection, once both active cards are
            // chosen.
            await events.Next<OpponentSelectionInfo>();
        }

        // The match once both players chose their active cards, at the player's first turn.
        private async Task<MatchInfo> MyFirstTurnAsync()
        {
            await SetUpOfflineAsync();
            await EnterMatchAsync();
            await ChooseActiveAsync();
            MatchInfo match = MatchService.GetMatchInfo();
            await events.Next<MatchOperationResult>(result => match.myPlayerInfo.isMyTurn && match.GetRoundCount() == 1);
            return match;
        }

        // A server message as the connection hands it to MatchService.
        private void Deliver(MatchInfo match, MessageType messageType, object payload)
        {
            // Sent as if from the bot, on the match's current operation.
            var message = new ServerMessage(messageType, payload, OfflineAI.AccountID, match.currentOperationId, match.matchID);
            // Serialised to JSON bytes so the message takes the same path as one from the
            // connection. There is no sender client.
            handler.RainierClient.OfflineClient.OnPlayerMessage(null, new PlayerMessage { message = ServerMessage.GetJsonBytes(message) });
        }

        private static MatchOperationResult Result(MatchInfo match, int messageIndex)
        {
            // A NULL operation by "SERVER": it changes nothing but the message index.
            return new MatchOperationResult
            {
                operationID = match.currentOperationId,
                messageIndex = messageIndex,
                operationStatus = OperationStatus.ChooseDefinition,
                playerOperation = new PlayerOperation(OperationType.NULL, match.matchID, "", accountID: "SERVER"),
            };
        }

        /// <summary>
        /// A type of its own, so errors are told apart from other events in the queue.
        /// </summary>
        private sealed class MatchError
        {
            public readonly string Text;

            public MatchError(string text)
            {
                Text = text;
            }
        }

        // What the callbacks heard, in order; Next waits for the first event after the previous one matched.
        private sealed class MatchEvents
        {
            /// <summary>
            /// Callbacks may add from other threads than the waiting test, so every access takes
            /// this lock.
            /// </summary>
            private readonly List<object> heard = new List<object>();
            /// <summary>
            /// Position of the first event not yet examined; it only moves forward.
            /// </summary>
            private int next;

            public void Add(object heardEvent)
            {
                lock (heard)
                {
                    heard.Add(heardEvent);
                }
            }

            public async Task<T> Next<T>(Func<T, bool> matches = null, int timeoutMs = 30000)
            {
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (DateTime.UtcNow < deadline)
                {
                    lock (heard)
                    {
                        // Events that do not match are passed over for good: a later Next never
                        // sees them.
                        for (; next < heard.Count; next++)
                        {
                            if (heard[next] is T found && (matches == null || matches(found)))
                            {
                                // The next search starts after the event returned.
                                next++;
                                return found;
                            }
                        }
                    }
                    // Polls every 20 ms until the deadline; the default is 30 s.
                    await Task.Delay(20);
                }
                lock (heard)
                {
                    // The timeout message lists everything heard, matched or not.
                    throw new TimeoutException($"no {typeof(T).Name} within {timeoutMs} ms; heard: {string.Join(", ", heard.Select(Describe))}");
                }
            }

            private static string Describe(object heardEvent)
            {
                switch (heardEvent)
                {
                    case MatchOperationResult result:
                        return $"result #{result.messageIndex} {result.playerOperation?.operationType} by {result.playerOperation?.accountID} {result.operationStatus}";
                    case MatchError error:
                        return "error " + error.Text;
                    default:
                        return heardEvent.GetType().Name;
                }
            }
        }
    }
}
