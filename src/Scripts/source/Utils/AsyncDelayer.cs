/*
 * Forwards both delay overloads directly to Task.Delay, with or without a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RainierClientSDK.source.Utils
{
    public class AsyncDelayer : IAsyncDelayer
    {
        public Task Delay(int millisecondsDelay) { return Task.Delay(millisecondsDelay); }

        public Task Delay(int millisecondsDelay, CancellationToken cancellationToken) { return Task.Delay(millisecondsDelay, cancellationToken); }
    }
}
