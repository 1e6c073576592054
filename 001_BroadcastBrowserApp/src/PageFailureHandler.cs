using CefSharp;
using CefSharp.Handler;

namespace BroadcastBrowser.App;

/// <summary>Turns the renderer-process termination CefSharp reports into the
/// page fault the app shows.</summary>
internal sealed class PageFailureHandler(Action<string> failed) : RequestHandler
{
    /// <summary>
    /// Any renderer termination status reports the same fault message; the status, code and text
    /// are not passed on.
    /// </summary>
    protected override void OnRenderProcessTerminated(
        IWebBrowser browserControl,
        IBrowser browser,
        CefTerminationStatus status,
        int errorCode,
        string errorMessage)
        => failed("The page renderer stopped. Reload the page, check its content, and route it again.");
}
