/*
 * Keeps a player's outfits, per-look avatar customizations and avatar settings in step with the
 * service. Setup loads the compendium and then, depending on config, outfit items, disk outfits
 * and service collections. It then rebuilds the avatar info from cached outfits, reads the
 * settings stored under one user-data key and applies the current look. The AvatarInfo and
 * currentOutfit getters rebuild the per-look map from the outfit cache on every read. Settings
 * changes are written to the service first and copied into userAvatarSettings only when no error
 * was reported.
 */
using ClientNetworking.Models.Commerce;
using RainierClientSDK.Inventory;
using RainierClientSDK.Inventory.Models;
using RainierClientSDK.Query;
using RainierClientSDK.source.Query;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Logging;
using SharedLogicUtils.Utils;
using SharedSDKUtils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace RainierClientSDK.source.Inventory.Outfit
{
	public class OutfitQueries : IOutfitQueries
	{
		public OutfitCollection outfits { get; }

		private readonly IInventoryService inventoryService;

		private readonly IConfigLoader configLoader;

		private readonly OwnedItemsHelper ownedItemsHelper;

		private readonly IServiceQuery serviceQuery;

		private readonly ILogger logger;

		private const string USER_AVATAR_SETTINGS_KEY = "user-avatar-settings";

		/// <summary>
		/// Reused buffer that GetCachedCollections fills on each avatar refresh.
		/// </summary>
		private Dictionary<string, SharedLogicUtils.DataTypes.Outfit> outfitDict = new Dictionary<string, SharedLogicUtils.DataTypes.Outfit> ();

		private AvatarInfo avatarInfo;

		/// <summary>
		/// Each read runs UpdateAvatarInfo, so the value reflects the outfit cache at the moment of
		/// the read.
		/// </summary>
		public AvatarInfo AvatarInfo
		{
			get
			{
				UpdateAvatarInfo ();
				return avatarInfo;
			}
			private set
			{
				avatarInfo = value;
			}
		}

		public SharedLogicUtils.DataTypes.Outfit currentOutfit
		{
			get
			{
				UpdateAvatarInfo ();
				return avatarInfo.currentOutfit;
			}
		}

		public UserAvatarSettings userAvatarSettings { get; private set; }

		public OutfitQueries ( IInventoryService inventoryService, ICollectionService collectionService, IConfigLoader configLoader, ICompendiumLoader compendiumLoader, IServiceQuery serviceQuery, OwnedItemsHelper ownedItemsHelper, string localSaveDirectory, ILogger logger )
		{
			this.inventoryService = inventoryService;
			this.configLoader = configLoader;
			this.serviceQuery = serviceQuery;
			this.ownedItemsHelper = ownedItemsHelper;
			outfits = new OutfitCollection ( inventoryService, collectionService, localSaveDirectory, ownedItemsHelper, compendiumLoader, logger );
			this.logger = logger;
		}

		public async Task<bool> Setup ( InventoryConfig inventoryConfig, Action<ErrorResponse> onError, bool forceUpdateCompendium = false, bool allItemsAlreadyLoadedFromService = false )
		{
			try
			{
				// Receives the outfit item counts and is discarded when Setup returns.
				Dictionary<string, int> tempDict = new Dictionary<string, int> ();

				var stopwatch = Stopwatch.StartNew ();
				logger.Log ( "[OutfitQueries] Begin GetCompendiumAsync", LogFlag.RainierCoreFeatures );
				await inventoryService.GetCompendiumAsync ( onError, forceUpdateCompendium );
				logger.Log ( $"[OutfitQueries] End GetCompendiumAsync after '{stopwatch.Elapsed.TotalSeconds}' seconds", LogFlag.RainierCoreFeatures );

				// Outfit items are skipped when the caller says all items were already loaded,
				// even if the config asks for them.
				if ( !allItemsAlreadyLoadedFromService && inventoryConfig.outfitItemsAutoLoadFromService )
				{
					stopwatch.Restart ();
					logger.Log ( "[OutfitQueries] Begin GetOutfitItemsAsync", LogFlag.RainierCoreFeatures );
					await ownedItemsHelper.GetOutfitItemsAsync ( inventoryService, configLoader, tempDict, onError, true );
					logger.Log ( $"[OutfitQueries] End GetOutfitItemsAsync after '{stopwatch.Elapsed.TotalSeconds}' seconds", LogFlag.RainierCoreFeatures );
				}
				else
				{
					logger.Log ( "[OutfitQueries] skipping GetOutfitItemsAsync", LogFlag.RainierDebug );
				}

				if ( inventoryConfig.outfitAutoLoadFromDisk )
				{
					stopwatch.Restart ();
					logger.Log ( "[OutfitQueries] Begin LoadFromDisk", LogFlag.RainierCoreFeatures );
					outfits.LoadFromDisk ( onError );
					logger.Log ( $"[OutfitQueries] End LoadFromDisk after '{stopwatch.Elapsed.TotalSeconds}' seconds", LogFlag.RainierCoreFeatures );
				}
				else
				{
					logger.Log ( "[OutfitQueries] skipping LoadFromDisk", LogFlag.RainierDebug );
				}

				if ( inventoryConfig.outfitCollectionsAutoLoadFromService )
				{
					stopwatch.Restart ();
					logger.Log ( "[OutfitQueries] Begin GetCollectionsAsync", LogFlag.RainierCoreFeatures );
					// This load always passes false for its last argument, while the deck path
					// passes the caller's forceUpdateCollection flag.
					await outfits.GetCollectionsAsync ( new Dictionary<string, SharedLogicUtils.DataTypes.Outfit> (), onError, false );
					logger.Log ( $"[OutfitQueries] End GetCollectionsAsync after '{stopwatch.Elapsed.TotalSeconds}' seconds", LogFlag.RainierCoreFeatures );
				}
				else
				{
					logger.Log ( "[OutfitQueries] skipping GetCollectionsAsync", LogFlag.RainierDebug );
				}

				stopwatch.Restart ();
				logger.Log ( $"[OutfitQueries] Begin UpdateAvatarInfo", LogFlag.RainierCoreFeatures );
				UpdateAvatarInfo ();
				logger.Log ( $"[OutfitQueries] End UpdateAvatarInfo after '{stopwatch.Elapsed.TotalSeconds}' seconds", LogFlag.RainierCoreFeatures );

				stopwatch.Restart ();
				logger.Log ( "[OutfitQueries] Begin SetLookAsync", LogFlag.RainierCoreFeatures );
				// Set by the error callback; a failed read of the avatar settings leads to
				// choosing a random look.
				bool failedToGet = false;
				userAvatarSettings = await serviceQuery.GetUserDataAsync<UserAvatarSettings> (
					USER_AVATAR_SETTINGS_KEY,
					response =>
					{
						failedToGet = true;
					} );

				if ( failedToGet )
				{
					// Random.Next never returns a negative value, so the remainder is 0 or 1,
					// selecting one of the first two look values.
					AvatarLookType look = ( AvatarLookType ) ( new Random ().Next () % 2 );
					UserAvatarSettings settings = userAvatarSettings;
					settings.currentLook = look;

					var success = true;
					await serviceQuery.OverWriteUserDataAsync<UserAvatarSettings> (
						USER_AVATAR_SETTINGS_KEY,
						userAvatarSettings,
						response =>
						{
							onError?.Invoke ( response );
							success = false;
						} );

					if ( success )
					{
						userAvatarSettings = settings;
					}
				}

				// Runs whether or not the read succeeded; it writes the settings back with the
				// current look and updates avatarInfo on success.
				await SetLookAsync ( userAvatarSettings.currentLook, onError );
				logger.Log ( $"[OutfitQueries] End SetLookAsync after '{stopwatch.Elapsed.TotalSeconds}' seconds", LogFlag.RainierCoreFeatures );

				return true;
			}
			catch ( NullReferenceException e )
			{
				onError?.Invoke ( ErrorResponseUtils.GetErrorResponse ( ( int ) ErrorMessage.ErrorMessageType.InvalidParameters, e.ToString () ) );
				return false;
			}
		}

		/// <summary>
		/// Starts from the current avatarInfo, makes sure a customizations map exists, and stores
		/// each cached outfit under its look. When two outfits share a look, the one enumerated
		/// last wins. Looks with no cached outfit keep whatever entry they already had.
		/// </summary>
		private void UpdateAvatarInfo ()
		{
			AvatarInfo newInfo = avatarInfo;

			if ( newInfo.customizations == null )
			{
				newInfo.customizations = new Dictionary<AvatarLookType, SharedLogicUtils.DataTypes.Outfit> ();
			}

			outfits.GetCachedCollections ( ref outfitDict );

			foreach ( KeyValuePair<string, SharedLogicUtils.DataTypes.Outfit> kvp in outfitDict )
			{
				newInfo.customizations[kvp.Value.look] = kvp.Value;
			}

			// Assigns through the setter, because the getter calls this method and would recurse.
			AvatarInfo = newInfo;
		}

		/// <summary>
		/// The write happens first, and userAvatarSettings and avatarInfo.currentLook change only
		/// if it reported no error. A failed write therefore leaves local state unchanged.
		/// </summary>
		public async Task SetLookAsync ( AvatarLookType look, Action<ErrorResponse> onError )
		{
			UserAvatarSettings newSettings = userAvatarSettings;
			newSettings.currentLook = look;

			var success = true;
			await serviceQuery.OverWriteUserDataAsync<UserAvatarSettings> (
				USER_AVATAR_SETTINGS_KEY,
				newSettings,
				response =>
				{
					onError?.Invoke ( response );
					success = false;
				} );

			if ( success )
			{
				userAvatarSettings = newSettings;
				AvatarInfo updated = avatarInfo;
				updated.currentLook = look;
				avatarInfo = updated;
			}
		}

		public async Task<Dictionary<string, int>> GetOutfitItemsAsync ( Dictionary<string, int> reference, Action<ErrorResponse> onError )
		{
			// Passes the caller's dictionary straight to the shared helper with the same final
			// true argument that Setup uses.
			return await ownedItemsHelper.GetOutfitItemsAsync ( inventoryService, configLoader, reference, onError, true );
		}

		public void GetCachedOutfitItems ( ref Dictionary<string, int> reference )
		{
			ownedItemsHelper.GetCachedOutfitItems ( ref reference );
		}

		/// <summary>
		/// Reads the stored settings fresh before changing the flag, so the other fields come from
		/// the service rather than from local state. A failed read returns false without writing;
		/// otherwise the result reports whether the overwrite succeeded.
		/// </summary>
		public async Task<bool> SetHasRandomizedAvatar ( bool hasRandomizedAvatar, Action<ErrorResponse> onError )
		{
			var success = true;
			userAvatarSettings = await serviceQuery.GetUserDataAsync<UserAvatarSettings> (
				USER_AVATAR_SETTINGS_KEY,
				response =>
				{
					onError?.Invoke ( response );
					success = false;
				} );

			if ( !success )
				return false;

			UserAvatarSettings newSettings = userAvatarSettings;
			newSettings.hasRandomizedAvatar = hasRandomizedAvatar;
			await serviceQuery.OverWriteUserDataAsync<UserAvatarSettings> (
				USER_AVATAR_SETTINGS_KEY,
				newSettings,
				response =>
				{
					onError?.Invoke ( response );
					success = false;
				} );

			if ( success )
			{
				userAvatarSettings = newSettings;
			}

			return success;
		}
	}
}
