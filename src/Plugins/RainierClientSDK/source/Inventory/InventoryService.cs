/*
 * Gives static access to one registered IInventoryQueries, set by Setup and cleared by Disconnect.
 * Most members reach it through null-conditional access, so with nothing registered they do
 * nothing or return null, false or a completed task. AvatarInfo, currentOutfit, userAvatarSettings
 * and GetDeckCustomizationCount dereference helper directly, so they need a registered instance
 * and throw NullReferenceException without one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedSDKUtils;

namespace RainierClientSDK.Inventory
{
    public static class InventoryService
    {
        public static IInventoryQueries helper { get; private set; }
        /// <summary>
        /// Null when there is no helper or when the helper has no deck queries.
        /// </summary>
        public static source.Inventory.Deck.DeckCollection deck => helper?.deckQueries?.deck;
        public static source.Inventory.Outfit.OutfitCollection outfits => helper?.outfitQueries?.outfits;
        public static AvatarInfo AvatarInfo => helper.outfitQueries.AvatarInfo;
        public static ICompendiumLoader compendiumLoader => helper?.compendiumLoader;
        /// <summary>
        /// Found through the deck collection, so it is null whenever deck is null.
        /// </summary>
        public static ICollectionService CollectionService => deck?.CollectionService;

        /// <summary>
        /// Reads NONE when nothing is registered; otherwise it passes through the instance's stage,
        /// such as GET_COLLECTIONS during setup.
        /// </summary>
        public static InventoryStatus status => helper == null ? InventoryStatus.NONE : helper.status;
        
        /// <summary>
        /// Replaces any earlier instance without checking it; a null argument behaves like
        /// Disconnect.
        /// </summary>
        public static void Setup(IInventoryQueries inventoryQueries)
        {
            helper = inventoryQueries;
        }

        /// <summary>
        /// Only drops the reference; the instance itself is not shut down here.
        /// </summary>
        public static void Disconnect()
        {
            helper = null;
        }

        public static SharedLogicUtils.DataTypes.Outfit currentOutfit => AvatarInfo.currentOutfit;

        public static async Task SetLookAsync(AvatarLookType look, Action<ErrorResponse> onError)
        {
            // With no helper or no outfit queries, a completed task is awaited, so the call
            // returns at once.
            await (helper?.outfitQueries?.SetLookAsync(look, onError) ?? Task.CompletedTask);
        }
        
        public static source.Inventory.Outfit.UserAvatarSettings userAvatarSettings => 
            helper.outfitQueries.userAvatarSettings;

        public static async Task<bool> SetHasRandomizedAvatar(bool hasRandomizeAvatar, Action<ErrorResponse> onError)
        {
            // Returns false when nothing is registered, which callers cannot tell apart from a
            // failed update.
            return await (helper?.outfitQueries?.SetHasRandomizedAvatar(hasRandomizeAvatar, onError) ?? Task.FromResult(false));
        }

        public static void GetCachedOwnedCards(ref Dictionary<string, int> reference)
        {
            // Leaves reference unchanged when no helper is registered.
            helper?.cardQueries.GetCachedCards(ref reference);
        }

        public static async Task<Dictionary<string, int>> GetOwnedCardsAsync(
            Dictionary<string, int> reference, Action<ErrorResponse> onError)
        {
            // Returns null, not an empty dictionary, when no helper is registered, so callers must
            // check for null.
            return await (helper?.cardQueries.GetCardsAsync(reference, onError) ?? Task.FromResult<Dictionary<string, int>>(null));
        }

        public static void GetCachedOwnedOutfitItems(ref Dictionary<string, int> reference)
        {
            helper?.outfitQueries?.GetCachedOutfitItems(ref reference);
        }

        public static async Task<Dictionary<string, int>> GetOwnedOutfitItemsAsync(
            Dictionary<string, int> reference, Action<ErrorResponse> onError)
        {
            return await (helper?.outfitQueries?.GetOutfitItemsAsync(reference, onError) ?? Task.FromResult<Dictionary<string, int>>(null));
        }

        public static void GetCachedBoosters(ref Dictionary<string, int> reference)
        {
            helper?.boosterQueries.GetCachedBoosters(ref reference);
        }

        public static void GetCachedBattleBoxes(ref Dictionary<string, int> reference)
        {
            helper?.boosterQueries.GetCachedBattleBoxes(ref reference);
        }

        public static async Task<Dictionary<string, int>> GetBoostersAsync(
            Dictionary<string, int> reference, Action<ErrorResponse> onError)
        {
            return await (helper?.boosterQueries.GetBoostersAsync(reference, onError) ?? Task.FromResult<Dictionary<string, int>>(null));
        }

        public static void GetCachedDeckCustomizations(ref Dictionary<string, int> reference)
        {
            helper?.GetCachedDeckCustomizations(ref reference);
        }

        public static async Task<Dictionary<string, int>> GetDeckCustomizationsAsync(
            Dictionary<string, int> reference, Action<ErrorResponse> onError)
        {
            return await (helper?.GetDeckCustomizationsAsync(reference, onError) ?? Task.FromResult<Dictionary<string, int>>(null));
        }
        
        /// <summary>
        /// Needs a registered helper; it returns 0 for an unknown id, as InventoryQueries does.
        /// </summary>
        public static int GetDeckCustomizationCount(string id)
        {
            return helper.GetDeckCustomizationCount(id);
        }
        
        public static async Task<BoosterOpenResponse> OpenBoosterAsync_V_0_5(BoosterContext boosterContext,
            Action<ErrorResponse> onError)
        {
            return await (helper?.boosterQueries.OpenBoosterAsync_V_0_5(boosterContext, onError) ?? Task.FromResult<BoosterOpenResponse>(null));
        }

        public static async Task<BattleBoxOpenResponse> OpenBattleBoxAsync_V_1_1(
            BattleBoxContext battleBoxContext, Action<ErrorResponse> onError)
        {
            return await (helper?.boosterQueries.OpenBattleBoxAsync_V_1_1(battleBoxContext, onError) ?? Task.FromResult<BattleBoxOpenResponse>(null));
        }
        
        /// <summary>
        /// Calls the helper's old overload, which forwards with ActionGroupType.None.
        /// </summary>
        [Obsolete("replace with DustItemsAsync using the ActionGroupType")]
        public static async Task<DustResponse> DustItemsAsync(List<string> items, Action<ErrorResponse> onError)
        {
            return await (helper?.DustItems_V_0_1_Async(items, onError) ?? Task.FromResult<DustResponse>(null));
        }
        
        public static async Task<DustResponse> DustItemsAsync(List<string> items, 
            ActionGroupType actionGroupType, Action<ErrorResponse> onError)
        {
            return await (helper?.DustItems_V_0_1_Async(items, actionGroupType, onError) ?? Task.FromResult<DustResponse>(null));
        }
        
        /// <summary>
        /// Goes through the helper's old overload, which uses ActionGroupType.None.
        /// </summary>
        [Obsolete("replace with DustAllItemsAsync using the ActionGroupType")]
        public static async Task<DustResponse> DustAllItemsAsync(Action<ErrorResponse> onError)
        {
            return await (helper?.DustAllItems_V_0_1_Async(onError) ?? Task.FromResult<DustResponse>(null));
        }
        
        public static async Task<DustResponse> DustAllItemsAsync(
            ActionGroupType actionGroupType, Action<ErrorResponse> onError)
        {
            return await (helper?.DustAllItems_V_0_1_Async(actionGroupType, onError) ?? Task.FromResult<DustResponse>(null));
        }

        /// <summary>
        /// Returns null when there is no helper or no deck queries, the same as its synchronous
        /// twin below.
        /// </summary>
        public static async Task<DeckInfo> AddDeckToCollectionFromDefinitionAsync(
            string definition, string localizedName, Action<ErrorResponse> onError)
        {
            return await (helper?.deckQueries?.BuildDeckFromDefinitionAsync(definition, localizedName, onError) ?? Task.FromResult<DeckInfo>(null));
        }
        
        public static DeckInfo AddDeckToCollectionFromDefinition(
            string definition, string localizedName, Action<ErrorResponse> onError)
        {
            return helper?.deckQueries?.BuildDeckFromDefinition(definition, localizedName, onError);
        }

        /// <summary>
        /// Null while nothing is registered; otherwise it is the deck queries' read-only view.
        /// </summary>
        public static IReadOnlyDictionary<string, DeckRecipe> deckDefinitions => 
            helper?.deckQueries?.deckDefinitions;
    }
}
