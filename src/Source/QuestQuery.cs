/*
 * Client for the quest service: each public method sends one named QuestContext query through
 * IServiceQuery, checks the reply with QueryUtils.CheckHasErrors and extracts quest slot
 * definitions from it. Depending on the method, those definitions then replace a local slot cache.
 * Many results are built from copies of that cache, so after a failed call they return the
 * previous contents rather than nothing. The cache is read or written only under _lock, and each
 * read hands out a new list. Quest completion also pushes granted currency into the WalletService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.DataTypes.Quest;
using SharedLogicUtils.Services.Query.Contexts;
using SharedLogicUtils.Services.Query.Responses;
using SharedLogicUtils.source.Services.Query.Responses;
using RainierClientSDK.source.Quest.Responses;
using SharedLogicUtils.source.Utils;
using RainierClientSDK.source.Wallet;
using RainierClientSDK.Query;
using RainierClientSDK.source.Query;

namespace RainierClientSDK.source.Quest
{
    public class QuestQuery
    {
        /// <summary>
        /// Guards questCache; it is held only for a copy or a replace, never across an await.
        /// </summary>
        readonly object _lock = new object();
        /// <summary>
        /// Slots from the last query that refreshed the cache; starts empty.
        /// </summary>
        private List<QuestSlotDefinition> questCache = new List<QuestSlotDefinition>();
        private SharedLogicUtils.source.FeatureFlags.IFeatureFlagIsEnabled featureFlagProvider;
        private readonly IServiceQuery serviceQuery;
        private readonly WalletService walletService;

        public QuestQuery(
            IServiceQuery serviceQuery,
            WalletService wallet,
            SharedLogicUtils.source.FeatureFlags.IFeatureFlagIsEnabled featureFlagProvider)
        {
            this.serviceQuery = serviceQuery;
            this.walletService = wallet;
            this.featureFlagProvider = featureFlagProvider;
        }

        /// <summary>
        /// Copies under the lock, then keeps the first quest of each slot.
        /// </summary>
        public List<BaseQuestData> GetCachedQuestDataCopy()
        {
            lock (_lock)
            {
                return GetBaseQuestDataFromSlots(questCache.ToList());
            }
        }

        public List<QuestSlotDefinition> GetCachedQuestSlotsCopy()
        {
            lock (_lock)
            {
                return questCache.ToList();
            }
        }

        /// <summary>
        /// Clear and AddRange run under one lock, so a reader sees the old set or the new one,
        /// never a mix; newQuests is enumerated while the lock is held.
        /// </summary>
        void UpdateCachedQuests(IEnumerable<QuestSlotDefinition> newQuests)
        {
            lock (_lock)
            {
                questCache.Clear();
                questCache.AddRange(newQuests);
            }
        }

        [Obsolete("Use GetActiveQuestSlotsAsync")]
        public async Task<List<BaseQuestData>> GetQuestsAsync(Action<ErrorResponse> onError)
        {
            // A null or failed result is reported by CheckHasErrors below, in addition to anything
            // the service query reports through the lambda.
            QuestQueryResponse result = await serviceQuery.SelectQueryAsync<QuestContext, QuestQueryResponse>(
                new QuestContext("quest-setup-get-active-quests"),
                (errorResponse => onError?.Invoke(errorResponse)));

            if (QueryUtils.CheckHasErrors(result, onError) == false)
            {
                QuestQueryResponseDataExtractor extractor = new QuestQueryResponseDataExtractor();
                List<QuestSlotDefinition> questSlotDefinitions = new List<QuestSlotDefinition>();
                // A failed extraction still falls through to the update, so the cache becomes
                // whatever the extractor added, possibly nothing.
                if(extractor.TryGetQuestSlotDefinitions(result, questSlotDefinitions) == false)
                {
                    Console.WriteLine("Somehow, we have a query with a success result, but no quests.");
                }
                UpdateCachedQuests(questSlotDefinitions);
            }

            // On error the cache is untouched, so this returns the quests from the last refresh.
            return GetBaseQuestDataFromSlots(GetCachedQuestSlotsCopy());
        }

        /// <summary>
        /// Tolerates a null list, null slots, empty quest lists and a null first quest. For slots
        /// [A, B], [] and [null], the result is [A].
        /// </summary>
        List<BaseQuestData> GetBaseQuestDataFromSlots(List<QuestSlotDefinition> pSlotDefinitions )
        {
            List<BaseQuestData> result = new List<BaseQuestData>();

            if( pSlotDefinitions == null )
            {
                return result;
            }

            foreach( QuestSlotDefinition s in pSlotDefinitions )
            {
                if( s != null )
                {
                    if( s.quests != null && s.quests.Count > 0 )
                    {
                        if( s.quests[0] != null ) {
                            result.Add( s.quests[0] );
                        }
                    }
                }
            }

            return result;
        }

        public async Task<GetActiveQuestsResponse> GetActiveQuestSlotsAsync(Action<ErrorResponse> onError)
        {
            QuestQueryResponse result = await serviceQuery.SelectQueryAsync<QuestContext, QuestQueryResponse>(
                new QuestContext("quest-setup-get-active-quests"),
                (errorResponse => onError?.Invoke(errorResponse)));

            if (QueryUtils.CheckHasErrors(result, onError) == false)
            {
                QuestQueryResponseDataExtractor extractor = new QuestQueryResponseDataExtractor();
                List<QuestSlotDefinition> questSlotDefinitions = new List<QuestSlotDefinition>();
                if(extractor.TryGetQuestSlotDefinitions(result, questSlotDefinitions) == false)
                {
                    Console.WriteLine("Somehow, we have a query with a success result, but no quests.");
                }
                UpdateCachedQuests(questSlotDefinitions);
            }

            // A null result maps to 42027, the same code CheckHasErrors uses for it. The slots are
            // a cache copy, so they show the previous state if the call failed.
            return new GetActiveQuestsResponse()
            {
                error = result?.error ?? 42027,
                updatedQuestSlots = GetCachedQuestSlotsCopy()
            };
        }

        public async Task<CompleteQuestResponse> CompleteQuest(string id, ActionGroupType actionGroupType, Action<ErrorResponse> onError)
        {
            CompleteQuestResponse response = await serviceQuery.SelectQueryAsync<QuestContext, CompleteQuestResponse>(
                new QuestContext("quest-setup-complete")
                {
                    questEntryId = id,
                    actionGroupType = actionGroupType
                },
                (errorResponse => onError?.Invoke(errorResponse)));

            // On error the reply becomes a fresh QueryError response carrying the server message,
            // or "No Query Response" when the reply was null. Neither the cache nor the wallet is
            // touched.
            if (QueryUtils.CheckHasErrors(response, onError))
            {
                return new CompleteQuestResponse()
                {
                    status = CompleteQuestResponse.Status.QueryError,
                    message = response != null ? response.message : "No Query Response"
                };
            }

            // The branches are checked in order. A successful grant updates the wallet, and a
            // missing wallet is reported as 42048 whatever the status. A success without currency
            // is reported as 42027, and a non-success status with a wallet present reports
            // nothing.
            if (response.status == CompleteQuestResponse.Status.Success && walletService != null && response.currencyGranted != null)
            {
                walletService.UpdateCachedCurrency(response.currencyGranted);
            }
            else if (walletService == null)
            {
                onError?.Invoke(SharedLogicUtils.Utils.ErrorResponseUtils.GetErrorResponse(
                    42048,
                    "Wallet Service unavailable. Unable to display currency update.",
                    null));
            }
            else if (response.status == CompleteQuestResponse.Status.Success && response.currencyGranted == null)
            {
                onError?.Invoke(SharedLogicUtils.Utils.ErrorResponseUtils.GetErrorResponse(
                    42027,
                    "Response was null when granting Quest rewards. Unable to display currency update.",
                    null));
            }

            // Unlike GetQuestsAsync, the cache is replaced only when extraction succeeds. This
            // runs whatever the quest status was.
            QuestQueryResponseDataExtractor extractor = new QuestQueryResponseDataExtractor();
            List<QuestSlotDefinition> questSlotDefinitions = new List<QuestSlotDefinition>();
            if (extractor.TryGetQuestSlotDefinitions(response, questSlotDefinitions))
            {
                UpdateCachedQuests(questSlotDefinitions);
            }

            // The server's reply object is returned as is, not rebuilt from the cache.
            return response;
        }

        [Obsolete("Replace with RerollQuestAsync")]
        public async Task<List<BaseQuestData>> RerollQuest(string id, Action<ErrorResponse> onError)
        {
            // Same query and cache update as RerollQuestAsync, but only the first quest of each
            // cached slot is returned and the error code is lost.
            QuestQueryResponse result = await serviceQuery.SelectQueryAsync<QuestContext, QuestQueryResponse>(
                new QuestContext("quest-setup-reroll-quest")
                {
                    questEntryId = id
                },
                (errorResponse => onError?.Invoke(errorResponse)));

            if (QueryUtils.CheckHasErrors(result, onError) == false)
            {
                QuestQueryResponseDataExtractor extractor = new QuestQueryResponseDataExtractor();
                List<QuestSlotDefinition> questSlotDefinitions = new List<QuestSlotDefinition>();
                if(extractor.TryGetQuestSlotDefinitions(result, questSlotDefinitions))
                {
                    UpdateCachedQuests(questSlotDefinitions);
                }
            }

            return GetBaseQuestDataFromSlots(GetCachedQuestSlotsCopy());
        }

        public async Task<RerollQuestResponse> RerollQuestAsync(string id, Action<ErrorResponse> onError)
        {
            QuestQueryResponse result = await serviceQuery.SelectQueryAsync<QuestContext, QuestQueryResponse>(
                new QuestContext("quest-setup-reroll-quest")
                {
                    questEntryId = id
                },
                (errorResponse => onError?.Invoke(errorResponse)));

            if (QueryUtils.CheckHasErrors(result, onError) == false)
            {
                QuestQueryResponseDataExtractor extractor = new QuestQueryResponseDataExtractor();
                List<QuestSlotDefinition> questSlotDefinitions = new List<QuestSlotDefinition>();
                if(extractor.TryGetQuestSlotDefinitions(result, questSlotDefinitions))
                {
                    UpdateCachedQuests(questSlotDefinitions);
                }
            }

            // As in GetActiveQuestSlotsAsync, 42027 stands for a null result and the slots come
            // from the cache, so a failed reroll returns the unchanged slots.
            return new RerollQuestResponse()
            {
                error = result?.error ?? 42027,
                updatedQuestSlots = GetCachedQuestSlotsCopy()
            };
        }

        public async Task<SetQuestsResponse> SetAvailableQuestSlotsAsync (List<QuestSlotDefinition> newQuests, Action<ErrorResponse> onError)
        {
            // Rejected before any query is sent, leaving the cache alone; an empty list passes
            // this check and is sent.
            if(newQuests == null)
            {
                Console.WriteLine( "newQuests was null;");
                return new SetQuestsResponse()
                {
                    status = SetQuestsResponse.Status.InvalidInput_NullInputData,
                    message = "You must supply a non-null list of Slot Definitions",
                    resultList = null
                };
            }

            // Data_Slots is paired with questSlotDefinitions here, where the legacy method pairs
            // Data_Quests with activeQuests.
            QuestQueryResponse result = await serviceQuery.SelectQueryAsync<QuestContext, QuestQueryResponse>(
                new QuestContext("quest-profile-set-quests")
                {
                    questSlotDefinitions = newQuests,
                    dataType = QuestQueryResponseDataType.Data_Slots
                },
                (errorResponse => onError?.Invoke(errorResponse)));

            if ( QueryUtils.CheckHasErrors(result, onError) == false)
            {
                QuestQueryResponseDataExtractor extractor = new QuestQueryResponseDataExtractor();
                List<QuestSlotDefinition> questSlotDefinitions = new List<QuestSlotDefinition>();
                if(extractor.TryGetQuestSlotDefinitions(result, questSlotDefinitions))
                {
                    UpdateCachedQuests(questSlotDefinitions);
                }
            }
            else
            {
                // With a null result, result?.error.ToString() and result?.message are both null
                // and concatenate as empty, so the message reads "Server Error :  : ".
                Console.WriteLine("We Got A Query Utils Error " + result?.error.ToString() + " : " + result?.message );
                return new SetQuestsResponse()
                {
                    status = SetQuestsResponse.Status.ServerError,
                    message = "Server Error : " + result?.error.ToString() + " : " + result?.message,
                    resultList = null,
                };
            }

            // Success is returned even when extraction failed and the cache kept its old slots;
            // the two fields come from two separate cache copies.
            return new SetQuestsResponse()
            {
                status = SetQuestsResponse.Status.Success,
                resultSlots = GetCachedQuestSlotsCopy(),
                resultList = GetBaseQuestDataFromSlots(GetCachedQuestSlotsCopy())
            };
        }

        [Obsolete("Use SetAvailableQuestSlots")]
        public async Task<SetQuestsResponse> SetAvailableQuestsLegacyAsync( List<BaseQuestData> newQuests, Action<ErrorResponse> onError )
        {
            // Exactly two non-null quests are required; one, three or a null entry returns
            // InvalidInput_NotTwoQuests without a query.
            if( newQuests == null || newQuests.Count != 2 || newQuests[0] == null || newQuests[1] == null )
            {
                Console.WriteLine("Must Pass 2 quests to SetAvailableQuestsAsync");
                return new SetQuestsResponse()
                {
                    status = SetQuestsResponse.Status.InvalidInput_NotTwoQuests,
                    message = "You must only send a list of two non null quests.",
                    resultList = null
                };
            }

            QuestQueryResponse result = await serviceQuery.SelectQueryAsync<QuestContext, QuestQueryResponse>(
                new QuestContext("quest-profile-set-quests")
                {
                    activeQuests = newQuests,
                    dataType = QuestQueryResponseDataType.Data_Quests
                },
                (errorResponse => onError?.Invoke(errorResponse)));

            if ( QueryUtils.CheckHasErrors(result, onError) == false)
            {
                QuestQueryResponseDataExtractor extractor = new QuestQueryResponseDataExtractor();
                List<QuestSlotDefinition> questSlotDefinitions = new List<QuestSlotDefinition>();
                if(extractor.TryGetQuestSlotDefinitions(result, questSlotDefinitions))
                {
                    UpdateCachedQuests(questSlotDefinitions);
                }
            }
            else
            {
                Console.WriteLine("We Got A Query Utils Error " + result?.error.ToString() + " : " + result?.message );
                return new SetQuestsResponse()
                {
                    status = SetQuestsResponse.Status.ServerError,
                    message = "Server Error : " + result?.error.ToString() + " : " + result?.message,
                    resultList = null,
                };
            }

            // One copy feeds both fields, so resultSlots and resultList describe the same cache
            // state.
            List<QuestSlotDefinition> updatedSlots = GetCachedQuestSlotsCopy();

            return new SetQuestsResponse()
            {
                status = SetQuestsResponse.Status.Success,
                resultSlots = updatedSlots,
                resultList = GetBaseQuestDataFromSlots(updatedSlots)
            };
        }

        /// <summary>
        /// Fetches the full quest catalog and returns it directly; unlike the other queries, it
        /// never reads or changes the cache.
        /// </summary>
        public async Task<GetAllDefinedQuestsResponse> GetAllDefinedQuests(Action<ErrorResponse> onError)
        {
            QuestQueryResponse result = await serviceQuery.SelectQueryAsync<QuestContext, QuestQueryResponse>(
                new QuestContext("quest-setup-get-all-quests"),
                (errorResponse => onError?.Invoke(errorResponse)));

            // Checked before CheckHasErrors, so a null reply returns ServerError without
            // CheckHasErrors calling onError. Only the service query's own callback may have
            // reported it.
            if (result == null)
            {
                return new GetAllDefinedQuestsResponse()
                {
                    status = GetAllDefinedQuestsResponse.Status.ServerError,
                    slotResults = new List<QuestSlotDefinition>(),
                    message = "QuestQuery.GetAllDefinedQuests() returned a null query response"
                };
            }

            if (QueryUtils.CheckHasErrors(result, onError))
            {
                return new GetAllDefinedQuestsResponse()
                {
                    status = GetAllDefinedQuestsResponse.Status.ServerError,
                    slotResults = new List<QuestSlotDefinition>(),
                    message = "Error (" + result.error.ToString() + ") : " + result.message
                };
            }

            QuestQueryResponseDataExtractor extractor = new QuestQueryResponseDataExtractor();
            List<QuestSlotDefinition> questSlotDefinitions = new List<QuestSlotDefinition>();
            // A failed extraction still returns Success, with whatever slots the extractor added,
            // possibly none.
            if (extractor.TryGetQuestSlotDefinitions(result, questSlotDefinitions) == false)
            {
                Console.WriteLine("Failed to extract data list.");
            }

            return new GetAllDefinedQuestsResponse()
            {
                status = GetAllDefinedQuestsResponse.Status.Success,
                slotResults = questSlotDefinitions
            };
        }
    }
}
