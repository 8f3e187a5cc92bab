namespace RainierClientSDK.source.ContentLoader.Deserializers
{
    // The untyped handle under which deserializers of any type are registered.
    public interface IDeserializerAdapter
    {
    }
}
