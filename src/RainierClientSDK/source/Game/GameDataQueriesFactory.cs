/*
 * Chooses the game data query implementation: a mock that never receives the service query when
 * useMock is true, otherwise a real one built on it.
 */
using RainierClientSDK.Query;

namespace RainierClientSDK.source.Game
{
    public class GameDataQueriesFactory
    {
        public static IGameDataQueries Create(bool useMock, IServiceQuery serviceQuery)
        {
            if (useMock)
            {
                return new MockGameDataQueries();
            }
            else
            {
                return new GameQueries(serviceQuery);
            }
        }
    }
}
