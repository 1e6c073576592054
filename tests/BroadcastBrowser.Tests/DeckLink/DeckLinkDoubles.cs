/*
 * Test doubles for the DeckLink API. FakeOutput answers display-mode support from a replaceable
 * predicate and logs each query. It creates FakeFrames sized rowBytes × height and logs each one
 * with its row bytes and pixel format, so a test can find the frames a converter made by their
 * creation order. FakeFrame exposes its bytes through a pinned array and counts write accesses, so
 * a test can check how often code wrote into a frame. Every other output member throws
 * NotSupportedException, so a test fails at once if code under test reaches one.
 */
using System.Runtime.InteropServices;
using DeckLinkAPI;

namespace BroadcastBrowser.Tests.DeckLink;

/// <summary>A device frame over pinned managed memory, counting buffer accesses.</summary>
sealed class FakeFrame(int bytes) : IDeckLinkMutableVideoFrame, IDeckLinkVideoBuffer_v15_3_1
{
    /// <summary>
    /// The array is pinned so the address that GetBytes hands out stays valid while the garbage
    /// collector runs; an unpinned array could move.
    /// </summary>
    public readonly byte[] Bytes = GC.AllocateArray<byte>(bytes, pinned: true);
    public int Writes;
    public void GetBytes(ref nint buffer) => buffer = Marshal.UnsafeAddrOfPinnedArrayElement(Bytes, 0);
    /// <summary>
    /// Only an access flag exactly equal to the write flag is counted; a combined read and write
    /// flag is not.
    /// </summary>
    public void StartAccess(_BMDBufferAccessFlags flags) { if (flags == _BMDBufferAccessFlags.bmdBufferAccessWrite) Writes++; }
    public void EndAccess(_BMDBufferAccessFlags flags) { }
}

/// <summary>An output that answers mode support from a table and hands out FakeFrames.</summary>
sealed class FakeOutput : IDeckLink, IDeckLinkOutput_v15_3_1
{
    public readonly List<(_BMDPixelFormat Format, _BMDSupportedVideoModeFlags Flags)> Queries = new();
    /// <summary>
    /// A test can replace this predicate, and it may also throw to stand for a driver that rejects
    /// the query.
    /// </summary>
    public Func<_BMDPixelFormat, bool> Supports = _ => true;
    public readonly List<(FakeFrame Frame, int RowBytes, _BMDPixelFormat Format)> Frames = new();

    public void GetDisplayName(out string displayName) => displayName = "Fake";
    public void DoesSupportVideoMode(_BMDVideoConnection connection, _BMDDisplayMode requestedMode,
        _BMDPixelFormat requestedPixelFormat, _BMDVideoOutputConversionMode conversionMode,
        _BMDSupportedVideoModeFlags flags, ref _BMDDisplayMode actualMode, ref int supported)
    {
        Queries.Add((requestedPixelFormat, flags));
        // actualMode is left as the caller passed it.
        supported = Supports(requestedPixelFormat) ? 1 : 0;
    }
    public void CreateVideoFrame(int width, int height, int rowBytes, _BMDPixelFormat pixelFormat,
        _BMDFrameFlags flags, ref IDeckLinkMutableVideoFrame? outFrame)
    {
        // The buffer is rowBytes × height, so any row padding in rowBytes is allocated and can be
        // checked after a copy.
        var frame = new FakeFrame(rowBytes * height);
        Frames.Add((frame, rowBytes, pixelFormat));
        outFrame = frame;
    }
    public void GetDisplayMode(_BMDDisplayMode displayMode, ref IDeckLinkDisplayMode? resultDisplayMode) => throw new NotSupportedException();
    public void GetDisplayModeIterator(ref IDeckLinkDisplayModeIterator? iterator) => throw new NotSupportedException();
    public void EnableVideoOutput(_BMDDisplayMode displayMode, _BMDVideoOutputFlags flags) => throw new NotSupportedException();
    public void DisableVideoOutput() => throw new NotSupportedException();
    public void RowBytesForPixelFormat(_BMDPixelFormat pixelFormat, int width, ref int rowBytes) => throw new NotSupportedException();
    public void ScheduleVideoFrame(IDeckLinkVideoFrame theFrame, long displayTime, long displayDuration, long timeScale) => throw new NotSupportedException();
    public void SetScheduledFrameCompletionCallback(IDeckLinkVideoOutputCallback? theCallback) => throw new NotSupportedException();
    public void EnableAudioOutput(_BMDAudioSampleRate sampleRate, _BMDAudioSampleType sampleType, uint channelCount, _BMDAudioOutputStreamType streamType) => throw new NotSupportedException();
    public void DisableAudioOutput() => throw new NotSupportedException();
    public void ScheduleAudioSamples(nint buffer, uint sampleFrameCount, long streamTime, long timeScale, ref uint sampleFramesWritten) => throw new NotSupportedException();
    public void BeginAudioPreroll() => throw new NotSupportedException();
    public void EndAudioPreroll() => throw new NotSupportedException();
    public void GetBufferedAudioSampleFrameCount(ref uint bufferedSampleFrameCount) => throw new NotSupportedException();
    public void FlushBufferedAudioSamples() => throw new NotSupportedException();
    public void SetAudioCallback(IDeckLinkAudioOutputCallback? theCallback) => throw new NotSupportedException();
    public void StartScheduledPlayback(long playbackStartTime, long timeScale, double playbackSpeed) => throw new NotSupportedException();
    public void StopScheduledPlayback(long stopPlaybackAtTime, ref long actualStopTime, long timeScale) => throw new NotSupportedException();
    public void GetScheduledStreamTime(long desiredTimeScale, ref long streamTime, ref double playbackSpeed) => throw new NotSupportedException();
}
