namespace MockPlatformSDK
{
    using SharedSDKUtils;

    public interface IMatchService
    {
        void SendEnterMatchmaking(string gameType);
        void SendRequestMatch(string gameType, string opponentID);
        void SendAcceptRequest(string gameType, string opponentID);
        void GetPlayerList(string gameType);
        void SetPlayerName(string playerName);
        void SendGameMessage(ServerMessage message);
    }
}
