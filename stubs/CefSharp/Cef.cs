// Stand-in for CefSharp (the Chromium Embedded Framework for .NET), which the package registry here does not serve.
// It holds only the types and members Broadcast Browser calls, in the shapes it calls them. It is no browser engine:
// it renders nothing, loads nothing and runs no script; no browser is ever created, so every call that needs one throws.
namespace CefSharp
{
    /// <summary>Process-wide engine start and stop; without an engine, start always succeeds.</summary>
    public static class Cef
    {
        public static bool? IsInitialized { get; private set; }
        /// <summary>
        /// Ignores the settings and always reports success, whereas CefSharp's Initialize returns
        /// false when the engine fails to start.
        /// </summary>
        public static bool Initialize(Wpf.CefSettings settings) => (IsInitialized = true).Value;
        public static void Shutdown() => IsInitialized = false;
        /// <summary>
        /// A fixed NormalExit, whereas CefSharp reports the code with which the engine's start
        /// ended.
        /// </summary>
        public static Enums.ResultCode GetExitCode() => Enums.ResultCode.NormalExit;
        public static uint ColorSetARGB(uint a, uint r, uint g, uint b) => a << 24 | r << 16 | g << 8 | b;
    }

    public enum CefErrorCode
    {
        Aborted = -3,
        FileNotFound = -6,
        ConnectionRefused = -102,
        NameNotResolved = -105,
        InternetDisconnected = -106
    }

    [Flags]
    public enum CefEventFlags { None = 0, LeftMouseButton = 1 << 4, RightMouseButton = 1 << 6 }
    public enum MouseButtonType { Left = 0, Right = 2 }
    public enum MenuItemType { Check = 2, Radio = 3, Separator = 4 }
    public enum CefMenuCommand { NotFound = -1 }
    public enum CefTerminationStatus { }
    public enum WindowOpenDisposition { }

    public readonly record struct MouseEvent(int X, int Y, CefEventFlags Modifiers);

    public sealed class JavascriptResponse
    {
        public bool Success { get; set; }
        public object? Result { get; set; }
        public string? Message { get; set; }
    }

    public sealed class LoadErrorEventArgs(IBrowser browser, IFrame frame, CefErrorCode errorCode, string errorText, string failedUrl) : EventArgs
    {
        public IBrowser Browser { get; } = browser;
        public IFrame Frame { get; } = frame;
        public CefErrorCode ErrorCode { get; } = errorCode;
        public string ErrorText { get; } = errorText;
        public string FailedUrl { get; } = failedUrl;
    }

    public sealed class FrameLoadEndEventArgs(IBrowser browser, IFrame frame, int httpStatusCode) : EventArgs
    {
        public IBrowser Browser { get; } = browser;
        public IFrame Frame { get; } = frame;
        public int HttpStatusCode { get; } = httpStatusCode;
    }

    public interface IWebBrowser
    {
        IBrowser GetBrowser();
    }

    public interface IBrowser
    {
        int Identifier { get; }
        bool IsPopup { get; }
        IFrame MainFrame { get; }
        IBrowserHost GetHost();
        IFrame GetFrameByIdentifier(string identifier);
        IFrame GetFrameByName(string name);
        List<string> GetFrameIdentifiers();
    }

    public interface IBrowserHost
    {
        void SendMouseClickEvent(MouseEvent mouseEvent, MouseButtonType mouseButtonType, bool mouseUp, int clickCount);
        void SendMouseMoveEvent(MouseEvent mouseEvent, bool mouseLeave);
        void SetFocus(bool focus);
    }

    public interface IFrame : IDisposable
    {
        bool IsValid { get; }
        bool IsMain { get; }
        string Identifier { get; }
        string Url { get; }
        Task<JavascriptResponse> EvaluateScriptAsync(string script, string scriptUrl = "about:blank", int startLine = 1,
            TimeSpan? timeout = null, bool useImmediatelyInvokedFuncExpression = false);
        void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1);
    }

    public interface IWindowInfo { void SetAsWindowless(IntPtr parentHandle); }
    public interface IPopupFeatures { }
    public interface IBrowserSettings { }

    public interface IContextMenuParams
    {
        int XCoord { get; }
        int YCoord { get; }
        string SelectionText { get; }
        string MisspelledWord { get; }
        List<string> DictionarySuggestions { get; }
    }

    public interface IMenuModel
    {
        int Count { get; }
        string GetLabelAt(int index);
        MenuItemType GetTypeAt(int index);
        CefMenuCommand GetCommandIdAt(int index);
        bool IsEnabledAt(int index);
        bool IsCheckedAt(int index);
        IMenuModel? GetSubMenuAt(int index);
    }

    public interface IRunContextMenuCallback : IDisposable
    {
        bool IsDisposed { get; }
        void Cancel();
    }

    public interface ILifeSpanHandler { }
    public interface IRequestHandler { }
    public interface IContextMenuHandler { }
    public interface IAudioHandler { }

    /// <summary>The browser's script, navigation and input calls; with no engine there is never a browser to
    /// reach, so those that need one throw as GetBrowser does and the rest do nothing.</summary>
    public static class WebBrowserExtensions
    {
        public static IBrowserHost GetBrowserHost(this IWebBrowser browser) => browser.GetBrowser().GetHost();

        /// <summary>
        /// Drops useImmediatelyInvokedFuncExpression, which CefSharp passes on to the frame. It
        /// reaches the frame through GetBrowser, so against this stub's control it throws.
        /// </summary>
        public static Task<JavascriptResponse> EvaluateScriptAsync(this IWebBrowser browser, string script,
            TimeSpan? timeout = null, bool useImmediatelyInvokedFuncExpression = false)
            => browser.GetBrowser().MainFrame.EvaluateScriptAsync(script, timeout: timeout);

        /// <summary>
        /// CefSharp navigates back or forward or reloads the page here. In this stub Back, Forward
        /// and Reload, like SetAsPopup, return without doing anything.
        /// </summary>
        public static void Back(this IWebBrowser browser) { }
        public static void Forward(this IWebBrowser browser) { }
        public static void Reload(this IWebBrowser browser) { }
        public static void SetAsPopup(this IWebBrowser browser) { }

        /// <summary>
        /// Completes at once with 0 and sends nothing, whereas CefSharp sends the DevTools method
        /// to the browser.
        /// </summary>
        public static Task<int> ExecuteDevToolsMethodAsync(this IBrowser browser, int messageId, string method,
            IDictionary<string, object>? parameters = null) => Task.FromResult(0);

        public static void SendMouseClickEvent(this IBrowserHost host, int x, int y, MouseButtonType mouseButtonType,
            bool mouseUp, int clickCount, CefEventFlags modifiers)
            => host.SendMouseClickEvent(new MouseEvent(x, y, modifiers), mouseButtonType, mouseUp, clickCount);
    }
}

namespace CefSharp.Enums
{
    public enum ResultCode { NormalExit = 0 }
    public enum ChannelLayout { LayoutStereo = 3 }
}

namespace CefSharp.Structs
{
    public struct AudioParameters
    {
        public Enums.ChannelLayout ChannelLayout { get; set; }
        public int SampleRate { get; set; }
        public int FramesPerBuffer { get; set; }
    }
}
