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

    public class JoinGameRequest
    {
        public string ticket;
        public SignedMatchContext context;

        public JoinGameRequest(string ticket, SignedMatchContext context)
        {
            this.ticket = ticket;
            this.context = context;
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
