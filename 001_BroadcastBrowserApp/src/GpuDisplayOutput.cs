/*
 * Drives a full-screen desktop display as a video output: Start leases a fixed display mode,
 * builds a borderless topmost window sized to that mode, and hooks a per-composition-frame render
 * callback that pulls frames, resamples them through a cache and copies changed pixels into a
 * bitmap. A one-second timer and display-change window messages both re-check the lease and
 * re-place the window. Any render or check failure is recorded in error, rendering is detached and
 * the window hidden; the error then surfaces from Stop. Closing the window, by Esc or Stop,
 * releases everything and raises Stopped.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BroadcastBrowser.Core;
using BroadcastBrowser.Graphics;

namespace BroadcastBrowser.App;

/// <summary>
/// Full-screen output on a desktop display switched to a fixed display mode.
/// </summary>
public sealed class GpuDisplayOutput : IVideoOutput, IVideoOutputStopNotification
{
    private const int WM_DISPLAYCHANGE = 0x007E;
    private const int WM_DPICHANGED = 0x02E0;

    private readonly string output;
    private readonly string name;
    private Window? window;
    private OutputFrameCache? cache;
    private DisplayModeLease? lease;
    private DispatcherTimer? watchdog;
    private EventHandler? render;
    private HwndSource? source;
    private long frames;
    private string? error;
    /// <summary>
    /// Starts at 1 so the output reports stopped until Start finishes successfully.
    /// </summary>
    private int stopped = 1;

    public GpuDisplayOutput(string id, string name)
    {
        output = id;
        this.name = name;
    }

    public bool IsStopped => Volatile.Read(ref stopped) != 0;

    public event EventHandler? Stopped;

    public OutputStatistics Statistics => new(
        Interlocked.Read(ref frames), 0L, 0L, Volatile.Read(ref error), null, null);

    public void Start(OutputSettings settings, Func<VideoFrame> acquireFrame, Func<ScaleMode> scaleMode)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            // A live lease marks a started output, so a second Start is refused.
            if (lease is not null) throw new InvalidOperationException("Output is already started.");
            if (settings.UsesHardwareKeying)
                throw new InvalidOperationException("Desktop displays support Off or AlphaLuma alpha types.");

            frames = 0;
            error = null;
            try
            {
                lease = new DisplayModeLease(output);
                DesktopDisplays.Display display = lease.Start(settings.Mode.Id);
                VideoMode mode = DesktopDisplays.Describe(display.Current);
                // Bgr32 uses four bytes per pixel; checked makes an overflowing width throw
                // instead of wrapping.
                int stride = checked(mode.Width * 4);
                cache = Resampling.CreateCache(settings, mode.Width, mode.Height, stride, AlphaMode.Opaque);
                WriteableBitmap bitmap = new(mode.Width, mode.Height, 96, 96, PixelFormats.Bgr32, null);
                Image image = new() { Source = bitmap, Stretch = Stretch.Fill };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
                window = new Window
                {
                    Title = name + " — fullscreen output (Esc stops)",
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Background = Brushes.Black,
                    Cursor = Cursors.None,
                    Content = image,
                    ShowActivated = false,
                    ShowInTaskbar = false,
                    Topmost = true
                };
                window.KeyDown += (_, e) =>
                {
                    if (e.Key != Key.Escape) return;
                    window.Close();
                    e.Handled = true;
                };
                // Clearing window first stops Cleanup from closing it a second time; this handler
                // runs for both Esc and Stop, so Stopped is raised either way.
                window.Closed += (_, _) =>
                {
                    window = null;
                    Cleanup();
                    Volatile.Write(ref stopped, 1);
                    Stopped?.Invoke(this, EventArgs.Empty);
                };

                // Creating the handle before Show lets the hook and placement apply before the
                // window first appears.
                IntPtr handle = new WindowInteropHelper(window).EnsureHandle();
                source = HwndSource.FromHwnd(handle);
                source.AddHook(WindowMessage);
                DesktopDisplays.Place(handle, display.Current);
                window.Show();
                DesktopDisplays.Place(handle, display.Current);

                Stopwatch clock = Stopwatch.StartNew();
                double nextFrame = 0;
                long presentedRevision = 0;
                render = (_, _) =>
                {
                    // Skipping until nextFrame paces output to the mode's rate rather than the
                    // composition rate, and a recorded error halts all rendering.
                    if (error is not null || clock.Elapsed.TotalSeconds < nextFrame) return;
                    // Rounds up to the next frame boundary; at 50 fps and 0.013 s elapsed,
                    // floor(0.65)+1 = 1 gives 1/50 = 0.02 s.
                    nextFrame = (Math.Floor(clock.Elapsed.TotalSeconds * mode.FramesPerSecond) + 1) /
                        mode.FramesPerSecond;
                    try
                    {
                        using VideoFrame videoFrame = acquireFrame();
                        byte[] pixels = cache!.Prepare(videoFrame, scaleMode());
                        // The bitmap is only rewritten when the cache revision changed, yet the
                        // frame is still counted.
                        if (presentedRevision != cache.Revision)
                        {
                            bitmap.WritePixels(new Int32Rect(0, 0, mode.Width, mode.Height),
                                pixels, stride, 0);
                            presentedRevision = cache.Revision;
                        }
                        Interlocked.Increment(ref frames);
                    }
                    catch (Exception ex)
                    {
                        Fault(ex);
                    }
                };
                CompositionTarget.Rendering += render;
                watchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                watchdog.Tick += (_, _) => CheckDisplay();
                watchdog.Start();
                Volatile.Write(ref stopped, 0);
            }
            catch
            {
                Cleanup();
                throw;
            }
        });
    }

    private IntPtr WindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam,
        ref bool handled)
    {
        // The check is queued, not run inside the hook, and the message is left unhandled so
        // normal processing continues.
        if (message is WM_DISPLAYCHANGE or WM_DPICHANGED)
            Application.Current.Dispatcher.BeginInvoke(CheckDisplay);
        return IntPtr.Zero;
    }

    private void CheckDisplay()
    {
        if (window is null || lease is null || error is not null) return;
        try
        {
            DesktopDisplays.Display display = lease.Check();
            DesktopDisplays.Place(new WindowInteropHelper(window).Handle, display.Current);
        }
        catch (Exception ex)
        {
            Fault(ex);
        }
    }

    private void Fault(Exception ex)
    {
        // Keeping the message lets Stop rethrow it and Statistics report it; the display mode
        // lease stays held until Stop.
        error = ex.Message;
        DetachRendering();
        window?.Hide();
    }

    private void DetachRendering()
    {
        watchdog?.Stop();
        watchdog = null;
        if (render is not null)
        {
            CompositionTarget.Rendering -= render;
            render = null;
        }
    }

    private void Cleanup()
    {
        DetachRendering();
        source?.RemoveHook(WindowMessage);
        cache?.Dispose();
        cache = null;
        source = null;
        // Fields are cleared before Close because the Closed handler calls Cleanup again; the
        // nested call then finds nothing left to release.
        Window? oldWindow = window;
        window = null;
        DisplayModeLease? oldLease = lease;
        lease = null;
        oldWindow?.Close();
        // A failed mode restore is kept as the error so Stop reports it.
        try { oldLease?.Dispose(); }
        catch (Exception ex) { error = "Display restoration failed: " + ex.Message; }
    }

    public void Stop()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            Cleanup();
            Volatile.Write(ref stopped, 1);
            // Throws after cleanup, so resources are released even when a fault or restore failure
            // is reported.
            if (error is not null) throw new InvalidOperationException(error);
        });
    }

    public void Dispose() => Stop();
}
