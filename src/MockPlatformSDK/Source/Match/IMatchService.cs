/*
 * Declares match operations on the mock platform: entering matchmaking, requesting or accepting
 * matches, listing players, naming and messaging. Every member returns void, so no outcome reaches
 * the caller.
 */
namespace MockPlatformSDK
{
    using SharedSDKUtils;

    public interface IMatchService
    {
        void SendEnterMatchmaking(SharedLogicUtils.source.Services.Query.Contexts.MatchmakingContext matchmakingContext);
        void SendRequestMatch(string gameType, string opponentID);
        void SendAcceptRequest(string gameType, string opponentID);
        void GetPlayerList(string gameType);
        void SetPlayerName(string playerName);
        void SendGameMessage(ServerMessage message);
    }
}
