// Stand-in for the platform server behind the client library (ClientNetworking): one in-memory platform shared by every client built in the process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ClientNetworking.Models.Client;
using ClientNetworking.Models.Commerce;
using ClientNetworking.Models.Commerce.Coupon;
using ClientNetworking.Models.Config;
using ClientNetworking.Models.Inventory;
using ClientNetworking.Models.Leaderboard;
using ClientNetworking.Models.Profile;
using ClientNetworking.Models.Query;
using CardDexEntry = SharedLogicUtils.source.CardDex.CardDexEntry;
using CountedItem = SharedLogicUtils.DataTypes.CountedItem;

namespace ClientNetworking
{
    // The public members seed and read the platform's state; they are meant for tests and try-outs.
    public static partial class InProcessPlatform
    {
        private static readonly object Sync = new object();
        private static State state = new State();

        private sealed class State
        {
            public readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
            public readonly Dictionary<string, string> accountIdsByInstall = new Dictionary<string, string>();
            public readonly Dictionary<string, Func<string, string>> queryHandlers = new Dictionary<string, Func<string, string>>();
            public readonly Dictionary<string, Func<string, List<PlayerCollection>>> queryCollections = new Dictionary<string, Func<string, List<PlayerCollection>>>();
            public readonly Dictionary<string, ConfigDocumentGetResponse> configDocuments = new Dictionary<string, ConfigDocumentGetResponse>();
            public readonly Dictionary<string, List<LeaderboardEntry>> leaderboards = new Dictionary<string, List<LeaderboardEntry>>();
            public readonly List<KeyValuePair<string, string>> metrics = new List<KeyValuePair<string, string>>();
            public readonly Dictionary<string, ShopOfferingInfo> offerings = new Dictionary<string, ShopOfferingInfo>();
            public readonly Dictionary<string, string> invoiceStatuses = new Dictionary<string, string>();
            public bool holdPurchases;
            public readonly List<HeldPurchase> heldPurchases = new List<HeldPurchase>();
            public readonly Dictionary<string, CouponRedeemData> coupons = new Dictionary<string, CouponRedeemData>();
            public readonly HashSet<string> consumedCoupons = new HashSet<string>();
            public readonly List<QueuedClient> matchmakingQueue = new List<QueuedClient>();
            public readonly Dictionary<string, DirectMatchProposal> proposals = new Dictionary<string, DirectMatchProposal>();
            public readonly List<Game> games = new List<Game>();
            public TimeSpan timeTravelOffset;
        }

        private sealed class Account
        {
            public string id;
            public string screenName;
            // the account's connected clients
            public readonly List<InProcessClient> clients = new List<InProcessClient>();
            public readonly Dictionary<string, string> profile = new Dictionary<string, string>();
            public readonly Dictionary<string, DataStoreItem> userData = new Dictionary<string, DataStoreItem>();
            public readonly Dictionary<string, long> wallet = new Dictionary<string, long>();
            public readonly Dictionary<(long hi, long lo), int> items = new Dictionary<(long hi, long lo), int>();
            public readonly Dictionary<string, GetCollectionResponse> collections = new Dictionary<string, GetCollectionResponse>();
            public readonly Dictionary<string, CardDexEntry> cardDex = new Dictionary<string, CardDexEntry>();
            public readonly HashSet<string> viewedCardDexIds = new HashSet<string>();
            public readonly Dictionary<string, int> purchaseCounts = new Dictionary<string, int>();
            public readonly Dictionary<string, PurchaseShopOfferingsResponse> purchasesByIdempotencyKey = new Dictionary<string, PurchaseShopOfferingsResponse>();
            public readonly HashSet<string> friends = new HashSet<string>();
            public readonly HashSet<string> incomingRequests = new HashSet<string>();
            public readonly HashSet<string> outgoingRequests = new HashSet<string>();
            public readonly HashSet<string> blocked = new HashSet<string>();

            public bool Online => clients.Count > 0;
        }

        public static void Reset()
        {
            lock (Sync)
            {
                state = new State();
            }
        }

        public static TimeSpan TimeTravelOffset
        {
            get { lock (Sync) { return state.timeTravelOffset; } }
            set { lock (Sync) { state.timeTravelOffset = value; } }
        }

        private static DateTime Now => DateTime.UtcNow + TimeTravelOffset;

        // Creates the install's account on first use; the per-account seeding members take the account id.
        public static string RegisterAccount(string installId)
        {
            lock (Sync)
            {
                if (!state.accountIdsByInstall.TryGetValue(installId, out string accountId))
                {
                    accountId = Guid.NewGuid().ToString();
                    state.accountIdsByInstall[installId] = accountId;
                    state.accounts[accountId] = new Account { id = accountId, screenName = installId };
                }
                return accountId;
            }
        }

