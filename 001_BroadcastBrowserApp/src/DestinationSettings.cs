/*
 * Holds one output destination's stored settings as an immutable record. The computed keying
 * property is marked JsonIgnore, so only the constructor fields are written to and read from JSON.
 */
using System.Text.Json.Serialization;
using BroadcastBrowser.Core;

namespace BroadcastBrowser.App;

/// <summary>
/// When a caller omits them, the optional parameters default to premultiplied alpha, Fit scaling, a
/// luma threshold of 16 and nearest-neighbour CPU filtering.
/// </summary>
public sealed record DestinationSettings(
    string Name, string DeviceId, string ModeId, bool ExternalKey = false,
    AlphaMode Alpha = AlphaMode.Premultiplied, ScaleMode Scale = ScaleMode.Fit, string? ColorHex = null,
    KeyingMode? Keying = null, int AlphaLumaThreshold = 16,
    ResampleFilter Filter = ResampleFilter.CpuNearestNeighbor,
    string? AudioDeviceId = null,
    string? AudioDeviceName = null)
{
    /// <summary>Falls back to the ExternalKey flag when no keying mode is
    /// stored.</summary>
    [JsonIgnore]
    public KeyingMode EffectiveKeying => Keying ?? (ExternalKey ? KeyingMode.External : KeyingMode.Off);
}
