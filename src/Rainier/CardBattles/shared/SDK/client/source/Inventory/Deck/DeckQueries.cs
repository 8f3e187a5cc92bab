/*
 * Loads and serves a player's decks and the predefined deck recipes. Setup runs its steps in a
 * fixed order: the compendium, then optional deck customization items, then decks saved on disk,
 * then deck collections from the service, and last the recipe table. InventoryConfig flags gate
 * the optional steps, and each step is timed in the log. The build methods look up a recipe by id
 * in deckDefinitionCache and turn it into a DeckInfo. The async builder creates a collection on
 * the service, while the synchronous one caches locally through the shared DeckCollection.
 */
using ClientNetworking.Models.Commerce;
using RainierClientSDK.Inventory;
using RainierClientSDK.Inventory.Models;
using RainierClientSDK.source.Query;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.Logging;
using SharedLogicUtils.Utils;
using SharedSDKUtils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using static SharedLogicUtils.DataTypes.ErrorResponse;

namespace RainierClientSDK.source.Inventory.Deck
{
	public class DeckQueries : IDeckQueries
	{
		public DeckCollection deck { get; }

		private readonly IInventoryService inventoryService;

		private readonly ICollectionService collectionService;

		private readonly OwnedItemsHelper ownedItemsHelper;

		/// <summary>
		/// deckDefinitions wraps this dictionary, so replacing the instance also requires
		/// rewrapping it, as Setup does.
		/// </summary>
		private Dictionary<string, DeckRecipe> deckDefinitionCache = new Dictionary<string, DeckRecipe> ();

		public ReadOnlyDictionary<string, DeckRecipe> deckDefinitions { get; private set; }

		private ILogger logger;

		public DeckQueries ( IInventoryService inventoryService, ICollectionService collectionService, OwnedItemsHelper ownedItemsHelper, string localSaveDirectory, ILogger logger )
		{
			this.ownedItemsHelper = ownedItemsHelper;
			this.inventoryService = inventoryService;
			this.collectionService = collectionService;
			deck = new DeckCollection ( inventoryService, collectionService, localSaveDirectory, logger );
			// Until Setup completes, the public recipe view is empty.
			deckDefinitions = new ReadOnlyDictionary<string, DeckRecipe> ( deckDefinitionCache );
			this.logger = logger;
		}

		public async Task<bool> Setup ( InventoryConfig inventoryConfig, IConfigLoader configLoader, Action<ErrorResponse> onError, bool forceUpdateCompendium = false, bool forceUpdateCollection = false, bool allItemsAlreadyLoadedFromService = false )
		{
			try
			{
				// Receives the customization item counts and is discarded when Setup returns.
				Dictionary<string, int> tempDict = new Dictionary<string, int> ();

				var stopwatch = Stopwatch.StartNew ();
				logger.Log ( "[DeckQueries] Begin GetCompendiumAsync", LogFlag.RainierCoreFeatures );
				await inventoryService.GetCompendiumAsync ( onError, forceUpdateCompendium );
				logger.Log ( $"[DeckQueries] End GetCompendiumAsync after '{stopwatch.Elapsed.TotalSeconds}' seconds", LogFlag.RainierCoreFeatures );

				// Customization items are skipped when the caller says all items were already
				// loaded, even if the config asks for them.
				if ( !allItemsAlreadyLoadedFromService && inventoryConfig.deckCustomizationsAutoLoadFromService )
				{
					stopwatch.Restart ();
					logger.Log ( "[DeckQueries] Begin GetDeckCustomizationsAsync", LogFlag.RainierCoreFeatures );
					await ownedItemsHelper.GetDeckCustomizationsAsync ( inventoryService, configLoader, tempDict, onError, true );
					logger.Log ( $"[DeckQueries] End GetDeckCustomizationsAsync after '{stopwatch.Elapsed.TotalSeconds}' seconds", LogFlag.RainierCoreFeatures );
				}
				else
				{
					logger.Log ( "[DeckQueries] skipping GetDeckCustomizationsAsync", LogFlag.RainierDebug );
				}

				if ( inventoryConfig.deckAutoLoadFromDisk )
				{
					stopwatch.Restart ();
					logger.Log ( "[DeckQueries] Begin LoadFromDisk", LogFlag.RainierCoreFeatures );
					deck.LoadFromDisk ( onError );
					logger.Log ( $"[DeckQueries] End LoadFromDisk after '{stopwatch.Elapsed.TotalSeconds}' seconds", LogFlag.RainierCoreFeatures );
				}

				if ( inventoryConfig.deckCollectionsAutoLoadFromService )
				{
					stopwatch.Restart ();
					logger.Log ( "[DeckQueries] Begin GetCollectionsAsync", LogFlag.RainierCoreFeatures );
					// A new empty dictionary is passed and not kept by Setup.
					await deck.GetCollectionsAsync ( new Dictionary<string, DeckInfo> (), onError, forceUpdateCollection );
					logger.Log ( $"[DeckQueries] End GetCollectionsAsync after '{stopwatch.Elapsed.TotalSeconds}' seconds", LogFlag.RainierCoreFeatures );
				}

				// The recipe table is fetched on every Setup, whatever the config flags, and
				// replaces the previous one.
				deckDefinitionCache = await QueryUtils.GetDeckDefinitionsAsync ( configLoader, onError );
				// Rewrapping is needed because the old ReadOnlyDictionary still points at the
				// previous dictionary instance.
				deckDefinitions = new ReadOnlyDictionary<string, DeckRecipe> ( deckDefinitionCache );

				return true;
			}
			catch ( NullReferenceException e )
			{
				onError?.Invoke ( ErrorResponseUtils.GetErrorResponse ( ( int ) ErrorMessage.ErrorMessageType.InvalidParameters, e.ToString () ) );
				return false;
			}
		}

