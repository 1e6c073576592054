/*
 * Checks how tab and file sound reach outputs through AudioRouteReader: live and paced reading,
 * gain, mute and underrun counting. In file playback, video frames are chosen by the audio output
 * clock, and FileAudioBuffer readers keep separate positions within one bounded queue. It also
 * checks the timeline helpers that recover a start point and map video time to samples. Audio is
 * interleaved stereo float, so a frame count means twice as many floats, and SampleAt's cases show
 * 48000 samples per second.
 */
using BroadcastBrowser.Core;

namespace BroadcastBrowser.Tests;

public class CoreAudioTests
{
    /// <summary>
    /// Tone writes two floats per frame at one level; Ramp gives each float a distinct value
    /// i/100000, so a read position can be recovered from the data.
    /// </summary>
    private static float[] Tone(float level, int frames) => Enumerable.Repeat(level, frames * 2).ToArray();
    private static float[] Ramp(int start, int count) => Enumerable.Range(start, count).Select(i => i / 100_000f).ToArray();

    /// <summary>
    /// Take needs a surface that has already published a frame, so callers publish before routing.
    /// </summary>
    private static OutputRoute RouteTo(IBrowserSurface surface)
    {
        var route = new OutputRoute("Program");
        route.Take(surface);
        return route;
    }

    private static CoreFileTab FileTab(FileAudioBuffer buffer, params double[] frameTimes)
    {
        var file = new CoreFileTab(buffer);
        // Frame i carries pixel value i and is stamped at frameTimes[i] seconds, so the pixel read
        // back shows which media time was chosen.
        for (var i = 0; i < frameTimes.Length; i++) file.Frames.Publish(CoreFrames.Make(1, 1, (uint)i), frameTimes[i]);
        return file;
    }

    [Fact]
    public void TabSoundReachesEachOutputAtItsOwnPace()
    {
        using var tab = new CoreTab();
        tab.Frames.Publish(CoreFrames.Make(1, 1, 0));
        var route = RouteTo(tab);
        using var live = new AudioRouteReader(route);
        using var paced = new AudioRouteReader(route, bufferedPlayback: true);
        // Expected peak: 0.5 × 10^(−6/20) ≈ 0.2506.
        tab.Audio.GainDb = -6;
        // This is one frame more than the 4800 that the paced test shows is still too few to start
        // playing; each 960-float block is 480 frames.
        tab.Audio.Publish(Tone(0.5f, 4801));
        var block = new float[960];
        live.Read(block);
        paced.Read(block);
        Assert.Equal(0.5 * Math.Pow(10, -6 / 20d), live.Peak, 5);
        Assert.Equal(live.Peak, paced.Peak, 5);
        Assert.Equal(0, paced.Underruns);
        // A tab route is not file playback, so no frame is tied to an output sample.
        Assert.Null(live.AcquireFrameAtOutputSample(0));
        tab.Audio.Muted = true;
        live.Read(block);
        Assert.Equal(0, live.Peak);
    }

    [Fact]
    public void FilePlaybackVideoFollowsTheAudioOutputClock()
    {
        var buffer = new FileAudioBuffer(() => 0, new AudioStore());
        using var file = FileTab(buffer, 0, 0.5, 1);
        using var reader = new AudioRouteReader(RouteTo(file));
        // The pause test shows IsFilePlayback stays false until Begin has been called.
        buffer.Begin(hasAudio: true, position: 0, startPaused: false);
        buffer.SetReady();
        Assert.True(reader.IsFilePlayback);
        // 24000 frames is 0.5 s.
        Assert.True(buffer.TryPublish(Tone(0.25f, 24_000)));
        var block = new float[960];
        // Fifty 480-frame blocks consume exactly the 24000 frames published, committed at output
        // samples 1000 onward.
        for (long output = 1000; output < 1000 + 24_000; output += 480)
        {
            reader.Read(block);
            reader.CommitAudio(output, 0, 480);
        }
        Assert.Equal(0.25f, reader.Peak);
        Assert.Equal(0, reader.Underruns);
        // Before the first committed sample the media-time-0 frame shows; 24000 samples later is
        // 0.5 s, which is frame 1.
        using (var frame = reader.AcquireFrameAtOutputSample(999)) Assert.Equal(0, frame!.Pixels[0]);
        using (var frame = reader.AcquireFrameAtOutputSample(1000 + 24_000)) Assert.Equal(1, frame!.Pixels[0]);
        // Output sample 13000 means 12000 samples have been heard, so Position is 12000 / 48000 =
        // 0.25 s.
        reader.ReportPlayback(1000 + 12_000);
        Assert.Equal(0.25, buffer.Position);
        // The queue is empty now, so this read counts an underrun.
        reader.Read(block);
        Assert.Equal(1, reader.Underruns);
    }

