/*
 * Result of a set-quests call. Its status separates input rejected before any query from server
 * errors, and success holds only for Success.
 */
using System.Collections.Generic;
using SharedLogicUtils.DataTypes.Quest;

namespace RainierClientSDK.source.Quest.Responses
{
    public struct SetQuestsResponse
    {
        public enum Status
        {
            Success = 0,
            InvalidInput_NotTwoQuests = 1,
            InvalidInput_BadQuestName = 2,
            InvalidInput_NullInputData = 3,
            ServerError = 500
        }

        public Status status;
        public string message;
        public List<BaseQuestData> resultList;
        public List<QuestSlotDefinition> resultSlots;

        public bool success
        {
            get
            {
                return status == Status.Success;
            }
        }
    }
}
