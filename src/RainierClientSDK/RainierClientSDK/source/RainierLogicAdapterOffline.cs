using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MatchLogic;
using ClientNetworking.Models;
using RainierClientSDK.source.CardInfo;
using SharedSDKUtils;
using RainierClientSDK.source.Game;
using RainierClientSDK.source.OfflineMatch;
using TimeProvider.source;
using SharedLogicUtils.DataTypes;

namespace RainierClientSDK
{
    /// <summary>
    /// Every field is static, so values set through the Set* methods stay in place until a later
    /// CreateGame consumes them or ClearSettings removes them.
    /// </summary>
    public static class OfflineAdapter
    {
        /// <summary>
        /// Carries both players' identities and the feature flags into InitializeGameState.
        /// featureFlag is enumerated, so it must not be null.
        /// </summary>
        public struct InitializeGameContext
        {
            public string playerName;
            public string playerId;
            public string opponentName;
            public string opponentId;
            public Dictionary<string, bool> featureFlag;

            public InitializeGameContext(string playerName, string playerId, string opponentName, string opponentId, Dictionary<string, bool> featureFlag)
            {
                this.playerName = playerName;
                this.playerId = playerId;
                this.opponentName = opponentName;
                this.opponentId = opponentId;
                this.featureFlag = featureFlag;
            }
        }

        public static bool aiAutoEndTurn = false;
        /// <summary>
        /// Built by CreateBot. ResolveOperation and SendOpponentSelection call it without a null
        /// check, so it has to exist before any operation resolves.
        /// </summary>
        private static OfflineAI bot;
        /// <summary>
        /// When set, InitializeGame goes down the customization path at once, and ReceiveOperation
        /// uses these settings instead of the payload's.
        /// </summary>
        private static SharedSDKUtils.PlayerSettings newPlayerSettings = null;
        /// <summary>
        /// When null, the opponent's settings are fetched through offlineMatchQueries instead.
        /// </summary>
        private static SharedSDKUtils.PlayerSettings opponentSettings = null;
        /// <summary>
        /// Passed to the start operation as handCap. CreateGame resets it to 6 afterwards, so
        /// SetPrizeCount affects only the next game created.
        /// </summary>
        private static int prizeCount = 6;
        /// <summary>
        /// The goFirst flag used with boardState. CreateGame sets it back to true after loading a
        /// board.
        /// </summary>
        private static bool first = true;
        /// <summary>
        /// An optional preset board. When set, CreateGame takes both decks from it, loads it over
        /// the started match and then sets it to null.
        /// </summary>
        private static MatchBoard boardState;
        private static ICardInfoQueries cardInfoQueries;
        private static IGameDataQueries gameQueries;
        private static IOfflineMatchQueries offlineMatchQueries;

        /// <summary>
        /// Must run before a game is created, because CreateGame and CreateAICustomizations await
        /// these query objects.
        /// </summary>
        public static void Setup(ICardInfoQueries providedCardInfoQueries, IGameDataQueries gameDataQueries, IOfflineMatchQueries providedMatchQueries)
        {
            cardInfoQueries = providedCardInfoQueries;
            gameQueries = gameDataQueries;
            offlineMatchQueries = providedMatchQueries;
        }

        /// <summary>
        /// state may be null because it is read through ?.. playerID is accepted but not written to
        /// the output.
        /// </summary>
        private static void LogMsg(string message, GameState state, string operationID, string messageID, string playerID)
        {
            Console.WriteLine($"OfflineAdapter Log \nMatchID:" + state?.matchId + "\nOperationID:" + operationID + "\nmessageID:" + messageID + "\n" + message);
        }

        //creates a new match with two players, and their decks,
        public static GameState? InitializeGame(InitializeGameContext context)
        {
            try
            {
                LogMsg("RainierLogicAdapter InitializeGame create Match", null, "", "", "");
                var newGame = InitializeGameState(context);
                LogMsg("RainierLogicAdapter InitializeGame AddPlayers\nPlayer1ID:" + context.playerId + "\nPlayer2ID:" + context.opponentId, newGame, "", "", "");
                // With stored settings, a synthetic UpdatePlayerCustomizations message goes
                // straight into ReceiveOperation. That can run CreateGame synchronously before
                // this method returns. Otherwise the client is sent a NewMatchRequest carrying the
                // new state.
                if (newPlayerSettings != null)
                {
                    var settingsMessage = new ServerMessage(MessageType.UpdatePlayerCustomizations, newPlayerSettings, context.playerId, Guid.NewGuid().ToString(), newGame.matchId, ResultCode.Success);
                    ReceiveOperation(context.playerId, newGame, settingsMessage);
                }
                else
                {
                    SendMessage(new ServerMessage(MessageType.NewMatchRequest, newGame, context.playerId, Guid.NewGuid().ToString(), newGame.matchId, ResultCode.Success));
                }
                return newGame;
            }
            catch (Exception ex)
            {
                // Any failure, including a null featureFlag, is logged and reported as an error
                // message with empty ids, and the caller gets null.
                LogMsg("Exception on InitializeGame: " + ex.Message + "\n" + ex.StackTrace, null, "", "", "");
                var msg = CreateErrorMessage(null, null, "Exception on InitializeGame: " + ex.Message + "\n" + ex.StackTrace + "\n" + ex.InnerException?.Message, "", null);
                SendMessage(msg);
                return null;
            }
        }

