namespace SharedLogicUtils.source.DataTypes.Prestige
{
    // A reward granted at a prestige level.
    public class LevelRewards
    {
        public string itemId;
        public int amount;
    }
}
