/*
 * A start call returns a handle holding a running stopwatch, and an end call reads its elapsed
 * milliseconds.
 */
using System;
using System.Diagnostics;

namespace Solverex.Base.Types
{
    public sealed class ClockMeasure
    {
        internal Stopwatch Stopwatch { get; }

        internal ClockMeasure()
        {
            Stopwatch = Stopwatch.StartNew();
        }
    }

    public static class TimeMeasureUtility
    {
        public static ClockMeasure MeasureTimeStart()
        {
            return new ClockMeasure();
        }

        public static double MeasureTimeEnd(ClockMeasure previous)
        {
            if (previous is null)
                throw new ArgumentNullException(nameof(previous));

            // The stopwatch is never stopped, so a later call on the same handle returns a larger,
            // cumulative value.
            return previous.Stopwatch.Elapsed.TotalMilliseconds;
        }
    }
}
