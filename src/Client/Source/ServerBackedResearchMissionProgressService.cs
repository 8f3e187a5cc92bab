using System.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ClientNetworking.Models.Commerce;
using RainierClientSDK.Query;
using RainierClientSDK.source.Utils;
using RainierClientSDK.source.Wallet;
using ResearchMissionsSharedTypes.source.ResearchMissions;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.Logging;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using LANNOLIX.Features.CardDex.ResearchMissions;
using RainierClientSDK.Inventory;

namespace RainierClientSDK.source.CardDex
{
    /// <summary>
    /// Every public method follows the same rules. A null set throws, and an empty set is logged
    /// and answered without a server call. A null result or any error callback throws.
    /// </summary>
    public class ServerBackedResearchMissionProgressService : IResearchMissionProgressService
    {
        private readonly IServiceQuery _serviceQuery;
        private readonly WalletService _wallet;
        private readonly OwnedItemsHelper _ownedItemsHelper;
        private readonly IConfigLoader _configLoader;
        private readonly ILogger _errorLogger;

        /// <summary>
        /// Server-backed implementation of the interface that defines the logic flow for mission redemption and mission status retrieval.
        /// Utilizes server requests on instances of certain actions to check and modify the state of the player's missions using
        /// player state store information from the Mission Rain API.
        /// </summary>
        /// <param name="serviceQuery">Client-side side querier to handle query invocation to server.</param>
        /// <param name="wallet">Handles wallet caching and displays information for essences.</param>
        /// <param name="ownedItemsHelper">Item cache updater. This is needed here because we rely on server state for mission status rather than
        /// subscriptions to client events, so we need to explicitly update client caches when mission completion and rewards are claimed.</param>
        /// <param name="configLoader">Config document access layer.</param>
        /// <param name="errorLogger">Logger for handling error messages.</param>
        public ServerBackedResearchMissionProgressService(
            IServiceQuery serviceQuery,
            WalletService wallet,
            OwnedItemsHelper ownedItemsHelper,
            IConfigLoader configLoader,
            ILogger errorLogger)
        {
            _serviceQuery = serviceQuery;
            _wallet = wallet;
            _ownedItemsHelper = ownedItemsHelper;
            _configLoader = configLoader;
            _errorLogger = errorLogger;
        }

        /// <summary>
        /// Retrieves all research mission groups and their mission data from config documents.
        /// </summary>
        /// <returns>A collection of MissionGroup objects.</returns>
        /// <exception cref="SharedLogicUtils.Loading.DataSourceUnavailableException">
        /// Thrown if required config documents fail to load.
        /// </exception>
        public async Task<IReadOnlyList<MissionGroup>> GetAllMissions()
        {
            // Load errors arrive through a callback rather than as exceptions, so the captured
            // value is checked after the await.
            ErrorResponse? missionGroupDocLoadError = null;
            var missionGroupDoc = await _configLoader.GetDocumentAsync(ResearchMissionsConfigAddresses.Root.DocId, (err) => missionGroupDocLoadError = err);

            // A default ConfigDocument counts as a failed load even when no error callback ran.
            if (missionGroupDoc.Equals(default(SharedLogicUtils.Config.Models.ConfigDocument)) || missionGroupDocLoadError != null)
            {
                // If we can't identify the top-level groups, don't continue to look up the missions specified within each group.
                throw new SharedLogicUtils.Loading.DataSourceUnavailableException($"{nameof(GetAllMissions)}: Failed to load mission group root document with ID {ResearchMissionsConfigAddresses.Root.DocId}");
            }

            var missionGroupConfigDatas = missionGroupDoc.keys; // Map of type <key: missionGroupConfigName, value: missionIds within group as a JSON string>
            // Bad group entries are reported through LogWithLogger, so the groups that parse can
            // still be used.
            var missionIdGroupsFromConfig = ResearchMissionLoadUtils.DeserializeMissionIdGroups(
                missionGroupConfigDatas.Select(configEntry => (configEntry.Key, configEntry.Value.contentString)),
                LogWithLogger);
            // All groups' ids are flattened into one list so every mission loads in a single bulk
            // call. An id listed in two groups appears twice in the request.
            var missionConfigIds = missionIdGroupsFromConfig.SelectMany(group => group.ResearchMissionConfigIds).ToList();
            
            // A partial load failure is only logged. Execution continues as long as a dictionary
            // came back, so some missions may simply be absent.
            ErrorResponse? missionLoadError = null;
            var loadedMissions = await _configLoader.GetValuesAsync<ResearchMission>(
                missionConfigIds,
                ResearchMissionsConfigAddresses.SubKeys.MissionsSubKey,
                (err) => missionLoadError = err
            );

            // Wrap in error logger inside null check - errors list will _always_ be non-null by contract so we can do this.
            if (missionLoadError != null && missionLoadError.errors.Any())
            {
                _errorLogger.Log($"{nameof(GetAllMissions)}: Bulk load of Research Missions failed with error(s) {missionLoadError}. Execution will continue unless {nameof(loadedMissions)} is null.", LogFlag.ErrorReporting);
            }

            if (loadedMissions == null)
            {
                var updatedErrorMessage = $"Bulk load of research missions specified in groups from document '{ResearchMissionsConfigAddresses.Root.DocId}' at mission data key '{ResearchMissionsConfigAddresses.SubKeys.MissionsSubKey}' produced a null dictionary. Prior error: {missionLoadError?.ToString() ?? "null"}";
                throw new SharedLogicUtils.Loading.DataSourceUnavailableException(updatedErrorMessage);
            }
            
            // Missions are found through TryGetValue, so ids that did not load are passed to the
            // load utility to handle and log rather than throwing here.
            return ResearchMissionLoadUtils.LoadMissionGroupsFromMissionIdGroups(missionIdGroupsFromConfig, loadedMissions.TryGetValue, LogWithLogger);
        }
        
