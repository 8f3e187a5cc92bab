/*
 * Static facade for quests. Setup builds one QuestQuery from the service query, wallet service and
 * feature-flag provider, and every other method forwards to it. questQuery is null until Setup
 * runs, so calls made before then dereference null. Each async method awaits the matching
 * QuestQuery call and returns its result unchanged. The Obsolete members name their slot-based or
 * Async replacements, and the Debug_ methods set or list quest definitions.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RainierClientSDK.source.Quest.Responses;
using RainierClientSDK.source.Wallet;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.DataTypes.Quest;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.FeatureFlags;
using SharedLogicUtils.source.Services.Query.Responses;

namespace RainierClientSDK.source.Quest
{
    public static class Quest
    {
        /// <summary>
        /// Replaced on every Setup call. All methods share whichever instance was built last.
        /// </summary>
        private static QuestQuery questQuery;
        
        public static void Setup(RainierClientSDK.Query.IServiceQuery serviceQuery, WalletService walletService, IFeatureFlagIsEnabled featureFlagProvider)
        {
            questQuery = new QuestQuery(serviceQuery, walletService, featureFlagProvider);
        }
        
        public static List<QuestSlotDefinition> GetCachedQuestSlots()
        {
            return questQuery.GetCachedQuestSlotsCopy();
        }

        [System.Obsolete("Use GetActiveQuestSlotsAsync instead")]
        public static async Task<List<BaseQuestData>> GetQuestsAsync(System.Action<ErrorResponse> onError)
        {
            return await questQuery.GetQuestsAsync(onError);
        }

        /// <summary>
        /// Returns the full response object rather than a bare list, unlike the obsolete
        /// GetQuestsAsync.
        /// </summary>
        public static async Task<GetActiveQuestsResponse> GetActiveQuestSlotsAsync(System.Action<ErrorResponse> onError)
        {
            return await questQuery.GetActiveQuestSlotsAsync(onError);
        }

        public static async Task<CompleteQuestResponse> CompleteQuestAsync(string id, ActionGroupType actionGroupType, System.Action<ErrorResponse> onError)
        {
            return await questQuery.CompleteQuest(id, actionGroupType, onError);
        }
        
        [System.Obsolete("Use RerollQuestAsync")]
        public static async Task<List<BaseQuestData>> RerollQuest(string id, System.Action<ErrorResponse> onError)
        {
            return await questQuery.RerollQuest(id, onError);
        }

        /// <summary>
        /// Returns a RerollQuestResponse, whereas the obsolete RerollQuest above returns only the
        /// quest list.
        /// </summary>
        public static async Task<RerollQuestResponse> RerollQuestAsync(string id, System.Action<ErrorResponse> onError)
        {
            return await questQuery.RerollQuestAsync(id, onError);
        }

        [System.Obsolete("Use Debug_SetAvailableQuestSlotsAsync")]
        public static async Task<SetQuestsResponse> Debug_SetAvailableQuests(List<BaseQuestData> questsToSet, System.Action<ErrorResponse> onError)
        {
            // The legacy setter takes BaseQuestData entries. The slot-based method below takes
            // QuestSlotDefinition entries, and both return SetQuestsResponse.
            return await questQuery.SetAvailableQuestsLegacyAsync(questsToSet, onError);
        }
        
        public static async Task<SetQuestsResponse> Debug_SetAvailableQuestSlotsAsync(List<QuestSlotDefinition> questsToSet, System.Action<ErrorResponse> onError)
        {
            return await questQuery.SetAvailableQuestSlotsAsync(questsToSet, onError);
        }

        public static async Task<GetAllDefinedQuestsResponse> Debug_GetAllDefinedQuests(System.Action<ErrorResponse> onError)
        {
            return await questQuery.GetAllDefinedQuests(onError);
        }
    }
}
