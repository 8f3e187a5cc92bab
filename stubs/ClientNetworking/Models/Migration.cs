// Stand-in for the platform client library (ClientNetworking): account migration results.
namespace ClientNetworking.Models.Migration
{
    public class TCGOMigrationStatusResponse
    {
    }

    public class TCGOMigrationResponse
    {
    }
}