        public static void RegisterQueryHandler(string queryId, Func<string, string> handler)
        {
            lock (Sync)
            {
                state.queryHandlers[queryId] = handler;
            }
        }

        // A query that also grants collections: grantedCollections answers the context JSON with them.
        public static void RegisterQueryHandler(string queryId, Func<string, string> handler, Func<string, List<PlayerCollection>> grantedCollections)
        {
            lock (Sync)
            {
                state.queryHandlers[queryId] = handler;
                state.queryCollections[queryId] = grantedCollections;
            }
        }

        // Every set makes a new revision of the document.
        public static void SetConfigDocument(string docId, Dictionary<string, ConfigDocumentValue> values)
        {
            lock (Sync)
            {
                int revision = state.configDocuments.TryGetValue(docId, out ConfigDocumentGetResponse old) ? int.Parse(old.revision) + 1 : 1;
                state.configDocuments[docId] = new ConfigDocumentGetResponse
                {
                    id = docId,
                    revision = revision.ToString(),
                    data = new Dictionary<string, ConfigDocumentValue>(values)
                };
            }
        }

        public static void SetProfileData(string accountId, string key, string json)
        {
            lock (Sync)
            {
                FindAccount(accountId).profile[key] = json;
            }
        }

        public static void SeedWallet(string accountId, string currency, long quantity)
        {
            lock (Sync)
            {
                FindAccount(accountId).wallet[currency] = quantity;
            }
        }

        public static void GrantItem(string accountId, string itemGuid, int count)
        {
            lock (Sync)
            {
                AddItem(FindAccount(accountId), ItemKey(itemGuid), count);
            }
        }

        public static void SetCardDexEntry(string accountId, string cardId, CardDexEntry entry)
        {
            lock (Sync)
            {
                FindAccount(accountId).cardDex[cardId] = entry;
            }
        }

        public static IReadOnlyCollection<string> ViewedCardDexIds(string accountId)
        {
            lock (Sync)
            {
                return FindAccount(accountId).viewedCardDexIds.ToList();
            }
        }

        public static void SetLeaderboardScore(string leaderboardId, string version, string tier, string accountId, long score)
        {
            lock (Sync)
            {
                string board = leaderboardId + "/" + version;
                if (!state.leaderboards.TryGetValue(board, out List<LeaderboardEntry> entries))
                {
                    entries = new List<LeaderboardEntry>();
                    state.leaderboards[board] = entries;
                }
                entries.RemoveAll(e => e.accountId == accountId);
                entries.Add(new LeaderboardEntry { accountId = accountId, tier = tier, score = score });
                entries.Sort((a, b) => b.score.CompareTo(a.score));
                for (int i = 0; i < entries.Count; i++)
                {
                    entries[i].rank = i + 1;
                }
            }
        }

        // the metrics the clients incremented, as (name, info)
        public static IReadOnlyList<KeyValuePair<string, string>> Metrics
        {
            get { lock (Sync) { return state.metrics.ToList(); } }
        }

        internal static void RecordMetric(string name, string info)
        {
            lock (Sync)
            {
                state.metrics.Add(new KeyValuePair<string, string>(name, info));
            }
        }

        // Accounts

        private static Account GetAccount(string accountId)
        {
            if (accountId == null)
            {
                throw new PlatformException(HttpStatusCode.Unauthorized, "the client has not signed in");
            }
            return FindAccount(accountId);
        }

        private static Account FindAccount(string accountId)
        {
            if (!state.accounts.TryGetValue(accountId, out Account account))
            {
                throw new PlatformException(HttpStatusCode.NotFound, $"no account '{accountId}'");
            }
            return account;
        }

        // Config documents

        internal static ConfigDocumentGetResponse GetConfigDocument(string docId, string ifNewerThanVersion)
        {
            lock (Sync)
            {
                if (!state.configDocuments.TryGetValue(docId, out ConfigDocumentGetResponse document))
                {
                    throw new PlatformException(HttpStatusCode.NotFound, $"no config document '{docId}'");
                }
                return Revision(document, ifNewerThanVersion);
            }
        }

        internal static ConfigDocumentGetMultipleResponse GetConfigDocuments(IEnumerable<ConfigDocumentGetRequest> requests)
        {
            lock (Sync)
            {
                return new ConfigDocumentGetMultipleResponse
                {
                    documents = requests.Where(r => state.configDocuments.ContainsKey(r.docId))
                        .ToDictionary(r => r.docId, r => Revision(state.configDocuments[r.docId], r.currentRevision))
                };
            }
        }

        // A document the caller holds at its latest revision comes back without data.
        private static ConfigDocumentGetResponse Revision(ConfigDocumentGetResponse document, string callerRevision)
        {
            return new ConfigDocumentGetResponse
            {
                id = document.id,
                revision = document.revision,
                data = document.revision == callerRevision ? null : document.data
            };
        }

