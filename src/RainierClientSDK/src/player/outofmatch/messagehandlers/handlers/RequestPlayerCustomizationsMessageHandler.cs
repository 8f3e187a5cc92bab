/*
 * Answers the server's request for player customizations. It finds the active deck for the game
 * mode in the GameState payload, or uses Online when there is no payload. It then sends an
 * UPDATE_PLAYER_CUSTOMIZATIONS message holding the deck, outfit, name, timer settings and
 * preferred board state file. Offline or mock clients with no active deck get a generated default
 * deck. In online mode a missing deck ID, an uncached deck or a null deck returns Failure and
 * nothing is sent. Every field but the incoming context is fixed at construction, so the name and
 * board state file are the values current when the factory built the handler.
 */
using RainierClientSDK.Inventory;
using RainierClientSDK.source.Player;
using SharedLogicUtils;
using SharedSDKUtils;
using System;
using System.Collections.Generic;

namespace RainierClientSDK
{
    public class RequestPlayerCustomizationsMessageHandler : IMessageHandler
    {
        private readonly IPlayerQuery _playerQuery;
        private readonly IInventoryQueries _inventoryQueries;
        private readonly IRainierClient _rainierClient;
        private readonly IMatchService _matchService;
        private readonly string _playerName;
        private readonly string _preferredBoardStateFile;

        public RequestPlayerCustomizationsMessageHandler(IPlayerQuery playerQuery,
            IInventoryQueries inventoryQueries,
            IRainierClient rainierClient,
            IMatchService matchService,
            string playerName,
            string preferredBoardStateFile)
        {
            _playerQuery = playerQuery;
            _inventoryQueries = inventoryQueries;
            _rainierClient = rainierClient;
            _matchService = matchService;
            _playerName = playerName;
            _preferredBoardStateFile = preferredBoardStateFile;
        }

        public HandleMessageResult HandleMessage(HandleMessageContext context)
        {
            ServerMessage serverMessage = context.ServerMessage;
            string accountID = serverMessage.accountID;
            string matchID = serverMessage.matchID;
            string operationID = serverMessage.operationID;
            string messageID = serverMessage.messageID;
            var gameState = serverMessage.GetValue<GameState>();

            DeckInfo deckInfo = null;
            string deckID = _playerQuery.GetCachedPlayerInfo().GetActiveDeckForMode(gameState?.gameMode ?? MatchLogic.GameMode.GameMode_Online);

            // An empty deck ID is only accepted in offline or mock mode; otherwise the handler
            // fails before anything is sent.
            if (string.IsNullOrEmpty(deckID))
            {
                if (_rainierClient.UseOffline || _rainierClient.UseMock)
                {
                    // Create a default deck for offline/mock mode
                    deckInfo = CreateDefaultDeck();
                }
                else
                {
                    return HandleMessageResult.FailureWithMessage("failed to send player details because deckID is null or empty");
                }
            }
            else if (!_inventoryQueries.deckQueries.deck.TryGetCachedCollection(deckID, out deckInfo))
            {
                return HandleMessageResult.FailureWithMessage($"failed to send player details because deck '{deckID}' does not exist");
            }

            // Covers a lookup that succeeds but yields null; the default deck built above is never
            // null.
            if (deckInfo == null)
            {
                return HandleMessageResult.FailureWithMessage($"failed to send player details because active deck is null");
            }

            // Timer and auto-select settings come from the match service at send time, not from
            // the incoming message.
            var playerSettings = new PlayerSettings
            {
                deckInfo = deckInfo,
                outfit = _inventoryQueries.outfitQueries.currentOutfit,
                name = _playerName,
                matchTime = _matchService.MatchTime,
                useMatchTimer = _matchService.UseMatchTimer,
                useOperationTimer = _matchService.UseOperationTimer,
                useAutoSelect = _matchService.UseAutoSelect
            };

            // The reply carries the request's account, operation and match IDs, while the game ID
            // comes from the match service.
            var matchPlayerCustomizationsMessage = new ServerMessage(MessageType.UPDATE_PLAYER_CUSTOMIZATIONS, new PlayerCustomizationsPayload
                {
                    PlayerSettings = playerSettings,
                    BoardState = _preferredBoardStateFile,
                },
                accountID,
                operationID,
                matchID
            );

            _matchService.SendGameMessage(_matchService.GameId, matchPlayerCustomizationsMessage);

            return HandleMessageResult.SuccessWithMessage($"--MatchService.SendUpdatePlayerCustomizations\nMatchID:{matchID}\nMessageID:{messageID}\n");
        }

        /// <summary>
        /// Each call makes a deck with a new GUID id, so two default decks never share an id. Its
        /// two card entries have counts that sum to 60.
        /// </summary>
        private static DeckInfo CreateDefaultDeck()
        {
            // Create a default deck for offline mode testing
            var deckId = System.Guid.NewGuid().ToString();
            var defaultCards = new Dictionary<string, int>
            {
                { "swsh12-5_111", 4 },
                { "ec_4", 56 },
            };

            return new DeckInfo
            {
                id = deckId,
                coin = "cn_tcgl-default_redblue_mtl",
                deckBox = "db_tcgl-default_redblue",
                sleeve = "cs_tcgl-default_redblue",
                deckName = "Default Deck",
                cards = defaultCards,
                valid = true,
                validExpanded = true
            };
        }
    }
}
