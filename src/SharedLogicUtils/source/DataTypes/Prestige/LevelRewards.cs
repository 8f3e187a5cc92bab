namespace SharedLogicUtils.source.DataTypes.Prestige
{
    // A reward granted at a prestige level; the client hands the server's list on as it is.
    public class LevelRewards
    {
    }
}
