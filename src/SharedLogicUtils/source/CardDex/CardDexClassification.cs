namespace SharedLogicUtils.source.CardDex
{
    // A part of a set's card dex that can be completed.
    public enum CardDexClassification
    {
    }
}