        /// <summary>
        /// Slot 0 always holds the local player and slot 1 the opponent. The rest of the adapter
        /// relies on that order. The match id is a fresh Guid string.
        /// </summary>
        private static GameState InitializeGameState(InitializeGameContext context)
        {
            string matchid = Guid.NewGuid().ToString();
            var newGame = new GameState() { matchId = matchid };
            newGame.playerInfos[0].playerName = context.playerName;
            newGame.playerInfos[1].playerName = context.opponentName;
            newGame.playerInfos[0].playerID = context.playerId;
            newGame.playerInfos[1].playerID = context.opponentId;
            // The source is a Dictionary, so its keys are unique among themselves while they are
            // copied.
            foreach (var flag in context.featureFlag)
            {
                newGame.featureFlags.Add(flag.Key, flag.Value);
            }
            return newGame;
        }

        //resolves the operation, if the operation is complete
        // deals with operation logic from the "server"
        // sends/writes to the console if need be
        // if the operation is incomplete, simulates a user input based on the AI logic and sends a message back to the console if need be
        internal static void HandleOperation(MatchOperation newOperation, string accountID, string messageID, GameState state)
        {
            // Once the game is over, further operations are dropped without a reply.
            if (newOperation.workingBoard.isGameOver)
                return;
            // Handle advances the operation. ResolveOperation then sends the outcome and returns
            // false only for an Error status, which leaves CurrentOperation unchanged.
            newOperation.Handle();
            if (ResolveOperation(accountID, newOperation, state, messageID))
            {
                // The outgoing current operation is stored in the history, replacing an entry with
                // the same id if there is one. The history is then trimmed to its last entry.
                // Example: history [A], current B, so B is appended to give [A,B], trimmed to [B],
                // and the new operation becomes current.
                int index = state.PreviousOperations.FindIndex(x => x.operationID == state.CurrentOperation.operationID);
                if (index != -1)
                {
                    state.PreviousOperations[index] = state.CurrentOperation;
                }
                else
                {
                    state.PreviousOperations.Add(state.CurrentOperation);
                }
                while (state.PreviousOperations.Count > 1)
                {
                    state.PreviousOperations.RemoveAt(0);
                }
                state.CurrentOperation = newOperation;
            }
        }

