/*
 * Holds one friend or friend-request entry as a value type, built by static factories from server
 * notifications or request records. Extra profile data is kept as JSON strings keyed by name.
 * TryGetKey decodes one profile entry on demand, and GetFriendDirectMatchContext decodes the
 * shared context of a pending challenge.
 */
using System.Collections.Generic;
using ClientNetworking.Models;
using ClientNetworking.Models.Friend;
using ClientNetworking.Models.Matchmaking;
using Newtonsoft.Json;
using SharedLogicUtils.source.Services.Query.Contexts;

namespace RainierClientSDK.source.Friend
{
	/// <summary>
	/// Being a struct, it is copied on assignment and on dictionary reads, so changes must be
	/// stored back; profileInfo is a reference shared by all copies.
	/// </summary>
	public struct FriendInfo
	{
		//Friend ID
		public string id;
		
		public SignedAccountId signedAccountId;

		public string screenName;
		
		public FriendRequestType requestType;
		public bool online;
		
		public Dictionary<string, string> profileInfo;
		public DirectMatchInvitation challengeRequest;
		
		/// <summary>
		/// Only the notification-based factories set signedAccountId; every factory gives an empty,
		/// non-null profileInfo and leaves online false.
		/// </summary>
		public static FriendInfo FromIncomingRequest(FriendRequestReceivedNotification requestInfo)
		{
			return new FriendInfo()
			{
				id = requestInfo.ptcsAccountId,
				screenName = requestInfo.screenName,
				requestType = FriendRequestType.Incoming,
				profileInfo = new Dictionary<string, string>(),
				signedAccountId = requestInfo.signedAccountId
			};
		}
		
		public static FriendInfo FromAcceptedRequest(FriendRequestAcceptedNotification requestInfo)
		{
			return new FriendInfo()
			{
				id = requestInfo.ptcsAccountId,
				screenName = requestInfo.screenName,
				requestType = FriendRequestType.None,
				profileInfo = new Dictionary<string, string>(),
				signedAccountId = requestInfo.signedAccountId
			};
		}

		public static FriendInfo FromIncomingRequest(FriendRequestInfo requestInfo)
		{
			return new FriendInfo()
			{
				id = requestInfo.friendAccountId,
				screenName = requestInfo.friendScreenName,
				requestType = FriendRequestType.Incoming,
				profileInfo = new Dictionary<string, string>(),
			};
		}
		
		public static FriendInfo FromOutgoingRequest(FriendRequestInfo requestInfo)
		{
			return new FriendInfo()
			{
				id = requestInfo.friendAccountId,
				screenName = requestInfo.friendScreenName,
				requestType = FriendRequestType.Outgoing,
				profileInfo = new Dictionary<string, string>(),
			};
		}

		/// <summary>
		/// Returns false with value at its default when profileInfo is null, the key is missing or
		/// empty, or the JSON throws a JsonException; other exceptions pass through.
		/// </summary>
		public bool TryGetKey<T>(string key, out T value)
		{
			value = default;
			if(profileInfo == null)
				return false;

			profileInfo.TryGetValue(key, out var jsonString);
			if (string.IsNullOrEmpty(jsonString))
				return false;

			try
			{
				value = JsonConvert.DeserializeObject<T>(jsonString);
				return true;
			}
			catch (JsonException)
			{
				return false;
			}
		}


		public FriendDirectMatchContext GetFriendDirectMatchContext()
		{
			// Expects challengeRequest.sharedContext to hold UTF-8 JSON, and parse errors are not
			// caught here.
			return JsonConvert.DeserializeObject<FriendDirectMatchContext>(System.Text.Encoding.UTF8.GetString(challengeRequest.sharedContext));
		}
	}
}