    [Fact]
    public void LiveReadRejoinsTheNewestSamplesAcrossTheRingEnd()
    {
        using var store = new AudioStore();
        var cursor = new AudioStore.Cursor();
        var target = new float[3840];
        store.Publish(Ramp(0, 50_000));
        // A fresh cursor starts 3840 floats before the newest: 50000 − 3840 = 46160.
        store.Read(target, ref cursor);
        Assert.Equal(46_160 / 100_000f, target[0]);
        Assert.Equal(48_000 / 100_000f, target[1840]);
        Assert.Equal(49_999 / 100_000f, target[^1]);
        // Falling more than 40 × 480 floats behind rejoins 8 × 480 floats before the newest.
        store.Publish(Ramp(50_000, 20_000));
        // The cursor sits at 50000 and the newest is 70000, so it is 20000 floats behind, more
        // than 19200; it rejoins at 70000 − 3840 = 66160.
        store.Read(target, ref cursor);
        Assert.Equal(66_160 / 100_000f, target[0]);
    }

    [Fact]
    public void PacedReaderWaitsForACushionAndCountsOnlyRealUnderruns()
    {
        using var tab = new CoreTab();
        tab.Frames.Publish(CoreFrames.Make(1, 1, 0));
        using var reader = new AudioRouteReader(RouteTo(tab), bufferedPlayback: true);
        var block = new float[960];
        tab.Audio.Publish(Tone(0.5f, 4800));
        // 4800 frames is not enough cushion, so the block is silent.
        reader.Read(block);
        Assert.Equal(0, reader.Peak);
        tab.Audio.Publish(Tone(0.5f, 1));
        // Twelve blocks need 5760 frames but only 4801 exist; running dry counts once, and later
        // reads while refilling add nothing.
        for (var i = 0; i < 12; i++) reader.Read(block);
        Assert.Equal(1, reader.Underruns);
        tab.Audio.Publish(Tone(0.5f, 4801));
        reader.Read(block);
        Assert.Equal(0.5f, reader.Peak);
        tab.Audio.Publish(Tone(0.5f, 24_000));
        reader.Read(block);
        reader.Read(block);
        Assert.Equal(2, reader.Underruns);
        // After Reset the reader refills without counting an underrun, and the error text stays
        // readable.
        tab.Audio.Reset("Device lost");
        tab.Audio.Publish(Tone(0.5f, 4801));
        reader.Read(block);
        Assert.Equal(2, reader.Underruns);
        Assert.Equal(0.5f, reader.Peak);
        Assert.Equal("Device lost", tab.Audio.Error);
    }

    [Fact]
    public void FileReadersKeepTheirOwnPaceWithinTheQueue()
    {
        var buffer = new FileAudioBuffer(() => 0, new AudioStore());
        buffer.Begin(hasAudio: true, position: 0, startPaused: false);
        buffer.SetReady();
        using var fast = buffer.CreateReader();
        using var slow = buffer.CreateReader();
        var block = new float[48_000];
        // Nine publishes make 216000 frames. fast reads after each one, while slow never reads and
        // falls behind.
        for (var i = 0; i < 9; i++)
        {
            Assert.True(buffer.TryPublish(Tone(0.25f, 24_000)));
            fast.Read(block);
        }
        Assert.False(buffer.TryPublish(Tone(0.25f, 24_001)));
        // slow's first read reports it was overwritten and returns nothing.
        Assert.Equal(new FileAudioRead(buffer.Revision, 0, 0, true), slow.Read(block));
        // The overwritten reader rejoins at the oldest data still held.
        Assert.Equal(new FileAudioRead(buffer.Revision, 24_000, 24_000, false), slow.Read(block));
        buffer.TryPublish(Tone(0.25f, 100));
        // fast asked for 48000 frames but only 100 exist, which counts as an underrun.
        Assert.True(fast.Read(block).Underrun);
        buffer.Complete();
        buffer.TryPublish(Tone(0.25f, 100));
        // After Complete, a short read is no longer an underrun; 216100 is the 216000 + 100 frames
        // fast has already read.
        Assert.Equal(new FileAudioRead(buffer.Revision, 216_100, 100, false), fast.Read(block));
    }

