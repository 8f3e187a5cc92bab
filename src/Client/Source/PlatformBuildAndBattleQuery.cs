/*
 * Each public method sends a fixed query id string, wrapped in a new BuildAndBattleContext,
 * through the injected IServiceQuery and awaits the typed response. Failures are passed to the
 * caller's onError callback and are not handled here. The private Do*Query helpers differ only in
 * the response type they request. DeductCurrencyStartRun is the one method that uses the
 * collections variant of the query. It writes every returned collection into the shared
 * DeckCollection before handing back the response.
 */
namespace RainierClientSDK.source.BuildAndBattle.Implementations
{
	using System;
	using ClientNetworking.Models.Commerce;
	using RainierClientSDK.source.Inventory.Deck;
	using System.Threading.Tasks;
	using LANNOLIX.RainierSDK.BuildAndBattleFeature.Service;
	using RainierClientSDK.Query;

	public class PlatformBuildAndBattleQuery : IBuildAndBattleQuery
	{
		/// <summary>
		/// Shared query channel. Every call builds a fresh context, so this class keeps no
		/// per-request state.
		/// </summary>
		private readonly IServiceQuery serviceQuery;
		/// <summary>
		/// Only DeductCurrencyStartRun writes to this deck cache; no other method here touches it.
		/// </summary>
		private readonly DeckCollection _deckCollection;

		public
		PlatformBuildAndBattleQuery(IServiceQuery serviceQuery, DeckCollection deckCollection)
		{
			this.serviceQuery = serviceQuery;
			_deckCollection = deckCollection;
		}

		public
		async Task<BuildAndBattleResponse>
		GetRun(Action<SharedLogicUtils.DataTypes.ErrorResponse> onError)
		{
			// The query id string alone selects the server operation, and the response is returned
			// as-is.
			return await DoSelectQuery("build-and-battle-get-run", onError);
		}

		public
		async Task<BuildAndBattleResponse>
		DeductCurrencyStartRun(Action<SharedLogicUtils.DataTypes.ErrorResponse> onError)
		{
			// Unlike the other calls, this result carries both the run response and a set of deck
			// collections.
			var collectionsResponse = await serviceQuery.SelectQueryAsyncWithCollections<BuildAndBattleContext, BuildAndBattleResponse>(new BuildAndBattleContext("build-and-battle-deduct-currency-start-run"), onError);
			// Collections are applied in the order received. An empty list leaves the deck cache
			// unchanged.
			foreach (var collection in collectionsResponse.collections)
			{
				_deckCollection.AddOrUpdateCollection(collection);
			}
			// The response comes back only after the cache loop finishes, so an awaiting caller
			// already sees the updated decks.
			return collectionsResponse.response;
		}

		public
		async Task<BuildAndBattleResponse>
		EndRun(Action<SharedLogicUtils.DataTypes.ErrorResponse> onError)
		{
			return await DoSelectQuery("build-and-battle-end-run", onError);
		}

		public
		async Task<BuildAndBattleCardInventoryResponse>
		GetCardInventory(Action<SharedLogicUtils.DataTypes.ErrorResponse> onError)
		{
			return await DoCardInventoryQuery("build-and-battle-get-card-inventory", onError);
		}

		public
		async Task<BuildAndBattleUpfrontCardsResponse>
		GetUpfrontCards(Action<SharedLogicUtils.DataTypes.ErrorResponse> onError)
		{
			return await DoUpfrontCardsQuery("build-and-battle-get-upfront-cards", onError);
		}

		public
		async Task<BuildAndBattleItemsResponse>
		GetUnclaimedRewards(Action<SharedLogicUtils.DataTypes.ErrorResponse> onError)
		{
			return await DoItemsQuery("build-and-battle-get-unclaimed-rewards", onError);
		}

		public
		async Task<BuildAndBattleItemsResponse>
		ClaimRewardsAndCardInventory(Action<SharedLogicUtils.DataTypes.ErrorResponse> onError)
		{
			// This returns the same items response type as GetUnclaimedRewards, and it does not
			// update any local cache.
			return await DoItemsQuery("build-and-battle-claim-rewards-and-card-inventory", onError);
		}

		public
		async Task<BuildAndBattleEventResponse>
		GetCurrentEvent(Action<SharedLogicUtils.DataTypes.ErrorResponse> onError)
		{
			return await DoEventQuery("build-and-battle-get-current-event", onError);
		}

		private
		Task<BuildAndBattleResponse>
		DoSelectQuery(string queryId, Action<SharedLogicUtils.DataTypes.ErrorResponse> onError)
		{
			// The helpers return the task without awaiting it; the public async wrappers do the
			// awaiting.
			return serviceQuery.SelectQueryAsync<BuildAndBattleContext, BuildAndBattleResponse>(
				new BuildAndBattleContext(queryId),
				onError
				);
		}

		private
		Task<BuildAndBattleCardInventoryResponse>
		DoCardInventoryQuery(string queryId, Action<SharedLogicUtils.DataTypes.ErrorResponse> onError)
		{
			return serviceQuery.SelectQueryAsync<BuildAndBattleContext, BuildAndBattleCardInventoryResponse>(
				new BuildAndBattleContext(queryId),
				onError
				);
		}

		private
		Task<BuildAndBattleItemsResponse>
		DoItemsQuery(string queryId, Action<SharedLogicUtils.DataTypes.ErrorResponse> onError)
		{
			return serviceQuery.SelectQueryAsync<BuildAndBattleContext, BuildAndBattleItemsResponse>(
				new BuildAndBattleContext(queryId),
				onError
				);
		}

		private
		Task<BuildAndBattleUpfrontCardsResponse>
		DoUpfrontCardsQuery(string queryId, Action<SharedLogicUtils.DataTypes.ErrorResponse> onError)
		{
			return serviceQuery.SelectQueryAsync<BuildAndBattleContext, BuildAndBattleUpfrontCardsResponse>(
				new BuildAndBattleContext(queryId),
				onError
				);
		}

		private
		Task<BuildAndBattleEventResponse>
		DoEventQuery(string queryId, Action<SharedLogicUtils.DataTypes.ErrorResponse> onError)
		{
			return serviceQuery.SelectQueryAsync<BuildAndBattleContext, BuildAndBattleEventResponse>(
				new BuildAndBattleContext(queryId),
				onError
			);
		}
	}
}
