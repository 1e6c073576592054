using System.Diagnostics;

namespace BroadcastBrowser.Tests;

static class Wait
{
    /// <summary>Polls every 10 ms until the condition holds, failing after ten seconds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "Timed out waiting for the condition.");
            await Task.Delay(10);
        }
    }
}
