namespace RainierClientSDK.source.ContentLoader.LoadResults
{
    // The raw content a data provider read, before a deserializer turns it into its type.
    public class LoadResult
    {
        public byte[] Bytes { get; }

        public LoadResult(byte[] bytes)
        {
            Bytes = bytes;
        }
    }
}
