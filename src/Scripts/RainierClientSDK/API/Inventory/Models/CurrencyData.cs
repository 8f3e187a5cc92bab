/*
 * Currency entry that pairs an ID with an integer amount.
 */
namespace RainierClientSDK.Inventory.Models {
    public struct CurrencyData {
        public string id;
        public int amount;
    }
}