        //the api gateway function for the server
        //will route the operation to the correct logic in the server
        public static void ReceiveOperation(string playerId, GameState state, ServerMessage serverMessage)
        {
            try
            {
                LogMsg("OfflineAdapter ReceiveOperation\n" + serverMessage.Print(), state, serverMessage.operationID, serverMessage.messageID, playerId);
                // Message types without a case here are ignored without a reply.
                switch (serverMessage.messageType)
                {
                    case MessageType.UpdatePlayerCustomizations:
                        LogMsg("OfflineAdapter receive UpdatePlayerCustomizations\n" + serverMessage.Print(), state, serverMessage.operationID, serverMessage.messageID, playerId);
                        PlayerSettings settings = newPlayerSettings != null ? newPlayerSettings : serverMessage.GetValue<PlayerCustomizationsPayload>().PlayerSettings;
                        UpdateCustomizations(state, settings, playerId, serverMessage.messageID);
                        // Any id other than slot 0's player id fills slot 1, so "professor" places
                        // these settings in the opponent slot.
                        if (opponentSettings != null)
                        {
                            UpdateCustomizations(state, opponentSettings, "professor", serverMessage.messageID);
                        }
                        else
                        {
                            // Blocks until the AI settings arrive. CreateAICustomizations then
                            // calls UpdateCustomizations, which creates the game once both slots
                            // are filled.
                            CreateAICustomizations(state, settings.gameMode, serverMessage.messageID).Wait();
                        }
                        break;
                    case MessageType.PlayerOperation:
                        var playerOp = serverMessage.GetValue<PlayerOperation>();
                        LogMsg("OfflineAdapter receive playerOperation \n" + playerOp.Print(), state, serverMessage.operationID, serverMessage.messageID, playerId);
                        // CreateOperation has already sent the matching error message by the time
                        // it returns null.
                        MatchOperation? operation = CreateOperation(playerId, playerOp, state, serverMessage.messageID);
                        if (operation == null)
                        {
                            LogMsg("Player " + playerId + " Failed to create New Operation", state, serverMessage.operationID, serverMessage.messageID, playerId);
                            return;
                        }
                        HandleOperation(operation, playerId, serverMessage.messageID, state);
                        LogMsg("OfflineAdapter finish playerOperation \n" + playerOp.Print(), state, serverMessage.operationID, serverMessage.messageID, playerId);
                        break;
                    case MessageType.PlayerSelection:
                        PlayerSelection selection = serverMessage.GetValue<PlayerSelection>();
                        LogMsg("OfflineAdapter receive PlayerSelection \n" + selection.Print(), state, serverMessage.operationID, serverMessage.messageID, playerId);
                        // An invalid selection leaves the current operation untouched and only
                        // sends an error.
                        if (!selection.ValidateSelection())
                        {
                            SendMessage(CreateErrorMessage(state.CurrentOperation, state.CurrentOperation.playerOperation, "Player " + playerId + " Selection Failed Validate", serverMessage.messageID, state));
                            return;
                        }
                        // The selection completes the pending input on the current operation, and
                        // the operation is then handled again.
                        state.CurrentOperation.UpdateSelectionAndMarkComplete(selection);
                        HandleOperation(state.CurrentOperation, playerId, serverMessage.messageID, state);
                        break;
                    case MessageType.PlayerSelectionSimulation:
                        PlayerSelection simulatedSelection = serverMessage.GetValue<PlayerSelection>();
                        // The preview works on a copy returned by CopyState, so the modifications
                        // are computed without advancing the real match.
                        GameState falseState = state.CopyState();
                        LogMsg("OfflineAdapter receive PlayerSelection \n" + simulatedSelection.Print(), falseState, serverMessage.operationID, serverMessage.messageID, playerId);
                        MatchOperation falseOperation = falseState.CurrentOperation;
                        falseOperation.UpdateSelection(simulatedSelection);
                        StateInformation falseInfo = new StateInformation(falseOperation, falseOperation.GetCurrentAction().triggerEvent, falseOperation.GetCurrentAction());
                        falseOperation.GetCurrentAction().SetupState(falseOperation.workingBoard);
                        List<ActionModification> modifications = new List<ActionModification>();
                        simulatedSelection.MatchInputUpdateSimulation(falseOperation, falseInfo, ref modifications);
                        // If an "as often as you like" interrupt applies, the selection is
                        // committed instead. It is applied to the operation of a second copy, and
                        // that operation is handled against the real state, so on success it
                        // replaces state.CurrentOperation.
                        if (falseOperation.IsAsOftenAsYouLikeToggledOnForParentAction() && falseOperation.HasAsOftenAsYouLikeInterrupt(falseInfo, modifications))
                        {
                            GameState newState = state.CopyState();
                            newState.CurrentOperation.UpdateSelectionAndMarkComplete(simulatedSelection);
                            HandleOperation(newState.CurrentOperation, playerId, serverMessage.messageID, state);
                        }
                        else
                        {
                            // Otherwise the computed modifications are attached to the copied
                            // operation and sent as an input-update result, starting from its
                            // lastSentDeltaIndex.
                            falseOperation.status = OperationStatus.HasUpdates;
                            falseOperation.actionModifications.AddRange(modifications);
                            SendMessage(CreateMatchOperationMessages(falseOperation, playerId, falseOperation.lastSentDeltaIndex, serverMessage.messageID, state, true));
                        }
                        break;
                    case MessageType.ChangeCoinState:
                        // The coin value is passed to the board unchanged, with no range check
                        // here.
                        int coin = serverMessage.GetValue<int>();
                        LogMsg($"OfflineAdapter receive ChangeCoinState {coin}", state, serverMessage.operationID, serverMessage.messageID, playerId);
                        state.CurrentOperation.workingBoard.SetCoinState(coin);
                        break;
                    case MessageType.ChangeDeckOrder:
                        // Item1 true selects player 1's deck. Item2 lists card source ids in the
                        // order wanted from the top of the deck.
                        Tuple<bool, List<string>> valuePair = serverMessage.GetValue<Tuple<bool, List<string>>>();
                        LogMsg($"OfflineAdapter receive ChangeDeckOrder for player1? {valuePair.Item1}", state, serverMessage.operationID, serverMessage.messageID, playerId);
                        SetDeckOrderForPlayer(state, valuePair.Item1, valuePair.Item2);
                        break;
                }
            }
            catch (Exception ex)
            {
                LogMsg("Exception in ReceiveOperation", state, serverMessage.operationID, serverMessage.messageID, playerId);
                // The name is looked up by matching slot 0's id, and any other id resolves to slot
                // 1's name.
                string PlayerName = playerId == state.playerInfos[0].playerID ? state.playerInfos[0].playerName : state.playerInfos[1].playerName;
                var sb = new StringBuilder();
                sb.AppendLine($"Exception in ReceiveOperation:");
                sb.AppendLine($"match id: {state.matchId}");
                sb.AppendLine($" Player id: {PlayerName}");
                sb.AppendLine($"operation id: {serverMessage.operationID}");
                sb.AppendLine($"message id: {serverMessage.messageID}");
                sb.AppendLine(ex.ToString());

                string exceptionInfo = sb.ToString();

                // The error carries the full exception text. CurrentOperation is read with ?. for
                // its player operation, so it may be null here.
                SendMessage(CreateErrorMessage(state.CurrentOperation, state.CurrentOperation?.playerOperation, exceptionInfo, serverMessage.messageID, state));
            }
        }

