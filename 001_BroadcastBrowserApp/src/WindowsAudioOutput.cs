/*
 * Plays a stereo 48 kHz float audio route on a Windows render endpoint through NAudio WASAPI,
 * resampling to the device rate. Start wraps the route reader in a provider that mutes while video
 * is unhealthy, except during file playback. It tries shared mode first, and for Dante Virtual
 * Soundcard falls back to exclusive 24-bit PCM. Timer callbacks report playback position and, in
 * exclusive Dante mode, flag stalls, storing any failure for polling through Error.
 */
using System.Runtime.InteropServices;
using System.Threading;
using BroadcastBrowser.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace BroadcastBrowser.App;

internal sealed class WindowsAudioOutput : IDisposable
{
    private MMDevice? device;
    private WasapiPlayer? player;
    /// <summary>
    /// Set first in Dispose so the stop handler and timer callbacks, which run on other threads,
    /// stop recording errors.
    /// </summary>
    private volatile bool stopping;
    private string? error;
    private Timer? progressTimer;
    private Timer? clockTimer;
    private AudioRouteReader? audioReader;
    private bool danteExclusive;

    /// <summary>
    /// Frames are stereo float pairs: a 3840-byte request is 960 floats, or 480 frames (10 ms at 48
    /// kHz).
    /// </summary>
    private sealed class RouteWaveProvider(AudioRouteReader reader, Func<bool> videoHealthy) : IWaveProvider
    {
        private long framesRead;
        public long FramesRead => Interlocked.Read(ref framesRead);
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);

