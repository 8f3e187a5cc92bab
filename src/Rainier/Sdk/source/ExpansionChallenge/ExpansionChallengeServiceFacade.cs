/*
 * Exposes the expansion challenge operations as static calls that forward to one shared
 * ExpansionChallengeQuery, built once by Setup. Setup must run before any other member, because
 * every call reads the static _expansionQuery field. Without it that field is still null and the
 * first call throws a NullReferenceException. The config loader and commerce service passed to
 * Setup are stored, and only the two purchase calls hand them on to the query. The result types
 * below derive success from a Status value that the query fills in.
 */
using System;
using System.Threading.Tasks;
using RainierClientSDK.Inventory;
using RainierClientSDK.Query;
using RainierClientSDK.source.Commerce;
using SharedLogicUtils.Config;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.DataTypes.ExpansionChallenge;
using ExpansionChallengeSeasonalStarterGiftResponse = SharedLogicUtils.source.Services.Query.Responses.ExpansionChallengeSeasonalStarterGiftResponse;

namespace RainierClientSDK.source.ExpansionChallenge
{
    /// <summary>
    /// Outcome of awarding match XP. The query fills every field except success, which is computed
    /// from status alone, so any status other than Success reads as a failure.
    /// </summary>
    public struct AddXPToCurrentExpansionChallengeResult
    {
        public enum Status
        {
            Success = 0,
            ServerError = 500,
        }
        public Status status;
        public bool success => status == Status.Success; 
        public bool didUpdateXP;
        public int previousXP;
        public int currentUpdatedXP;
        public bool didLevelUp;
        public string message;
    }

    /// <summary>
    /// Static, so all callers in the process share one query, config loader and commerce service.
    /// </summary>
    public static class ExpansionChallenge
    {
        private static ExpansionChallengeQuery _expansionQuery;
        private static CommerceService _commerceService;
        private static IConfigLoader _configLoader;

        /// <summary>
        /// Calling this again replaces all three shared references, so calls made afterwards use
        /// the new query.
        /// </summary>
        public static void Setup(IServiceQuery serviceQuery, IConfigLoader configLoader, ICompendiumLoader compendiumLoader, CommerceService commerceService, OwnedItemsHelper ownedItemsHelper)
        {
            _expansionQuery = new ExpansionChallengeQuery(serviceQuery, configLoader, compendiumLoader, ownedItemsHelper);
            _configLoader = configLoader;
            _commerceService = commerceService;
        }

        /// <summary>
        /// Each method here awaits the query and returns its result unchanged; errors go to onError
        /// rather than through the returned task.
        /// </summary>
        public static async Task<ExpansionChallengeArchiveAndProfileDataResult> GetUpdatedExpansionChallengeArchiveAndProfileData(Action<ErrorResponse> onError)
        {
            return await _expansionQuery.GetUpdatedExpansionChallengeArchiveAndProfileData(onError);
        }

        public static async Task<ExpansionChallengeProfileDataResult> GetExpansionChallengeProfileData(Action<ErrorResponse> onError)
        {
            return await _expansionQuery.GetExpansionChallengeProfileData(onError);
        }

        public static async Task<ExpansionChallengeProfileDataResult> SetExpansionChallengeWelcomeSeen(bool welcomeSeen, Action<ErrorResponse> onError)
        {
            return await _expansionQuery.SetExpansionChallengeWelcomeSeen(welcomeSeen, onError);
        }

        public static async Task<AddXPToCurrentExpansionChallengeResult> AwardXPFromMatchToExpansionChallenge(Action<ErrorResponse> onError)
        {
            return await _expansionQuery.AwardXPFromMatchToExpansionChallenge(onError);
        }
        
        /// <summary>
        /// verboseServerLogging defaults to false and is passed through as given.
        /// </summary>
        public static async Task<RedeemExpansionResult> RedeemTierRewardsForExpansionChallenge(string challengeId, int tierLevel, TierRewardType tierRewardType, Action<ErrorResponse> onError, bool verboseServerLogging = false)
        {
            return await _expansionQuery.RedeemTierRewardsForExpansionChallenge(challengeId, tierLevel, tierRewardType, onError, verboseServerLogging);
        }

        /// <summary>
        /// Unlike the other forwards, this one adds the stored config loader and commerce service
        /// to the arguments the caller supplied.
        /// </summary>
        public static async Task<PurchaseProExpansionResult> PurchaseProExpansionPass(Action<ErrorResponse> onError, bool withPlus, ActionGroupType actionGroupType)
        {
            return await _expansionQuery.PurchaseProExpansionPass(onError, _configLoader, _commerceService, withPlus, actionGroupType);
        }

        /// <summary>
        /// The stored config loader and commerce service are added here too, between tierLevel and
        /// actionGroupType.
        /// </summary>
        public static async Task<PurchaseTierResponse> PurchaseTier(int tierLevel, ActionGroupType actionGroupType, Action<ErrorResponse> onError)
        {
            return await _expansionQuery.PurchaseTier(tierLevel, _configLoader, _commerceService, actionGroupType, onError);
        }

        public static async Task<ExpansionChallengeSeasonalStarterGiftResponse> ClaimSeasonalStarterGiftAsync(Action<ErrorResponse> onError)
        {
            return await _expansionQuery.ClaimSeasonalStarterGiftAsync(onError);
        }

        public static async Task<RedeemExpansionResult> GrantPreviousPendingRewardsAsync(string expansionId, Action<ErrorResponse> onError)
        {
            return await _expansionQuery.GrantPreviousPendingRewardsAsync(expansionId, onError);
        }
    }
    

    /// <summary>
    /// Status carries the same values as the struct's enum above; success is true only for
    /// Status.Success.
    /// </summary>
    public class ExpansionChallengeArchiveAndProfileDataResult
    {
        public enum Status
        {
            Success = 0,
            ServerError = 500,
        }
        public string message;
        public ExpansionChallengeProfileData profileData;
        public bool success => status == Status.Success;
        public Status status;
        public System.Collections.Generic.List<string> archivedChallenges;
    }
    
    /// <summary>
    /// Same shape as the archive result, but without the list of archived challenge ids.
    /// </summary>
    public class ExpansionChallengeProfileDataResult
    {
        public enum Status
        {
            Success = 0,
            ServerError = 500,
        }
        public string message;
        public ExpansionChallengeProfileData profileData;
        public bool success => status == Status.Success;
        public Status status;
    }
}
