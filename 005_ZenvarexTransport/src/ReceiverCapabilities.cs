/*
 * Describes what a receiver accepts and decides per track whether, and in what format, it can be
 * delivered. Resolve runs availability, kind, size-limit and mapping-size checks in order. It may
 * swap the video format for a converted one, then hands the delivery to EvaluateDelivery. That
 * method checks pixel-format membership, Requirements and the optional EvaluateTrack callback.
 * Snapshot copies the mutable parts so a stored copy ignores later changes to the caller's array.
 */
using System;
using System.Linq;

namespace Zenvarex.Transport;

public sealed partial record ReceiverCapabilities
{
    /// <summary>CPU-addressable raster formats. Empty or null means no library-raster delivery.</summary>
    public uint[]? PixelFormats { get; init; } = [1u];

    public bool AllowVideoConversion { get; init; } = true;

    /// <summary>Optional predicate for a private converter or higher precision pipeline.</summary>
    public Func<VideoFormat, bool>? CanConvertVideo { get; init; }
    public bool Video { get; init; } = true;
    public bool Audio { get; init; } = true;
    public long MaxMappingBytes { get; init; } = 512 * 1024 * 1024;
    public int MaxWidth { get; init; } = 8192;
    public int MaxHeight { get; init; } = 8192;
    public int MaxChannels { get; init; } = 64;

    /// <summary>Optional policy for a specific published track, including audio layout and color interpretation.</summary>
    public Func<TrackDescriptor, CompatibilityResult>? EvaluateTrack { get; init; }

    /// <summary>Optional high-level policy for precision, channels, alpha and color-space rules.</summary>
    public VideoRequirements? Requirements { get; init; }

    public CompatibilityResult Evaluate(
        SourceDescriptor source,
        TrackDescriptor track)
        => Resolve(source, track, out _);

    /// <summary>
    /// The with-expression copies the record shallowly, so the array is cloned and Requirements
    /// snapshotted by hand, while delegates stay shared.
    /// </summary>
    internal ReceiverCapabilities Snapshot()
        => this with
        {
            PixelFormats = PixelFormats is null ? null : (uint[])PixelFormats.Clone(),
            Requirements = Requirements?.Snapshot()
        };

    /// <summary>
    /// Applies what the receiver takes (kinds, sizes, channels, mapping bytes) and picks the delivery:
    /// the published track when its pixel format is accepted, else, where conversion is allowed,
    /// the first accepted pixel format the library converts it to.
    /// </summary>
    internal CompatibilityResult Resolve(SourceDescriptor source, TrackDescriptor track, out TrackDescriptor delivery)
    {
        delivery = track;
        if (!source.IsAvailable || source.State is SourceState.Stopped or SourceState.Faulted
            || track.State is SourceState.Stopped or SourceState.Faulted)
        {
            return new(CompatibilityStatus.Unavailable, "Source or track is not available.");
        }

        if (track.Kind == TrackKind.Video ? !Video : !Audio)
        {
            return new(CompatibilityStatus.Incompatible, "Receiver does not take this kind of track.");
        }

        if (track.Kind == TrackKind.Video ? track.Video!.Width > MaxWidth || track.Video.Height > MaxHeight
            : track.Audio!.Channels > MaxChannels)
        {
            return new(CompatibilityStatus.Incompatible, "Track exceeds the receiver's size or channel limit.");
        }

        // This is measured on the published track, before any conversion is chosen.
        if (TrackBuffer.SizeOf(track) > MaxMappingBytes)
        {
            return new(CompatibilityStatus.Incompatible, "Track buffer exceeds the receiver's mapping limit.");
        }

        VideoConversionCost? cost = null;
        // Conversion is tried only for video when it is allowed and the accepted list is non-empty
        // but lacks the published format. Formats are tried in list order and the first one
        // TryGetFormat accepts wins. With [1, 3], format 3 is used only if 1 fails.
        if (track.Kind == TrackKind.Video && AllowVideoConversion && PixelFormats is { Length: > 0 }
            && !PixelFormats.Contains(track.Video!.PixelFormat))
        {
            foreach (var pixelFormat in PixelFormats)
            {
                if (VideoFormatConverter.TryGetFormat(track.Video, pixelFormat, out var converted))
                {
                    delivery = track with { Video = converted };
                    // Single throws unless exactly one cost option targets the converted format.
                    cost = VideoConversionCosts.GetOptions(track.Video).Single(option => option.Destination == converted);
                    break;
                }
            }
        }

        var result = EvaluateDelivery(delivery);
        // A conversion is reported only when the delivery check returns Compatible. Any other
        // status passes through unchanged, while delivery still holds the converted track.
        return cost is null || result.Status != CompatibilityStatus.Compatible
            ? result
            : new(CompatibilityStatus.CompatibleWithConversion, "Converted to an accepted pixel format.") { ZenvarexConversionCost = cost };
    }

    private CompatibilityResult EvaluateDelivery(TrackDescriptor track)
    {
        // A null or empty list rejects every video track, and audio tracks skip both video checks.
        if (track.Kind == TrackKind.Video
            && (PixelFormats is null || !PixelFormats.Contains(track.Video.PixelFormat)))
        {
            return new(CompatibilityStatus.Incompatible, "Receiver does not support this video pixel format.");
        }

        if (track.Kind == TrackKind.Video
            && Requirements?.Accepts(track.Video) == false)
        {
            return new(
                CompatibilityStatus.Incompatible,
                "Video precision, chroma, alpha or color requirements are not met.");
        }

        // The callback receives a snapshot of the track. When it is absent or returns null, the
        // track counts as directly compatible.
        return EvaluateTrack?.Invoke(track.Snapshot())
            ?? new CompatibilityResult(
                CompatibilityStatus.Compatible,
                "Supported directly; color interpretation is described by the source.");
    }
}
