using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClientNetworking.Models.Commerce;
using RainierClientSDK.source.Commerce;
using RainierClientSDK.Query;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.DataTypes.ExpansionChallenge;
using SharedLogicUtils.source.DataTypes.ServerAnalytics;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using RainierClientSDK.Inventory;
using RainierClientSDK.source.Query;

namespace RainierClientSDK.source.ExpansionChallenge
{
	/// <summary>
	/// Wraps the expansion challenge server queries and purchases. Redeem and gift calls also
	/// update the owned-items cache through ownedItemsHelper.
	/// </summary>
	public class ExpansionChallengeQuery
	{
		private readonly IServiceQuery serviceQuery;
		private readonly IConfigLoader configLoader;
		private readonly ICompendiumLoader compendiumLoader;
		private readonly OwnedItemsHelper ownedItemsHelper;

		public ExpansionChallengeQuery(IServiceQuery serviceQuery, IConfigLoader configLoader, ICompendiumLoader compendiumLoader, OwnedItemsHelper ownedItemsHelper)
		{
			this.serviceQuery = serviceQuery;
			this.configLoader = configLoader;
			this.compendiumLoader = compendiumLoader;
			this.ownedItemsHelper = ownedItemsHelper;
		}
		
		/// <summary>
		/// Attempts to buy the PRO expansion pass for the current Expansion Challenge.
		/// </summary>
		/// <param name="onError">callback method if an actual server error happens. This is not for handling business logic errors, just communications errors. </param>
		/// <returns>A result with a enum Success or Fail, and the corresponding status, indicating the reason.</returns>
		public async Task<PurchaseProExpansionResult> PurchaseProExpansionPass(Action<ErrorResponse> onError, IConfigLoader configLoader, CommerceService commerceService, bool plusExtraTiers, ActionGroupType actionGroupType)
		{
			
			// get data from server
			var profileDataResult = await GetExpansionChallengeProfileData(onError);
			if (!profileDataResult.success)
			{
				return new PurchaseProExpansionResult()
				{
					message = $"Error Getting Profile {profileDataResult.status} : {profileDataResult.message}",
					status = PurchaseProExpansionResult.Status.ErrorObtainingProfileData
				};
			}
			
			// A player who already holds the pass gets AlreadyPurchased, and no config load or
			// purchase happens.
			if (profileDataResult.profileData.hasChallengePass)
			{
				return new PurchaseProExpansionResult()
				{
					status = PurchaseProExpansionResult.Status.AlreadyPurchased
				};
			}
			
			// The definition is looked up by the profile's current challenge id, so the pass
			// bought always belongs to the active challenge.
			var expansionData = await configLoader.GetValueAsync<ExpansionChallengeData>(profileDataResult.profileData.currentExpansionChallengeId, "data", onError);
			if (expansionData == null)
			{
				return new PurchaseProExpansionResult()
				{
					status = PurchaseProExpansionResult.Status.ServerError,
					message = "Definition for archived challenge was null"
				};
			}
			
			// get offering for the item to buy
			string itemToBuy;
			// plusExtraTiers picks the pass that includes extra tiers; either way exactly one item
			// is bought.
			if (plusExtraTiers)
			{
				itemToBuy = expansionData.expansionPassPlusItemId;	
			}
			else
			{
				itemToBuy = expansionData.expansionPassItemId;
			}
			var whatToBuy = new Dictionary<string, int>
			{
				[itemToBuy] = 1
			};
			
			
			// attempt to make the purchase
			var gotOfferings = true;
			ErrorResponse errorResponse = null;
			// Only the error callback of the offerings call is used. A failure stops the flow
			// before any purchase is attempted.
			await commerceService.GetPurchaseOfferingsAsync(response =>
			{
				errorResponse = response;
				gotOfferings = false;
				// onError is invoked here without a null check, so this method requires a non-null
				// onError, unlike the query methods that use ?.Invoke.
				onError(response);
			});
			if (!gotOfferings)
			{
				return new PurchaseProExpansionResult()
				{
					status = PurchaseProExpansionResult.Status.CommerceError,
					message = $"Commerce Service Failed To Get Offerings : {errorResponse.FirstError}"
				};
			} 
			
			var madePurchase = true;
			var purchaseResult = await commerceService.MakePurchase(whatToBuy, actionGroupType,response =>
			{
				madePurchase = false;
				errorResponse = response;
				onError(response);
			});

			// Only a PAID status counts as bought. This reassignment discards whatever the error
			// callback set, so a callback firing alongside a PAID status still counts as success.
			madePurchase = purchaseResult.purchaseStatus == PurchaseStatus.PAID.ToString();

			
			// early return w/ insufficient funds?
			if (!madePurchase)
			{
				var failedMessage = "Commerce Service Failed To Buy Item because: ";

				// errorResponse is null here unless the purchase callback fired, because a fired
				// offerings callback already returned above.
				if (errorResponse != null)
				{
					failedMessage += $"{ purchaseResult.purchaseStatus}: {errorResponse}";
				}
				else
				{
					failedMessage += "null response";
				}

				// Only INSUFFICIENT_FUNDS carries missingFunds. Every other status that is not
				// PAID becomes a plain CommerceError.
				if (purchaseResult.purchaseStatus == PurchaseStatus.INSUFFICIENT_FUNDS.ToString())
				{
					return new PurchaseProExpansionResult()
					{
						status = PurchaseProExpansionResult.Status.InsufficientFunds,
						message = failedMessage,
						missingFunds = purchaseResult.missingFunds
					};
				}
				
				return new PurchaseProExpansionResult()
				{
					status = PurchaseProExpansionResult.Status.CommerceError,
					message = failedMessage,
				};
			}

			return new PurchaseProExpansionResult()
			{
				status = PurchaseProExpansionResult.Status.Success
			};
		}
		
