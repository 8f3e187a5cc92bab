using System.Collections.Generic;
using SharedLogicUtils.DataTypes.Quest;
using SharedLogicUtils.Services.Query.Responses;
using SharedLogicUtils.source.Services.Query.Contexts;

namespace SharedLogicUtils.Services.Query.Contexts
{
    public class QuestContext : RainierContext
    {
        public string questEntryId;
        // dataType says which of the two lists below carries the quests to set
        public QuestQueryResponseDataType dataType;
        public List<QuestSlotDefinition> questSlotDefinitions;
        public List<BaseQuestData> activeQuests;

        public QuestContext(string query) : base(query)
        {
        }
    }
}
