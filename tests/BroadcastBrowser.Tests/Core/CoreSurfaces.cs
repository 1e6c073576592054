using System.Runtime.InteropServices;
using BroadcastBrowser.Core;

namespace BroadcastBrowser.Tests;

/// <summary>A browser tab as Core expects one: its frames in a FrameStore, its sound in an AudioStore.</summary>
sealed class CoreTab : IBrowserSurface, IAudioBrowserSurface
{
    public FrameStore Frames { get; } = new();
    public AudioStore Audio { get; } = new();
    public Guid Id { get; } = Guid.NewGuid();
    public VideoFrame? AcquireFrame() => Frames.Acquire();
    public void Dispose() { Frames.Dispose(); Audio.Dispose(); }
}

/// <summary>A file player as Core expects one: frames by media time and a FileAudioBuffer.</summary>
sealed class CoreFileTab(FileAudioBuffer fileAudio) : IFilePlaybackSurface
{
    public TimedFrameStore Frames { get; } = new();
    public Guid Id { get; } = Guid.NewGuid();
    public FileAudioBuffer FileAudio => fileAudio;
    public VideoFrame? AcquireFrame() => Frames.Acquire(double.MaxValue);
    public VideoFrame? AcquireFrameAt(double mediaSeconds) => Frames.Acquire(mediaSeconds);
    public void Dispose() => Frames.Dispose();
}

static class CoreFrames
{
    /// <summary>A frame of BGRA pixels written as little-endian words 0xAARRGGBB.</summary>
    internal static VideoFrame Make(int width, int height, params uint[] pixels)
    {
        var frame = new VideoFrame(width, height);
        pixels.CopyTo(MemoryMarshal.Cast<byte, uint>(frame.Pixels.AsSpan(0, width * height * 4)));
        return frame;
    }

    /// <summary>An opaque frame whose pixels carry 1, 2, 3... in blue, row by row.</summary>
    internal static VideoFrame Numbered(int width, int height) =>
        Make(width, height, Enumerable.Range(1, width * height).Select(i => 0xFF000000 | (uint)i).ToArray());

    /// <summary>The blue bytes of a raster, rows split by '/'.</summary>
    internal static string Rows(byte[] raster, int width, int height, int stride) =>
        string.Join('/', Enumerable.Range(0, height).Select(y => string.Concat(Enumerable.Range(0, width).Select(x => raster[y * stride + x * 4]))));
}