		/// <summary>
		/// Returns the Archived Expansion Challenges which are no longer active, but still available to be redeemed and the player's profile data.
		/// </summary>
		public async Task<ExpansionChallengeArchiveAndProfileDataResult> GetUpdatedExpansionChallengeArchiveAndProfileData(Action<ErrorResponse> onError)
		{

			var response = await serviceQuery.SelectQueryAsync<ExpansionChallengeContext, ExpansionChallengeArchiveAndProfileResponse>(new ExpansionChallengeContext("get-updated-expansion-challenge-archive-and-profile"), err =>
			{
				onError?.Invoke(err);
			});

			ErrorResponse errorResponse = null;
			// CheckHasErrors may report failure without calling back, which leaves errorResponse
			// null, hence the fallback message below.
			var hasErrors = QueryUtils.CheckHasErrors(response, response =>
			{
				errorResponse = response;
			});
			if (hasErrors)
			{
				return new ExpansionChallengeArchiveAndProfileDataResult()
				{
					status = ExpansionChallengeArchiveAndProfileDataResult.Status.ServerError,
					message = errorResponse != null ? errorResponse.FirstError.ToString(): "QueryUtils.CheckHasErrors failed without an error response?"
				};
			}

			// The checks run in order: query failure, then a nonzero server error code, then
			// missing profile data. Each one returns ServerError.
			if (response.error != 0)
			{
				return new ExpansionChallengeArchiveAndProfileDataResult()
				{
					status = ExpansionChallengeArchiveAndProfileDataResult.Status.ServerError,
					message = "Error Obtaining a profile : " + response.error + " : " + response.message
				};
			}

			// A response with error 0 but no profile is still treated as a failure.
			if (response.profileData == null)
			{
				return new ExpansionChallengeArchiveAndProfileDataResult()
				{
					status = ExpansionChallengeArchiveAndProfileDataResult.Status.ServerError,
					message = "Profile returned success, but no profile data! \nerr : " + response.error + " \ndata: " + response.profileData
				};
			}

			return new ExpansionChallengeArchiveAndProfileDataResult()
			{
				status = ExpansionChallengeArchiveAndProfileDataResult.Status.Success,
				profileData = response.profileData,
				archivedChallenges = response.archivedConfigs,
				message = response.message,
			};
		}


