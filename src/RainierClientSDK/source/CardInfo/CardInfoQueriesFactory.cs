/*
 * Chooses the card info query implementation: a mock that never receives the service query when
 * useMock is true, otherwise a real one built on it.
 */
using RainierClientSDK.Query;

namespace RainierClientSDK.source.CardInfo
{
    public class CardInfoQueriesFactory
    {
        public static ICardInfoQueries Create(bool useMock, IServiceQuery serviceQuery)
        {
            if (useMock)
            {
                return new MockCardInfoQueries();
            }
            else
            {
                return new CardInfoQueries(serviceQuery);
            }
        }
    }
}