        // Profile, user data and game queries

        internal static ProfileDataGetResponse GetProfileData(string accountId, List<string> keys)
        {
            lock (Sync)
            {
                Account account = GetAccount(accountId);
                string missing = keys.FirstOrDefault(k => !account.profile.ContainsKey(k));
                if (missing != null)
                {
                    throw new PlatformException(HttpStatusCode.NotFound, $"no profile data '{missing}'");
                }
                return new ProfileDataGetResponse { profile = ProfileValues(account, keys) };
            }
        }

        private static List<ProfileKeyValue> ProfileValues(Account account, IEnumerable<string> keys)
        {
            return keys.Where(account.profile.ContainsKey).Select(k => new ProfileKeyValue { key = k, data = account.profile[k] }).ToList();
        }

        internal static DataStoreItem GetUserData(string accountId, string key)
        {
            lock (Sync)
            {
                if (!GetAccount(accountId).userData.TryGetValue(key, out DataStoreItem item))
                {
                    throw new PlatformException(HttpStatusCode.NotFound, $"no user data '{key}'");
                }
                return new DataStoreItem(item.key, item.data) { version = item.version };
            }
        }

        internal static DataStoreItem OverwriteUserData(string accountId, DataStoreItem item)
        {
            lock (Sync)
            {
                Account account = GetAccount(accountId);
                long version = account.userData.TryGetValue(item.key, out DataStoreItem old) ? old.version + 1 : 1;
                account.userData[item.key] = new DataStoreItem(item.key, item.data) { version = version };
                return new DataStoreItem(item.key, item.data) { version = version };
            }
        }

        // The handler registered for the query id answers the context JSON with the result JSON.
        internal static QueryResponse Query(string accountId, string queryId, string contextJson)
        {
            Func<string, string> handler;
            Func<string, List<PlayerCollection>> grantedCollections;
            lock (Sync)
            {
                GetAccount(accountId);
                if (queryId == null || !state.queryHandlers.TryGetValue(queryId, out handler))
                {
                    throw new PlatformException(HttpStatusCode.NotFound, $"no handler for query '{queryId}'");
                }
                state.queryCollections.TryGetValue(queryId, out grantedCollections);
            }
            return new QueryResponse { result = handler(contextJson), collections = grantedCollections?.Invoke(contextJson) ?? new List<PlayerCollection>() };
        }

        // Inventory, collections and card dex

        // The same split of the guid's bytes as the SDK's InventoryServiceUtils.
        private static (long hi, long lo) ItemKey(string itemGuid)
        {
            byte[] bytes = Guid.Parse(itemGuid).ToByteArray();
            return (BitConverter.ToInt64(bytes, 0), BitConverter.ToInt64(bytes, 8));
        }

        private static void AddItem(Account account, (long hi, long lo) item, int count)
        {
            account.items[item] = account.items.TryGetValue(item, out int owned) ? owned + count : count;
        }

        private static void AddCurrency(Account account, string currency, long quantity)
        {
            account.wallet[currency] = account.wallet.TryGetValue(currency, out long owned) ? owned + quantity : quantity;
        }

        private static List<CurrencyStackInfo> CurrencyStacks(Account account)
        {
            return account.wallet.Select(c => new CurrencyStackInfo { name = c.Key, quantity = c.Value }).ToList();
        }

        internal static GetInventoryResponse GetInventory(string accountId)
        {
            lock (Sync)
            {
                Account account = GetAccount(accountId);
                return new GetInventoryResponse
                {
                    items = account.items.Select(i => new CountedItem { hi = i.Key.hi, lo = i.Key.lo, count = i.Value }).ToList(),
                    currencies = CurrencyStacks(account)
                };
            }
        }

        // The callers read nothing of the listing but its success.
        internal static ListCollectionsResponse ListCollections(string accountId)
        {
            lock (Sync)
            {
                GetAccount(accountId);
                return new ListCollectionsResponse();
            }
        }

        internal static CollectionDetailsResponse GetCollections(string accountId, Func<GetCollectionResponse, bool> which)
        {
            lock (Sync)
            {
                return new CollectionDetailsResponse { collections = GetAccount(accountId).collections.Values.Where(which).Select(Copy).ToList() };
            }
        }

        internal static GetCollectionResponse GetCollection(string accountId, string collectionId)
        {
            lock (Sync)
            {
                return Copy(FindCollection(GetAccount(accountId), collectionId));
            }
        }

        internal static CollectionResponse CreateCollection(string accountId, CreateCollectionRequest request)
        {
            lock (Sync)
            {
                return new CollectionResponse { collectionId = AddCollection(GetAccount(accountId), request.name, request.metadata, null, Copy(request.items)).collectionId };
            }
        }