        private static void UpdateCustomizations(GameState state, PlayerSettings playerSettings, string playerID, string messageID)
        {
            // The slot is chosen only by matching slot 0's id. Every other id, including an AI
            // name, fills slot 1.
            if (state.playerInfos[0].playerID.Equals(playerID))
            {
                state.playerInfos[0].sentPlayerInfo = true;
                state.playerInfos[0].settings = playerSettings;
                // The local player's name is replaced only by a non-empty settings name. The
                // opponent's name falls back to "Professor".
                if (!String.IsNullOrEmpty(playerSettings.name))
                {
                    state.playerInfos[0].playerName = playerSettings.name;
                }
            }
            else
            {
                state.playerInfos[1].sentPlayerInfo = true;
                state.playerInfos[1].settings = playerSettings;
                state.playerInfos[1].playerName = !String.IsNullOrEmpty(playerSettings.name) ? playerSettings.name : "Professor";
            }
            // The game starts only after both slots have reported. It uses slot 0's game and match
            // mode and blocks until CreateGame finishes.
            if (state.playerInfos[0].sentPlayerInfo && state.playerInfos[1].sentPlayerInfo)
            {
                CreateGame(state, messageID, state.playerInfos[0].settings.gameMode, state.playerInfos[0].settings.matchMode).Wait();
            }
        }

        //creates the start op for the players initial cards
        // sets the leading "CurrentOperation" in the state to this start operation
        private static async Task CreateGame(GameState state, string messageID, GameMode gameMode, MatchMode matchMode)
        {
            //matchid, playerid, username, carddata, opponentid, opponentusername, opponentdeck
            List<string> deckData = new List<string>();
            // These hold one card id per copy for each player. deckData is both decks together and
            // is used only to fill the card cache.
            List<string> deckListP1 = new List<string>();
            List<string> deckListP2 = new List<string>();
            // A preset board supplies its own card lists, and the settings decks are not read.
            if (boardState != null)
            {
                deckData = boardState.AllCardIDs();
                deckListP1 = boardState.Player1CardIDs();
                deckListP2 = boardState.Player2CardIDs();
            }
            else
            {
                // Expands card counts into repeated ids. Example: {"a":2,"b":1} becomes [a,a,b].
                foreach (var cardData in state.playerInfos[0].settings.deckInfo.cards)
                {
                    for(int i = 0; i < cardData.Value; i++)
                    {
                        deckListP1.Add(cardData.Key);
                    }
                }

                foreach (var cardData in state.playerInfos[1].settings.deckInfo.cards)
                {
                    for(int i = 0; i < cardData.Value; i++)
                    {
                        deckListP2.Add(cardData.Key);
                    }
                }

                deckData.AddRange(deckListP1);
                deckData.AddRange(deckListP2);
            }
            // Both caches must be filled before the start operation is built. On failure a
            // CancelLoadingError is sent and no operation is created, so CurrentOperation keeps
            // its previous value.
            if (!await CreateCardDataCacheMessage(deckData))
            {
                SendMessage(CreateCancelErrorMessage("Failed to update card cache"));
                return;
            }

            if (!await CreateGameDataCacheMessage(gameMode, state.CanUseDebug))
            {
                SendMessage(CreateCancelErrorMessage("Failed to update game cache"));
                return;
            }

            LogMsg("OfflineAdapter CreateGame startGameOperation", state, "", messageID, "");
            var startGameOperation = new MatchOperation(state.matchId,
                                                        gameMode,
                                                        GameplayType.Test,
                                                        state.playerInfos[0].playerID,
                                                        state.playerInfos[0].playerName,
                                                        deckListP1.ToArray(),
                                                        1500,
                                                        state.playerInfos[0].settings.useMatchTimer,
                                                        state.playerInfos[0].settings.useOperationTimer,
                                                        state.playerInfos[0].settings.useAutoSelect,
                                                        state.playerInfos[1].playerID,
                                                        state.playerInfos[1].playerName,
                                                        deckListP2.ToArray(),
                                                        1500,
                                                        state.playerInfos[1].settings.useMatchTimer,
                                                        state.playerInfos[1].settings.useOperationTimer,
                                                        state.playerInfos[1].settings.useAutoSelect,
                                                        DateBasedVersion.DefaultVersion,
                                                        matchMode,
                                                        handCap: prizeCount,
                                                        state.CanUseDebug,
                                                        state.featureFlags);

            // Resets the prize count so a later game uses 6 unless SetPrizeCount is called again.
            prizeCount = 6;
            LogMsg("OfflineAdapter CreateGame QueuePlayerOperation", state, startGameOperation.operationID, messageID, "");
            startGameOperation.QueuePlayerOperation();
            //queue and handle the start of the operation (this would normally happen on a per user basis, 
            // but it has to come after in the online version so that the get decks function is called first)
            LogMsg("OfflineAdapter CreateGame startGameOperation.Handle", state, startGameOperation.operationID, messageID, "");
            // The operation is queued and then handled before it becomes current, so
            // ResolveOperation below sees its settled status.
            startGameOperation.Handle();

            state.CurrentOperation = startGameOperation;
            state.PreviousOperations.Add(startGameOperation);

            // MatchCreated is queued ahead of the start operation's result messages.
            SendMessage(CreateMatchFound(state, startGameOperation));
            ResolveOperation(state.playerInfos[0].playerID, startGameOperation, state, messageID);
            // The preset board is laid over the started operation, and the one-shot board and turn
            // override is then cleared.
            if (boardState != null)
            {
                LoadBoardState(boardState, first, state, state.playerInfos[0].playerID, messageID);
                boardState = null;
                first = true;
            }
        }

