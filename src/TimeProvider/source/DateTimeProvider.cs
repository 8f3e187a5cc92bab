using System;

namespace TimeProvider.source
{
    // The process-wide clock: the set implementation (e.g. the server-synced client clock) or the default one.
    public static class DateTimeProvider
    {
        private static readonly ITimeProvider DefaultImplementation = new DefaultTimeProvider();

        public static ITimeProvider Implementation { get; set; }

        public static double EnvironmentTimeOffsetSeconds { get; set; }

        public static DateTime UtcNowTimeTraveled => (Implementation ?? DefaultImplementation).UtcNowTimeTraveled;

        public static string LocalNowTimeForLogs => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
    }
}