        private static GetCollectionResponse AddCollection(Account account, string name, string metadata, string serverAuthoritativeMetadata, List<CountedItem> items)
        {
            var collection = new GetCollectionResponse { collectionId = Guid.NewGuid().ToString(), name = name, metadata = metadata, serverAuthoritativeMetadata = serverAuthoritativeMetadata, version = 1, items = items };
            account.collections[collection.collectionId] = collection;
            return collection;
        }

        internal static CollectionResponse UpdateCollection(string accountId, UpdateCollectionRequest request)
        {
            lock (Sync)
            {
                GetCollectionResponse collection = FindCollection(GetAccount(accountId), request.collectionId);
                collection.name = request.name;
                collection.metadata = request.metadata;
                collection.items = Copy(request.items);
                collection.version++;
                return new CollectionResponse { collectionId = collection.collectionId };
            }
        }

        internal static CollectionResponse DeleteCollection(string accountId, string collectionId)
        {
            lock (Sync)
            {
                Account account = GetAccount(accountId);
                account.collections.Remove(FindCollection(account, collectionId).collectionId);
                return new CollectionResponse { collectionId = collectionId };
            }
        }

        private static GetCollectionResponse FindCollection(Account account, string collectionId)
        {
            if (collectionId == null || !account.collections.TryGetValue(collectionId, out GetCollectionResponse collection))
            {
                throw new PlatformException(HttpStatusCode.NotFound, $"no collection '{collectionId}'");
            }
            return collection;
        }

        private static GetCollectionResponse Copy(GetCollectionResponse c)
        {
            return new GetCollectionResponse { collectionId = c.collectionId, name = c.name, metadata = c.metadata, serverAuthoritativeMetadata = c.serverAuthoritativeMetadata, version = c.version, items = Copy(c.items) };
        }

        private static List<CountedItem> Copy(List<CountedItem> items)
        {
            return items.Select(i => new CountedItem { hi = i.hi, lo = i.lo, count = i.count }).ToList();
        }

        internal static CardDexResponse GetCardDex(string accountId)
        {
            lock (Sync)
            {
                return new CardDexResponse { CardIdToDataDictionary = new Dictionary<string, CardDexEntry>(GetAccount(accountId).cardDex) };
            }
        }

        internal static CardDexViewedResponse SetCardDexViewed(string accountId, CardDexViewedRequest request)
        {
            lock (Sync)
            {
                GetAccount(accountId).viewedCardDexIds.UnionWith(request.CardIds);
                return new CardDexViewedResponse();
            }
        }

        // Leaderboards: entries ranked by score, highest first

        internal static LeaderboardEntries ReadScores(string accountId, ReadScores request)
        {
            lock (Sync)
            {
                GetAccount(accountId);
                return Entries(Board(request.leaderboardId, request.version)
                    .Where(e => string.IsNullOrEmpty(request.tier) || e.tier == request.tier)
                    .Skip(request.offset).Take(request.limit));
            }
        }

        internal static LeaderboardEntries ReadPlayerScores(string accountId, ReadScoresForPlayers request)
        {
            lock (Sync)
            {
                GetAccount(accountId);
                return Entries(Board(request.leaderboardId, request.version).Where(e => request.accountIds.Contains(e.accountId)));
            }
        }

        // The entries within range ranks of the account's own.
        internal static LeaderboardEntries ReadScoresByRange(string accountId, ReadScoresByRange request)
        {
            lock (Sync)
            {
                GetAccount(accountId);
                List<LeaderboardEntry> board = Board(request.leaderboardId, request.version);
                LeaderboardEntry own = board.FirstOrDefault(e => e.accountId == request.accountId);
                if (own == null)
                {
                    throw new PlatformException(HttpStatusCode.NotFound, $"'{request.accountId}' has no score on leaderboard '{request.leaderboardId}'");
                }
                return Entries(board.Where(e => Math.Abs(e.rank - own.rank) <= request.range));
            }
        }

        private static List<LeaderboardEntry> Board(string leaderboardId, string version)
        {
            if (!state.leaderboards.TryGetValue(leaderboardId + "/" + version, out List<LeaderboardEntry> board))
            {
                throw new PlatformException(HttpStatusCode.NotFound, $"no leaderboard '{leaderboardId}' version '{version}'");
            }
            return board;
        }

        private static LeaderboardEntries Entries(IEnumerable<LeaderboardEntry> entries)
        {
            return new LeaderboardEntries
            {
                entries = entries.Select(e => new LeaderboardEntry { accountId = e.accountId, tier = e.tier, score = e.score, rank = e.rank }).ToList()
            };
        }
    }

    // A request the platform refuses, with the HTTP status it answers.
    internal sealed class PlatformException : Exception
    {
        public readonly HttpStatusCode Status;

        public PlatformException(HttpStatusCode status, string message) : base(message)
        {
            Status = status;
        }
    }
}
