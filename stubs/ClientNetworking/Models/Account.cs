// Stand-in for the platform client library (ClientNetworking): sign-in results.
namespace ClientNetworking.Models.Account
{
    public class TokenResponse
    {
    }

    public class StudioJwt
    {
    }
}
