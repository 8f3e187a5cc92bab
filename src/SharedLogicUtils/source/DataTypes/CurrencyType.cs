namespace SharedLogicUtils.source.DataTypes
{
    // Currency names as the services spell them (matched with Enum.TryParse). Spellings of the same currency
    // share a value; values that one switch, comparison or dictionary initializer tells apart stay distinct.
    public enum CurrencyType
    {
        SoftCurrency,
        Softcurrency = SoftCurrency,
        softCurrency = SoftCurrency,
        HardCurrency,
        HARDCURRENCY = HardCurrency,
        DustSpark,
        Energy,
        TraderCurrency,
        RefereeCurrency,
        CURRENCY,
        CURRENCY2,
        TOKEN,
    }
}
