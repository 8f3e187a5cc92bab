/*
 * Result types for expansion challenge operations, each with a nested Status enum and a success
 * flag that is true only for Status.Success, plus message and payload fields. Success is the first
 * member, with value 0, in every enum, so a default struct or a result built without setting
 * status reads as successful.
 */
using SharedLogicUtils.source.DataTypes;
using System.Collections.Generic;
using SharedLogicUtils.source.DataTypes.ExpansionChallenge;

namespace RainierClientSDK.source.ExpansionChallenge
{
	public struct UnlockTierResult
	{
		public enum Status
		{
			Success,
			AlreadyUnlocked,
			LevelTooLow,
			NeedProExpansion,

			ServerError = 500
		}

		public Status status;
		public string message;

		public bool success => status == Status.Success;
		
	}
	
		public struct PurchaseProExpansionResult
	{
		public enum Status
		{
			Success,
			AlreadyPurchased,
			InsufficientFunds,
			ErrorObtainingProfileData,
			CurrentProfileDataIsNotForCurrentExpansionChallenge,
			ErrorObtainingExpansionDefinition,
			ErrorUpdatingProfile,
			ErrorGrantingPlusTiers,
			/// <summary>
			/// Success through ErrorGrantingPlusTiers take the values 0 to 7, while CommerceError,
			/// ServerError and Count are pinned at 100, 500 and 501.
			/// </summary>
			CommerceError = 100,
			ServerError = 500,
			Count = 501,
		}

		public string message;
		
		public Status status;
		
		/// <summary>
		/// In the shown purchase flow this is filled only alongside InsufficientFunds and stays
		/// null otherwise.
		/// </summary>
		public Dictionary<CurrencyType, long> missingFunds;

		public bool success => status == Status.Success;
	}

	public class PurchaseTierResponse
	{
		public enum Status
		{
			Success,
			TierAlreadyUnlocked,
			CannotUnlockTierWithoutChallengePass,
			TierOutOfRange,
			ServerError = 500
		}

		public Status status;
		public string message;
		
		/// <summary>
		/// PurchaseTier sets oldXP from the profile before buying, and currentXP and xpPerLevel
		/// from the profile it re-reads after payment; if that re-read fails, only oldXP is set.
		/// </summary>
		public int oldXP;
		public int currentXP;
		public int xpPerLevel;

		public bool success => status == Status.Success;

	}
	
	public class RedeemExpansionResult
	{
		public enum Status
		{
			Success,
			ArchiveNotAvailable,
			CouldNotRedeem,
			AlreadyRedeemed,
			ServerError = 500
		}

		public Status status;
		public bool didRedeemExpansionTierItem;
		public List<ItemData> redeemedItemData;
		public ExpansionChallengeProfileData profileData;
		public string message;

		public bool success => status == Status.Success;
	}
	
	
	public struct StartNewExpansionChallengeResult
	{
		public enum Status
		{
			Success,
			CouldNotRetrieveArchive,
			CouldNotRetrieveDefinition,
			ServerError = 500
		}

		public Status status;
		public string message;
		public ExpansionChallengeProfileData profileData;
		public bool success => status == Status.Success;
	}
	
	public struct ExpansionProgressResult
	{
		public enum Status
		{
			Success,
		}

		public Status status;
		public int expansionXP;

		public bool success => status == Status.Success;
	}
}
