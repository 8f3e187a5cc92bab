/*
 * Holds one constant key string naming gift data.
 */
using Newtonsoft.Json;

namespace RainierClientSDK.source.Gift
{
public struct GiftKey{
    public const string KEY = "gifts";
}
}
