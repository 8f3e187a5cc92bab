namespace MockPlatformSDK
{
    // Sent to a player in matchmaking when another player of the lobby asks to play them.
    public class MockMatchProposal
    {
        public string gameType;
        public MockPlayerListItem requestingPlayer;
    }
}
