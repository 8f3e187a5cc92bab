/*
 * Gives current UTC time from the client's server-synchronised clock once the client has one, and
 * from the local clock otherwise.
 */
using System;
using ClientNetworking;
using Newtonsoft.Json;
using SharedLogicUtils;
using TimeProvider.source;

namespace RainierClientSDK.source.TimeProviderImplementation
{
    public class ClientTimeProvider : ITimeProvider
    {
        private readonly IClient _client;
        
        public ClientTimeProvider(IClient client)
        {
            _client = client;
        }
        
        public DateTime UtcNowServerTime => HasSyncedWithServer ? _client.CurrentServerTime.Value : DateTime.UtcNow;

        /// <summary>
        /// Adds the client's TimeTravelOffset to server time; before sync the offset is ignored and
        /// plain local UTC is returned.
        /// </summary>
        public DateTime UtcNowTimeTraveled => HasSyncedWithServer ? _client.CurrentServerTime.Value + _client.TimeTravelOffset : DateTime.UtcNow;

        /// <summary>
        /// Also false when the client itself is null.
        /// </summary>
        public bool HasSyncedWithServer => _client?.CurrentServerTime != null;

        public override string ToString() => JsonConvert.SerializeObject(this);
    }
    
    /// <summary>
    /// Always reports DateTime.MaxValue and claims to be synced.
    /// </summary>
    public class MaxDateTimeTimeProvider : ITimeProvider
    {
        public DateTime UtcNowServerTime => DateTime.MaxValue;

        public DateTime UtcNowTimeTraveled => DateTime.MaxValue;

        public bool HasSyncedWithServer => true;
    }
}
