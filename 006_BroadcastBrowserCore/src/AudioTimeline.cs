using System;

namespace BroadcastBrowser.Core;

/// <summary>Maps video PTS onto the exact audio timeline used by file playback.</summary>
public static class AudioTimeline
{
    /// <summary>
    /// Int128 keeps videoTime × 48,000 from overflowing; for example, time 90,000 at scale 90,000
    /// gives sample 48,000. A zero timeScale throws.
    /// </summary>
    public static long SampleAt(long videoTime, long timeScale) =>
        checked((long)checked(checked((Int128)videoTime * AudioStore.SampleRate) / timeScale));
}
