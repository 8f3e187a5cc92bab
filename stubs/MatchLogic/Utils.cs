// Stand-in for the card game's rules engine (MatchLogic): helpers (positions, energy strings, shuffling, services).
using System;
using System.Collections.Generic;

namespace MatchLogic
{
    public static class MatchUtils
    {
        public static bool IsHand(BoardPos pos) => pos == BoardPos.p1Hand || pos == BoardPos.p2Hand || pos == BoardPos.Hand;

        public static bool IsOutOfPlay(BoardPos pos)
        {
            return pos == BoardPos.p1Discard || pos == BoardPos.p2Discard || pos == BoardPos.Discard
                || pos == BoardPos.p1LostZone || pos == BoardPos.p2LostZone || pos == BoardPos.LostZone || pos == BoardPos.NotInGame;
        }

        // Puts into matchesOut the units of energyCost that totalEnergy does not cover (C = any energy).
        public static void EnergyValueContained(string totalEnergy, string energyCost, List<string> matchesOut)
        {
            var pool = new List<char>(totalEnergy ?? "");
            var colorless = 0;
            foreach (var unit in energyCost ?? "")
            {
                if (unit == (char)EnergyType.Colorless)
                {
                    colorless++;
                }
                else if (!pool.Remove(unit))
                {
                    matchesOut.Add(unit.ToString());
                }
            }
            for (var i = 0; i < colorless; i++)
            {
                if (pool.Count > 0)
                {
                    pool.RemoveAt(0);
                }
                else
                {
                    matchesOut.Add(((char)EnergyType.Colorless).ToString());
                }
            }
        }

        public static void ShuffleList<T>(List<T> list, SystemRandomNumberGenerator random, string reason = null)
        {
            for (var n = list.Count - 1; n > 0; n--)
            {
                var k = random.Next(n + 1);
                (list[n], list[k]) = (list[k], list[n]);
            }
            if (reason != null)
            {
                RainierServiceLogger.Log($"Shuffled {list.Count} items: {reason}", RainierServiceLogger.LogLevel.Trace);
            }
        }
    }

    public class SystemRandomNumberGenerator
    {
        private readonly Random random;

        public SystemRandomNumberGenerator(int seed)
        {
            random = new Random(seed);
        }

        public int Next(int maxExclusive) => random.Next(maxExclusive);
    }

    public class FixedSeedGenerator
    {
        private readonly int seed;

        public FixedSeedGenerator(int seed)
        {
            this.seed = seed;
        }

        public int GetRandomSeed() => seed;
    }
}

namespace MatchLogic.Utils
{
    public class ServiceLocator
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public static ServiceLocator Instance { get; } = new ServiceLocator();

        public void RegisterService<T>(T service)
        {
            lock (services)
            {
                services[typeof(T)] = service;
            }
        }

        public T GetService<T>()
        {
            lock (services)
            {
                return services.TryGetValue(typeof(T), out var service) ? (T)service : default(T);
            }
        }
    }
}
