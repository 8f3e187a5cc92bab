/*
 * Two lookup tables between currency types and item types, one for each direction; they are not
 * exact inverses, so a round trip can change the value.
 */
using System.Collections.Generic;

namespace SharedLogicUtils.source.DataTypes
{
    // Currencies granted as items and the other way round.
    public static class CurrencyConversion
    {
        /// <summary>
        /// CURRENCY and CURRENCY2 both become ItemType.Currency; DustSpark and Energy have no
        /// entry, so TryGetValue returns false for them and the indexer throws.
        /// </summary>
        public static readonly IReadOnlyDictionary<CurrencyType, ItemData.ItemType> ItemTypeForCurrency = new Dictionary<CurrencyType, ItemData.ItemType>
        {
            { CurrencyType.SoftCurrency, ItemData.ItemType.SoftCurrency },
            { CurrencyType.HardCurrency, ItemData.ItemType.HardCurrency },
            { CurrencyType.TraderCurrency, ItemData.ItemType.Trader },
            { CurrencyType.RefereeCurrency, ItemData.ItemType.Referee },
            { CurrencyType.TOKEN, ItemData.ItemType.TokenCurrency },
            { CurrencyType.CURRENCY, ItemData.ItemType.Currency },
            { CurrencyType.CURRENCY2, ItemData.ItemType.Currency },
        };

        /// <summary>
        /// Several item types fold into one currency (Soft and SoftCurrency both give
        /// SoftCurrency), and Currency maps back only to CURRENCY, so CURRENCY2 round-trips to
        /// CURRENCY.
        /// </summary>
        public static readonly Dictionary<ItemData.ItemType, CurrencyType> CurrencyForItemType = new Dictionary<ItemData.ItemType, CurrencyType>
        {
            { ItemData.ItemType.Soft, CurrencyType.SoftCurrency },
            { ItemData.ItemType.SoftCurrency, CurrencyType.SoftCurrency },
            { ItemData.ItemType.Hard, CurrencyType.HardCurrency },
            { ItemData.ItemType.HardCurrency, CurrencyType.HardCurrency },
            { ItemData.ItemType.Trader, CurrencyType.TraderCurrency },
            { ItemData.ItemType.Referee, CurrencyType.RefereeCurrency },
            { ItemData.ItemType.TokenCurrency, CurrencyType.TOKEN },
            { ItemData.ItemType.Currency, CurrencyType.CURRENCY },
        };
    }
}
