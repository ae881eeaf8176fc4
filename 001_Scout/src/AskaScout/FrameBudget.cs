/*
 * Converts a 25 ms budget into Stopwatch ticks (250,000 at 10,000,000 ticks a second), so callers
 * take a deadline and poll it.
 */
using System.Diagnostics;

namespace AskaScout;

/// <summary>A 25 ms slice of wall time, for spreading work over frames without stutter.</summary>
internal static class FrameBudget
{
    internal static readonly long Ticks = (long)(25.0 * Stopwatch.Frequency / 1000.0);

    internal static long Deadline()
    {
        return Stopwatch.GetTimestamp() + Ticks;
    }

    internal static bool Passed(long deadline)
    {
        return Stopwatch.GetTimestamp() >= deadline;
    }
}
