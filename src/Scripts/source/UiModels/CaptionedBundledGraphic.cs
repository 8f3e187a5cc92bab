using System;
using Newtonsoft.Json;

namespace RainierClientSDK.source.UiModels
{
    [JsonObject]
    [Serializable] // Needed for game specific data
    public class CaptionedBundledGraphic
    {
        [JsonProperty] public string GraphicBundleName;//this will map to an asset bundle that we pull from the cdn
        /// <summary>
        /// Each page pairs a localized caption with a prefab loaded from the bundle named in
        /// GraphicBundleName.
        /// </summary>
        [JsonProperty] public CaptionedGraphic[] Pages;

        [JsonObject]
        [Serializable] // Needed for game specific data
        public class CaptionedGraphic
        {
            [JsonProperty] public string LocId; // This is the localization id for the caption
            [JsonProperty] public string GraphicAssetName;//this will map to a prefab in the asset bundle so we know what to instantiate
        }
    }
}
