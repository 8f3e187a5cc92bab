/*
 * Pushes currency grants into a wallet cache. Each granted item whose itemType appears in
 * CurrencyForItemType produces one updateWallet call with that currency and the item's amount, and
 * all other items are ignored.
 */
using System.Collections.Generic;
using SharedLogicUtils.source.DataTypes;
using static SharedLogicUtils.source.DataTypes.CurrencyConversion;

namespace RainierClientSDK.source.Utils
{
    public static class WalletServiceUtils
    {
        public delegate void UpdateCurrencyDelegate(CurrencyType type, long delta);
        
        public static void UpdateWalletCacheForCurrencyItems(UpdateCurrencyDelegate updateWallet, List<ItemData> grantedItemData)
        {
            foreach (var itemData in grantedItemData)
            {
                if (CurrencyForItemType.TryGetValue(itemData.itemType, out var type))
                {
                    updateWallet(type, itemData.amount);
                }
            }
        }
    }
}
