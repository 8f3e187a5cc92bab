using System;
using System.Threading;
using System.Threading.Tasks;
using RainierClientSDK.source.Utils;

namespace RainierClientSDK
{
    public class RestartableTimer : IRestartableTimer
    {
        private readonly IAsyncDelayer _asyncDelayer;
        
        private Task _timer;
        private CancellationTokenSource _tokenSource;

        public RestartableTimer() : this(new AsyncDelayer()) {}

        internal RestartableTimer(IAsyncDelayer asyncDelayer)
        {
            _asyncDelayer = asyncDelayer;
        }

        /// <summary>
        /// Starts the timer and calls the callback on timer expiration
        /// if the timer hasn't been canceled
        /// </summary>
        /// <param name="operationRemainingTimeSeconds"></param>
        /// <param name="callback"></param>
        /// <returns>The task that is going to be completed after the callback has been called</returns>
        public Task StartTimer(float operationRemainingTimeSeconds, Action callback)
        {
            // Cancels any pending run first, so a timer from an earlier start cannot fire
            // alongside this one.
            CancelTimer();
            _tokenSource = new CancellationTokenSource();
            // Captured locally so the closure and the disposal use this run's source, not the one
            // a later StartTimer installs.
            var localTokenSource = _tokenSource;
            // The continuation disposes the source whether the run completed, faulted or was
            // canceled. Unwrap hands callers the inner task, so they see its outcome.
            _timer = Task.Run(async () =>
                {
                    // Because the callback sits in finally, it also runs when Delay throws for a
                    // reason other than cancellation.
                    try
                    {
                        // Seconds become whole milliseconds by truncation: 1.5 gives 1500, and
                        // 0.0005 gives 0.
                        await _asyncDelayer.Delay((int)(operationRemainingTimeSeconds * 1000), localTokenSource.Token);
                    }
                    finally
                    {
                        localTokenSource.Token.ThrowIfCancellationRequested();   // If canceled, throw before the callback runs
                        callback();                       // call the callback
                    }
                },
                localTokenSource.Token)
            .ContinueWith(timer => { localTokenSource.Dispose(); return timer; }, TaskContinuationOptions.ExecuteSynchronously).Unwrap();
            return _timer;
        }

        // Calling this on a restarted timer it will do nothing
        // This is why we do not reset _timer here
        public void CancelTimer()
        {
            if (_timer?.IsCompleted == false)
            {
                _tokenSource?.Cancel();
            }
        }
    }
}
