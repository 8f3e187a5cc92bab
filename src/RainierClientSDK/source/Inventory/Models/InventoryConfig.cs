/*
 * Holds fourteen on/off switches for automatic import, export, loading and saving of decks,
 * outfits, cards, boosters and deck customizations, from disk or from the service. Because this is
 * a struct, new InventoryConfig() or default gives every switch false, and AllTrue gives the
 * opposite. The config reaches an inventory through its Setup call, which the local inventory
 * queries ignore.
 */
namespace RainierClientSDK.Inventory.Models
{
    public struct InventoryConfig
    {
        public bool deckAutoImport;
        public bool deckAutoExport;
        public bool deckAutoLoadFromDisk;
        public bool deckAutoSaveToDisk;
        public bool deckCollectionsAutoLoadFromService;
        public bool deckAutoSaveToService;
        public bool outfitAutoLoadFromDisk;
        public bool outfitAutoSaveToDisk;
        public bool outfitCollectionsAutoLoadFromService;
        public bool outfitAutoSaveToService;
        public bool cardsAutoLoadFromService;
        public bool outfitItemsAutoLoadFromService;
        public bool deckCustomizationsAutoLoadFromService;
        public bool boostersAutoLoadFromService;

        /// <summary>
        /// Each call returns a separate copy, so changing a field on one result leaves other
        /// results unchanged.
        /// </summary>
        public static InventoryConfig AllTrue()
        {
            return new InventoryConfig
            {
                deckAutoImport = true,
                deckAutoExport = true,
                deckAutoLoadFromDisk = true,
                deckAutoSaveToDisk = true,
                deckCollectionsAutoLoadFromService = true,
                deckAutoSaveToService = true,
                outfitAutoLoadFromDisk = true,
                outfitAutoSaveToDisk = true,
                outfitCollectionsAutoLoadFromService = true,
                outfitAutoSaveToService = true,
                cardsAutoLoadFromService = true,
                outfitItemsAutoLoadFromService = true,
                deckCustomizationsAutoLoadFromService = true,
                boostersAutoLoadFromService = true
            };
        }
    }
}