    [Fact]
    public void PauseRewindsReadersToWhatWasHeard()
    {
        var buffer = new FileAudioBuffer(() => 0, new AudioStore());
        // 2.05 s in samples comes back as 98399.99999999999, so the pause point must be rounded, not truncated.
        using var file = FileTab(buffer, 2.04, 2.05, 2.06);
        using var reader = new AudioRouteReader(RouteTo(file));
        // Before Begin, the reader is not yet in file playback.
        Assert.False(reader.IsFilePlayback);
        buffer.Begin(hasAudio: true, position: 2.04, startPaused: false);
        buffer.SetReady();
        // Pausing and resuming each raise this version, hence version + 2 below.
        var version = reader.TimelineVersion;
        buffer.TryPublish(Tone(0.25f, 4800));
        var block = new float[960];
        reader.Read(block);
        reader.CommitAudio(0, 0, 480);
        reader.Read(block);
        reader.CommitAudio(480, 0, 480);
        // Two blocks were committed at output 0 and 480; reporting 480 as played means 480 samples
        // were heard, so pause rewinds to 2.04 + 480/48000 = 2.05 s.
        reader.ReportPlayback(480);
        buffer.SetPaused(true);
        // While paused the read is silent.
        reader.Read(block);
        Assert.Equal(0, reader.Peak);
        buffer.SetPaused(false);
        reader.Read(block);
        // The next commit maps output 5000 to 2.05 s, which is 98400 samples; truncating
        // 98399.999… would land before that frame.
        reader.CommitAudio(5000, 0, 480);
        Assert.Equal(version + 2, reader.TimelineVersion);
        using var frame = reader.AcquireFrameAtOutputSample(5000);
        Assert.Equal(1, frame!.Pixels[0]);
    }

    [Fact]
    public void CommitsWithoutPlaybackReportsFailLoudly()
    {
        var buffer = new FileAudioBuffer(() => 0, new AudioStore());
        using var file = FileTab(buffer, 0);
        using var reader = new AudioRouteReader(RouteTo(file));
        buffer.Begin(hasAudio: true, position: 0, startPaused: false);
        buffer.SetReady();
        buffer.TryPublish(Tone(0.25f, 480));
        reader.Read(new float[960]);
        // 4096 commits with no playback report are accepted; the next one throws until
        // ReportPlayback is called.
        for (var i = 0; i < 4096; i++) reader.CommitAudio(i * 1000L, 0, 1);
        Assert.Throws<InvalidOperationException>(() => reader.CommitAudio(5_000_000, 0, 1));
        reader.ReportPlayback(4_095_000);
        reader.CommitAudio(5_000_000, 0, 1);
    }

    [Fact]
    public void TimedFramesPresentTheNewestArrivedFrame()
    {
        using var store = new TimedFrameStore();
        Assert.Null(store.Acquire(0));
        // 17 frames at times 0 to 16, each frame's pixel equal to its time.
        for (var i = 0; i < 17; i++) store.Publish(CoreFrames.Make(1, 1, (uint)i), i);
        // At 5.5 the newest frame not after that time is frame 5.
        using (var frame = store.Acquire(5.5)) Assert.Equal(5, frame!.Pixels[0]);
        // Frame 0 fell out of the 16-frame history; before any time has arrived the oldest kept frame shows.
        using (var frame = store.Acquire(-1)) Assert.Equal(1, frame!.Pixels[0]);
    }

    [Theory]
    [InlineData(0, 1000, 400, 2000)]
    [InlineData(2400, 1000, 400, 2400)]
    [InlineData(0, -5, 400, 1200)]
    public void RecoveryAnchorsThreeFramesPastTheStreamTime(long next, long stream, long duration, long expected) =>
        Assert.Equal(expected, PlaybackTimeline.Recover(next, stream, duration));

    [Theory]
    [InlineData(90_000, 90_000, 48_000)]
    [InlineData(1001, 30_000, 1601)]
    [InlineData(9_000_000_000_000_000, 90_000, 4_800_000_000_000_000)]
    public void VideoTimeMapsOntoAudioSamples(long time, long scale, long sample) =>
        Assert.Equal(sample, AudioTimeline.SampleAt(time, scale));

    [Fact]
    public void ZeroDurationsAreRefused()
    {
        // A zero frame duration is refused as out of range, and a zero scale throws on division.
        Assert.Throws<ArgumentOutOfRangeException>(() => PlaybackTimeline.Recover(0, 0, 0));
        Assert.Throws<DivideByZeroException>(() => AudioTimeline.SampleAt(1, 0));
    }
}
