using System.Collections.Generic;

namespace SharedLogicUtils.DataTypes.Quest
{
    // A quest slot; its first quest is the active one.
    public class QuestSlotDefinition
    {
        public List<BaseQuestData> quests;
    }
}
