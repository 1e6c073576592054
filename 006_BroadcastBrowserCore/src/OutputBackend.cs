/*
 * Describes output devices with their video modes and keying abilities, and the settings an output
 * starts with. A provider lists devices and creates an output for one of them. Start receives the
 * settings and two callbacks, which the output calls to pull frames and read the current scale
 * mode, while Statistics reports counts and errors. The settings work out the effective keying and
 * whether a change needs a transport restart.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BroadcastBrowser.Core;

public enum KeyingMode
{
    Off,
    Internal,
    External,
    AlphaLuma
}

public enum ScaleMode
{
    Fit,
    Fill,
    Stretch,
    Native
}

public sealed record OutputDevice(
    string Id,
    string Name,
    string ProviderId,
    IReadOnlyList<VideoMode> Modes,
    bool SupportsExternalKey = false,
    bool SupportsInternalKey = false,
    IReadOnlyList<string>? KeyingModeIds = null)
{
    public bool SupportsKeying(KeyingMode keying, string modeId)
    {
        // Off and AlphaLuma need no key support from the device, so they pass for any device and
        // mode.
        if (keying is KeyingMode.Off or KeyingMode.AlphaLuma)
            return true;
        bool supportsMode = keying switch
        {
            KeyingMode.Internal => SupportsInternalKey,
            KeyingMode.External => SupportsExternalKey,
            _ => false
        };
        // A null KeyingModeIds means the key capability holds for every mode; otherwise the mode
        // id must be listed, so a list holding only "a" gives false for "b".
        return supportsMode && (KeyingModeIds is null || KeyingModeIds.Contains(modeId));
    }

    public override string ToString() => Name;
}

public enum AlphaMode
{
    Premultiplied,
    Straight,
    Opaque
}

public enum ResampleFilter
{
    CpuNearestNeighbor,
    NearestNeighbor,
    Linear,
    Cubic,
    MultiSampleLinear,
    HighQualityCubic
}

public sealed record OutputSettings(
    VideoMode Mode,
    bool ExternalKey,
    AlphaMode Alpha,
    KeyingMode? Keying = null,
    int AlphaLumaThreshold = 16,
    ResampleFilter Filter = ResampleFilter.CpuNearestNeighbor)
{
    public Func<OutputSettings>? CurrentProcessingSettings { get; init; }
    /// <summary>
    /// An explicit Keying wins; without it the ExternalKey flag maps to External or Off, so null
    /// Keying with ExternalKey true yields External.
    /// </summary>
    public KeyingMode EffectiveKeying => Keying ?? (ExternalKey ? KeyingMode.External : KeyingMode.Off);
    public bool UsesHardwareKeying => EffectiveKeying is KeyingMode.Internal or KeyingMode.External;

    /// <summary>
    /// Any mode change forces a restart, and so does a keying change with hardware keying on either
    /// side: Off to AlphaLuma needs none, Off to Internal does.
    /// </summary>
    public bool RequiresTransportRestart(OutputSettings previous) =>
        Mode != previous.Mode ||
        (EffectiveKeying != previous.EffectiveKeying && (UsesHardwareKeying || previous.UsesHardwareKeying));
}


public sealed record OutputStatistics(long Frames, long LateFrames, long DroppedFrames, string? Error, string? InputStatus = null, string? AudioStatus = null);

public interface IVideoOutputStopNotification
{
    bool IsStopped { get; }
    event EventHandler? Stopped;
}

public interface IFrameProcessor
{
    void Render(VideoFrame source, byte[] destination, int width, int height, int stride, ScaleMode scale, AlphaMode alpha);
}

public interface IVideoOutputProvider
{
    string Id { get; }
    IReadOnlyList<OutputDevice> EnumerateDevices();
    IVideoOutput Create(OutputDevice device);
}

public interface IVideoOutput : IDisposable
{
    OutputStatistics Statistics { get; }
    void Start(OutputSettings settings, Func<VideoFrame?> acquireFrame, Func<ScaleMode> scaleMode);
    void Stop();
}