        //creates an operation based on a new operation created by a player
        internal static MatchOperation? CreateOperation(string playerID, PlayerOperation playerOperation, GameState state, string messageID)
        {
            // Any id other than slot 0's resolves to slot 1's name.
            string PlayerName = playerID == state.playerInfos[0].playerID ? state.playerInfos[0].playerName : state.playerInfos[1].playerName;


            // Only one operation may be open at a time. An UpdateCustomizations operation is the
            // single exception and closes an unfinished one.
            if (state.CurrentOperation.status != OperationStatus.Complete && playerOperation.operationType != OperationType.UpdateCustomizations)
            {
                SendMessage(CreateErrorMessage(state.CurrentOperation, playerOperation, "Player " + PlayerName + " cannot perform operation while one is unfinished", messageID, state));
                return null;
            }
            state.CurrentOperation.status = OperationStatus.Complete;
            // The new operation is built from the player's request and the operation before it.
            MatchOperation operation = new MatchOperation(playerOperation, state.CurrentOperation);
            operation.QueuePlayerOperation();
            // Queueing can fail, and the Error status is checked right away so a failed operation
            // never reaches HandleOperation.
            if (operation.status == OperationStatus.Error)
            {
                SendMessage(CreateErrorMessage(operation, playerOperation, "Error while queueing Player " + PlayerName + " operation", messageID, state));
                return null;
            }
            return operation;
        }

        //performs the operationSimulates the operation creation and simulates opponent selections (if able)
        private static bool ResolveOperation(string accountID, MatchOperation currentOperation, GameState state, string messageID)
        {
            // The status chooses the path. HasUpdates means the operation waits for a selection,
            // Error sends a failure, and every other status is passed to the bot.
            switch (currentOperation.status)
            {
                case OperationStatus.HasUpdates:
                    // Results always go to slot 0's player id, and player 1's owner receives the
                    // full board.
                    string playerID = state.playerInfos[0].playerID;
                    SendMessage(CreateMatchOperationMessages(currentOperation, playerID, currentOperation.lastSentDeltaIndex, messageID, state));
                    PlayerSelection mockPrevSelection = currentOperation.GetPreviousSelection();
                    // The local player gets either its own selection prompt or an
                    // opponent-selection message, depending on who owns the selection. The bot is
                    // sent the selection only when "professor" owns it.
                    SendMessage(CreatePlayerSelection(currentOperation, mockPrevSelection, playerID, messageID, state));
                    SendOpponentSelection(currentOperation, mockPrevSelection, "professor");
                    // Moves the delta cursor past every modification sent. Example: 5
                    // modifications sent from index 0 set it to 5, so the next result starts at
                    // the sixth.
                    currentOperation.lastSentDeltaIndex = currentOperation.actionModifications.Count;
                    return true;

                // Returning false keeps HandleOperation from replacing CurrentOperation with the
                // failed operation.
                case OperationStatus.Error:
                    SendMessage(CreateErrorMessage(currentOperation, currentOperation.playerOperation, "Error performing operation", messageID, state));
                    return false;

                default:
                    string accID = state.playerInfos[0].playerID;
                    SendMessage(CreateMatchOperationMessages(currentOperation, accID, currentOperation.lastSentDeltaIndex, messageID, state));
                    // The bot is given the finished operation so it can react to it.
                    bot.ReceiveOperation(currentOperation);
                    currentOperation.lastSentDeltaIndex = currentOperation.actionModifications.Count;
                    return true;
            }
        }

        //interconnectivity to the client side server.
        public static void SendMessage(ServerMessage message)
        {
            // Every outgoing message from the adapter passes through here to
            // OfflineClient.Instance.AddMessage.
            OfflineClient.Instance.AddMessage(message);
        }

        /// <summary>
        /// Sends the messages one by one, in list order.
        /// </summary>
        public static void SendMessage(List<ServerMessage> messages)
        {
            foreach (var message in messages)
            {
                SendMessage(message);
            }
        }

