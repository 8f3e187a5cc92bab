/*
 * Configures the static ContentLoader for offline use: a local-file strategy first, then the
 * default-value strategy, plus deserializers for config documents, raw bytes, card data and game
 * data.
 */
using MatchLogic;
using Newtonsoft.Json;
using RainierClientSDK.source.ContentLoader.DataProviders;
using RainierClientSDK.source.ContentLoader.Deserializers;
using RainierClientSDK.source.ContentLoader.Strategies;
using SharedLogicUtils.Config.Models;
using SharedLogicUtils.source.Logging;

namespace RainierClientSDK.source.ContentLoader
{
    // Offline set-up: content comes from local files shipped with the SDK, else the caller's default.
    public class LocalContentLoaderConfigurationProfile : IContentLoaderConfigurationProfile
    {
        private readonly ILogger _logger;

        public LocalContentLoaderConfigurationProfile(ILogger logger)
        {
            _logger = logger;
        }

        public void RegisterContentLoaderRules()
        {
            // ContentLoader keeps these registrations in static state, so they apply to every
            // later Load call, and a later registration under the same key replaces the earlier
            // one.
            ContentLoader.RegisterLogger(_logger);
            ContentLoader.RegisterStrategy(new LocalContentLoaderStrategy(new LocalFileDataProvider()));
            ContentLoader.RegisterStrategy(new DefaultContentLoaderStrategy());
            ContentLoader.RegisterFallbackStrategy(new FallbackStrategyBuilder()
                .Then(ContentLoaderStrategy.Local)
                .Then(ContentLoaderStrategy.Default)
                .Build());
        }

        public void RegisterContentLoaderDeserializers()
        {
            // Config documents keep their date strings as written, like LocalConfigLoader reads them.
            ContentLoader.RegisterDeserializer(new JsonDeserializer<UploadDocument>(new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }));
            // Registered for byte[], which makes raw byte content loadable from local files.
            ContentLoader.RegisterDeserializer(new BytesDeserializer());
            // CardData and GameData use DeserializeResolver.settings. A type with no deserializer
            // gets no local context, so under this profile it goes straight to the Default
            // strategy.
            ContentLoader.RegisterDeserializer(new JsonDeserializer<CardData>(DeserializeResolver.settings));
            ContentLoader.RegisterDeserializer(new JsonDeserializer<GameData>(DeserializeResolver.settings));
        }
    }
}
