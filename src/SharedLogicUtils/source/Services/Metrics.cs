using System;

namespace SharedLogicUtils.source.Services
{
    public static class Metrics
    {
        // (metric name, info); ClientHandler points it at the platform client's metric counter. Does nothing until then.
        public static Action<string, string> Increment = (name, info) => { };
    }
}
