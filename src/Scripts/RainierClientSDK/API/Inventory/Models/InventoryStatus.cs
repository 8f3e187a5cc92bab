/*
 * Inventory status values: none, ready, failed, or one named setup step such as fetching the
 * compendium, cards, decks or outfits.
 */
namespace RainierClientSDK.Inventory {
    public enum InventoryStatus {
        NONE,
        READY,
        SETUP,
        GET_COMPENDIUM,
        GET_CARDS,
        GET_ITEMS,
        GET_DECKS_FROM_DISK,
        GET_OUTFITS_FROM_DISK,
        GET_COLLECTIONS,
        GET_DECKS,
        GET_OUTFITS,
        UPDATE_AVATAR,
        SET_LOOK,
        FAILED,
        GRANT_STARTING_ITEMS,
        GET_BOOSTERS,
    }
}