        /// <summary>
        /// Adapter that lets the load utilities report through the error logger with the
        /// ErrorReporting flag.
        /// </summary>
        private void LogWithLogger(string msg)
        {
            _errorLogger.Log(msg, LogFlag.ErrorReporting);
        }

        /// <summary>
        /// Retrieves progress on a set of missions based on their mission IDs. This returns a mapping of the missions it managed to find progress for, keyed on mission ID.
        /// Missions not found in storage will appear in the input set and NOT in the output with NO ERROR - we just do not have that information.
        /// You can determine which IDs failed to show up on our end with some checking.
        /// </summary>
        /// <param name="missionIds">Mission IDs to search for.</param>
        /// <returns>Mapping of Mission ID -> Mission progress. Does not contain results for invalid Mission IDs, but invalid Mission IDs will not throw errors.</returns>
        /// <exception cref="ArgumentNullException">Thrown if given a null set.</exception>
        /// <exception cref="Exception">Thrown if the request fails due to a client error.</exception>
        public async Task<IReadOnlyDictionary<string, MissionProgress>> GetMissionProgress(HashSet<string> missionIds)
        {
            if (missionIds == null)
            {
                throw new ArgumentNullException(nameof(missionIds));
            }

            // An empty set returns an empty dictionary without calling the server. The call is
            // still logged as an error report.
            if (missionIds.Count == 0)
            {
                LogEmptyMissionIds(nameof(GetMissionProgress));
                return new Dictionary<string, MissionProgress>();
            }

            ErrorResponse? getProgressError = null;
            var fetchedResults = await _serviceQuery.SelectQueryAsync<RainierContext<HashSet<string>>, List<MissionProgress>>(
                new RainierContext<HashSet<string>>("research-missions-get-mission-progress", missionIds),
                (err) => getProgressError = err
            );

            // Any error callback fails the whole call, even if some results came back. The message
            // lists every requested id.
            if (fetchedResults == null || getProgressError != null)
            {
                throw new Exception($"{nameof(GetMissionProgress)} failed to get progress for some missions with error {getProgressError?.ToString() ?? "null"}\n{string.Join(',', missionIds)}");
            }
            
            var missionProgressResults = new Dictionary<string, MissionProgress>();
            foreach (var missionResult in fetchedResults)
            {
                // On a duplicate mission id the first entry is kept. Later ones are logged and
                // dropped.
                var wasUniqueMissionKey = missionProgressResults.TryAdd(missionResult.MissionId, missionResult);
                if (!wasUniqueMissionKey)
                {
                    _errorLogger.Log($"Unexpected duplicate mission ID of {missionResult.MissionId} was found" +
                                     $" when compiling mission progress values into a dictionary. Input is a HashSet so can't support duplicates, so" +
                                     $" query 'research-missions-get-mission-progress' must be misbehaving.", LogFlag.ErrorReporting);
                }
            }
            
            return missionProgressResults;
        }

