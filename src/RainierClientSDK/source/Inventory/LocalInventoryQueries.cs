/*
 * Implements the inventory query interface for local use, answering the setup, customization,
 * avatar, dust and repair calls with fixed results instead of contacting a service. Only deck
 * handling is delegated with real inputs: the constructor hands its inventory service, collection
 * service, save directory and logger to a LocalDeckQueries. The booster, outfit and card query
 * objects are built with no arguments when the instance is created. No call order is required,
 * because no member here changes any state.
 */
using ClientNetworking.Models.Inventory;
using RainierClientSDK.Inventory.Models;
using RainierClientSDK.source.Inventory.Booster;
using RainierClientSDK.source.Inventory.Deck;
using RainierClientSDK.source.Inventory.Outfit;
using RainierClientSDK.source.Utils;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.Logging;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedLogicUtils.Utils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RainierClientSDK.Inventory
{
    /// <summary>
    /// Provides tools to interface with the user's inventory and digest the information and items owned by the user.
    /// </summary>
    public class LocalInventoryQueries : IInventoryQueries
    {
        public InventoryStatus status { get; }
        public ICompendiumLoader compendiumLoader { get; }

        public IBoosterQueries boosterQueries { get; } = new LocalBoosterQueries();
        public IOutfitQueries outfitQueries { get; } = new LocalOutfitQueries();
        public IDeckQueries deckQueries { get; }
        public ICardQueries cardQueries { get; } = new LocalCardQueries();

        public LocalInventoryQueries(IInventoryService inventoryService, ICollectionService collectionService, string localSaveDirectory, ILogger logger)
        {
            // Deck queries are the only sub-queries that get the constructor arguments; this class
            // keeps no other reference to the services.
            deckQueries = new LocalDeckQueries(inventoryService, collectionService, localSaveDirectory, logger);
        }

        /// <summary>
        /// Reports success without reading inventoryConfig and without calling onError.
        /// </summary>
        public async Task<bool> Setup(InventoryConfig inventoryConfig, ILogger logger, Action<ErrorResponse> onError) { return true; }

        /// <summary>
        /// Gives 0 for any id, null included.
        /// </summary>
        public int GetDeckCustomizationCount(string id) { return 0; }

        /// <summary>
        /// Leaves the reference untouched, so the caller's dictionary keeps its old entries and a
        /// null stays null.
        /// </summary>
        public void GetCachedDeckCustomizations(ref Dictionary<string, int> reference) { }
        /// <summary>
        /// Returns a new empty dictionary; the dictionary passed in is neither filled nor returned.
        /// </summary>
        public async Task<Dictionary<string, int>> GetDeckCustomizationsAsync(Dictionary<string, int> reference, Action<ErrorResponse> onError) { return new Dictionary<string, int>(); }

        /// <summary>
        /// The flag is not stored, so GetUserAvatarSettings returns the same value afterwards.
        /// </summary>
        public async Task<bool> SetHasRandomizedAvatar(bool hasRandomizedAvatar, Action<ErrorResponse> onError) { return true; }

        /// <summary>
        /// Returns default(UserAvatarSettings) on every call.
        /// </summary>
        public UserAvatarSettings GetUserAvatarSettings() { return default; }

        /// <summary>
        /// The items list is not read, so nothing is removed and the response holds only its
        /// default fields.
        /// </summary>
        public async Task<DustResponse> DustItems_V_0_1_Async(List<string> items, Action<ErrorResponse> onError) { return new DustResponse(); }

        public async Task<DustResponse> DustItems_V_0_1_Async(List<string> items, ActionGroupType actionGroupType, Action<ErrorResponse> onError) { return new DustResponse(); }

        public async Task<DustResponse> DustAllItems_V_0_1_Async(Action<ErrorResponse> onError) { return new DustResponse(); }

        public async Task<DustResponse> DustAllItems_V_0_1_Async(ActionGroupType actionGroupType, Action<ErrorResponse> onError) { return new DustResponse(); }

        /// <summary>
        /// Returns an empty array, so OwnedItemsHelper.UpdateAllItemsAsync finds Length 0 and adds
        /// no remapped items to its caches.
        /// </summary>
        public async Task<CountedItem[]> RepairMissingGuidsAsync(List<CountedItem> missingItems, Action<ErrorResponse> onError) { return Array.Empty<CountedItem>(); }
    }
}
