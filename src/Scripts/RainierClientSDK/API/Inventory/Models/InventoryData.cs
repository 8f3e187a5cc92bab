/*
 * Inventory entry that pairs an ID with an integer count.
 */
namespace RainierClientSDK.Inventory.Models {
    public struct InventoryData {
        public string id;
        public int count;
    }
}
