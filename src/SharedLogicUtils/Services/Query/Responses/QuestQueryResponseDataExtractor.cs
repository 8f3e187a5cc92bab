using System.Collections.Generic;
using SharedLogicUtils.DataTypes.Quest;

namespace SharedLogicUtils.Services.Query.Responses
{
    public class QuestQueryResponseDataExtractor
    {
        // Adds the response's quest slots to output; false when the response carries none.
        public bool TryGetQuestSlotDefinitions(QuestQueryResponse response, List<QuestSlotDefinition> output)
        {
            if (response?.questSlotDefinitions == null)
            {
                return false;
            }

            output.AddRange(response.questSlotDefinitions);
            return true;
        }
    }
}
