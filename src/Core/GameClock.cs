using System;

namespace Torvono.Core
{
    // The single clock seam for the day-cycle subsystem. Every day-cycle read
    // goes through GameClock.Now rather than DateTime directly, so a test
    // can swap the delegate and walk the cycle without waiting real wall-clock
    // hours. Default is UTC wall-clock.
    public static class GameClock
    {
        /// <summary>
        /// A test can assign a new delegate; it stays until reassigned, so tests should put back
        /// the default afterwards.
        /// </summary>
        public static Func<DateTime> Now = () => DateTime.UtcNow;
    }
}
