/*
 * Reads and updates the player profile through the networking client and the service query,
 * holding the last known profile in memory for synchronous reads. The profile itself is fetched as
 * JSON under the "player" key, and each change is sent as a named query in a PlayerContext. Deck
 * changes are applied to the cached profile first and rolled back from a snapshot if the query
 * reports errors. The FTUE and locale methods write the cache only from what the service returns.
 * GetCachedPlayerInfo makes no call, so it shows whatever the last of these methods left.
 */
using System.Threading.Tasks;
using ClientNetworking.Models.Profile;
using MatchLogic;
using Newtonsoft.Json;
using RainierClientSDK;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedLogicUtils.Utils;
using static RainierClientSDK.source.Utils.InventoryServiceUtils;
using RainierClientSDK.source.Query;
using RainierClientSDK.Query;
using System;
using System.Collections.Generic;
using SharedLogicUtils.DataTypes;

namespace RainierClientSDK.source.Player.Implementations
{
	public class PlatformPlayerQuery : IPlayerQuery
	{
		private const string PLAYER_KEY = "player";

		private ClientNetworking.IClient client;
		private IServiceQuery serviceQuery;

		/// <summary>
		/// Starts as a default profile, so GetCachedPlayerInfo is usable before the first fetch.
		/// </summary>
		private PlayerProfileInfo cachedProfileInfo = new PlayerProfileInfo();

		public PlatformPlayerQuery(ClientNetworking.IClient client, IServiceQuery serviceQuery)
		{
			this.client = client;
			this.serviceQuery = serviceQuery;
		}
		
		public async Task<PlayerProfileInfo> GetPlayerInfoAsync(Action<ErrorResponse> onError)
		{
			PlayerProfileInfo profileInfo = null;

			await client.GetProfileDataAsync(PLAYER_KEY, (sdk, message) =>
			{
				// Only the first profile entry of the response is parsed.
				profileInfo = JsonConvert.DeserializeObject<PlayerProfileInfo>(message.profile[0].data);
			}, (sdk, response, error) =>
			{
				onError?.Invoke(error.ToShared());
			});

			// On failure profileInfo stays null: the caller receives null while the cache keeps
			// its previous profile.
			cachedProfileInfo = profileInfo ?? cachedProfileInfo;
			return profileInfo;
		}

		public PlayerProfileInfo GetCachedPlayerInfo()
		{
			return cachedProfileInfo;
		}

		public async Task<PlayerProfileInfo> SetActiveDeckAsync(GameMode gameMode, string deckID, Action<ErrorResponse> onError)
		{
			// Snapshot of the deck entries the change may touch, used to undo it if the service
			// reports errors.
			Dictionary<GameMode, string> oldActiveDecksByMode = new Dictionary<GameMode, string>();

			// For Standard, the snapshot holds the QuickPlay, Tutorial and Ranked entries rather
			// than a Standard entry, so a rollback restores those three modes.
			if (gameMode == GameMode.Standard)
			{
				oldActiveDecksByMode.Add(GameMode.QuickPlay, cachedProfileInfo.GetActiveDeckForMode(GameMode.QuickPlay));
				oldActiveDecksByMode.Add(GameMode.Tutorial, cachedProfileInfo.GetActiveDeckForMode(GameMode.Tutorial));
				oldActiveDecksByMode.Add(GameMode.Ranked, cachedProfileInfo.GetActiveDeckForMode(GameMode.Ranked));
			}
			else
			{
				oldActiveDecksByMode.Add(gameMode, cachedProfileInfo.GetActiveDeckForMode(gameMode));
			}

			// Applied before the request, so the cache shows the new deck immediately. The
			// response is only checked for errors and is not copied into the cache.
			cachedProfileInfo.SetActiveDeckForMode(gameMode, deckID);

			bool hasErrors = QueryUtils.CheckHasErrors(await serviceQuery.SelectQueryAsync<PlayerContext, PlayerInfoQueryResponse>(
				new PlayerContext("player-setup-set-active-deck")
				{
					gameModeForDeck = gameMode,
					deckToSetActive = deckID
				}, response =>
				{
					onError?.Invoke(response);
				}), onError);

			if (hasErrors) //The change did not go through, revert it 
			{
				foreach (var pair in oldActiveDecksByMode)
				{
					cachedProfileInfo.SetActiveDeckForMode(pair.Key, pair.Value);
				}
			}
			return cachedProfileInfo;
		}

