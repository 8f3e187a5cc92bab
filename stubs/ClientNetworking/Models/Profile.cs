// Stand-in for the platform client library (ClientNetworking): profile data models.
using System.Collections.Generic;

namespace ClientNetworking.Models.Profile
{
    public class ProfileDataGetResponse
    {
        public List<ProfileKeyValue> profile;
    }

    public class ProfileKeyValue
    {
        public string key;
        // JSON text
        public string data;
    }
}
