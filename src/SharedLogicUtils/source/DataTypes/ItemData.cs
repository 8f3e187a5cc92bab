namespace SharedLogicUtils.source.DataTypes
{
    // A granted or owned item; a struct, filled in place (by ref, or copy-modify-store in lists).
    public struct ItemData
    {
        // (ItemType)(-1) is used as "not set", so no member is -1
        public enum ItemType
        {
            Unspecified,
            Booster,
            Card,
            Avatar,
            Outfit,
            Soft,
            Hard,
            Trader,
            Referee,
            SoftCurrency,
            HardCurrency,
            TokenCurrency,
            Currency,
            CosmeticSleeves,
            CosmeticDeckBox,
            CosmeticDeckPlaymat,
            Sleeves,
            DeactiveBox,
            Coin,
            BattleBox,
            BattleBoxMultiUse,
            KeepsakeMultiUse,
            ToyMultiUse,
            SwapCard,
        }

        public int amount;
        public string assetId;
        public string clientId;
        public string contentLocId;
        public string serviceId;
        public ItemType itemType;
    }
}
