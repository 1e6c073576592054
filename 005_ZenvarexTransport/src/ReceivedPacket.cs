/*
 * A value-equality record carrying a packet's ids, sequence, timing, sample range and payload
 * bytes.
 */
using System;

namespace Zenvarex.Transport;

public sealed record ReceivedPacket(
    Guid TrackId,
    Guid GenerationId,
    ulong Sequence,
    long TimestampQpc,
    long DurationQpc,
    bool Discontinuity,
    ulong FirstSampleIndex,
    int FrameCount,
    byte[] Payload)
{
    /// <summary>
    /// Starts as default(VideoFormat) unless set by an initializer.
    /// </summary>
    public VideoFormat Video { get; init; } = default!;
}
