/*
 * Outfit queries: Setup takes an inventory configuration and refresh flags; properties expose the
 * outfit collection, avatar info, current outfit and avatar settings, while asynchronous calls set
 * the look, fetch outfit item counts or set the randomized flag, and a synchronous cached read
 * returns item counts through a ref map.
 */
using System;
using System.Threading.Tasks;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedSDKUtils;

namespace RainierClientSDK.source.Inventory.Outfit {

    /// <summary>
    /// Serializable struct that pairs the current avatar look with whether the avatar has been
    /// randomized.
    /// </summary>
    [Serializable]
    public struct UserAvatarSettings {
        public AvatarLookType currentLook;
        public bool hasRandomizedAvatar;
    }

    public interface IOutfitQueries {
        Task<bool> Setup(RainierClientSDK.Inventory.Models.InventoryConfig inventoryConfig, Action<ErrorResponse> onError, bool forceUpdateCompendium = false, bool allItemsAlreadyLoadedFromService = false);
        OutfitCollection outfits { get; }
        AvatarInfo AvatarInfo { get; }
        SharedLogicUtils.DataTypes.Outfit currentOutfit { get; }
        UserAvatarSettings userAvatarSettings { get; }
        Task SetLookAsync(AvatarLookType look, Action<ErrorResponse> onError);
        Task<System.Collections.Generic.Dictionary<string, int>> GetOutfitItemsAsync(System.Collections.Generic.Dictionary<string, int> reference, Action<ErrorResponse> onError);
        void GetCachedOutfitItems(ref System.Collections.Generic.Dictionary<string, int> reference);
        Task<bool> SetHasRandomizedAvatar(bool hasRandomizedAvatar, Action<ErrorResponse> onError);
    }
}