        public int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public int Read(Span<byte> buffer)
        {
            var requested = buffer.Length;
            Span<float> floats = MemoryMarshal.Cast<byte, float>(buffer);
            if (reader.IsFilePlayback || videoHealthy())
            {
                reader.Read(floats);
                // Commits using the frame total from before this block; the total advances below
                // for muted blocks too.
                reader.CommitAudio(framesRead, 0, floats.Length / 2);
            }
            else
            {
                // During video recovery, never play a stale/drifting source tail.
                floats.Clear();
            }
            Interlocked.Add(ref framesRead, floats.Length / 2);
            // The full request is always reported as filled, so playback never sees end of stream.
            return requested;
        }
    }

    internal long SourceFramesRead => source?.FramesRead ?? 0;
    private RouteWaveProvider? source;

    public string? Error => Volatile.Read(ref error);
    public string? Name { get; private set; }
    public void Start(string id, AudioRouteReader reader, Func<bool> videoHealthy)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // "default" selects the default multimedia render endpoint; any other value is looked
            // up as a device ID.
            device = id == "default"
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                : enumerator.GetDevice(id);
            if (device.State != DeviceState.Active)
                throw new InvalidOperationException("Selected audio device is disconnected or disabled.");
            Name = device.FriendlyName;
            audioReader = reader;
            source = new RouteWaveProvider(reader, videoHealthy);
            try
            {
                player = new WasapiPlayerBuilder().WithDevice(device).WithSharedMode()
                    .WithEventSync().WithLatency(milliseconds: 60).Build();
                int sampleRate = player.DeviceMixFormat.SampleRate;
                player.Init(OutputSampleRateConverter.Create(source, sampleRate));
                Name += sampleRate == 48_000 ? " · 48 kHz" : $" · 48 → {sampleRate / 1_000.0:0.###} kHz";
            }
            catch (Exception ex) when (Name.Contains("Dante Virtual Soundcard", StringComparison.OrdinalIgnoreCase)
                                       && IsFormatFailure(ex))
            {
                // Reached only for a device named Dante Virtual Soundcard with a format-type
                // failure; InitializeDante replaces both player and device.
                InitializeDante(enumerator, ex);
            }
            // Records the stop exception, or a generic message when none, unless Dispose is under
            // way.
            player.PlaybackStopped += (_, e) => { if (!stopping) Volatile.Write(ref error, e.Exception?.Message ?? "Audio playback stopped. Stop and restart this output."); };
            player.Play();
            // Every 10 ms the position, treated as bytes, becomes 48 kHz frames: at 44.1 kHz
            // 24-bit stereo (264,600 bytes per second), a position of 264,600 reports 48,000.
            // BigInteger keeps the product from overflowing.
            clockTimer = new Timer(_ =>
            {
                try
                {
                    // DeviceMixFormat can equal the endpoint rate even for Dante's
                    // shared stream. Always report approved-rate source frames.
                    if (!stopping) reader.ReportPlayback((long)((System.Numerics.BigInteger)player!.GetPosition() * 48_000 / player.OutputWaveFormat.AverageBytesPerSecond));
                }
                catch (Exception ex) { if (!stopping) Volatile.Write(ref error, ex.Message); }
            }, null, 0, 10);
            if (danteExclusive)
            {
                int stalledSeconds = 0; long lastFrames = -1;
                // lastFrames starts at -1 so the first tick never counts as a stall, and an
                // existing error is never overwritten.
                progressTimer = new Timer(_ =>
                {
                    if (stopping) return;
                    long frames = SourceFramesRead;
                    stalledSeconds = frames == lastFrames ? stalledSeconds + 1 : 0;
                    lastFrames = frames;
                    if (stalledSeconds >= 3 && Error is null)
                        Volatile.Write(ref error, "Dante accepted audio but stopped consuming it. Check DVS is running and synchronized to a Dante clock leader, then stop/restart this output.");
                }, null, 1000, 1000);
            }
        }
        catch
        {
            // Any failure releases whatever was opened, including the reader, before rethrowing.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// True for three specific HRESULT values treated as format rejections.
    /// </summary>
    private static bool IsFormatFailure(Exception ex)
    { unchecked { int hr = ex.HResult;
        return hr is (int)0x8007001F or (int)0x80070057 or unchecked((int)0x88890008);
    } }

    private void InitializeDante(MMDeviceEnumerator enumerator, Exception sharedFailure)
    {
        string id = device!.ID;
        Exception lastFailure = sharedFailure;
        int[] rates = [48_000, 44_100, 96_000, 88_200, 192_000, 176_400];
        foreach (int rate in rates)
        {
            // Each attempt disposes the previous player and device and fetches a fresh device by
            // the same ID.
            player?.Dispose(); player = null; device!.Dispose(); device = enumerator.GetDevice(id);
            using (var probe = device.CreateAudioClient())
            {
                // Even exclusive mode is rejected for Dante's 64-channel native format; challenge
                // its documented 24-bit, two-channel PCM representation first.
                if (!probe.IsFormatSupported(AudioClientShareMode.Exclusive, new WaveFormatExtensible(rate, 24, 2, 0)))
                    continue;
            }
            try
            {
                player = new WasapiPlayerBuilder().WithDevice(device).WithExclusiveMode()
                    .WithPollingSync().WithLatency(milliseconds: 60).Build();
                // Resamples the 48 kHz source to the chosen rate, then converts to 24-bit PCM;
                // polling replaces event sync here.
                player.Init(new Pcm24WaveProvider(OutputSampleRateConverter.Create(source!, rate)));
                Name += $" · Dante exclusive · {rate / 1_000.0:0.###} kHz / 24-bit";
                danteExclusive = true;
                return;
            }
            catch (Exception ex) when (IsFormatFailure(ex))
            {
                // Only format failures move on to the next rate; other exceptions reach Start's
                // cleanup.
                lastFailure = ex;
            }
        }
        // If no rate passed the probe, the reported code is the original shared-mode failure.
        throw new InvalidOperationException(
            $"Dante audio could not start in shared or exclusive mode (0x{lastFailure.HResult:X8}). Check that DVS is running in WDM mode and has a synchronized Dante clock.", lastFailure);
    }

    public void Dispose()
    {
        stopping = true;
        // Timers are disposed and awaited so no callback runs during the rest of teardown.
        clockTimer?.DisposeAsync().AsTask().GetAwaiter().GetResult(); clockTimer = null;
        progressTimer?.DisposeAsync().AsTask().GetAwaiter().GetResult(); progressTimer = null;
        // The finally block releases the reader and device even if disposing the player throws;
        // nulled fields make a repeat call skip them.
        try { player?.Dispose(); }
        finally { audioReader?.Dispose(); audioReader = null; player = null; device?.Dispose(); device = null; }
    }
}
