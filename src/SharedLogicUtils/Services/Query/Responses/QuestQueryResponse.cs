using System.Collections.Generic;
using SharedLogicUtils.DataTypes.Quest;
using SharedLogicUtils.source.Services.Query.Responses;

namespace SharedLogicUtils.Services.Query.Responses
{
    public enum QuestQueryResponseDataType
    {
        Data_Quests,
        Data_Slots
    }

    // Every quest query answers with the player's quest slots as they are after the query.
    public class QuestQueryResponse : RainierResponse
    {
        public List<QuestSlotDefinition> questSlotDefinitions;
    }
}
