/*
 * Deck queries: Setup takes an inventory configuration and a config loader, with flags to force a
 * compendium or collection refresh; the deck collection and deck recipes keyed by string are
 * exposed as properties, and a deck definition string plus a name builds a deck info either
 * asynchronously or synchronously.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedSDKUtils;

namespace RainierClientSDK.source.Inventory.Deck {
    public interface IDeckQueries {
        Task<bool> Setup(RainierClientSDK.Inventory.Models.InventoryConfig inventoryConfig, IConfigLoader configLoader, Action<ErrorResponse> onError, bool forceUpdateCompendium = false, bool forceUpdateCollection = false, bool allItemsAlreadyLoadedFromService = false);
        DeckCollection deck { get; }
        ReadOnlyDictionary<string, DeckRecipe> deckDefinitions { get; }
        Task<DeckInfo> BuildDeckFromDefinitionAsync(string deckDefinition, string deckName, Action<ErrorResponse> onError);
        DeckInfo BuildDeckFromDefinition(string deckDefinition, string deckName, Action<ErrorResponse> onError);
    }
}
