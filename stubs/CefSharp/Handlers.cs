// Stand-in for CefSharp's handler base classes (see Cef.cs): the virtual methods Broadcast Browser overrides, with
// Chromium's defaults. Without an engine nothing calls them.
using CefSharp.Structs;

namespace CefSharp.Handler
{
    public class AudioHandler : IAudioHandler
    {
        protected virtual bool GetAudioParameters(IWebBrowser chromiumWebBrowser, IBrowser browser, ref AudioParameters parameters) => false;
        protected virtual void OnAudioStreamStarted(IWebBrowser chromiumWebBrowser, IBrowser browser, AudioParameters parameters, int channels) { }
        protected virtual void OnAudioStreamPacket(IWebBrowser chromiumWebBrowser, IBrowser browser, IntPtr data, int noOfFrames, long pts) { }
        protected virtual void OnAudioStreamStopped(IWebBrowser chromiumWebBrowser, IBrowser browser) { }
        protected virtual void OnAudioStreamError(IWebBrowser chromiumWebBrowser, IBrowser browser, string errorMessage) { }
    }

    public class LifeSpanHandler : ILifeSpanHandler
    {
        protected virtual bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl,
            string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures,
            IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            newBrowser = null!;
            return false;
        }

        protected virtual bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser) => false;
    }

    public class RequestHandler : IRequestHandler
    {
        protected virtual void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser,
            CefTerminationStatus status, int errorCode, string errorMessage) { }
    }
}

namespace CefSharp.Wpf.Handler
{
    /// <summary>A context-menu command with the menu's values copied out, so it can run after the menu closed.</summary>
    public sealed class ContextMenuExecuteModel(CefMenuCommand menuCommand, IList<string> dictionarySuggestions, int xCoord,
        int yCoord, string selectionText, string misspelledWord)
    {
        public CefMenuCommand MenuCommand { get; } = menuCommand;
        public IList<string> DictionarySuggestions { get; } = dictionarySuggestions;
        public int XCoord { get; } = xCoord;
        public int YCoord { get; } = yCoord;
        public string SelectionText { get; } = selectionText;
        public string MisspelledWord { get; } = misspelledWord;
    }

    /// <summary>
    /// addDevtoolsMenuItems is accepted but never stored or read here; in CefSharp.Wpf it adds
    /// DevTools entries to the menu.
    /// </summary>
    public class ContextMenuHandler(bool addDevtoolsMenuItems = false) : IContextMenuHandler
    {
        /// <summary>
        /// Returns false without building anything, whereas CefSharp.Wpf's handler opens a WPF
        /// context menu built from the model and returns true.
        /// </summary>
        protected virtual bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback) => false;

        protected virtual void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame) { }

        /// <summary>Runs the chosen command in the browser; with no engine there is nothing to run.</summary>
        protected virtual void ExecuteCommand(IBrowser browser, ContextMenuExecuteModel model) { }
    }
}