		public async Task<PlayerProfileInfo> UnsetActiveDeckAsync(GameMode gameMode, Action<ErrorResponse> onError)
		{
			Dictionary<GameMode, string> oldActiveDecksByMode = new Dictionary<GameMode, string>();
			if (gameMode == GameMode.Standard)
			{
				oldActiveDecksByMode.Add(GameMode.QuickPlay, cachedProfileInfo.GetActiveDeckForMode(GameMode.QuickPlay));
				oldActiveDecksByMode.Add(GameMode.Tutorial, cachedProfileInfo.GetActiveDeckForMode(GameMode.Tutorial));
				oldActiveDecksByMode.Add(GameMode.Ranked, cachedProfileInfo.GetActiveDeckForMode(GameMode.Ranked));
			}
			else
			{
				oldActiveDecksByMode.Add(gameMode, cachedProfileInfo.GetActiveDeckForMode(gameMode));
			}

			// An empty deck id marks the mode as unset in the cache. The request carries only the
			// game mode.
			cachedProfileInfo.SetActiveDeckForMode(gameMode, "");

			bool hasErrors = QueryUtils.CheckHasErrors(await serviceQuery.SelectQueryAsync<PlayerContext, PlayerInfoQueryResponse>(
				new PlayerContext("player-unset-active-deck")
				{
					gameModeForDeck = gameMode
				}, response =>
				{
					onError?.Invoke(response);
				}), onError);

			if (hasErrors) //The change did not go through, revert it 
			{
				foreach (var pair in oldActiveDecksByMode)
				{
					cachedProfileInfo.SetActiveDeckForMode(pair.Key, pair.Value);
				}
			}

			return cachedProfileInfo;
		}
		
		public async Task<int> SetFTUECheckpointAsync(int checkpoint, int timeSpent, List<Dictionary<string, object>> keysToAdd, bool checkQuest, Action<ErrorResponse> onError)
		{
			// checkQuest picks one of two query names. timeSpent and keysToAdd travel in the same
			// context.
			int newCheckpoint = await serviceQuery.SelectQueryAsync<PlayerContext, int>(new PlayerContext(checkQuest ? "player-setup-set-ftue-checkpoint-and-quest" : "player-setup-set-ftue-checkpoint")
			{
				checkpointToSetFTUE = checkpoint,
				analyticsKeys_V_5_6_0 = keysToAdd,
				addTimeInFTUE = timeSpent
			}, response =>
			{
				onError?.Invoke(response);
			});

			// The cache takes the checkpoint the service returns, not the one requested, and no
			// error check gates this assignment.
			cachedProfileInfo.ftueCheckpoint = newCheckpoint;
			return cachedProfileInfo.ftueCheckpoint;
		}

		public async Task<FTUEVersionResponse> GetFTUEVersionAsync(Action<ErrorResponse> onError)
		{
			FTUEVersionResponse ftueVersionResponse = await serviceQuery.SelectQueryAsync<PlayerContext, FTUEVersionResponse>(new PlayerContext("player-setup-get-ftue-version"), response =>
			{
				onError?.Invoke(response);
			});
			// A null response leaves the cached version and checkpoint unchanged, and the null is
			// still returned to the caller.
			if (ftueVersionResponse != null)
			{
				cachedProfileInfo.ftueVersion = ftueVersionResponse.ftueVersion;
				cachedProfileInfo.ftueCheckpoint = ftueVersionResponse.ftueCheckpoint;
			}
			return ftueVersionResponse;
		}

		public async Task<string> SetPreferredLocale(string locale, Action<ErrorResponse> onError)
		{
			var playerInfo = await serviceQuery.SelectQueryAsync<PlayerContext, PlayerInfoQueryResponse>(
					new PlayerContext("set-preferred-locale")
					{
						localeToSet = locale,
					}, onError);

			// On errors the cache keeps the old locale, so the method returns the previous
			// preferred locale rather than the requested one.
			if (!QueryUtils.CheckHasErrors(playerInfo, onError))
			{
				cachedProfileInfo.preferredLocale = playerInfo.locale;
			}

			return cachedProfileInfo.preferredLocale;
		}
	}
}
