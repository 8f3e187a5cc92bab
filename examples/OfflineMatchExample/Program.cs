// The game's part, in short: start the SDK offline, read what the player owns, play a match against the bot, stop.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MatchLogic;
using RainierClientSDK;
using RainierClientSDK.Inventory;
using RainierClientSDK.Inventory.Models;
using RainierClientSDK.source.Commerce;
using RainierClientSDK.source.Matchmaking;
using RainierClientSDK.source.Player;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedSDKUtils;

var heard = new BlockingCollection<object>();
var handler = new ClientHandler(new LocalRainierClient());
await handler.Setup(false, "example-install", null, null, null, null, null, default, null, null,
    Path.Combine(Path.GetTempPath(), "rainier-example"), InventoryConfig.AllTrue(), null, "en", 0, null, null, null, null, null,
    new MatchMakerTimerSettings(), null);
Console.WriteLine($"set up: {handler.status}, account '{handler.accountID}'");
MatchService.receiveMatchCreated = (matchId, created) => heard.Add(created);
MatchService.receivePlayerSelection = (matchId, selection) => heard.Add(selection);
MatchService.receiveMatchOperationResult = (matchId, result, deltas) => heard.Add(result);
MatchService.receiveMatchError = (matchId, error) => Console.WriteLine("match error: " + error);

var owned = new Dictionary<string, int>();
InventoryService.GetCachedOwnedCards(ref owned);
Console.WriteLine($"owned cards: {owned.Count}");
var wallet = await Commerce.GetCurrencyAsync(error => Console.WriteLine(error));
Console.WriteLine("wallet: " + string.Join(", ", wallet.Where(currency => currency.Value > 0).Select(currency => $"{currency.Key} {currency.Value}")));

// The player's active deck, and the bot's deck, from the cards of the SDK's card data.
var deck = new DeckInfo { deckName = "Sparks", cards = { ["swsh12-5_111"] = 56, ["ec_4"] = 4 } };
InventoryService.deck.UpdateCollection(deck, error => Console.WriteLine(error));
await Player.SetActiveDeckAsync(GameMode.local_pvp, deck.collectionID, error => Console.WriteLine(error));
OfflineAdapter.SetOpponentCustomization(new PlayerSettings
{
    name = "Professor",
    deckInfo = new DeckInfo { deckName = "Embers", cards = { ["sv1-002"] = 4, ["ec_2"] = 56 } },
});

MatchMaker.EnterMatchmaking(new MatchmakingContext { gameMode = GameMode.local_pvp, deckID = deck.collectionID }, gameId => { },
    error => Console.WriteLine("matchmaking: " + error));
MatchCreated created = Next<MatchCreated>();
Console.WriteLine("match created: " + string.Join(" vs ", created.players.Select(player => player.playerName)));
MatchUserOperations.MatchReadyUp();

// Choose the first Basic offered as the active card.
PlayerSelection choose = Next<PlayerSelection>();
var group = ((EntitySelection)choose.variableSelection).selectionGroups[0];
group.selectedOptions.Add(group.validOptions[0].cardAddress);
MatchUserOperations.SelectInput(choose);

// On the first turn, bench a Basic from hand, end the turn, and wait for the bot to end its own.
MatchInfo match = MatchService.GetMatchInfo();
Next<MatchOperationResult>(result => match.myPlayerInfo.isMyTurn && match.GetRoundCount() == 1);
CardInfo basic = CardInfo.GetAllCardInfos().FirstOrDefault(card => card.isMyCard && card.placeableBoardPos.Contains(BoardPos.P1All5Benched));
if (basic != null)
{
    MatchUserOperations.PlaceCard(basic.entityID, BoardPos.P1All5Benched);
    Next<MatchOperationResult>(result => result.playerOperation.operationType == OperationType.PLACE_CARD);
    Console.WriteLine($"benched {basic.cardName}");
}
MatchUserOperations.EndTurn();
Next<MatchOperationResult>(result => result.playerOperation.accountID == OfflineAI.AccountID && result.playerOperation.operationType == OperationType.END_TURN);
Console.WriteLine("the bot played its turn");

MatchUserOperations.Concede();
Next<MatchOperationResult>(result => result.operationStatus == OperationStatus.Success);
Console.WriteLine($"game over: player {match.winner} wins");

OfflineAdapter.GetBot()?.StopAI();
handler.Disconnect();
// the SDK's message thread runs until the next set-up: stop it so that the program can end
MatchService.handleMessages = false;

T Next<T>(Func<T, bool> matches = null)
{
    while (heard.TryTake(out object item, TimeSpan.FromSeconds(30)))
    {
        if (item is T found && (matches == null || matches(found)))
        {
            return found;
        }
    }
    throw new TimeoutException("no " + typeof(T).Name);
}