        /// <summary>
        /// With no operation or state, the error's account, operation and match ids are all empty.
        /// </summary>
        private static void SendErrorMessage(string messageText, string messageID)
        {
            SendMessage(CreateErrorMessage(null, null, messageText, messageID, null));
        }

        /// <summary>
        /// The error callback clears success. The response is added to GameDataCache only when no
        /// error was reported.
        /// </summary>
        private static async Task<bool> CreateGameDataCacheMessage(GameMode mode, bool debug)
        {
            bool success = true;
            var boardEntity = new BoardEntity(mode, debug);
            var response = await gameQueries.GetGameDataAsync(boardEntity, (SharedLogicUtils.DataTypes.ErrorResponse response) =>
            {
                success = false;
                return;
            });
            if(success)
            {
                GameDataCache.AddCachedObjects(response);
            }
            return success;
        }

        internal static async Task<bool> CreateCardDataCacheMessage(List<string> cards)
        {
            bool success = true;
            // Duplicates are removed before the request. Example: [a,a,b] asks for 2 cards.
            var uniqueCards = cards.Distinct().ToList();
            var cardDatas = await cardInfoQueries.GetCardDataAsync(uniqueCards, (SharedLogicUtils.DataTypes.ErrorResponse errorResponse) =>
            {
                success = false;
                return;
            });
            if (success)
            {
                // A null reply, or one whose count differs from the number of unique ids asked
                // for, counts as failure, and nothing is cached.
                if(cardDatas == null || cardDatas.Count != uniqueCards.Count)
                {
                    return false;
                }
                CardCache.Add(new List<CardSource>(cardDatas));
            }
            return success;
        }

        private static async Task CreateAICustomizations(GameState state, GameMode gameMode, string messageID)
        {
            bool success = true;
            // On success the AI's settings name is used as its id. Because it is not slot 0's id,
            // those settings fill slot 1.
            PlayerSettings playerSettings = await offlineMatchQueries.GetAICustomizations(gameMode, (SharedLogicUtils.DataTypes.ErrorResponse errorResponse) =>
            {
                success = false;
                return;
            });
            if (success)
            {
                UpdateCustomizations(state, playerSettings, playerSettings.name, messageID);
            }
            else
            {
                // On failure no customization is recorded, so the game is not created.
                SendMessage(CreateCancelErrorMessage("Failed to get AI customizations"));
            }
        }

        private static ServerMessage CreateMatchFound(GameState state, MatchOperation matchOperation)
        {

            // useAI is true only when the board carries MatchMode metadata and that mode is not
            // Tutorial. Missing metadata gives false.
            bool useAI = matchOperation.workingBoard.boardEntity.HasMetaData(MetaDataKey.MatchMode) ? matchOperation.workingBoard.boardEntity.GetMetaData<string>(MetaDataKey.MatchMode) != MatchMode.Tutorial.ToString() : false;

            // Each player's details include its board entity id and deck size, taken from the
            // started operation.
            var matchFoundInfo = new MatchCreated
            {
                gameDataBuildDate = GameDataCache.buildDate,
                cardDataBuildDate = CardCache.buildDate,
                matchId = state.matchId,
                offlineMatch = true,
                clearCache = false,
                useAI = useAI,
                players = new PlayerDetails[]
                    {
                        new PlayerDetails(state.playerInfos[0], matchOperation.workingBoard.player1.entityID, matchOperation.workingBoard.p1Deck.Count),
                        new PlayerDetails(state.playerInfos[1], matchOperation.workingBoard.player2.entityID, matchOperation.workingBoard.p2Deck.Count)
                    }
            };

            return new ServerMessage(MessageType.MatchCreated, matchFoundInfo, "SERVER", matchOperation.operationID, state.matchId, ResultCode.Success);
        }


        private static ServerMessage CreateMatchOperationMessages(MatchOperation matchOperation, string playerId, int deltaIndex, string messageID, GameState state, bool isInputUpdate = false)
        {
            // Only the owner of player 1 is sent the full board with the result.
            bool sendBoard = matchOperation.workingBoard.player1.ownerPlayerId == playerId;
            // An absent feature flag counts as false and selects the default result entity
            // provider.
            bool useFilterdSerializedEntityProvider = state.featureFlags.TryGetValue("FilteredSerializedMatchOperationResultEntityProvider", out var isUseFilteredProvider) && isUseFilteredProvider;
            IMatchOperationResultEntityProvider entityProvider = new MatchOperationResultEntityProviderFactory(useFilterdSerializedEntityProvider).CreateMatchOperationResultEntityProvider();
            // deltaIndex decides from which action modification the result starts.
            MatchOperationResult result = new MatchOperationResult(matchOperation, deltaIndex, sendBoard, isInputUpdate, entityProvider);
            LogMsg("Create MatchOperationResult for player:" + playerId + "\n" + result.Print(), state, matchOperation.operationID, messageID, playerId);
            return new ServerMessage(MessageType.PlayerOperation, result, playerId, matchOperation.operationID, matchOperation.matchID, ResultCode.Success);
        }

