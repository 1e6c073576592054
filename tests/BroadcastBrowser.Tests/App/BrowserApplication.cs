namespace BroadcastBrowser.App;

/// <summary>Test-side holder of the one BrowserApplication property that the App's compiled settings
/// files read; the WPF application itself is not part of the tests.</summary>
static class BrowserApplication
{
    public static string DataDirectory { get; set; } = "";
}
