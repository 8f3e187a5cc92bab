/*
 * Holds the document id of the battle box compendium config.
 */
namespace SharedLogicUtils.source.DataTypes.BattleBox
{
    public static class BattleBoxConfig
    {
        public const string DOC_COMPENDIUM = "battle-box-compendium_0.0";
    }
}
