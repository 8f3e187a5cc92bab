/*
 * Tracks which news items the player has read, using a process-wide static cache loaded lazily
 * from user data stored under one key. Setup must run first to supply the service query, and it
 * also clears the cache so the next lookup fetches again. Marking an item read adds it locally and
 * uploads the whole set, removing the item again if the upload fails.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RainierClientSDK.Query;
using SharedLogicUtils.DataTypes;
using System.Collections.Concurrent;
using System.Net;

namespace RainierClientSDK.source.News
{
	public static class ReadNews
	{
		private const string READ_NEWS_KEY = "read-news";
		
		private static IServiceQuery serviceQuery;

		/// <summary>
		/// Only the keys, the read news ids, matter, and every value is 0. Null means the list is
		/// not loaded.
		/// </summary>
		private static ConcurrentDictionary<string, byte> readNews;
		private static HashSet<string> readNewsSet
		{ 
			get
			{
				// Copies the keys into a new set on each access, giving the upload a snapshot.
				return new HashSet<string>(readNews.Keys);
			}
		}

		public static bool Setup(IServiceQuery serviceQuery)
		{
			ReadNews.serviceQuery = serviceQuery;
			readNews = null;

			return true;
		}
		
		public static async Task<IReadOnlyCollection<string>> GetReadNewsAsync(Action<ErrorResponse> onError)
		{
			bool failed = false, notFound = false;
			HashSet<string> result = await serviceQuery.GetUserDataAsync<HashSet<string>>(READ_NEWS_KEY, response =>
			{
				failed = true;
				notFound |= response.FirstError?.code == (int)HttpStatusCode.NotFound;
				onError?.Invoke(response);
			});

			if (result == null)
			{
				result = new HashSet<string>();
			}

			// a new player has no read list yet (not found); any other failure leaves the cache to be fetched again
			if (failed && !notFound)
			{
				return result;
			}
			
			// A fetched list, or an empty one after a not-found response, replaces the whole
			// cache.
			readNews = new ConcurrentDictionary<string, byte>();
			foreach (var news in result)
			{
				readNews.TryAdd(news, 0);
			}
			
			return result;
		}

		private static async Task<bool> EnsureHasRetrievedReadNews(Action<ErrorResponse> onError)
		{
			if (readNews == null)
			{
				await GetReadNewsAsync(response =>
				{
					onError?.Invoke(response);
				});
			}

			// True only if a cache exists now, whether it was loaded earlier or by this call.
			return readNews != null;
		}

		public static async Task<bool> IsNewsReadAsync(string news_id, Action<ErrorResponse> onError)
		{
			bool hasReadNews = await EnsureHasRetrievedReadNews(response =>
			{
				onError?.Invoke(response);
			});

			if(!hasReadNews)
				return false;
			
			return readNews.TryGetValue(news_id, out _);
		}
		
		public static async Task<bool> SetNewsItemReadAsync(string news_id, Action<ErrorResponse> onError)
		{
			bool hasReadNews = await EnsureHasRetrievedReadNews(response =>
			{
				onError?.Invoke(response);
			});
			
			if(!hasReadNews)
				return false;
			
			// An id already present counts as success and skips the upload.
			if (!readNews.TryAdd(news_id, 0))
				return true;

			bool success = true;
			
			await serviceQuery.OverWriteUserDataAsync(READ_NEWS_KEY, readNewsSet,
				response =>
				{
					onError?.Invoke(response);
					success = false;
					// Rolls back the local add so the cache matches the stored list.
					readNews.TryRemove(news_id, out _);
				});

			return success;
		}
	}
}
