/*
 * Keeps the player's profile values in memory. A private UserProfile maps each registered key to a
 * typed ProfileData that holds a parser and a locked value. The public methods read and write
 * through Get and Set, which throw on unknown keys or a mismatched type. Request asks the platform
 * client for keys, and ResponseHandler runs each returned string through that key's parser to
 * replace the stored value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ClientNetworking;
using ClientNetworking.Models;
using ClientNetworking.Models.Profile;
using Newtonsoft.Json;
using RainierClientSDK.Inventory;
using SharedSDKUtils;


namespace RainierClientSDK
{
    public static class ProfileService
    {
        /// <summary>
        /// Registers three keys and their parsers: active deck ids as a JSON dictionary, the player
        /// name unchanged, and the checkpoint through int.Parse, which throws on a non-integer
        /// string. Get and Set accept only keys registered here.
        /// </summary>
        private static readonly UserProfile userProfile = new UserProfile(
            new List<UserProfile.BaseProfileData>()
            {
                new UserProfile.ProfileData<Dictionary<string, string>>(
                    "activeDeckIDs",
                    DeserializeActiveDecks),
                new UserProfile.ProfileData<string>(
                    "playerName",
                    s => s),
                new UserProfile.ProfileData<int>(
                    "ftueCheckpoint",
                    int.Parse)
		    });

        public static void Setup()
        {
        }

        /// <summary>
        /// Returns false and reports error 44000 when no client handler exists. With the mock
        /// client, the plain name is also passed to it. Locally the install id is appended in
        /// braces, so "Player" with install id "abc" is stored as "Player{abc}".
        /// </summary>
        public static bool SetPlayerName(string playerName, Action<ErrorResponse> onError)
        {
            // Mock helps to test client code only, the server doesn't know this information.
            // To test end-to-end flow we need to use dev environment

            if (ClientHandler.instance == null)
            {
                // this can happen temporarily at times, but should not happen in shipping code
                onError?.Invoke(new ErrorResponse(44000, "profile service is not initialized"));
                return false;
            }

            if (ClientHandler.instance.useMock)
                ClientHandler.instance.MockClient.SetPlayerName(playerName);

            return userProfile.Set<string>("playerName", playerName + "{" + ClientHandler.instance.installID + "}");
        }

        /// <summary>
        /// Returns the name as stored, including any appended install id, or null until it is set
        /// or fetched.
        /// </summary>
        public static string GetPlayerName()
        {
            return userProfile.Get<string>("playerName");
        }

        /// <summary>
        /// Reads the deck id stored under the online game mode's name. A missing dictionary,
        /// because nothing has been fetched yet, or a missing entry logs and returns null.
        /// Otherwise the inventory lookup's out value is returned whether or not the lookup found a
        /// deck.
        /// </summary>
        public static DeckInfo GetActivePlayerDeckInfo()
        {
            var activeDeckId = userProfile.Get<Dictionary<string, string>>("activeDeckIDs")?.GetValueOrDefault(MatchLogic.GameMode.GameMode_Online.ToString());
            if (string.IsNullOrEmpty(activeDeckId))
            {
                Console.Error.WriteLine("No Active Deck");
                return null;
            }

            InventoryService.deck.TryGetCachedCollection(activeDeckId, out var activeDeck);
            return activeDeck;
        }

        /// <summary>
        /// JSON errors are logged and marked handled, so malformed input gives a partial or null
        /// dictionary instead of throwing.
        /// </summary>
        public static Dictionary<string, string> DeserializeActiveDecks(string activeDeckIds)
        {
            var jsonSerializerSettings = new JsonSerializerSettings
            {
                Error = (sender, errorArgs) =>
                {
                    Console.Error.WriteLine(errorArgs.ErrorContext.Error.Message);
                    errorArgs.ErrorContext.Handled = true;
                }
            };

            return JsonConvert.DeserializeObject<Dictionary<string, string>>(activeDeckIds, jsonSerializerSettings);
        }

        /// <summary>
        /// Returns true only when a handler exists, it is not using the mock, and it has a platform
        /// client. Each failing case logs the caller's name.
        /// </summary>
        private static bool CheckClientHandler(string caller)
        {
            if (ClientHandler.instance == null)
            {
                Console.Error.WriteLine("ProfileService." + caller + ": ClientHandler.instance is null.");
                return false;
            }

            if (ClientHandler.instance.useMock)
            {
                Console.Error.WriteLine("ProfileService." + caller + ": Mock client being used.");
                return false;
            }

            if (ClientHandler.instance.PlatformClient == null)
            {
                Console.Error.WriteLine("ProfileService." + caller + ": ClientHandler.instance._client is null.");
                return false;
            }

            return true;
        }

        private class UserProfile
        {
            /// <summary>
            /// Filled once in the constructor; later code only looks up or updates entries.
            /// </summary>
            private readonly ConcurrentDictionary<string, BaseProfileData> profileData;

            private UserProfile()
            {

            }

            /// <summary>
            /// A repeated key throws InvalidOperationException, so two registrations can never
            /// share a key.
            /// </summary>
            public UserProfile(IEnumerable<BaseProfileData> profileDataInput)
            {
                profileData = new ConcurrentDictionary<string, BaseProfileData>();

                foreach (var datum in profileDataInput)
                {
                    if (profileData.ContainsKey(datum.GetKey()))
                    {
                        throw new InvalidOperationException(
                            "UserProfile Error: profileDataInput should not have duplicate keys.");
                    }

                    if (!profileData.TryAdd(datum.GetKey(), datum))
                    {
                        Console.Error.WriteLine("UserProfile Error: profileData.TryAdd did not succeed.");
                    }
                }
            }

            /// <summary>
            /// Returns false for an empty key list or when the platform client is unavailable.
            /// Otherwise it calls the single-key or list overload and returns true once the call
            /// completes, even if the error handler ran.
            /// </summary>
            public async Task<bool> Request(params string[] keys)
            {
                if (keys == null || keys.Length == 0)
                {
                    Console.Error.WriteLine("UserProfile.Request Error: Request was called with no parameters provided.");
                    return false;
                }

                if (!CheckClientHandler("UserProfile.Request"))
                {
                    return false;
                }

                if (keys.Length == 1)
                {
                    await ClientHandler.instance.PlatformClient.GetProfileDataAsync(keys[0], ResponseHandler, RequestErrorHandler);
                }
                else
                {
                    await ClientHandler.instance.PlatformClient.GetProfileDataAsync(keys.ToList(), ResponseHandler, RequestErrorHandler);
                }

                return true;
            }

            /// <summary>
            /// Throws KeyNotFoundException for an unregistered key and InvalidOperationException
            /// when T differs from the registered type, for example Get&lt;int&gt;("playerName").
            /// </summary>
            public T Get<T>(string key)
            {
                if (profileData.ContainsKey(key))
                {
                    if (profileData[key] is ProfileData<T> requestedData)
                    {
                        return requestedData.GetData();
                    }
                    else
                    {
                        throw new InvalidOperationException(
                            $"UserProfile.Get Error: The type provided to Get does not match the type of the profile data. Provide: {typeof(T)} Required: {profileData[key].GetType()}");
                    }
                }
                else
                {
                    throw new KeyNotFoundException("UserProfile.Get Error: Key Not found: " + key);
                }
            }

            /// <summary>
            /// Follows the same key and type rules as Get and changes only the local copy.
            /// </summary>
            public bool Set<T>(string key, T newData)
            {
                if (profileData.ContainsKey(key))
                {
                    if (profileData[key] is ProfileData<T> requestedData)
                    {
                        requestedData.SetData(newData);
                        return true;
                    }
                    else
                    {
                        throw new InvalidOperationException(
                            $"UserProfile.Get Error: The type provided to Set does not match the type of the profile data. Provide: {typeof(T)} Required: {profileData[key].GetType()}");
                    }
                }
                else
                {
                    throw new KeyNotFoundException("UserProfile.Get Error: Key Not found: " + key);
                }
            }

            /// <summary>
            /// Only logs; stored values stay as they were.
            /// </summary>
            private void RequestErrorHandler(IClient sdk, HttpResponseMessage response, ErrorResponse error)
            {
                Console.Error.WriteLine($"UserProfile: Error getting data from profile service. {error}");
            }

            /// <summary>
            /// Keys in the response that are not registered are ignored. For registered keys, an
            /// exception from the parser, such as int.Parse on bad text, is not caught here.
            /// </summary>
            private void ResponseHandler(IClient sdk, ProfileDataGetResponse message)
            {
                foreach (var profileKeyValue in message.profile)
                {
                    if (profileData.ContainsKey(profileKeyValue.key))
                    {
                        profileData[profileKeyValue.key].Deserialize(profileKeyValue.data);
                    }
                }
            }


            /// <summary>
            /// Lets one dictionary hold ProfileData instances of different value types.
            /// </summary>
            internal abstract class BaseProfileData
            {
                public abstract void Deserialize(string raw);
                public abstract string GetKey();
            }

            internal class ProfileData<T> : BaseProfileData
            {
                private readonly Func<string, T> deserializer;
                private readonly string key;
                private T data;
                private readonly object dataLock = new object();

                private ProfileData()
                {

                }

                public ProfileData(string profileServiceKey, Func<string, T> dataDeserializer)
                {
                    key = profileServiceKey;
                    deserializer = dataDeserializer;
                }

                /// <summary>
                /// Parsing runs inside the lock, so a concurrent GetData waits for the new value
                /// instead of seeing a half-finished update.
                /// </summary>
                public override void Deserialize(string raw)
                {
                    lock (dataLock)
                    {
                            data = deserializer(raw);
                    }
                }

                public T GetData()
                {
                    lock (dataLock)
                    {
                        return data;
                    }
                }

                public void SetData(T newData)
                {
                    lock (dataLock)
                    {
                            data = newData;
                    }
                }

                public override string GetKey()
                {
                    return key;
                }

            }

        }

    }
}
