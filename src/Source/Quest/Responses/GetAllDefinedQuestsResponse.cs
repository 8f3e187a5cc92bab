/*
 * Result of fetching every defined quest: a status with a message, plus the raw slot list that the
 * results property flattens.
 */
using SharedLogicUtils.DataTypes.Quest;
using System.Collections.Generic;

namespace RainierClientSDK.source.Quest.Responses
{
    public struct GetAllDefinedQuestsResponse
    {
        public enum Status
        {
            Success = 0,
            ServerError = 500
        }

        public Status status;
        public string message;
        public List<QuestSlotDefinition> slotResults;

        public bool success
        {
            get
            {
                return status == Status.Success;
            }
        }

        /// <summary>
        /// Builds a new list on every read, taking only the first quest of each slot. A null
        /// slotResults or an empty slot adds nothing, but a null first entry is still added.
        /// </summary>
        public List<BaseQuestData> results
        {
            get
            {
                List<BaseQuestData> result = new List<BaseQuestData>();
                if( slotResults != null )
                {
                    foreach( QuestSlotDefinition slot in slotResults )
                    {
                        if( slot.quests != null && slot.quests.Count > 0 )
                        {
                            result.Add( slot.quests[0] );
                        }
                    }
                }

                return result;
            }
        }
    }
}
