/*
 * Keeps a player profile in memory and mirrors it to a JSON file in a given directory, standing in
 * for the networked player query. Reads load the file, when it exists, into the in-memory copy.
 * Each write-style method first changes that copy, creates the directory if needed, serializes the
 * whole profile and overwrites the file. Serialization or write failures go to the onError
 * callback with a local error code, while the in-memory change stays in place, so callers get the
 * changed values back either way.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MatchLogic;
using Newtonsoft.Json;
using RainierClientSDK;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedLogicUtils.Utils;

namespace RainierClientSDK.source.Player.Implementations
{
	public class MockPlayerQuery : IPlayerQuery
	{
		/// <summary>
		/// Starts as a default profile, so reads made before any save, or with no file, return
		/// defaults rather than null.
		/// </summary>
		private PlayerProfileInfo cachedInfo = new PlayerProfileInfo();

		private readonly string localSaveDirectory = "";
		private const string PLAYER_INFO_FILENAME = "mockPlayerInfo.json";
		private const int PLAYER_PROFILE_INFO_FAILED_SERIALIZATION = 42041;
		private const int MOCK_PLAYER_PROFILE_INFO_FAILED_TO_WRITE = 42042;
		/// <summary>
		/// Built on each use from the directory and a fixed file name. For example, a directory
		/// "saves" gives "saves/mockPlayerInfo.json", using the platform's separator.
		/// </summary>
		private string path => Path.Combine(localSaveDirectory, PLAYER_INFO_FILENAME);

		public MockPlayerQuery(string saveDirectory)
		{
			localSaveDirectory = saveDirectory;
		}

		public async Task<PlayerProfileInfo> GetPlayerInfoAsync(Action<ErrorResponse> onError)
		{
			// A missing directory or file is not an error: the current in-memory profile is
			// returned unchanged and onError is not called.
			if (!Directory.Exists(localSaveDirectory))
			{
				return cachedInfo;
			}

			if (!File.Exists(path))
			{
				//No player info was ever saved 
				return cachedInfo;
			}

			string json = File.ReadAllText(path);

			// On a JsonException, onError is called and the previous in-memory profile is kept and
			// returned.
			try
			{
				// A successful parse replaces the whole in-memory profile, discarding changes made
				// since the last save.
				var playerInfo = JsonConvert.DeserializeObject<PlayerProfileInfo>(json);
				cachedInfo = playerInfo;

			}
			catch (JsonException e)
			{
				onError?.Invoke(ErrorResponseUtils.GetErrorResponse(PLAYER_PROFILE_INFO_FAILED_SERIALIZATION,
					string.Format("Failed to deserialize player profile info json at path '{0}' because {1}", path, e)));
			}

			return cachedInfo;
		}
		public PlayerProfileInfo GetCachedPlayerInfo()
		{
			return cachedInfo;
		}

		public async Task<PlayerProfileInfo> SetActiveDeckAsync(GameMode gameMode, string collectionID, Action<ErrorResponse> onError)
		{
			// The in-memory change comes first and is not undone if saving fails, so
			// GetCachedPlayerInfo reflects it even when the file does not.
			cachedInfo.SetActiveDeckForMode(gameMode, collectionID);

			if (!Directory.Exists(localSaveDirectory))
			{
				Directory.CreateDirectory(localSaveDirectory);
			}

			string json;
			try
			{
				 json = JsonConvert.SerializeObject(cachedInfo);
			}
			catch (JsonSerializationException e)
			{
				// A serialization failure returns before any write, leaving the file as it was.
				onError?.Invoke(ErrorResponseUtils.GetErrorResponse(PLAYER_PROFILE_INFO_FAILED_SERIALIZATION,
					string.Format("Failed to serialize player profile info json because {0}", e)));
				return cachedInfo;
			}
			try
			{
				// WriteAllText replaces the file's contents with the full profile, not just the
				// changed deck.
				File.WriteAllText(path, json);
			}
			catch (IOException e)
			{
				onError?.Invoke(ErrorResponseUtils.GetErrorResponse(MOCK_PLAYER_PROFILE_INFO_FAILED_TO_WRITE,
					string.Format("failed to write mock player profile info to path '{0}' because '{1}'", path, e)));
			}

			return cachedInfo;
		}

		public async Task<PlayerProfileInfo> UnsetActiveDeckAsync(GameMode gameMode, Action<ErrorResponse> onError)
		{
			// Unsetting is stored as an empty deck id through the same save path.
			return await SetActiveDeckAsync(gameMode, "", onError);
		}

		public async Task<int> SetFTUECheckpointAsync(int checkpoint, int timeSpent, List<Dictionary<string, object>> keysToAdd, bool checkQuest, Action<ErrorResponse> onError)
		{
			// With no service to adjust it, the value returned at the end is exactly the
			// checkpoint passed in, provided serialization succeeds.
			cachedInfo.ftueCheckpoint = checkpoint;

			if (!Directory.Exists(localSaveDirectory))
			{
				Directory.CreateDirectory(localSaveDirectory);
			}

			string json;
			try
			{
				 json = JsonConvert.SerializeObject(cachedInfo);
			}
			catch (JsonSerializationException e)
			{
				onError?.Invoke(ErrorResponseUtils.GetErrorResponse(PLAYER_PROFILE_INFO_FAILED_SERIALIZATION,
					string.Format("Failed to serialize player profile info json because {0}", e)));
				return cachedInfo.ftueCheckpoint;
			}

			try
			{
				File.WriteAllText(path, json);
			}
			catch (IOException e)
			{
				onError?.Invoke(ErrorResponseUtils.GetErrorResponse(MOCK_PLAYER_PROFILE_INFO_FAILED_TO_WRITE,
					string.Format("failed to write mock player profile info to path '{0}' because '{1}'", path, e)));
			}

			return cachedInfo.ftueCheckpoint;
		}

		public async Task<string> SetPreferredLocale(string locale, Action<ErrorResponse> onError)
		{
			// Every call returns "en" and leaves the profile unchanged.
			return "en";
		}

		public async Task<FTUEVersionResponse> GetFTUEVersionAsync(Action<ErrorResponse> onError)
		{
			// Reading the version also rewrites the save file with the current profile, creating
			// the directory if needed. The version and checkpoint come from memory, not from the
			// file.
			if (!Directory.Exists(localSaveDirectory))
			{
				Directory.CreateDirectory(localSaveDirectory);
			}

			string json;
			try
			{
				json = JsonConvert.SerializeObject(cachedInfo);
			}
			catch (JsonSerializationException e)
			{
				onError?.Invoke(ErrorResponseUtils.GetErrorResponse(PLAYER_PROFILE_INFO_FAILED_SERIALIZATION,
					string.Format("Failed to serialize player profile info json because {0}", e)));
				return new FTUEVersionResponse(cachedInfo.ftueVersion, cachedInfo.ftueCheckpoint);
			}
			try
			{
				File.WriteAllText(path, json);
			}
			catch (IOException e)
			{
				onError?.Invoke(ErrorResponseUtils.GetErrorResponse(MOCK_PLAYER_PROFILE_INFO_FAILED_TO_WRITE,
					string.Format("failed to write mock player profile info to path '{0}' because '{1}'", path, e)));
			}

			return new FTUEVersionResponse(cachedInfo.ftueVersion, cachedInfo.ftueCheckpoint);
		}

		public async Task<PlayerProfileInfo> SkipFTUEAsync(Action<ErrorResponse> onError)
		{
			// Skipping sets the checkpoint to int.MaxValue, the highest value an int can hold, and
			// saves it like the other writes.
			cachedInfo.ftueCheckpoint = int.MaxValue;

			if (!Directory.Exists(localSaveDirectory))
			{
				Directory.CreateDirectory(localSaveDirectory);
			}

			string json;
			try
			{
				json = JsonConvert.SerializeObject(cachedInfo);
			}
			catch (JsonSerializationException e)
			{
				onError?.Invoke(ErrorResponseUtils.GetErrorResponse(PLAYER_PROFILE_INFO_FAILED_SERIALIZATION,
					string.Format("Failed to serialize player profile info json because {0}", e)));
				return cachedInfo;
			}
			try
			{
				File.WriteAllText(path, json);
			}
			catch (IOException e)
			{
				onError?.Invoke(ErrorResponseUtils.GetErrorResponse(MOCK_PLAYER_PROFILE_INFO_FAILED_TO_WRITE,
					string.Format("failed to write mock player profile info to path '{0}' because '{1}'", path, e)));
			}
			
			return cachedInfo;
		}
	}
}
