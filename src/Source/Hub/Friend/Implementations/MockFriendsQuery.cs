/*
 * Stands in for the friend service with in-memory data. A static constructor builds one shared
 * list of fifteen seeded FriendInfo entries. Each instance sorts those entries into a friends
 * dictionary and an incoming-requests dictionary, with a third dictionary for blocked accounts.
 * The public friends, requests and blockedFriends properties are read-only wrappers around those
 * dictionaries, so they show every later change. Each async operation waits one second, then moves
 * entries between the dictionaries by account id, taking the full record from the seeded list
 * again; an id missing from that list resolves to a default FriendInfo.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ClientNetworking.Models.Friend;
using ClientNetworking.Models.Matchmaking;
using Newtonsoft.Json;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Contexts;

namespace RainierClientSDK.source.Friend.Implementations
{
	public class MockFriendsQuery : IFriendService
	{
		/// <summary>
		/// Seeded once per process by the static constructor and shared by all instances; the ids
		/// are new Guids on each run, so they differ from one run to the next.
		/// </summary>
		private static List<FriendInfo> longList;

		#region MockCacheData
		/// <summary>
		/// Blocked accounts keyed by id; filled only by BlockFriendRequestAsync and emptied only by
		/// UnblockUserAsync.
		/// </summary>
		private readonly Dictionary<string, FriendInfo> _blockedFriendsCache = new Dictionary<string, FriendInfo>();
		/// <summary>
		/// Current friends keyed by id; at construction every seeded entry whose type is neither
		/// Incoming nor Outgoing lands here.
		/// </summary>
		private readonly Dictionary<string, FriendInfo> friendsCache = new Dictionary<string, FriendInfo>();
		/// <summary>
		/// Pending requests keyed by id, holding the seeded Incoming entries and any entry that
		/// SendFriendRequestAsync marks Outgoing.
		/// </summary>
		private readonly Dictionary<string, FriendInfo> _requestsCache = new Dictionary<string, FriendInfo>();

		#endregion


		/// <summary>
		/// Every entry stores its season rank as a JSON string under the season-rank key, which
		/// FriendInfo.TryGetKey can read back; for example Ditto gets exp 3*5 = 15. Two entries
		/// start as Incoming requests.
		/// </summary>
		static MockFriendsQuery()
		{
			var list = new List<FriendInfo>();
	
			list.Add(new FriendInfo()
			{
				id = Guid.NewGuid().ToString(),
				screenName = "Blaziken",
				profileInfo = new Dictionary<string, string>()
				{
					{"season-rank", JsonConvert.SerializeObject(new SeasonRank.SeasonRankKey() { exp = 0 })},
				},
				requestType = FriendRequestType.None,
				online = false
			});
			list.Add(new FriendInfo()
			{
				id = Guid.NewGuid().ToString(),
				screenName = "Jellicent",
				profileInfo = new Dictionary<string, string>()
				{
					{"season-rank", JsonConvert.SerializeObject(new SeasonRank.SeasonRankKey() { exp = 5 })},
				},
				requestType = FriendRequestType.None,
				online = false
			});
			list.Add(new FriendInfo()
			{
				id = Guid.NewGuid().ToString(),
				screenName = "Bidoof",
				profileInfo = new Dictionary<string, string>()
				{
					{"season-rank", JsonConvert.SerializeObject(new SeasonRank.SeasonRankKey() { exp = 1*1000 })},
				},
				requestType = FriendRequestType.None,
				online = false
			});
			list.Add(new FriendInfo()
			{
				id = Guid.NewGuid().ToString(),
				screenName = "Ditto",
				profileInfo = new Dictionary<string, string>()
				{
					{"season-rank", JsonConvert.SerializeObject(new SeasonRank.SeasonRankKey() { exp = 3*5 })},
				},
				requestType = FriendRequestType.None,
				online = false
			});
			list.Add(new FriendInfo()
			{
				id = Guid.NewGuid().ToString(),
				screenName = "Hippodon",
				profileInfo = new Dictionary<string, string>()
				{
					{"season-rank", JsonConvert.SerializeObject(new SeasonRank.SeasonRankKey() { exp = 4 * 5 })},
				},
				requestType = FriendRequestType.None,
				online = true
			});
			list.Add(new FriendInfo()
			{
				id = Guid.NewGuid().ToString(),
				screenName = "Heatmoor",
				profileInfo = new Dictionary<string, string>()
				{
					{"season-rank", JsonConvert.SerializeObject(new SeasonRank.SeasonRankKey() { exp = 5 * 5 })},
				},
				requestType = FriendRequestType.Incoming,
				online = true
			});
			
			// The only seeded entry given a challengeRequest.
			list.Add(new FriendInfo()
			{
				challengeRequest = new DirectMatchInvitation("fake-account", "",0,"fake-version",0,new MatchSharedContext().ToBytes(), new byte[0]),
				id = Guid.NewGuid().ToString(),
				screenName = "Crabrawler",
				profileInfo = new Dictionary<string, string>()
				{
					{"season-rank", JsonConvert.SerializeObject(new SeasonRank.SeasonRankKey() { exp = 6 * 5 })},
				},
				requestType = FriendRequestType.None,
				online = true
			});
			list.Add(new FriendInfo()
			{
				id = Guid.NewGuid().ToString(),
				screenName = "Psyduck",
				profileInfo = new Dictionary<string, string>()
				{
					{"season-rank", JsonConvert.SerializeObject(new SeasonRank.SeasonRankKey() { exp = 7 * 5 })},
				},
				requestType = FriendRequestType.None,
				online = true
			});
			list.Add(new FriendInfo()
			{
				id = Guid.NewGuid().ToString(),
				screenName = "Simsear",
				profileInfo = new Dictionary<string, string>()
				{
					{"season-rank", JsonConvert.SerializeObject(new SeasonRank.SeasonRankKey() { exp = 8 * 5 })},
				},
				requestType = FriendRequestType.None,
				online = true
			});
			
			list.Add(new FriendInfo()
			{
				id = Guid.NewGuid().ToString(),
				screenName = "Medicham",
				profileInfo = new Dictionary<string, string>()
				{
					{"season-rank", JsonConvert.SerializeObject(new SeasonRank.SeasonRankKey() { exp = 9 * 5 })},
				},
				requestType = FriendRequestType.None,
				online = true
			});
			list.Add(new FriendInfo()
			{
				id = Guid.NewGuid().ToString(),
				screenName = "Pikachu",
				profileInfo = new Dictionary<string, string>()
				{
					{"season-rank", JsonConvert.SerializeObject(new SeasonRank.SeasonRankKey() { exp = 10 * 5 })},
				},
				requestType = FriendRequestType.None,
				online = true
			});
			list.Add(new FriendInfo()
			{
				id = Guid.NewGuid().ToString(),
				screenName = "Rowlet",
				profileInfo = new Dictionary<string, string>()
				{
					{"season-rank", JsonConvert.SerializeObject(new SeasonRank.SeasonRankKey() { exp = 11 * 5 })},
				},
				requestType = FriendRequestType.None,
				online = true
			});
			list.Add(new FriendInfo()
			{
				id = Guid.NewGuid().ToString(),
				screenName = "Combusken",
				profileInfo = new Dictionary<string, string>()
				{
					{"season-rank", JsonConvert.SerializeObject(new SeasonRank.SeasonRankKey() { exp = 12*5 })},
				},
				requestType = FriendRequestType.None,
				online = false
			});
			list.Add(new FriendInfo()
			{
				id = Guid.NewGuid().ToString(),
				screenName = "Frillish",
				profileInfo = new Dictionary<string, string>()
				{
					{"season-rank", JsonConvert.SerializeObject(new SeasonRank.SeasonRankKey() { exp = 13 * 5 })},
				},
				requestType = FriendRequestType.Incoming,
				online = true
			});
			list.Add(new FriendInfo()
			{
				id = Guid.NewGuid().ToString(),
				screenName = "Bibarrel",
				profileInfo = new Dictionary<string, string>()
				{
					{"season-rank", JsonConvert.SerializeObject(new SeasonRank.SeasonRankKey() { exp = 14 * 5 })},
				},
				requestType = FriendRequestType.None,
				online = true
			});

			longList = list;
		}

		/// <summary>
		/// Wraps _blockedFriendsCache rather than copying it, so readers see later blocks and
		/// unblocks without fetching again.
		/// </summary>
		public IReadOnlyDictionary<string, FriendInfo> blockedFriends
		{
			get;
			private set;
		}

		public IReadOnlyDictionary<string, FriendInfo> friends
		{
			get;
			private set;
		}

		public IReadOnlyDictionary<string, FriendInfo> requests
		{
			get;
			private set;
		}
		
		
		

		public event EventHandler<FriendOnlineStatusNotification> FriendOnlineStatusChanged;
		
		public event EventHandler<FriendRequestReceivedNotification> FriendRequestReceived;
		public event EventHandler<FriendRequestAcceptedNotification> FriendRequestAccepted;
		public event EventHandler<FriendRequestRejectedNotification> FriendRequestRejected;
		
		public event Action FriendsCacheUpdated;

		public void Setup()
		{
		}

		public void TearDown()
		{
		}

		public MockFriendsQuery()
		{
			blockedFriends = new ReadOnlyDictionary<string, FriendInfo>(_blockedFriendsCache);
			friends = new ReadOnlyDictionary<string, FriendInfo>(friendsCache);
			requests = new ReadOnlyDictionary<string, FriendInfo>(_requestsCache);
			
			// With Heatmoor and Frillish sent to requests, the other thirteen entries become
			// friends; an Outgoing entry would be dropped, but none are seeded.
			foreach (FriendInfo info1 in longList)
			{
				switch (info1.requestType)
				{
					case FriendRequestType.Incoming:
						_requestsCache.Add(info1.id, info1);
						break;
					case FriendRequestType.Outgoing:
						break;
					default:
						friendsCache.Add(info1.id, info1);
						break;
				}
			}
		}
		/// <summary>
		/// Moves the account from friends, or failing that from requests, into blocked, re-reading
		/// the record from the seeded list; an id in neither dictionary is left alone, and the
		/// result is true either way.
		/// </summary>
		public async Task<bool> BlockFriendRequestAsync(string accountId, Action<ErrorResponse> onError)
		{
			await Task.Delay(1000);
			if (friendsCache.ContainsKey(accountId))
			{
				_blockedFriendsCache.Add(accountId, longList.FirstOrDefault(x => x.id == accountId));
				friendsCache.Remove(accountId);
			}
			else if (_requestsCache.ContainsKey(accountId))
			{
				_blockedFriendsCache.Add(accountId, longList.FirstOrDefault(x => x.id == accountId));
				_requestsCache.Remove(accountId);
			}

			return true;
		}
		
		/// <summary>
		/// Returns false only when the id is not currently blocked; unblocking does not put the
		/// account back into friends or requests.
		/// </summary>
		public async Task<bool> UnblockUserAsync(string accountId, Action<ErrorResponse> onError)
		{
			await Task.Delay(1000);
			if (_blockedFriendsCache.ContainsKey(accountId))
			{
				_blockedFriendsCache.Remove(accountId);
			}
			else
			{
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// Returns the same live view as blockedFriends, so later changes show through the returned
		/// object.
		/// </summary>
		public async Task<IReadOnlyDictionary<string, FriendInfo>> GetBlockedAsync(Action<ErrorResponse> onError)
		{
			await Task.Delay(1000);
			return blockedFriends;
		}

		public async Task<IReadOnlyDictionary<string, FriendInfo>> GetAllRequestsAsync(Action<ErrorResponse> onError)
		{
			await Task.Delay(1000);
			return requests;
		}

		/// <summary>
		/// Returns the same requests view as the other overload, whatever profileKeys holds.
		/// </summary>
		public async Task<IReadOnlyDictionary<string, FriendInfo>> GetAllRequestsAsync(List<string> profileKeys, Action<ErrorResponse> onError)
		{
			await Task.Delay(1000);
			return requests;
		}

		/// <summary>
		/// Resolves the account by screen name when no id is given, refuses duplicates and then
		/// records an outgoing request. Every path returns OK, and failures are reported only
		/// through onError with code -1.
		/// </summary>
		public async Task<HttpStatusCode> SendFriendRequestAsync(string accountId, string screenName, List<string> profileKeys, Action<ErrorResponse> onError)
		{
			var returnStatus = HttpStatusCode.OK;
			await Task.Delay(1000);

			if (string.IsNullOrEmpty(accountId))
			{
				// The match ignores case, so "pikachu" finds Pikachu; an unknown name yields a
				// default FriendInfo whose null id trips the next check.
				var screenInfo = longList.FirstOrDefault(x => x.screenName.Equals(screenName, StringComparison.OrdinalIgnoreCase));
				accountId = screenInfo.id;
			}

			if (string.IsNullOrEmpty(accountId))
			{
				onError?.Invoke(new ErrorResponse(-1, $"no account id for name '{screenName}'"));
				return returnStatus;
			}
			if(friendsCache.ContainsKey(accountId))
			{
				onError?.Invoke(new ErrorResponse(-1, "already friend"));
				return returnStatus;
			}

			// Counts requests in either direction, so a pending incoming request from the same
			// account also gives "already requested".
			if (_requestsCache.ContainsKey(accountId))
			{
				onError?.Invoke(new ErrorResponse(-1, "already requested"));
				return returnStatus;
			}

			
			// An id absent from the seeded list is stored here as a default FriendInfo.
			_requestsCache.Add(accountId, longList.FirstOrDefault(x=>x.id == accountId));
			// FriendInfo is a struct, so the indexer returns a copy; the changed copy must be
			// written back or the Outgoing type is lost, while the seeded list entry keeps its own
			// type.
			var requestCopy = _requestsCache[accountId];
			requestCopy.requestType = FriendRequestType.Outgoing;
			_requestsCache[accountId] = requestCopy;
			return returnStatus;
		}

		/// <summary>
		/// Removes a pending request in either direction if one exists and returns true in every
		/// case, so a missing id goes unreported.
		/// </summary>
		public async Task<bool> RejectFriendRequestAsync(string accountId, Action<ErrorResponse> onError)
		{
			await Task.Delay(1000);
			if (_requestsCache.ContainsKey(accountId))
			{
				_requestsCache.Remove(accountId);
			}
			return true;
		}

		/// <summary>
		/// Accepts any id present in requests, incoming or outgoing. The record is taken from the
		/// seeded list, its requestType is reset to None through a written-back copy as in
		/// SendFriendRequestAsync, and only then is the request removed.
		/// </summary>
		public async Task<bool> AcceptFriendRequestAsync(string accountId, List<string> profileKeys, Action<ErrorResponse> onError)
		{
			await Task.Delay(1000);
			
			if (string.IsNullOrEmpty(accountId))
				return false;
			
			if(!_requestsCache.ContainsKey(accountId))
				return false;
			
			friendsCache.Add(accountId, longList.FirstOrDefault(x=>x.id == accountId));
			var requestCopy = friendsCache[accountId];
			requestCopy.requestType = FriendRequestType.None;
			friendsCache[accountId] = requestCopy;
			_requestsCache.Remove(accountId);

			return true;
		}

		public void RequestIsFriendOnlineOverWebsocket(string friendPtcsId)
		{
		}

		public void RequestGetAllFriendsOverWebsocket(List<string> profileKeys)
		{
		}

		/// <summary>
		/// Returns false for an empty id or one not in friends; removal does not put the account
		/// back into requests.
		/// </summary>
		public async Task<bool> RemoveFriendAsync(string accountId, Action<ErrorResponse> onError)
		{
			await Task.Delay(1000);
			
			if (string.IsNullOrEmpty(accountId))
				return false;
			
			if(!friendsCache.ContainsKey(accountId))
				return false;
			
			friendsCache.Remove(accountId);
			return true;
		}

		/// <summary>
		/// Reads the online flag stored in the seeded record; ids outside friends, including
		/// pending requests, report false.
		/// </summary>
		public async Task<bool> IsFriendOnlineAsync(string friendPtcsId, Action<ErrorResponse> onError)
		{
			await Task.Delay(1000);
			if(!friendsCache.TryGetValue(friendPtcsId, out var friend))
				return false;
				
			return friend.online;
		}
		
		public async Task<bool> SetAuthTokenAsync(string token, Action<ErrorResponse> onError)
		{
			await Task.Delay(1000);
			return true;
		}

		public void SetAuthToken(string token)
		{
			
		}

		public bool GetFriendOnlineStatus(string friendPtcsId)
		{
			// A missing id leaves indexValue at its default, so the result is false rather than an
			// exception.
			friendsCache.TryGetValue(friendPtcsId, out var indexValue);
			return indexValue.online;
		}

		
	}
}
