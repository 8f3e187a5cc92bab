// Stand-in for the platform client library (ClientNetworking): game server messages and service info.
using ClientNetworking.Models.Matchmaking;

namespace ClientNetworking.Models.GameServer
{
    public class GameMessage
    {
        public string gameId;
        public byte[] message;
        public string metadata;
    }

    public class PlayerMessage
    {
        public string gameId;
        public byte[] message;
    }

    // The in-process platform checks no signed match context.
    public class JoinGameRequest
    {
        public string ticket;

        public JoinGameRequest(string ticket, SignedMatchContext context)
        {
            this.ticket = ticket;
        }
    }

    public class JoinGameResponse
    {
        public string gameId;
    }

    public class ServiceInfoResponse
    {
        // seconds
        public int timeTravelOffset;
    }
}
