/*
 * Satisfies IDeckQueries without any service or disk work. Setup reports success immediately, and
 * both builders return a new empty DeckInfo whatever the arguments. The recipe table stays empty
 * for the object's lifetime. Only the DeckCollection it creates holds real state, so callers who
 * use deck directly still get its import and caching behaviour.
 */
using ClientNetworking.Models.Commerce;
using RainierClientSDK.Inventory;
using RainierClientSDK.Inventory.Models;
using RainierClientSDK.source.Query;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.Utils;
using SharedSDKUtils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using static SharedLogicUtils.DataTypes.ErrorResponse;
using SharedLogicUtils.source.Logging;
using SharedLogicUtils.source.DataTypes;

namespace RainierClientSDK.source.Inventory.Deck
{
	public class LocalDeckQueries : IDeckQueries
	{
		public DeckCollection deck { get; }

		public ReadOnlyDictionary<string, DeckRecipe> deckDefinitions { get; } = new ReadOnlyDictionary<string, DeckRecipe> ( new Dictionary<string, DeckRecipe> () );

		public LocalDeckQueries ( IInventoryService inventoryService, ICollectionService collectionService, string localSaveDirectory, ILogger logger )
		{
			deck = new DeckCollection ( inventoryService, collectionService, localSaveDirectory, logger );
		}

		/// <summary>
		/// Declared async with no await, so the returned task is already completed when the call
		/// returns.
		/// </summary>
		public async Task<bool> Setup ( InventoryConfig inventoryConfig, IConfigLoader configLoader, Action<ErrorResponse> onError
			, bool forceUpdateCompendium = false, bool forceUpdateCollection = false, bool allItemsAlreadyLoadedFromService = false )
		{
			return true;
		}

		public async Task<DeckInfo> BuildDeckFromDefinitionAsync ( string deckDefinition, string deckName, Action<ErrorResponse> onError )
		{
			return new DeckInfo ();
		}

		public DeckInfo BuildDeckFromDefinition ( string deckDefinition, string deckName, Action<ErrorResponse> onError )
		{
			return new DeckInfo ();
		}
	}
}
