using System;
using System.Diagnostics;

namespace Zenvarex.Transport;

/// <summary>Shared wall-clock basis. Stopwatch's frequency is invariant within a process.</summary>
public static class TransportClock
{
    public static long Frequency => Stopwatch.Frequency;
    public static long Timestamp => Stopwatch.GetTimestamp();
    /// <summary>
    /// Converts a Stopwatch tick count to time through double, so very large counts lose sub-tick
    /// precision.
    /// </summary>
    public static TimeSpan ToTimeSpan(long timestampQpc) => TimeSpan.FromSeconds((double)timestampQpc / Frequency);
}
