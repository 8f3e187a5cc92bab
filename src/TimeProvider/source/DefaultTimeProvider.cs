using System;

namespace TimeProvider.source
{
    // The machine clock moved by the environment's time-travel offset.
    public class DefaultTimeProvider : ITimeProvider
    {
        public DateTime UtcNowTimeTraveled => DateTime.UtcNow.AddSeconds(DateTimeProvider.EnvironmentTimeOffsetSeconds);
    }
}
