/*
 * Wraps a Velopack update manager bound to a fixed feed and channel and enforces the order check,
 * download, install. Each step clears or tests the state left by the previous one, so a new check
 * invalidates an earlier download.
 */
using Velopack;
using Velopack.Sources;

namespace BroadcastBrowser.App;

internal sealed class AppUpdates(UpdateManager manager)
{
    internal const string FeedUrl = "https://downloads.example/bin/bb/update/";
    private UpdateInfo? available;
    internal bool IsInstalled => manager.IsInstalled;
    internal string CurrentVersion => manager.CurrentVersion?.ToString() ?? "Development build";
    internal string? AvailableVersion => available?.TargetFullRelease.Version.ToString();
    internal bool ReadyToInstall { get; private set; }

    internal static AppUpdates Create() => new(new UpdateManager(FeedUrl,
        new UpdateOptions { ExplicitChannel = "win", AllowVersionDowngrade = false }));
    internal async Task CheckAsync()
    {
        available = null; ReadyToInstall = false;
        if (!IsInstalled) throw new InvalidOperationException("Install Broadcast Browser using Setup to enable software updates.");
        available = await manager.CheckForUpdatesAsync();
    }
    internal async Task DownloadAsync(Action<int> progress, CancellationToken cancellationToken)
    {
        ReadyToInstall = false;
        if (available is null) throw new InvalidOperationException("Check for an update before downloading.");
        await manager.DownloadUpdatesAsync(available, progress, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // This flag is set only after the download finishes without cancellation, which is the
        // condition PrepareInstall requires.
        ReadyToInstall = true;
    }
    internal Action PrepareInstall()
    {
        if (!ReadyToInstall) throw new InvalidOperationException("Download and verify the update before installing.");
        var release = available!.TargetFullRelease;
        // The release is captured now so the returned action can run later, once the caller is
        // ready to exit.
        return () => manager.WaitExitThenApplyUpdates(release, false, true);
    }
}