        /// <summary>
        /// Advances missions to a completed state if they are not already.
        /// </summary>
        /// <param name="missionIds">MissionIds to advance progress on.</param>
        /// <returns>List of mission ids that were incomplete but have been advanced on this invocation.</returns>
        /// <exception cref="ArgumentNullException">Thrown if given a null set.</exception>
        /// <exception cref="Exception">Thrown if the request fails due to a client error.</exception>
        public async Task<IReadOnlyList<string>> AdvanceMissionsToCompletedState(HashSet<string> missionIds)
        {
            if (missionIds == null)
            {
                throw new ArgumentNullException(nameof(missionIds));
            }

            if (missionIds.Count == 0)
            {
                LogEmptyMissionIds(nameof(AdvanceMissionsToCompletedState));
                return new List<string>();
            }
            
            ErrorResponse? advanceMissionError = null;
            var fetchedResults = await _serviceQuery.SelectQueryAsync<RainierContext<HashSet<string>>, List<string>>(
                new RainierContext<HashSet<string>>("research-missions-advance-missions-to-completed", missionIds),
                (err) => advanceMissionError = err
            );

            // A null result or an error fails the call. Otherwise the server's list is returned as
            // is, holding only the ids it actually advanced.
            if (fetchedResults == null || advanceMissionError != null)
            {
                throw new Exception($"{nameof(AdvanceMissionsToCompletedState)} failed to return completed missions, returning with error: {advanceMissionError?.ToString() ?? "null"}");
            }

            return fetchedResults;
        }

        /// <summary>
        /// Redeems claims on the provided mission IDs for their rewards.
        /// </summary>
        /// <param name="missionIds">Mission IDs to grant the player rewards for.</param>
        /// <returns>Collection of tuples of claimed Mission ID keys and their claimed item data.</returns>
        /// <exception cref="ArgumentNullException">Thrown if the input set is null.</exception>
        /// <exception cref="Exception">Thrown if the request fails due to a client error.</exception>
        public async Task<IReadOnlyList<(string claimedMissionId, IReadOnlyList<ItemData> itemData)>> GrantRewardsForCompletedMissions(HashSet<string> missionIds)
        {
            if (missionIds == null)
            {
                throw new ArgumentNullException(nameof(missionIds));
            }

            if (missionIds.Count == 0)
            {
                LogEmptyMissionIds(nameof(GrantRewardsForCompletedMissions));
                return new List<(string claimedMissionId, IReadOnlyList<ItemData> itemData)>();
            }
            
            ErrorResponse? redeemError = null;
            var fetchedResults = await _serviceQuery.SelectQueryAsync<RainierContext<HashSet<string>>, ResearchMissionsRewardResponse>(
                new RainierContext<HashSet<string>>("research-missions-grant-completed-mission-rewards", missionIds),
                (err) => redeemError = err
            );

            if (fetchedResults == null || redeemError != null)
            {
                throw new Exception($"{nameof(GrantRewardsForCompletedMissions)} failed to return claimed missions, returning with error: {redeemError?.ToString() ?? "null"}");
            }
            
            // Items are added to the owned-items cache one at a time. A failed cache update is
            // logged and does not stop the remaining items or the wallet update.
            foreach (var claimedReward in fetchedResults.completedMissionRewards)
            {
                foreach (var item in claimedReward.Value)
                {
                    ErrorResponse? updateError = null;
                    _ownedItemsHelper.AddItemsToCacheByItemData(item, (err) => updateError = err);

                    if (updateError != null)
                    {
                        _errorLogger.Log($"Cache update for claimed mission id '{claimedReward.Key}' failed with error: {updateError}", LogFlag.ErrorReporting);
                    }
                }

                // The wallet cache is updated once per claimed mission, after its items, from the
                // same item list.
                WalletServiceUtils.UpdateWalletCacheForCurrencyItems(_wallet.UpdateCachedCurrency, claimedReward.Value);
            }

            // The result is built from the server's response, not from the input set. It therefore
            // holds only the missions the server reports as claimed.
            return fetchedResults
                .completedMissionRewards
                .Select(rwd => (rwd.Key, (IReadOnlyList<ItemData>) rwd.Value))
                .ToList();
        }

        /// <summary>
        /// Shared by the three query methods for the empty-input case.
        /// </summary>
        private void LogEmptyMissionIds(string methodName)
        {
            _errorLogger.Log($"{methodName} was called with an empty set, which is kinda weird! Returning an empty collection without making an API call.", LogFlag.ErrorReporting);
        }
        
        public Task<IReadOnlyList<string>> ResetMissionStates(IEnumerable<string> missionIds)
        {
            throw new NotImplementedException();
        }
    }
}
