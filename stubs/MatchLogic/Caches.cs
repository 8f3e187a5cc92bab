// Stand-in for the card game's rules engine (MatchLogic): the card and game data caches, their adapters and the card data reloader.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MatchLogic
{
    public static class CardCache
    {
        private static readonly Dictionary<string, CardSource> cards = new Dictionary<string, CardSource>();
        private static bool initialized;

        // When the cached card data was last filled (UTC, ISO 8601); empty while nothing is cached.
        public static string buildDate = "";

        internal static Dictionary<string, CardSource> Snapshot()
        {
            lock (cards)
            {
                return new Dictionary<string, CardSource>(cards);
            }
        }

        public static void Add(List<CardSource> cardSources)
        {
            lock (cards)
            {
                foreach (var card in cardSources)
                {
                    cards[card.cardSourceID] = card;
                }
                initialized = true;
                buildDate = DateTime.UtcNow.ToString("o");
            }
        }

        public static void Clear()
        {
            lock (cards)
            {
                cards.Clear();
                initialized = false;
                buildDate = "";
            }
        }

        public static CardSource Get(string cardId)
        {
            lock (cards)
            {
                return cardId != null && cards.TryGetValue(cardId, out var card) ? card : null;
            }
        }

        public static int GetCacheSize()
        {
            lock (cards)
            {
                return cards.Count;
            }
        }

        public static bool IsInitialized() => initialized;
    }

    public interface ICardCache
    {
        IReadOnlyDictionary<string, CardSource> CachedCards { get; }
        void CacheCards(IEnumerable<CardSource> cardSources);
        void Clear();
        bool IsInitialized();
    }

    public class CardCacheAdapter : ICardCache
    {
        public IReadOnlyDictionary<string, CardSource> CachedCards => CardCache.Snapshot();

        public void CacheCards(IEnumerable<CardSource> cardSources) => CardCache.Add(cardSources.ToList());

        public void Clear() => CardCache.Clear();

        public bool IsInitialized() => CardCache.IsInitialized();
    }

    public static class GameDataCache
    {
        private static readonly List<GameRule> rules = new List<GameRule>();
        private static readonly List<MatchAction> actions = new List<MatchAction>();
        private static bool initialized;

        // When the cached game data was last filled (UTC, ISO 8601); empty while nothing is cached.
        public static string buildDate = "";

        public static void AddCachedObjects(GameDataCacheMessage message)
        {
            lock (rules)
            {
                rules.AddRange(message.gameRules ?? new List<GameRule>());
                actions.AddRange(message.gameActions ?? new List<MatchAction>());
                initialized = true;
                buildDate = DateTime.UtcNow.ToString("o");
            }
        }

        public static void Clear()
        {
            lock (rules)
            {
                rules.Clear();
                actions.Clear();
                initialized = false;
                buildDate = "";
            }
        }

        // local_pvp rules apply to every mode (LocalGameDataQueries adds them to each).
        public static bool HasRulesAndActionsForGameMode(GameMode gameMode)
        {
            lock (rules)
            {
                return rules.Exists(rule => rule.gameMode == gameMode || rule.gameMode == GameMode.local_pvp) && actions.Count > 0;
            }
        }

        public static bool IsInitialized() => initialized;

        internal static List<GameRule> GetRules(GameMode gameMode)
        {
            lock (rules)
            {
                return rules.Where(rule => rule.gameMode == gameMode || rule.gameMode == GameMode.local_pvp).ToList();
            }
        }

        internal static List<MatchAction> GetActions()
        {
            lock (rules)
            {
                return new List<MatchAction>(actions);
            }
        }

        // The value of the last cached rule of that name, else the fallback.
        internal static int GetRuleValue(string ruleName, int fallback)
        {
            lock (rules)
            {
                return rules.LastOrDefault(rule => rule.ruleName == ruleName)?.value ?? fallback;
            }
        }
    }

    public interface IGameDataCache
    {
        void AddCachedObjects(GameDataCacheMessage message);
        void Clear();
        bool IsInitialized();
    }

    public class LegacyGameDataCache : IGameDataCache
    {
        public void AddCachedObjects(GameDataCacheMessage message) => GameDataCache.AddCachedObjects(message);

        public void Clear() => GameDataCache.Clear();

        public bool IsInitialized() => GameDataCache.IsInitialized();
    }

    public class ReloadCardDataContext
    {
        public List<CardSource> UpdatedCardSources = new List<CardSource>();
    }
}

namespace MatchLogic.source.MatchLogic.Utils
{
    using global::MatchLogic;

    // Reloads card data during a match: refreshes the cache, then every card entity whose card changed.
    public abstract class CardDataReloaderBase<T> where T : ICardEntityProvider
    {
        public void UpdateCardData(IEnumerable<MatchBoard> matchBoards)
        {
            var updatedCardSources = UpdateCachedCardSources();
            foreach (var board in matchBoards)
            {
                var toUpdate = GetCardEntitiesToUpdateForMatchBoard(board, updatedCardSources);
                foreach (var entry in toUpdate)
                {
                    UpdateCachedCardEntityState(board, entry.Key, entry.Value);
                }
                UpdateAndSaveNewBoardState(board, toUpdate.Values.Distinct());
            }
        }

        protected abstract IReadOnlyDictionary<string, CardSource> UpdateCachedCardSources();

        protected virtual void UpdateCachedCardEntityState(MatchBoard matchBoard, T cardEntityToUpdate, CardSource updatedCardSource)
        {
            if (cardEntityToUpdate.cardEntity != null)
            {
                cardEntityToUpdate.cardEntity.cardSource = updatedCardSource;
            }
        }

        protected abstract bool UpdateAndSaveNewBoardState(MatchBoard matchBoard, IEnumerable<CardSource> updatedCardSourcesForBoard);

        protected abstract IReadOnlyDictionary<T, CardSource> GetCardEntitiesToUpdateForMatchBoard(MatchBoard matchBoard,
            IReadOnlyDictionary<string, CardSource> updatedCardSources);
    }
}
