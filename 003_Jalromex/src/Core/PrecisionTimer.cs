/*
 * Records two Stopwatch timestamps and converts their difference into nanoseconds divided by a
 * caller-given count; Stop must follow Start.
 */
using sys = System.Diagnostics;

namespace Jalromex.Core
{
    /// <summary>
    /// High resolution timer for measuring elapsed time
    /// </summary>
    public class PrecisionTimer
    {
        private long start;
        private long stop;
        private static readonly decimal multiplier = 1000000000;
        

        public void Start()
        {
            start = sys.Stopwatch.GetTimestamp();
        }

        public void Stop()
        {
            stop = sys.Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Ticks × 1e9 / Frequency gives nanoseconds, which are then divided by iterations. Passing
        /// 1,000,000, as the profiler does, therefore yields milliseconds.
        /// </summary>
        public double Duration(int iterations)
        {
            return (stop - start) * (double)(double)multiplier / sys.Stopwatch.Frequency / iterations;
        }
    }
}
