/*
 * Provides software outputs and a float-to-24-bit audio converter. PreviewOutputProvider lists
 * four fixed monitor devices and creates a PreviewOutput for each one. A PreviewOutput opens a WPF
 * window on the dispatcher. On each timer tick it pulls a frame, prepares it through an output
 * frame cache, and copies the result into the window's bitmap only when the cache revision
 * changes. Stop, or a user closing the window, tears down the timer and cache, and the Closed
 * handler marks the output stopped and raises Stopped.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BroadcastBrowser.Core;
using BroadcastBrowser.Graphics;
using NAudio.Wave;

namespace BroadcastBrowser.App;

/// <summary>Converts 32-bit float PCM to 24-bit integers on demand through one
/// reusable scratch buffer. Values beyond full scale are clamped; NaN and
/// infinity become silence.</summary>
internal sealed class Pcm24WaveProvider : IWaveProvider
{
    private readonly IWaveProvider source;
    private readonly byte[] scratch;
    public WaveFormat WaveFormat { get; }
    public Pcm24WaveProvider(IWaveProvider source)
    {
        // Read reinterprets the source bytes as floats, so any other encoding or sample width is
        // rejected here.
        if (source.WaveFormat.Encoding != WaveFormatEncoding.IeeeFloat ||
            source.WaveFormat.BitsPerSample != 32)
            throw new ArgumentException("Expected 32-bit float audio.", nameof(source));
        this.source = source;
        WaveFormat = new WaveFormatExtensible(source.WaveFormat.SampleRate, 24,
            source.WaveFormat.Channels, 0);
        // The scratch buffer holds up to 1024 source frames per read from the source.
        scratch = new byte[1024 * source.WaveFormat.BlockAlign];
    }

    public int Read(byte[] buffer, int offset, int count)
        => Read(buffer.AsSpan(offset, count));
    public int Read(Span<byte> buffer)
    {
        var bytes = buffer.Length;
        // Requiring whole frames keeps the 3-byte output samples aligned with the source frames.
        if (bytes % WaveFormat.BlockAlign != 0) throw new ArgumentException("Audio buffers must contain complete frames.", "count");
        var destination = buffer;
        var written = 0;
        while (written < bytes)
        {
            // Every 3 output bytes need 4 source bytes. A 600-byte request for stereo 24-bit asks
            // for 800 source bytes, capped at the scratch size.
            var chunk = Math.Min(scratch.Length, (bytes - written) / 3 * 4);
            var size = source.Read(scratch.AsSpan(0, chunk));
            // When the source is exhausted, the loop returns a short count, which is 0 if nothing
            // was read.
            if (size == 0) break;
            var samples = MemoryMarshal.Cast<byte, float>(scratch.AsSpan(0, size));
            for (var i = 0; i < samples.Length; i++)
            {
                var sample = samples[i];
                // Scales by 2^23. For example, 0.5 becomes 4194304, and 1.0 becomes 8388608, which
                // is clamped to 8388607.
                var value = float.IsFinite(sample)
                    ? (int)Math.Clamp(Math.Round(sample * 8_388_608d), -8_388_608, 8_388_607)
                    : 0;
                // Writes the low three bytes of the integer in little-endian order.
                destination[written++] = (byte)value;
                destination[written++] = (byte)(value >> 8);
                destination[written++] = (byte)(value >> 16);
            }
        }
        return written;
    }
}

/// <summary>The built-in monitor provider: four software monitors with IDs
/// <c>preview:1</c> to <c>preview:4</c>, each offering 1080p30 and 720p30.</summary>
public sealed class PreviewOutputProvider : IVideoOutputProvider
{
    public string Id => "preview";

    public IReadOnlyList<OutputDevice> EnumerateDevices()
        => Enumerable.Range(1, 4).Select(i => new OutputDevice($"preview:{i}", $"Software monitor {i}", Id,
            [new("1080p30", "1080p30", 1920, 1080, 1, 30), new("720p30", "720p30", 1280, 720, 1, 30)]))
            .ToArray();

    /// <summary>
    /// The device name becomes part of the window title.
    /// </summary>
    public IVideoOutput Create(OutputDevice device) => new PreviewOutput(device.Name);
}

/// <summary>Software output: a resizable window showing the routed picture at
/// the selected format's frame rate.</summary>
public sealed class PreviewOutput : IVideoOutput, IVideoOutputStopNotification
{
    private readonly string name;
    private Window? window;
    private OutputFrameCache? cache;
    private DispatcherTimer? timer;
    private long frames;
    private string? error;
    /// <summary>
    /// Stored as an int so it can be read and written with Volatile across threads.
    /// </summary>
    private int stopped;
    public PreviewOutput(string name) => this.name = name;
    public bool IsStopped => Volatile.Read(ref stopped) != 0;
    public event EventHandler? Stopped;

    /// <summary>
    /// Reports the ticks counted and the last tick error, with the other counters fixed at zero.
    /// </summary>
    public OutputStatistics Statistics => new(Interlocked.Read(ref frames), 0, 0,
        error, null, null);

    public void Start(
        OutputSettings settings,
        Func<VideoFrame?> acquireFrame,
        Func<ScaleMode> scaleMode)
        => Application.Current.Dispatcher.Invoke(() =>
        {
            // Clears the stopped flag so a restarted output reports as running again.
            Volatile.Write(ref stopped, 0);
            var mode = settings.Mode;
            var bitmap = new WriteableBitmap(mode.Width, mode.Height, 96, 96, PixelFormats.Bgr32, null);
            cache = Resampling.CreateCache(settings, mode.Width, mode.Height, mode.Width * 4);
            // Tracks the cache revision last copied into the bitmap, so ticks with an unchanged
            // revision skip WritePixels.
            var presented = 0L;
            window = new Window
            {
                Title = $"{name} — software output (F11 fullscreen, Esc restore)",
                Width = 960, Height = 580, Background = Brushes.Black,
                Content = new Image { Source = bitmap, Stretch = Stretch.Uniform },
            };
            window.KeyDown += (_, e) =>
            {
                if (e.Key == Key.F11) { window.WindowStyle = WindowStyle.None; window.WindowState = WindowState.Maximized; }
                if (e.Key == Key.Escape) { window.WindowState = WindowState.Normal; window.WindowStyle = WindowStyle.SingleBorderWindow; }
            };
            timer = new DispatcherTimer(DispatcherPriority.Background)
            { Interval = TimeSpan.FromSeconds(1 / mode.FramesPerSecond) };
            timer.Tick += (_, _) =>
            {
                try
                {
                    // The acquired frame, which may be null, is disposed at the end of every tick.
                    using var source = acquireFrame();
                    var cached = cache!.Prepare(source, scaleMode());
                    if (presented != cache.Revision)
                    {
                        bitmap.WritePixels(new Int32Rect(0, 0, mode.Width, mode.Height), cached, mode.Width * 4, 0);
                        presented = cache.Revision;
                    }
                    // Counts every successful tick, including ticks where nothing new was copied.
                    Interlocked.Increment(ref frames);
                }
                catch (Exception exception) { error = exception.Message; timer?.Stop(); }
            };
            // Runs whether the user closes the window or Stop closes it, and always ends by
            // marking the output stopped and raising Stopped.
            window.Closed += (_, _) =>
            {
                timer?.Stop();
                timer = null;
                window = null;
                cache?.Dispose();
                cache = null;
                Volatile.Write(ref stopped, 1);
                Stopped?.Invoke(this, EventArgs.Empty);
            };
            window.Show();
            timer.Start();
        });

    public void Stop()
        => Application.Current.Dispatcher.Invoke(() =>
        {
            timer?.Stop();
            timer = null;
            // The window field is cleared before Close, so the Closed handler and this method both
            // leave it null.
            var existing = window;
            window = null;
            existing?.Close();
            cache?.Dispose();
            cache = null;
        });

    /// <summary>
    /// Disposing simply stops the output.
    /// </summary>
    public void Dispose() => Stop();
}
