using System.Collections.Generic;

namespace MockPlatformSDK
{
    // The players matchmaking in one lobby of the mock platform.
    public class MockPlayerList
    {
        public List<MockPlayerListItem> players;
    }

    public class MockPlayerListItem
    {
        public string accountId;
    }
}
