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
        public SignedAccountId targetAccountId;
        public byte[] context;

        public ProposeDirectMatch(long txid, SignedAccountId targetAccountId, byte[] context)
        {
            this.targetAccountId = targetAccountId;
            this.context = context;
        }
    }

    // The in-process platform keeps the proposer's context only.
    public class AcceptDirectMatch
    {
        public DirectMatchInvitation invitation;

        public AcceptDirectMatch(long txid, DirectMatchInvitation invitation, byte[] context)
        {
            this.invitation = invitation;
        }
    }

    public class CancelDirectMatch
    {
        public SignedMatchContext signedMatchContext;

        public CancelDirectMatch(SignedAccountId targetAccountId, SignedMatchContext signedMatchContext)
        {
            this.signedMatchContext = signedMatchContext;
        }
    }

    public class DirectMatchInvitation
    {
        public string sourceAccountId;
        public string mmToken;
        // unix milliseconds
        public long issuedAt;
        public byte[] sharedContext;

        // The in-process platform keeps no client version, time offset or signature.
        public DirectMatchInvitation(string sourceAccountId, string mmToken, long issuedAt, string clientVersion, long timeOffsetSeconds, byte[] sharedContext, byte[] signature)
        {
            this.sourceAccountId = sourceAccountId;
            this.mmToken = mmToken;
            this.issuedAt = issuedAt;
            this.sharedContext = sharedContext;
        }
    }
}
