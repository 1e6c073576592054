/*
 * Checks OutputSampleRateConverter.Create on a one-second 48 kHz stereo 440 Hz sine at half gain.
 * At another device rate the converter must resample and keep the channel count, the length and
 * the level. At a matching rate it must hand back the same provider, and it must refuse a zero
 * rate and reads that end mid-frame. The reads yield 32-bit floats, so the bytes are reinterpreted
 * as float samples.
 */
using BroadcastBrowser.App;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace BroadcastBrowser.Tests.App;

/// <summary>The 48 kHz route audio converted to a Windows device's mix rate.</summary>
public sealed class AudioConverterTests
{
    static IWaveProvider Tone() => new SignalGenerator(48_000, 2) { Frequency = 440, Gain = 0.5 }.Take(TimeSpan.FromSeconds(1)).ToWaveProvider();

    [Fact]
    public void OtherDeviceRateGetsTheSameSecondOfSoundResampled()
    {
        var converted = OutputSampleRateConverter.Create(Tone(), 44_100);
        Assert.Equal((44_100, 2), (converted.WaveFormat.SampleRate, converted.WaveFormat.Channels));
        var buffer = new byte[8192];
        var samples = new List<float>();
        for (int read; (read = converted.Read(buffer)) > 0;)
            samples.AddRange(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(buffer.AsSpan(0, read)).ToArray());
        // Two interleaved samples make a frame, so 44,100 frames is one second. The conversion may
        // come up to 500 frames short but never longer.
        Assert.InRange(samples.Count / 2, 44_100 - 500, 44_100);
        Assert.InRange(samples.Max(), 0.45f, 0.55f);
    }

    [Fact]
    public void MatchingRateIsPassedThroughAndPartialFramesAreRefused()
    {
        var tone = Tone();
        Assert.Same(tone, OutputSampleRateConverter.Create(tone, 48_000));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutputSampleRateConverter.Create(tone, 0));
        // Twelve bytes is one and a half stereo float frames of 8 bytes each. Assert.Throws needs
        // exactly ArgumentException, so a subclass would fail the test.
        Assert.Throws<ArgumentException>(() => OutputSampleRateConverter.Create(tone, 96_000).Read(new byte[12]));
    }
}
