/*
 * Timer that can be started for a number of remaining seconds with a callback, and cancelled.
 */
using System;
using System.Threading.Tasks;

namespace RainierClientSDK {
    public interface IRestartableTimer {
        public Task StartTimer(float operationRemainingTimeSeconds, Action callback);
        public void CancelTimer();
    }
}
