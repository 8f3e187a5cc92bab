/*
 * Plain data holder for a user's install id, account id and player name.
 */
namespace RainierClientSDK
{
    public class UserData
    {
        public string installID;
        public string accountID;
        public string PlayerName;
    }
}
