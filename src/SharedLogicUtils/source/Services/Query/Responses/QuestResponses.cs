using System.Collections.Generic;
using SharedLogicUtils.DataTypes.Quest;
using SharedLogicUtils.Services.Query.Responses;
using SharedLogicUtils.source.DataTypes;

namespace SharedLogicUtils.source.Services.Query.Responses
{
    // Carries the updated quest slots like every quest query answer, so the same extractor reads it.
    public class CompleteQuestResponse : QuestQueryResponse
    {
        public enum Status
        {
            Success,
            QueryError
        }

        public Status status;
        public Dictionary<CurrencyType, long> currencyGranted;
    }

    public class GetActiveQuestsResponse : RainierResponse
    {
        public List<QuestSlotDefinition> updatedQuestSlots;
    }

    // the same answer as GetActiveQuestsResponse: the quest slots after the reroll
    public class RerollQuestResponse : GetActiveQuestsResponse
    {
    }
}
