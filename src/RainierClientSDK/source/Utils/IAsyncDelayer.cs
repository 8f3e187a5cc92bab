/*
 * Abstracts an awaitable, cancellable wait of a given number of milliseconds.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RainierClientSDK.source.Utils
{
    public interface IAsyncDelayer
    {
        Task Delay(int millisecondsDelay, CancellationToken cancellationToken);
    }
}
