/*
 * Carries the outcome of completing a quest: a status code, a message and the quests it changed.
 * CopyFrom takes over another response's values in place.
 */
using System.Collections.Generic;
using SharedLogicUtils.DataTypes.Quest;

namespace SharedLogicUtils.source.Quest.Responses
{
    public class CompleteQuestResponse
    {
        public enum Status
        {
            Success = 0,
            Failure_Unknown = 500,
        }

        public Status status;
        public string message;
        public List<BaseQuestData> updatedQuests;

        public void CopyFrom(CompleteQuestResponse other)
        {
            if (other != null)
            {
                status = other.status;
                message = other.message;
                // Only the list reference is assigned, so both responses share one list
                // afterwards. A null other leaves this response unchanged.
                updatedQuests = other.updatedQuests;
            }
        }
    }
}