        /// <summary>
        /// Every nullable argument falls back to empty strings, so this is called freely with
        /// nulls. The message type marks the error, while the result code stays Success.
        /// </summary>
        public static ServerMessage CreateErrorMessage(MatchOperation? matchOperation, PlayerOperation? errorUserOp, string errorString, string messageID, GameState? state)
        {
            LogMsg("CreateErrorMessage\n" + errorString + "\n" + (errorUserOp?.Print() ?? "null"), state, matchOperation?.operationID ?? "", messageID, "");
            return new ServerMessage(MessageType.ErrorMessage, errorString, errorUserOp?.accountID ?? "", matchOperation?.operationID ?? "", matchOperation?.matchID ?? "", ResultCode.Success);
        }

        public static ServerMessage CreateCancelErrorMessage(string errorString)
        {
            LogMsg("CreateErrorMessage\n" + errorString + "\n" + "null", null, "", "", "");
            // Wraps the text in an ErrorResponse holding a single ServiceError, the form
            // CancelLoadingError messages carry.
            var response = new ClientNetworking.Models.ErrorResponse(new List<ClientNetworking.Models.ServiceError> { new ClientNetworking.Models.ServiceError(24011, errorString) });
            return new ServerMessage(MessageType.CancelLoadingError, response, "", "", "", ResultCode.Success);
        }

        private static ServerMessage CreatePlayerSelection(MatchOperation matchOperation, PlayerSelection playerSelection, string playerId, string messageID, GameState state)
        {
            // Tests whether the selection belongs to the recipient. A ForPlayer1 selection needs
            // the recipient to own player 1, and any other selection needs it to own player 2.
            if (((playerSelection.ForPlayer1() && matchOperation.workingBoard.player1.ownerPlayerId == playerId) || (!playerSelection.ForPlayer1() && matchOperation.workingBoard.player2.ownerPlayerId == playerId)))
            {
                // The owner receives a copy of the selection. Any other recipient is sent the
                // original as an opponent-selection simulation.
                PlayerSelectionInfo playerSelectionState = new PlayerSelectionInfo(playerSelection.CopySelection(), matchOperation);
                LogMsg("Create PlayerSelectionInfo for player:" + playerId + "\n" + playerSelectionState.playerSelection.Print(), state, matchOperation.operationID, messageID, playerId);
                return new ServerMessage(MessageType.PlayerSelection,
                    playerSelectionState, playerId, matchOperation.operationID, matchOperation.matchID, ResultCode.Success);
            }
            OpponentSelectionInfo opponentSelectionState = new OpponentSelectionInfo(playerSelection, matchOperation);
            LogMsg("Create OpponentSelectionInfo for player:" + playerId + "\n" + opponentSelectionState.Print(), state, matchOperation.operationID, messageID, playerId);
            return new ServerMessage(MessageType.OpponentSelectionSimulation,
                opponentSelectionState, playerId, matchOperation.operationID, matchOperation.matchID, ResultCode.Success);
        }

        public static void CreateBot(MatchCreated matchCreated, bool useAI)
        {
            // Replaces any earlier bot. Later operations and selections go to this one.
            bot = new OfflineAI(matchCreated, useAI);
        }

        public static OfflineAI GetBot()
        {
            return bot;
        }

        private static void SendOpponentSelection(MatchOperation matchOperation, PlayerSelection playerSelection, string playerId)
        {
            // Uses the same ownership test as CreatePlayerSelection, so the bot receives only
            // selections belonging to the player owned by playerId.
            if ((playerSelection.ForPlayer1() && matchOperation.workingBoard.player1.ownerPlayerId == playerId) || (!playerSelection.ForPlayer1() && matchOperation.workingBoard.player2.ownerPlayerId == playerId))
            {
                bot.ReceiveSelection(playerSelection);
            }
        }

        /// <summary>
        /// Read when the next customization message is handled. If it is null, the AI settings are
        /// fetched instead.
        /// </summary>
        public static void SetOpponentCustomization(PlayerSettings opp)
        {
            opponentSettings = opp;
        }

        /// <summary>
        /// Read by the next InitializeGame, which then skips the NewMatchRequest round trip.
        /// </summary>
        public static void SetPlayerCustomization(PlayerSettings player)
        {
            newPlayerSettings = player;
        }

        /// <summary>
        /// Applies only to the next CreateGame, which then resets the value to 6.
        /// </summary>
        public static void SetPrizeCount(int pc)
        {
            prizeCount = pc;
        }

        public static void SetBoardState(MatchBoard mb, bool goFirst, MatchMode overrideMatchMode = MatchMode.None)
        {
            // Stored until CreateGame consumes it or ClearSettings drops it.
            boardState = mb;
            first = goFirst;

            // MatchMode.None means the board keeps its own match mode.
            if (overrideMatchMode != MatchMode.None)
            {
                boardState.SetBoardMatchMode(overrideMatchMode);
            }
        }

