/*
 * Builds an ItemData for an item key. Every id field is set to the key, and the item type and
 * service guid come from whichever compendium the loader finds the key in.
 */
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.BattleBox;

namespace SharedLogicUtils.CompendiumLoader
{
    public static class CompendiumLoaderUtils
    {
        // An ItemData for amount of the item key, typed by the compendium that holds the key.
        public static ItemData CreateItemData(this ICompendiumLoader loader, string key, int amount)
        {
            // itemType starts as Unspecified and stays so when no compendium below holds the key.
            var item = new ItemData
            {
                amount = amount,
                assetId = key,
                clientId = key,
                contentLocId = key,
                itemType = ItemData.ItemType.Unspecified,
            };

            // Compendiums are tried in this order and the first match wins, so a key present in
            // both the booster and card compendiums becomes a Booster.
            if (loader.TryGetGuid("booster-compendium_0.0", key, out string guid))
            {
                item.itemType = ItemData.ItemType.Booster;
            }
            else if (loader.TryGetGuid(BattleBoxConfig.DOC_COMPENDIUM, key, out guid))
            {
                item.itemType = ItemData.ItemType.BattleBoxMultiUse;
            }
            else if (loader.TryGetGuid("card-compendium", key, out guid))
            {
                item.itemType = ItemData.ItemType.Card;
            }
            else if (loader.TryGetGuid("avatar-compendium_0.0", key, out guid))
            {
                item.itemType = ItemData.ItemType.Outfit;
            }
            else if (loader.TryGetGuid("deck-customization-compendium_0.0", key, out guid))
            {
                // deck customization keys start with their kind: cs(leeve), db (deck box), cn (coin)
                if (key.StartsWith("cs"))
                {
                    item.itemType = ItemData.ItemType.CosmeticSleeves;
                }
                else if (key.StartsWith("db"))
                {
                    item.itemType = ItemData.ItemType.CosmeticDeckBox;
                }
                else if (key.StartsWith("cn"))
                {
                    item.itemType = ItemData.ItemType.CosmeticDeckPlaymat;
                }
            }

            // After a match this is that compendium's guid; a deck customization key with none of
            // the three prefixes still gets its guid but keeps type Unspecified.
            item.serviceId = guid;
            return item;
        }
    }
}
