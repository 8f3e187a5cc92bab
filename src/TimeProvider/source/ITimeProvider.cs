/*
 * The contract for a clock that returns the current UTC time, shifted by any time travel.
 */
using System;

namespace TimeProvider.source
{
    public interface ITimeProvider
    {
        DateTime UtcNowTimeTraveled { get; }
    }
}