        /// <summary>
        /// The same as SetBoardState, but the board's match mode is forced to Tutorial.
        /// </summary>
        public static void SetTutorialBoardState(MatchBoard board, bool goFirst)
        {
            SetBoardState(board, goFirst, overrideMatchMode: MatchMode.Tutorial);
        }

        private static void SetDeckOrderForPlayer(GameState gameState, bool forPlayer1, List<string> cardIDs)
        {
            // playerDeck is the live list and is emptied of matched cards as the new order is
            // built.
            List<CardEntity> playerDeck = forPlayer1 ? gameState.CurrentOperation.workingBoard.p1Deck : gameState.CurrentOperation.workingBoard.p2Deck;
            List<CardEntity> newDeck = new List<CardEntity>();
            foreach (string cardID in cardIDs)
            {
                // Each id takes the first remaining card with that source id, so repeated ids take
                // successive copies and unknown ids are skipped. Example: deck [x,y,x,z] with list
                // [x,q] gives [x], leaving [y,x,z] to be shuffled.
                int cardIndex = playerDeck.FindIndex(x => x.cardSourceID == cardID);
                if (cardIndex >= 0)
                {
                    newDeck.Add(playerDeck[cardIndex]);
                    playerDeck.RemoveAt(cardIndex);
                }
            }

            // A Fisher–Yates shuffle of the cards left over. Each position n, from the end down to
            // 1, is swapped with a random index in 0..n.
            Random rnd = new Random();
            int n = playerDeck.Count;
            while (n > 1)
            {
                n--;
                int k = rnd.Next(n + 1);
                (playerDeck[n], playerDeck[k]) = (playerDeck[k], playerDeck[n]);
            }

            // Add the remaining cards to the end of the newDeck. This is intentional, right now paribus there will be cards *in* your deck that aren't in the list, so it might still be useful.
            newDeck.AddRange(playerDeck);

            // The deck list is replaced rather than edited, so earlier references to the old list
            // no longer match the board.
            if (forPlayer1)
            {
                gameState.CurrentOperation.workingBoard.p1Deck = newDeck;
            }
            else
            {
                gameState.CurrentOperation.workingBoard.p2Deck = newDeck;
            }
        }

        /// <summary>
        /// prizeCount and first are not reset here. They reset only when CreateGame runs.
        /// </summary>
        public static void ClearSettings()
        {
            newPlayerSettings = null;
            opponentSettings = null;
            boardState = null;
        }

        private static void LoadBoardState(MatchBoard newBoard, bool goFirst, GameState state, string playerID, string messageID)
        {
            try
            {
                // Shifts the preset board's entity start times to the current time-travel-adjusted
                // UTC time.
                newBoard.UpdateMatchBoardWithOverriddenEntityMatchStartTimes(DateTimeProvider.UtcNowTimeTraveled);
                // Takes the active player from the live board. If either player's PlayerNumber is
                // still 0, the turn instead goes to 1 when playerID owns player 1, otherwise 2.
                int playerTurn = state.CurrentOperation.workingBoard.boardEntity.GetMetaData<int>(MetaDataKey.ActivePlayerID);
                if (state.CurrentOperation.workingBoard.player1.GetMetaData<int>(MetaDataKey.PlayerNumber) == 0 || state.CurrentOperation.workingBoard.player2.GetMetaData<int>(MetaDataKey.PlayerNumber) == 0)
                {
                    playerTurn = state.CurrentOperation.workingBoard.player1.ownerPlayerId == playerID ? 1 : 2;
                }
                // When the preset board's active player differs from that turn, its players are
                // flipped onto the live player entities. Otherwise they are mapped across in the
                // same order.
                if (newBoard.boardEntity.GetMetaData<int>(MetaDataKey.ActivePlayerID) != playerTurn)
                {
                    newBoard.FlipPlayers(state.CurrentOperation.workingBoard.player1, state.CurrentOperation.workingBoard.player2);
                }
                else
                {
                    newBoard.ChangePlayers(state.CurrentOperation.workingBoard.player1, state.CurrentOperation.workingBoard.player2);
                }
                // goFirst false hands the first turn to the other side. Example: turn 1 becomes 2.
                if (!goFirst)
                {
                    playerTurn = playerTurn == 1 ? 2 : 1;
                }
                newBoard.ChangeTurns(playerTurn);
                newBoard.SkipSetup();
                // The preset board, already past setup, replaces the current operation's board,
                // and the whole board is then sent to the local player.
                state.CurrentOperation.OverrideBoard(newBoard);
                SendMessage(new ServerMessage(MessageType.NewBoardState, state.CurrentOperation.workingBoard, state.playerInfos[0].playerID, Guid.NewGuid().ToString(), state.matchId, ResultCode.Success));
            }
            catch(Exception ex)
            {
                // Any failure while loading is reported as an error with empty ids, and the
                // started board is left as it was.
                SendMessage(CreateErrorMessage(null, null, ex.Message, messageID, null));
            }
        }
    }

}