		/// <summary>
		/// Returns the active expansionChallenge the player's profile data.
		/// </summary>
		public async Task<ExpansionChallengeProfileDataResult> GetExpansionChallengeProfileData(Action<ErrorResponse> onError)
		{

			var response = await serviceQuery.SelectQueryAsync<ExpansionChallengeContext, ExpansionChallengeProfileResponse>(new ExpansionChallengeContext("get-expansion-challenge-profile"), err =>
			{
				onError?.Invoke(err);
			});

			ErrorResponse errorResponse = null;
			var hasErrors = QueryUtils.CheckHasErrors(response, response =>
			{
				errorResponse = response;
			});
			if (hasErrors)
			{
				return new ExpansionChallengeProfileDataResult()
				{
					status = ExpansionChallengeProfileDataResult.Status.ServerError,
					message = errorResponse != null ? errorResponse.FirstError.ToString(): "QueryUtils.CheckHasErrors failed without an error response?"
				};
			}

			if (response.error != 0)
			{
				return new ExpansionChallengeProfileDataResult()
				{
					status = ExpansionChallengeProfileDataResult.Status.ServerError,
					message = "Error Obtaining a profile : " + response.error + " : " + response.message
				};
			}

			if (response.profileData == null)
			{
				return new ExpansionChallengeProfileDataResult()
				{
					status = ExpansionChallengeProfileDataResult.Status.ServerError,
					message = $"Profile returned success, but no profile data! \nerr : {response.error} \ndata: {response.profileData}"
				};
			}

			return new ExpansionChallengeProfileDataResult()
			{
				status = ExpansionChallengeProfileDataResult.Status.Success,
				profileData = response.profileData,
				message = response.message
			};
		}

		/// <summary>
		/// Marks the 'welcome seen' bool for the current profile to be true.
		/// This will only affect new profiles and not currently profiles unless they 
		/// are archived.
		/// </summary>
		public async Task<ExpansionChallengeProfileDataResult> SetExpansionChallengeWelcomeSeen(bool welcomeSeen, Action<ErrorResponse> onError)
		{
			// welcomeSeen is carried to the server in boolValue.
			var response = await serviceQuery.SelectQueryAsync<ExpansionChallengeContext, ExpansionChallengeProfileResponse>(new ExpansionChallengeContext("set-expansion-challenge-welcome-seen")
			{
				boolValue = welcomeSeen
			}, err =>
			{
				onError?.Invoke(err);
			});

			ErrorResponse errorResponse = null;
			var hasErrors = QueryUtils.CheckHasErrors(response, response =>
			{
				errorResponse = response;
			});
			if (hasErrors)
			{
				return new ExpansionChallengeProfileDataResult()
				{
					status = ExpansionChallengeProfileDataResult.Status.ServerError,
					message = errorResponse != null ? errorResponse.FirstError.ToString(): "QueryUtils.CheckHasErrors failed without an error response?"
				};
			}

			if (response.error != 0)
			{
				return new ExpansionChallengeProfileDataResult()
				{
					status = ExpansionChallengeProfileDataResult.Status.ServerError,
					message = "Error Obtaining a profile : " + response.error + " : " + response.message
				};
			}

			if (response.profileData == null)
			{
				return new ExpansionChallengeProfileDataResult()
				{
					status = ExpansionChallengeProfileDataResult.Status.ServerError,
					message = $"Profile returned success, but no profile data! \nerr : {response.error} \ndata: {response.profileData}"
				};
			}

			return new ExpansionChallengeProfileDataResult()
			{
				status = ExpansionChallengeProfileDataResult.Status.Success,
				profileData = response.profileData,
				message = response.message
			};
		}