		/// <summary>
		/// An unknown recipe id reports NotFound and returns null before any service call.
		/// Otherwise the recipe's id, coin, deck box, sleeve and cards go into a DeckInfo marked
		/// with the Purchase source, and that DeckInfo is sent as collection data.
		/// </summary>
		public async Task<DeckInfo> BuildDeckFromDefinitionAsync ( string deckDefinition, string deckName, Action<ErrorResponse> onError )
		{
			if ( !deckDefinitionCache.TryGetValue ( deckDefinition, out var definition ) )
			{
				onError?.Invoke ( ErrorResponseUtils.GetErrorResponse ( ( int ) ErrorMessage.ErrorMessageType.NotFound, $"no definition for deck '{deckDefinition}' exists!" ) );
				return null;
			}

			var deckInfo = new DeckInfo ()
			{
				deckName = deckName,
				deckDefinitionID = definition.id,
				coin = definition.coinId,
				deckBox = definition.deckBoxId,
				sleeve = definition.sleeveId,
				cards = definition.cards,
				CreationSource = "Purchase"
			};

			var data = deckInfo.ToData ();
			var deck = await collectionService.CreateCollectionAsync ( data, inventoryService, errorResponse =>
			{
				onError?.Invoke ( errorResponse );
			} );

			// The result is parsed from the collection the service returned, not taken from the
			// local deckInfo.
			return deckInfo.FromData ( deck, onError ) as DeckInfo;
		}

		/// <summary>
		/// Makes no service call: the deck is cached through deck.UpdateCollection and returned
		/// without a recipe id or creation source.
		/// </summary>
		public DeckInfo BuildDeckFromDefinition ( string deckDefinition, string deckName, Action<ErrorResponse> onError )
		{
			if ( !deckDefinitionCache.TryGetValue ( deckDefinition, out var definition ) )
			{
				onError?.Invoke ( ErrorResponseUtils.GetErrorResponse ( ( int ) ErrorMessage.ErrorMessageType.NotFound, $"no definition for deck '{deckDefinition}' exists!" ) );
				return null;
			}

			var deckInfo = new DeckInfo ()
			{
				deckName = deckName,
				coin = definition.coinId,
				deckBox = definition.deckBoxId,
				sleeve = definition.sleeveId,
				cards = definition.cards
			};

			deck.UpdateCollection ( deckInfo, onError );

			return deckInfo;
		}
	}
}
