/*
 * Declares the contracts for browser surfaces that hand out video frames on demand, optionally
 * with audio, timed frames for file playback, and a settable audio reader for outputs.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace BroadcastBrowser.Core;

public interface IBrowserSurface : IDisposable
{
    Guid Id { get; }
    VideoFrame? AcquireFrame();
}

public interface IAudioBrowserSurface
{
    AudioStore Audio { get; }
}

public interface IFilePlaybackSurface : IBrowserSurface
{
    FileAudioBuffer FileAudio { get; }
    VideoFrame? AcquireFrameAt(double mediaSeconds);
}

public interface IEmbeddedAudioOutput
{
    AudioRouteReader? AudioReader { get; set; }
}
