/*
 * Describes a published source with its tracks and upstream source ids; Snapshot returns a copy
 * that shares no arrays with this one, each track copied through its own Snapshot.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace Zenvarex.Transport;

public sealed record SourceDescriptor
{
    public Guid SourceId { get; init; }
    public Guid InstanceId { get; init; }
    public string? Name { get; init; }
    public string? ApplicationId { get; init; }
    public string? ApplicationName { get; init; }
    public long Revision { get; init; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SourceState State { get; init; }
    public TrackDescriptor[] Tracks { get; init; } = [];
    public Guid[] UpstreamSourceIds { get; init; } = [];
    public string? ControlEndpoint { get; init; }
    public int ProcessId { get; init; }
    public long ProcessCreationTimeUtc { get; init; }
    public long HeartbeatQpc { get; init; }
    public bool IsAvailable { get; init; } = true;

    /// <summary>
    /// A bare with expression would copy only the array references, so a change to either copy's
    /// arrays would show in both.
    /// </summary>
    internal SourceDescriptor Snapshot() => this with
    {
        Tracks = [.. Tracks.Select(track => track.Snapshot())],
        UpstreamSourceIds = (Guid[])UpstreamSourceIds.Clone()
    };
}
