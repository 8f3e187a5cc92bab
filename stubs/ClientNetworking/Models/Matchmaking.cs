// Stand-in for the platform client library (ClientNetworking): matchmaking and direct match messages.
namespace ClientNetworking.Models.Matchmaking
{
    public class JoinGame
    {
        public string ticket;
        // the matchmaking transaction this game answers; 0 for a direct match
        public long txid;
        // set for a direct match
        public string mmToken;
    }

    public class MatchmakingCancelled
    {
        public long txid;
    }

    public class MatchmakingDenied
    {
        public int errorCode;
        public string message;
    }

    public class SignedMatchContext
    {
        public string mmToken;
    }

    public class CancellationToken
    {
        public string mmToken;
    }

    public class ProposeDirectMatch
    {
        public long txid;
        public SignedAccountId targetAccountId;
        public byte[] context;

        public ProposeDirectMatch(long txid, SignedAccountId targetAccountId, byte[] context)
        {
            this.txid = txid;
            this.targetAccountId = targetAccountId;
            this.context = context;
        }
    }

    public class AcceptDirectMatch
    {
        public long txid;
        public DirectMatchInvitation invitation;
        public byte[] context;

        public AcceptDirectMatch(long txid, DirectMatchInvitation invitation, byte[] context)
        {
            this.txid = txid;
            this.invitation = invitation;
            this.context = context;
        }
    }

    public class CancelDirectMatch
    {
        public SignedAccountId targetAccountId;
        public SignedMatchContext signedMatchContext;

        public CancelDirectMatch(SignedAccountId targetAccountId, SignedMatchContext signedMatchContext)
        {
            this.targetAccountId = targetAccountId;
            this.signedMatchContext = signedMatchContext;
        }
    }

    public class DirectMatchInvitation
    {
        public string sourceAccountId;
        public string mmToken;
        // unix milliseconds
        public long issuedAt;
        public string clientVersion;
        public long timeOffsetSeconds;
        public byte[] sharedContext;
        public byte[] signature;

        public DirectMatchInvitation(string sourceAccountId, string mmToken, long issuedAt, string clientVersion, long timeOffsetSeconds, byte[] sharedContext, byte[] signature)
        {
            this.sourceAccountId = sourceAccountId;
            this.mmToken = mmToken;
            this.issuedAt = issuedAt;
            this.clientVersion = clientVersion;
            this.timeOffsetSeconds = timeOffsetSeconds;
            this.sharedContext = sharedContext;
            this.signature = signature;
        }
    }
}
