// Stand-in for the platform client library (ClientNetworking): the per-account data store item.
namespace ClientNetworking.Models.Client
{
    public class DataStoreItem
    {
        public string key;
        public byte[] data;
        public long version;

        public DataStoreItem(string key, byte[] data)
        {
            this.key = key;
            this.data = data;
        }
    }
}