		/// <summary>
		/// Claims the tier reward item given for Expansion Challenge tiers. This is generic so it can redeem star and plus items. <br/>
		/// It works by by directly generating item data based off what the server says the user should have and
		/// bypassing the inventory. It then adds it to the cache. Returns FALSE if it did not work for any reason.
		/// </summary>
		public async Task<RedeemExpansionResult> RedeemTierRewardsForExpansionChallenge(string challengeId, int tierLevel, TierRewardType tierRewardType, Action<ErrorResponse> onError, bool verboseServerLogging = false)
		{
			// Deck definition and set names are loaded first because they travel with the step1
			// request.
			var deckDefinitionConfigs = await QueryUtils.GetDeckDefinitionNamesAsync(configLoader,onError);
			var sets = await QueryUtils.GetSetNamesAsync(configLoader, onError);
			// challengeId is sent both as stringValue and as archive.
			var profileResponse = await serviceQuery.SelectQueryAsync<ExpansionChallengeContext, ExpansionChallengeProfileResponse>(new ExpansionChallengeContext("redeem-expansion-tier-item-step1")
			{
				stringValue = challengeId,
				intValue = tierLevel,
				tierTrack = tierRewardType,
				archive = challengeId,
				verbose= verboseServerLogging,
				deckDefinitionConfigs = deckDefinitionConfigs,
				cardSets = sets,
				actionGroupType = ActionGroupType.EXPANSION_CHALLENGE_REWARD
			}, err =>
			{
				onError?.Invoke(err);
			});
			
			return ConvertExpansionChallengeProfileResponseToRedeemExpansionResult(profileResponse, onError);
		}

		private RedeemExpansionResult ConvertExpansionChallengeProfileResponseToRedeemExpansionResult(ExpansionChallengeProfileResponse profileResponse, Action<ErrorResponse> onError)
		{
			// Created up front so callers get an empty list, never null, when redeeming fails.
			var itemDataList = new List<ItemData>();
			if (QueryUtils.CheckHasErrors(profileResponse, onError))
			{
				// Server error code 42068 maps to AlreadyRedeemed. Any other error with a response
				// is CouldNotRedeem, and a null response is ServerError.
				var error = profileResponse != null
					? (profileResponse.error == 42068 ? RedeemExpansionResult.Status.AlreadyRedeemed : RedeemExpansionResult.Status.CouldNotRedeem)
					: RedeemExpansionResult.Status.ServerError;
				var msg = profileResponse != null ? ("Server Error : " + profileResponse?.error + " : " +profileResponse?.message) : "Redeem Response was null?";

				return new RedeemExpansionResult()
				{
					status = error,
					message = msg,
					didRedeemExpansionTierItem = false,
					redeemedItemData = itemDataList
				};
			}

			//set ownedItems
			foreach (var kvp in profileResponse.grantedData)
			{
				var item = compendiumLoader.CreateItemData(kvp.Key, (int)kvp.Value);
				itemDataList.Add(item);
				// Each granted item goes both into the returned list and into the owned-items
				// cache, so the cache reflects the grant without a fresh inventory fetch.
				ownedItemsHelper.AddItemsToCacheByItemData(item, onError);
			}

			return new RedeemExpansionResult()
			{
				status = RedeemExpansionResult.Status.Success,
				didRedeemExpansionTierItem = true,
				redeemedItemData = itemDataList,
				profileData = profileResponse.profileData
			};
		}

