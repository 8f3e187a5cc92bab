using System.Text;
using MatchLogic;
using Newtonsoft.Json;

namespace SharedLogicUtils.source.Services.Query.Contexts
{
    // The match settings both players share; the matchmaking contexts below extend them. All travel as UTF-8 JSON:
    // the platform hands the proposer's FriendDirectMatchContext bytes to the invited player as the invitation's
    // sharedContext, which is read back as a MatchSharedContext.
    public class MatchSharedContext
    {
        public GameMode gameMode;
        public float matchTime;
        public bool useAutoSelect;
        public bool useMatchTimer;
        public bool useOperationTimer;

        public byte[] ToBytes()
        {
            return Encoding.UTF8.GetBytes(ToString());
        }

        // the matchmaking callers' name for ToBytes
        public byte[] ToByteArray()
        {
            return ToBytes();
        }

        public static MatchSharedContext FromBytes(byte[] bytes)
        {
            return JsonConvert.DeserializeObject<MatchSharedContext>(Encoding.UTF8.GetString(bytes));
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    public class MatchmakingContext : MatchSharedContext
    {
        public GameplayType gameplayType;
        public string lobbyCode;
        public string deckID;
    }

    public class FriendDirectMatchContext : MatchSharedContext
    {
        public GameplayType gameplayType;
        public string deckID;
        public string inviteGuid;
    }
}
