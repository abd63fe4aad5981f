// Stand-in for the SDK base (NormeTra.UaBase): small helpers (a monotonic millisecond clock, identifier counters).
using System.Diagnostics;
using System.Threading;

namespace NormeTra.UaBase
{
    public static class Utils
    {
        /// <summary>
        /// Milliseconds of a monotonic clock (not affected by changes of the system time).
        /// </summary>
        public static long GetTickCount()
        {
            return Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        }

        /// <summary>
        /// Increments the identifier atomically; an identifier never becomes 0 as a 32-bit
        /// value (it wraps to 1).
        /// </summary>
        public static uint IncrementIdentifier(ref long identifier)
        {
            while (true)
            {
                long current = Interlocked.Read(ref identifier);
                long next = ((current + 1) & 0xFFFFFFFF) == 0 ? 1 : current + 1;

                if (Interlocked.CompareExchange(ref identifier, next, current) == current)
                {
                    return (uint)next;
                }
            }
        }
    }
}
