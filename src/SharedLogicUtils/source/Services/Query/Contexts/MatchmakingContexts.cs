using System.Text;
using MatchLogic;
using Newtonsoft.Json;

namespace SharedLogicUtils.source.Services.Query.Contexts
{
    // The three matchmaking contexts travel as UTF-8 JSON. The platform hands the proposer's
    // FriendDirectMatchContext bytes to the invited player as the invitation's sharedContext, which is
    // read back both as a MatchSharedContext and as a FriendDirectMatchContext: keep the field names shared.
    public class MatchmakingContext
    {
        public GameplayType gameplayType;
        public GameMode gameMode;
        public string lobbyCode;
        public string deckID;
        public float matchTime;
        public bool useAutoSelect;
        public bool useMatchTimer;
        public bool useOperationTimer;

        public byte[] ToByteArray()
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    public class FriendDirectMatchContext
    {
        public GameplayType gameplayType;
        public GameMode gameMode;
        public string deckID;
        public string inviteGuid;
        public float matchTime;
        public bool useAutoSelect;
        public bool useMatchTimer;
        public bool useOperationTimer;

        public byte[] ToByteArray()
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));
        }
    }

    public class MatchSharedContext
    {
        public GameMode gameMode;
        public float matchTime;
        public bool useAutoSelect;
        public bool useMatchTimer;
        public bool useOperationTimer;

        public byte[] ToBytes()
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));
        }

        public static MatchSharedContext FromBytes(byte[] bytes)
        {
            return JsonConvert.DeserializeObject<MatchSharedContext>(Encoding.UTF8.GetString(bytes));
        }
    }
}
