namespace Connections
{
    using System;

    /// <summary>
    /// A monotonic clock in milliseconds, unaffected by changes of the wall clock.
    /// </summary>
    internal static class TickClock
    {
        public static long GetMilliseconds()
        {
            return Environment.TickCount64;
        }

        /// <summary>
        /// The same milliseconds; the thresholds that callers compare it with are milliseconds.
        /// </summary>
        public static long GetTicks()
        {
            return Environment.TickCount64;
        }
    }
}
