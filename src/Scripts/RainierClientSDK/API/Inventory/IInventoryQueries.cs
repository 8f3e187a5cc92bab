/*
 * Top-level inventory queries: a status value and sub-query objects for compendium, boosters,
 * decks, outfits and cards, a Setup taking configuration and a logger, deck customization counts
 * read singly, from cache or asynchronously, avatar settings, item dusting, and repair of items
 * missing GUIDs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ClientNetworking.Models.Inventory;
using RainierClientSDK.source.Inventory.Booster;
using RainierClientSDK.source.Inventory.Deck;
using RainierClientSDK.source.Inventory.Outfit;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.Logging;
using SharedLogicUtils.source.Services.Query.Responses;

namespace RainierClientSDK.Inventory {
    public interface IInventoryQueries {
        InventoryStatus status { get; }
        ICompendiumLoader compendiumLoader { get; }
        IBoosterQueries boosterQueries { get; }
        IDeckQueries deckQueries { get; }
        IOutfitQueries outfitQueries { get; }
        ICardQueries cardQueries { get; }

        Task<bool> Setup(
            Models.InventoryConfig inventoryConfig,
            ILogger logger,
            Action<ErrorResponse> onError);

        /// <summary>
        /// Synchronous lookup of a single deck customization count by ID, with no fetch awaited.
        /// </summary>
        int GetDeckCustomizationCount(string id);

        void GetCachedDeckCustomizations(ref Dictionary<string, int> reference);

        Task<Dictionary<string, int>> GetDeckCustomizationsAsync(
            Dictionary<string, int> reference,
            Action<ErrorResponse> onError);

        Task<bool> SetHasRandomizedAvatar(bool hasRandomizedAvatar, Action<ErrorResponse> onError);

        UserAvatarSettings GetUserAvatarSettings();

        /// <summary>
        /// Each dust call has an overload that adds an ActionGroupType; the shorter form leaves it
        /// out.
        /// </summary>
        Task<DustResponse> DustItems_V_0_1_Async(List<string> items, Action<ErrorResponse> onError);

        Task<DustResponse> DustItems_V_0_1_Async(List<string> items, ActionGroupType actionGroupType, Action<ErrorResponse> onError);

        /// <summary>
        /// Dusts all items instead of a listed set, with the same overload pair as above.
        /// </summary>
        Task<DustResponse> DustAllItems_V_0_1_Async(Action<ErrorResponse> onError);

        Task<DustResponse> DustAllItems_V_0_1_Async(ActionGroupType actionGroupType, Action<ErrorResponse> onError);

        /// <summary>
        /// Takes a list of items that are missing GUIDs and returns repaired items as an array.
        /// </summary>
        Task<CountedItem[]> RepairMissingGuidsAsync(List<CountedItem> missingItems, Action<ErrorResponse> onError);
    }
}