		/// <summary>
		/// Awards XP to the current expansion challenge. This is used after a match to get XP from that match. It will return a result explaining if it worked or why it didn't work.
		/// </summary>
		public async Task<AddXPToCurrentExpansionChallengeResult> AwardXPFromMatchToExpansionChallenge(Action<ErrorResponse> onError)
		{
			//get Profile to find out current level
			var getProfileResult = await GetExpansionChallengeProfileData(onError);
			if (!getProfileResult.success)
			{
				return new AddXPToCurrentExpansionChallengeResult()
				{
					status = AddXPToCurrentExpansionChallengeResult.Status.ServerError,
					didLevelUp = false,
					didUpdateXP = false,
					currentUpdatedXP = 0,
					previousXP = 0,
					message = $"Failed to get profile : {getProfileResult.status} : {getProfileResult.message}"
				};
			}
			// Captured before the award so that previousXP and didLevelUp can be compared against
			// the profile the award returns.
			var oldXp = getProfileResult.profileData.expansionChallengeTotalXP;
			var oldLevel = getProfileResult.profileData.currentLevel;
			var response = await serviceQuery.SelectQueryAsync<ExpansionChallengeContext, ExpansionChallengeProfileResponse>(new ExpansionChallengeContext("award-xp-from-match")
			{
				archive =  getProfileResult.profileData.currentExpansionChallengeId,
				xpSource = ProgressionSource.EXPANSION
			}, onError);

			var hasErrors = QueryUtils.CheckHasErrors(response, onError);
			if (hasErrors)
			{
				var errMsg = "Failed To Add XP :";
				if (response != null)
				{
					errMsg += $"{response.error}: {response.message}";
				}
				else
				{
					errMsg += " response was null";
				}
				
				// On failure the XP fields are zero, not the values read above, so callers must
				// check status before using them.
				return new AddXPToCurrentExpansionChallengeResult()
				{
					status = AddXPToCurrentExpansionChallengeResult.Status.ServerError,
					didLevelUp = false,
					didUpdateXP = false,
					currentUpdatedXP = 0,
					previousXP = 0,
					message = errMsg
				};
			}
			
			return new AddXPToCurrentExpansionChallengeResult()
			{
				status = AddXPToCurrentExpansionChallengeResult.Status.Success,
				previousXP = oldXp,
				currentUpdatedXP = response.profileData.expansionChallengeTotalXP,
				didLevelUp = oldLevel < response.profileData.currentLevel,
				didUpdateXP = true // if the update was made, XP was added, otherwise it returns an error status
			};
		}

		/// <summary>
		/// Attempts to unlock a level using Real Currency for the current expansion challenge.
		/// </summary>
		/// <param name="tierLevel">The level you want to unlock. EG: if you want to unlock level 11, give this level 11.
		/// This function will buy 11-(your current level) levels for you if possible.</param>
		/// <param name="configLoader">A config loader so we can get expansion data.</param>
		/// <param name="commerceService">Service that does the purchasing.</param>
		/// <param name="actionGroupType">Which purchasing screen this is. Used for analytics.</param>
		/// <param name="onError">a method that will return server errors.</param>
		/// <returns></returns>
		public async Task<PurchaseTierResponse> PurchaseTier(int tierLevel, IConfigLoader configLoader, CommerceService commerceService, ActionGroupType actionGroupType, Action<ErrorResponse> onError)
		{
			// get profile
			var profile = await GetExpansionChallengeProfileData(onError);
			if (!profile.success)
			{
				return new PurchaseTierResponse()
				{
					status = PurchaseTierResponse.Status.ServerError,
					message = $"Couldn't get user profile {profile.status} : {profile.message}"
				};
			}
			var profileData = profile.profileData;
			
			// early return if already unlocked
			if (profileData.currentLevel >= tierLevel)
			{
				return new PurchaseTierResponse()
				{
					status = PurchaseTierResponse.Status.TierAlreadyUnlocked,
					message = $"Already Unlocked Tier {tierLevel}"
				};
			}
			
			//get config data
			var expansionData = await configLoader.GetValueAsync<ExpansionChallengeData>(profileData.currentExpansionChallengeId, "data", onError);
			if (expansionData == null)
			{
				return new PurchaseTierResponse()
				{
					status = PurchaseTierResponse.Status.ServerError,
					message = "Definition for archived challenge was null"
				};
			}
			
			//early return if too high level
			if (tierLevel > expansionData.maxFreeTierLevel && !profileData.hasChallengePass)
			{
				return new PurchaseTierResponse()
				{
					status = PurchaseTierResponse.Status.CannotUnlockTierWithoutChallengePass,
					message = "Attempting to unlock a tier that is higher level than max free tier without first purchasing the expansion pass"
				};
			}
			
			//early return if out of range
			if (expansionData.expansionTiers.Count < tierLevel)
			{
				return new PurchaseTierResponse()
				{
					status = PurchaseTierResponse.Status.TierOutOfRange,
					message = $"Expansion Challenge {expansionData.expansionId} only has {expansionData.expansionTiers.Count} tiers, but you tried to unlock tier {tierLevel}"
				};
			}

			// get offering for the item to buy
			var itemToBuy = expansionData.tierUnlockItemId;
			// Buys the gap between the current level and the target, e.g. level 7 to tier 11 buys
			// 4. The early return above keeps this at 1 or more.
			var whatToBuy = new Dictionary<string, int>
			{
				[itemToBuy] = tierLevel - profile.profileData.currentLevel
			};

			// Kept from the pre-purchase profile so the caller can show XP gained.
			var oldXp = profile.profileData.expansionChallengeTotalXP;

			var gotOfferings = true;
			ErrorResponse errorResponse = null;
			await commerceService.GetPurchaseOfferingsAsync(response =>
			{
				errorResponse = response;
				gotOfferings = false;
				onError(response);
			});
			
			if (!gotOfferings)
			{
				return new PurchaseTierResponse()
				{
					status = PurchaseTierResponse.Status.ServerError,
					message = $"Commerce Service Failed To Get Offerings : {errorResponse.FirstError}"
				};
			} 
			
			var madePurchase = true;
			var purchaseResult = await commerceService.MakePurchase(whatToBuy, actionGroupType, response =>
			{
				madePurchase = false;
				errorResponse = response;
				onError(response);
			});

			madePurchase = purchaseResult.purchaseStatus == PurchaseStatus.PAID.ToString();

			// early return; no messaging if this was a failed purchase as the purchasing system handles that.
			if (!madePurchase)
			{
				// Every status that is not PAID, including insufficient funds, becomes ServerError
				// here, and missingFunds is not passed on.
				return new PurchaseTierResponse()
				{
					status = PurchaseTierResponse.Status.ServerError,
					message = $"Failed to buy using commerce service : {purchaseResult.purchaseStatus}"
				};
			}
			
			// The profile is fetched again only to read the post-purchase XP. If this fetch fails,
			// the purchase has still been made, yet the result says ServerError and carries only
			// oldXP.
			profile = await GetExpansionChallengeProfileData(onError);
			if (!profile.success)
			{
				return new PurchaseTierResponse()
				{
					status = PurchaseTierResponse.Status.ServerError,
					oldXP = oldXp,
					message = $"We bought all the tiers but can't get the profile to see our new level {profile.status} : {profile.message}"
				};
			}


			var newXp = profile.profileData.expansionChallengeTotalXP;
			
			// return success
			return new PurchaseTierResponse()
			{
				status = PurchaseTierResponse.Status.Success,
				oldXP = oldXp,
				currentXP = newXp,
				xpPerLevel = profile.profileData.xpPerLevel,
			};
		}

