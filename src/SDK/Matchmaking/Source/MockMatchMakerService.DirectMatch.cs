using System;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.Utils;
using SignedAccountId = ClientNetworking.Models.SignedAccountId;

namespace RainierClientSDK.source.Matchmaking
{
    // The mock platform only pairs players of a lobby: it holds no direct match invitations
    // (pendingDirectMatchInvitations stays empty), so direct matches are answered like MockQuery answers.
    public partial class MockMatchMakerService
    {
        private static ErrorResponse DirectMatchNotSupported =>
            ErrorResponseUtils.GetErrorResponse(42009, "the mock server cannot handle direct matches. Please use a real server.");

        public void SendProposeDirectMatch(FriendDirectMatchContext friendDirectMatchContext, SignedAccountId targetAccountId)
        {
            onJoinError?.Invoke(DirectMatchNotSupported);
        }

        public bool AcceptDirectMatchInvitation(FriendDirectMatchContext friendDirectMatchContext, SignedAccountId targetAccountId, Action<ErrorResponse> onError)
        {
            onError?.Invoke(DirectMatchNotSupported);
            return false;
        }

        public void CancelDirectMatch(SignedAccountId targetAccountId)
        {
            onErrorMessage?.Invoke(DirectMatchNotSupported);
        }
    }
}
