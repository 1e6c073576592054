/*
 * Describes one media track and checks it. Validate requires nonempty GUIDs, a nonblank name of at
 * most 128 characters, defined enum values, a timing quality of "arrival" or "sourceMapped", and
 * exactly the one format that Kind names, whose own Validate then runs.
 */
using System;
using System.Text.Json.Serialization;

namespace Zenvarex.Transport;

public sealed record TrackDescriptor
{
    public Guid TrackId { get; init; }
    public string? Name { get; init; }
    public TrackKind Kind { get; init; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SourceState State { get; init; }
    public Guid ClockId { get; init; }
    public Guid ClockEpoch { get; init; }
    public string TimingQuality { get; init; } = "arrival";
    public VideoFormat? Video { get; init; }
    public AudioFormat? Audio { get; init; }

    /// <summary>
    /// Relies on the format that Kind names being set, as Validate requires; a missing one throws
    /// NullReferenceException.
    /// </summary>
    internal long PayloadBytes => Kind == TrackKind.Video ? Video!.PayloadBytes : Audio!.PayloadBytes;

    internal TrackDescriptor Snapshot()
    {
        // Only the audio ChannelLabels array is cloned; the Video reference is copied as is.
        var copy = this with
        {
            Audio = Audio is null ? null : Audio with { ChannelLabels = (string[])Audio.ChannelLabels.Clone() }
        };
        return copy;
    }

    internal void Validate()
    {
        if (TrackId == Guid.Empty || ClockId == Guid.Empty || ClockEpoch == Guid.Empty || string.IsNullOrWhiteSpace(Name)
            || Name.Length > 128 || !Enum.IsDefined(Kind) || !Enum.IsDefined(State) ||
            TimingQuality is not ("arrival" or "sourceMapped"))
            throw new ArgumentException("Invalid track identity or timing descriptor.");
        if (Kind == TrackKind.Video && Video is not null && Audio is null) Video.Validate();
        else if (Kind == TrackKind.Audio && Audio is not null && Video is null) Audio.Validate();
        else throw new ArgumentException("A track must contain exactly one matching media format.");
    }
}
