using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace BroadcastBrowser.App;

/// <summary>The address of the product's purchase page.</summary>
internal static class ProductLinks
{
    private const string PurchaseUrl = "https://www.store.example/software.php#product-broadcastbrowser";

    /// <summary>A paragraph holding the purchase link. Opens the address in the
    /// default browser; a browser that will not open leaves the address in a
    /// message box to copy.</summary>
    internal static TextBlock Purchase(Window owner)
    {
        var link = new Hyperlink(new Run("Purchase Broadcast Browser")) { NavigateUri = new Uri(PurchaseUrl), ToolTip = "Purchase a license — opens in your default browser" };
        link.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
        // Handled stops the hyperlink from navigating itself; the address opens through the shell
        // instead.
        link.RequestNavigate += (_, e) =>
        {
            e.Handled = true;
            // UseShellExecute hands the address to the default browser.
            try { Process.Start(new ProcessStartInfo(PurchaseUrl) { UseShellExecute = true }); }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
            { MessageBox.Show(owner, "Could not open your browser. Copy this address into a browser:\n\n" + PurchaseUrl, "Purchase Broadcast Browser", MessageBoxButton.OK, MessageBoxImage.Information); }
        };
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        note.Inlines.Add(link);
        return note;
    }
}
