using System.Runtime.InteropServices;
using System.Threading;
using BroadcastBrowser.Core;
using CefSharp;
using CefSharp.Wpf;

namespace BroadcastBrowser.App;

/// <summary>
/// One tab: an off-screen Chromium browser whose paints become the frames its routes send and whose sound
/// becomes the stereo store their audio readers share.
/// </summary>
public sealed class BrowserSurface : ChromiumWebBrowser, IBrowserSurface, IAudioBrowserSurface
{
    /// <summary>
    /// Forces the page background transparent with an important style of its own; called with false it removes
    /// that style again, so the page's own background returns.
    /// </summary>
    private const string TransparencyScript = """
        (transparent => {
            let style = document.getElementById('broadcast-browser-transparent');
            if (!transparent) { style?.remove(); return; }
            style ??= document.documentElement.appendChild(Object.assign(document.createElement('style'), { id: 'broadcast-browser-transparent' }));
            style.textContent = 'html, body { background: transparent !important; }';
        })
        """;
    private readonly FrameStore frames = new();
    private long latestFrameSequence;

    public BrowserSurface(string? address, Guid? id = null) : base(address)
    {
        Id = id ?? Guid.NewGuid();
        AudioHandler = new TabAudioHandler(Audio);
        MenuHandler = new BackgroundMenuHandler(this);
        // Popup widgets such as open select lists paint separately; only the page itself is broadcast.
        Paint += (_, e) => { if (!e.IsPopup) Publish(e); };
        FrameLoadEnd += (_, e) =>
        {
            // Every frame gets the background script, because the background menu acts on the frame it was
            // opened in; a new document in the main frame needs the tab's appearance applied again.
            e.Frame.ExecuteJavaScriptAsync(ElementBackgrounds.InstallScript);
            if (e.Frame.IsMain) ApplyAppearance(e.Browser);
        };
    }

    public Guid Id { get; }
    public AudioStore Audio { get; } = new();
    public bool AudioMuted { get => Audio.Muted; set => Audio.Muted = value; }
    public long LatestFrameSequence => Interlocked.Read(ref latestFrameSequence);
    public PageColorMode ColorMode { get; private set; }
    public bool TransparentBackground { get; private set; }
    /// <summary>Set while the tab is on air and Lock live is on; the background menu then changes nothing.</summary>
    public bool ContextEditsLocked { get; set; }

    public VideoFrame? AcquireFrame() => frames.Acquire();

    /// <summary>
    /// Kept for the tab and applied to the page now when the browser exists, otherwise when its first page loads.
    /// </summary>
    public void SetAppearance(bool transparent, PageColorMode colorMode)
    {
        TransparentBackground = transparent;
        ColorMode = colorMode;
        if (IsBrowserInitialized) ApplyAppearance(GetBrowser());
    }

    private void ApplyAppearance(IBrowser browser)
    {
        // The DevTools media emulation sets prefers-color-scheme for the page; an empty value gives back the
        // system's own scheme.
        _ = browser.ExecuteDevToolsMethodAsync(0, "Emulation.setEmulatedMedia", new Dictionary<string, object>
        {
            ["features"] = new List<object>
            {
                new Dictionary<string, object>
                {
                    ["name"] = "prefers-color-scheme",
                    ["value"] = ColorMode == PageColorMode.Default ? "" : ColorMode.ToString().ToLowerInvariant()
                }
            }
        });
        browser.MainFrame.ExecuteJavaScriptAsync(TransparencyScript + (TransparentBackground ? "(true)" : "(false)"));
    }

    private void Publish(PaintEventArgs paint)
    {
        // The buffer is valid only during the paint, so it is copied into a frame of the store's own.
        var frame = new VideoFrame(paint.Width, paint.Height);
        Marshal.Copy(paint.Buffer, frame.Pixels, 0, frame.Stride * frame.Height);
        long sequence = frame.Sequence;
        frames.Publish(frame);
        Interlocked.Exchange(ref latestFrameSequence, sequence);
    }

    /// <summary>
    /// The broadcast raster is the tab's own size at scale 1, whatever the DPI of the monitor showing its preview.
    /// </summary>
    public override void NotifyDpiChange(float newDpi) => base.NotifyDpiChange(1);

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (!disposing) return;
        frames.Dispose();
        Audio.Dispose();
    }
}