		/// <summary>
		/// Claims the seasonal starter gift and adds the granted items to the cache.
		/// </summary>
		public async Task<ExpansionChallengeSeasonalStarterGiftResponse> ClaimSeasonalStarterGiftAsync(Action<ErrorResponse> onError)
		{
			var giftResponse = await serviceQuery.SelectQueryAsync<ExpansionChallengeContext, ExpansionChallengeSeasonalStarterGiftResponse>(new ExpansionChallengeContext("claim-seasonal-starter-gift")
			{
				actionGroupType = ActionGroupType.SEASONAL_STARTER_GIFT
			}, err =>
			{
				onError?.Invoke(err);
			});

			// Items are cached only when the response has no errors. The response is returned
			// either way and may be null.
			if (!QueryUtils.CheckHasErrors(giftResponse, onError))
			{
				foreach (var item in giftResponse.grantedItems)
				{
					ownedItemsHelper.AddItemsToCacheByItemData(item, onError);
				}
			}

			return giftResponse;
		}

		/// <summary>
		/// Triggers a search on the server for any pro pending rewards
		/// </summary>
		public async Task<RedeemExpansionResult> GrantPreviousPendingRewardsAsync(string expansionId, Action<ErrorResponse> onError)
		{		
			var profileResponse = await serviceQuery.SelectQueryAsync<ExpansionChallengeContext, ExpansionChallengeProfileResponse>(new ExpansionChallengeContext("grant-previous-pending-rewards")
			{
				archive = expansionId,
			}, err =>
			{
				onError?.Invoke(err);
			});
			
			// Shares the conversion with tier redemption, so granted items are cached the same
			// way.
			return ConvertExpansionChallengeProfileResponseToRedeemExpansionResult(profileResponse, onError);
		}
	}
}
