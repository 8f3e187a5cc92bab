namespace SharedLogicUtils.DataTypes.Quest
{
    // A quest as the quest service sends it; id is what CompleteQuest/RerollQuest take back.
    public class BaseQuestData
    {
        public string id;
    }
}
