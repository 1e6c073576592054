/*
 * Hosts pages' popups inside new BrowserSurface controls rendered windowless, and routes their
 * closing back to the application. OnBeforePopup builds the surface on its UI thread and hands it
 * to attach; DoClose later passes it to closed and disposes it there.
 */
using System.Windows.Interop;
using CefSharp;
using CefSharp.Handler;
namespace BroadcastBrowser.App;

internal sealed class TabLifeSpanHandler: LifeSpanHandler
{
   private readonly Action<BrowserSurface> attach;
   private readonly Action<BrowserSurface> closed;

   public TabLifeSpanHandler(
      Action<BrowserSurface> attach ,
      Action<BrowserSurface> closed )
   {
      this.attach = attach;
      this.closed = closed;
   }

   public static ILifeSpanHandler Create(
      Action<BrowserSurface> attach ,
      Action<BrowserSurface> closed )
   {
      return new TabLifeSpanHandler( attach , closed );
   }

   protected override bool OnBeforePopup(
      IWebBrowser browserControl ,
      IBrowser browser ,
      IFrame frame ,
      string targetUrl ,
      string targetFrameName ,
      WindowOpenDisposition targetDisposition ,
      bool userGesture ,
      IPopupFeatures popupFeatures ,
      IWindowInfo windowInfo ,
      IBrowserSettings browserSettings ,
      ref bool noJavascriptAccess ,
      out IWebBrowser newBrowser )
   {
      newBrowser = null!;

      if (browserControl is not BrowserSurface owner
         || owner.Dispatcher.HasShutdownStarted
         || owner.IsDisposed )
      {
         // Returning true cancels the popup when there is no live surface to own it.
         return true;
      }

      BrowserSurface popup = null!;

      owner.Dispatcher.Invoke(() =>
      {
         popup = new BrowserSurface( null );
         popup.SetAsPopup();

         // The popup shares this handler so its own close also reaches DoClose. GetWindow runs
         // after attach, and finds a window only if the popup is in one by then; that window's
         // handle becomes the windowless parent, zero when there is none.
         popup.LifeSpanHandler = this ;
         attach( popup );

         var window = System.Windows.Window.GetWindow( popup );

         var handle = window is null
            ? IntPtr.Zero
            : new WindowInteropHelper( window ).EnsureHandle();

         windowInfo.SetAsWindowless( handle );
      });

      newBrowser = popup;
      return false;
   }

   protected override bool DoClose(
      IWebBrowser browserControl ,
      IBrowser browser )
   {
      // Only a live popup surface whose own browser matches is handled here; anything else returns
      // false and closes the default way.
      if (!browser.IsPopup
         || browserControl is not BrowserSurface popup
         || popup.IsDisposed
         || popup.GetBrowser()?.Identifier != browser.Identifier )
      {
         return false;
      }

      if (popup.Dispatcher.HasShutdownStarted )
         return true;

      popup.Dispatcher.Invoke(() =>
      {
         closed( popup );

         if (!popup.IsDisposed )
            popup.Dispose();
      });

      return true;
   }
}
