/*
 * Satisfies IOutfitQueries without any service or storage. Every method finishes at once: Setup
 * and SetHasRandomizedAvatar report true, and the item queries return or fill nothing.
 */
using SharedLogicUtils.DataTypes;
using SharedSDKUtils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RainierClientSDK.source.Inventory.Outfit
{
    using Outfit = SharedLogicUtils.DataTypes.Outfit;

    public class LocalOutfitQueries : IOutfitQueries
    {
        /// <summary>
        /// outfits, AvatarInfo and userAvatarSettings are get-only and are never assigned in this
        /// class, so they read as null.
        /// </summary>
        public OutfitCollection outfits { get; }

        public AvatarInfo AvatarInfo { get; }

        /// <summary>
        /// The only property with a value: a new, empty Outfit created with the instance.
        /// </summary>
        public Outfit currentOutfit { get; } = new Outfit();

        public UserAvatarSettings userAvatarSettings { get; }

        public async Task<bool> Setup(
            RainierClientSDK.Inventory.Models.InventoryConfig inventoryConfig,
            Action<ErrorResponse> onError,
            bool forceUpdateCompendium = false,
            bool allItemsAlreadyLoadedFromService = false)
        {
            return true;
        }

        public async Task SetLookAsync(AvatarLookType look, Action<ErrorResponse> onError) { }

        /// <summary>
        /// Ignores reference and returns a new empty dictionary, so nothing is copied into the
        /// caller's dictionary.
        /// </summary>
        public async Task<Dictionary<string, int>> GetOutfitItemsAsync(Dictionary<string, int> reference, Action<ErrorResponse> onError)
        {
            return new Dictionary<string, int>();
        }

        /// <summary>
        /// Leaves reference unchanged.
        /// </summary>
        public void GetCachedOutfitItems(ref Dictionary<string, int> reference) { }

        public async Task<bool> SetHasRandomizedAvatar(bool hasRandomizedAvatar, Action<ErrorResponse> onError)
        {
            return true;
        }
    }
}
