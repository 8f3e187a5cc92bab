/*
 * Caches player decks on top of the shared collection helper, adding two import paths and a
 * conversion from server collections. Both imports parse a string into a DeckInfo and reject it
 * when a cached deck already has the same name and identical card counts. Otherwise they hand the
 * deck to UpdateCollection. AddOrUpdateCollection turns a server PlayerCollection into
 * CollectionData, resolving each item's hi/lo GUID to an item id through the compendium. It caches
 * the result only when the metadata marks it as a deck.
 */
using ClientNetworking.Models.Commerce;
using RainierClientSDK.Inventory;
using RainierClientSDK.source.Utils;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Logging;
using SharedLogicUtils.Utils;
using SharedSDKUtils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using static SharedSDKUtils.ErrorMessage;

namespace RainierClientSDK.source.Inventory.Deck
{
	public class DeckCollection : CollectionHelper<DeckInfo>
	{
		public DeckCollection ( IInventoryService inventoryService, ICollectionService collectionService, string unsavedDecksPath, ILogger logger )
			: base ( inventoryService, collectionService, unsavedDecksPath, logger ) { }

		/// <summary>
		/// The return value reflects only parsing and the duplicate check; errors raised by
		/// UpdateCollection arrive through onError.
		/// </summary>
		public bool ImportDeck ( string deckString, Action<ErrorResponse> onError )
		{
			var result = DeckInfo.TryImportDeckStringDebug ( deckString, out DeckInfo deck, onError );

			if ( result )
			{
				if ( !DeckIsUnique ( deck, cachedCollections ) )
				{
					onError?.Invoke ( ErrorResponseUtils.GetErrorResponse ( ( int ) ErrorMessageType.InvalidDuplicateFound, $"failed to import deck '{deck.id}' because its name and cards match cached an existing deck." ) );
					return false;
				}

				UpdateCollection ( deck, onError );
			}

			return result;
		}

		public bool ImportDeckEditorString ( string deckString, Action<ErrorResponse> onError )
		{
			// The editor parser reports only an error type, so the lambda wraps it in a generic
			// message before passing it on.
			var result = DeckInfo.TryImportDeckEditorCardsString ( deckString, out DeckInfo deckInfo,
				 type => onError?.Invoke ( ErrorResponseUtils.GetErrorResponse ( ( int ) type, "Failed to import deck string." ) ) );

			if ( result )
			{
				if ( !DeckIsUnique ( deckInfo, cachedCollections ) )
				{
					onError?.Invoke ( ErrorResponseUtils.GetErrorResponse ( ( int ) ErrorMessageType.InvalidDuplicateFound, $"failed to import deck '{deckInfo.id}' because its name and cards match cached an existing deck." ) );
					return false;
				}

				UpdateCollection ( deckInfo, onError );
			}

			return result;
		}

		/// <summary>
		/// Returns false as soon as one cached deck has the same name, the same number of distinct
		/// cards and the same count for every card. For example, {A:2,B:1} against a same-named
		/// {A:2,B:1} is a duplicate, while {A:2,B:2} is unique. An empty cache returns true.
		/// </summary>
		static bool DeckIsUnique ( DeckInfo deck, Dictionary<string, SharedSDKUtils.DeckInfo> comparison )
		{
			foreach ( var kvp in comparison )
			{
				var existing = kvp.Value;

				if ( deck.deckName != existing.deckName )
				{
					continue;
				}

				// Equal counts plus every key of deck being found in existing means both card maps
				// hold exactly the same keys.
				bool equal = deck.cards.Count == existing.cards.Count;
				foreach ( var kvpInner in deck.cards )
				{
					if ( !existing.cards.ContainsKey ( kvpInner.Key ) )
					{
						equal = false;
						break;
					}

					if ( existing.cards[kvpInner.Key] != kvpInner.Value )
					{
						equal = false;
						break;
					}
				}

				if ( equal )
				{
					return false;
				}
			}

			return true;
		}

		public void AddOrUpdateCollection ( PlayerCollection collection )
		{
			// A missing item list, name or metadata drops the whole collection without caching
			// anything.
			if ( collection.items == null || collection.name == null || collection.metadata == null )
			{
				logger?.Log ( "collection is null so we cannot update the cache.", LogFlag.RainierDebug );
				return;
			}

			var data = new CollectionData ()
			{
				id = collection.id,
				metadata = collection.metadata,
				serverAuthoritativeMetadata = collection.serverAuthoritativeMetadata,
				name = collection.name,
				items = new ConcurrentDictionary<string, int> ()
			};

			foreach ( PlayerItem item in collection.items )
			{
				var itemIdGuidStr = InventoryServiceUtils.GuidStringFromHiLo ( item.hi, item.lo );
				if ( !inventoryService.compendiumLoader.TryGetKey ( itemIdGuidStr, out string itemId ) )
				{
					logger?.Log ( $"failed to find item '{itemIdGuidStr}'", LogFlag.RainierWarnings );
					continue;
				}

				// Several entries resolving to the same item id are summed, so counts of 1 and 2
				// give 3.
				data.items.AddOrUpdate ( itemId, ( s ) => item.count,
					( s, i1 ) => i1 + item.count );
			}

			var metadataParts = data.metadata.Split ( ',' );
			if ( metadataParts.Length == 0 )
			{
				logger?.Log ( $"unexpected collection metadata '{data.metadata}'", LogFlag.RainierWarnings );
				return;
			}

			// Only metadata whose first comma-separated part is exactly "deck" is converted; any
			// other type is logged and ignored.
			if ( metadataParts[0] == "deck" )
			{
				var info = new DeckInfo ();
				var deck = info.FromData ( data, response =>
				{
					logger?.Log ( response.ToString (), LogFlag.RainierDebug );
				} ) as DeckInfo;

				UpdateCollection ( deck, response =>
				{
					logger.Log ( response.ToString (), LogFlag.RainierErrors );
				} );
			}
			else
			{
				logger?.Log ( $"unexpected collection type '{metadataParts[0]}'", LogFlag.RainierWarnings );
			}
		}
	}
}
