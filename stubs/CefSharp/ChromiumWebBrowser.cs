// Stand-in for CefSharp.Wpf's off-screen browser control (see Cef.cs). It is a plain WPF Control that keeps the
// address, zoom and handlers it is given; it creates no browser, so it never loads, paints or raises its events,
// and GetBrowser throws as CefSharp's does before the browser is initialized.
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public sealed class CefSettings
    {
        public string? RootCachePath { get; set; }
        public string? CachePath { get; set; }
        public string? LogFile { get; set; }
        public bool WindowlessRenderingEnabled { get; set; }
        public uint BackgroundColor { get; set; }
        public CommandLineArgDictionary CefCommandLineArgs { get; } = [];
    }

    public sealed class CommandLineArgDictionary : Dictionary<string, string>
    {
        /// <summary>Adds a switch that takes no value.</summary>
        public void Add(string name) => Add(name, "1");
    }

    /// <summary>One off-screen paint: a BGRA, top-down buffer valid only during the event.</summary>
    public sealed class PaintEventArgs(bool isPopup, IntPtr buffer, int width, int height) : EventArgs
    {
        public bool IsPopup { get; } = isPopup;
        public IntPtr Buffer { get; } = buffer;
        public int Width { get; } = width;
        public int Height { get; } = height;
    }

#pragma warning disable CS0067 // Without an engine no page loads or paints, so these events are never raised.
    public class ChromiumWebBrowser : Control, IWebBrowser, IDisposable
    {
        public ChromiumWebBrowser(string? initialAddress = null) => Address = initialAddress!;

        public string Address { get; private set; }
        public string Title { get; } = "";
        public bool IsLoading { get; }
        public bool IsBrowserInitialized { get; }
        public bool CanGoBack { get; }
        public bool CanGoForward { get; }
        public bool CanExecuteJavascriptInMainFrame { get; }
        public bool IsDisposed { get; private set; }
        public double ZoomLevel { get; set; }
        public float DpiScaleFactor { get; private set; } = 1;

        public ILifeSpanHandler? LifeSpanHandler { get; set; }
        public IRequestHandler? RequestHandler { get; set; }
        public IContextMenuHandler? MenuHandler { get; set; }
        public IAudioHandler? AudioHandler { get; set; }

        public event DependencyPropertyChangedEventHandler? TitleChanged;
        public event DependencyPropertyChangedEventHandler? AddressChanged;
        public event EventHandler<LoadErrorEventArgs>? LoadError;
        public event EventHandler<FrameLoadEndEventArgs>? FrameLoadEnd;
        public event EventHandler<PaintEventArgs>? Paint;

        public void Load(string url) => Address = url;

        /// <summary>As in CefSharp, throws until the browser is initialized; here none is ever created, so it always throws.</summary>
        public IBrowser GetBrowser() => throw new Exception("The browser is not initialized yet; wait for IsBrowserInitialized.");

        public virtual void NotifyDpiChange(float newDpi) => DpiScaleFactor = newDpi;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) => IsDisposed = true;
    }
#pragma warning restore CS0067
}
