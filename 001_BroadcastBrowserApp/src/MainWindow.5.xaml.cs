/*
 * Runs the window's startup and a scripted output-scaling acceptance run. InitializeAsync loads
 * preferences, bookmarks and the saved workspace, and rebuilds tabs from it with range-checked
 * values. It then discovers devices, configures outputs, restores output sessions, and starts the
 * timers. RunOutputScalingAcceptance routes the first tab to two outputs with different filters
 * and checks that changing the filter keeps the sessions. It writes PASS/FAIL lines to result.txt,
 * then closes the window, which shuts down the dispatcher.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BroadcastBrowser.Core;
using BroadcastBrowser.Graphics;

namespace BroadcastBrowser.App;

public partial class MainWindow : Window
{
    private async Task InitializeAsync()
    {
        // On failure the preferences field keeps its previous value, and only the status text
        // reports the error.
        try { preferences = AppPreferences.Load(); }
        catch (Exception exception) { Status.Text = "Could not load preferences: " + exception.Message; }
        AutoSaveWorkspaceOnExit.IsChecked = preferences.AutoSaveWorkspaceOnExit;
        LoadBookmarks();
        ShowSettings? session = null;
        try { session = ShowSettings.Load(); }
        catch (Exception exception)
        {
            // Records that the restore failed; the original workspace is left untouched, as the
            // warning text tells the user.
            workspaceRestoreFailed = true;
            WorkspaceWarning.Text = "Could not restore workspace: " + exception.Message +
                " Automatic saving is paused for this session. The original workspace is preserved. Use Save workspace to save the current workspace and back up the original.";
            WorkspaceWarning.Visibility = Visibility.Visible;
        }
        // When there is no session, because none was saved or loading it threw, two sample pages
        // at 1920x1080 open instead.
        List<TabSettings> savedTabs = session?.Tabs ?? [
            new(Sample("welcome.html"), 1920, 1080, 0, false, PageColorMode.Default), new(Sample("lower-third.html"), 1920, 1080, 0, false, PageColorMode.Default)];
        foreach (TabSettings item in savedTabs)
        {
            var view = AddTab(item.Address, item.Id);
            // Each axis falls back to its own default, so a saved 100x720 becomes 1920x720.
            view.Width = item.Width is >= 320 and <= 7680 ? item.Width : 1920;
            view.Height = item.Height is >= 240 and <= 4320 ? item.Height : 1080;
            // A saved zoom of 9 becomes 5, and -7 becomes -3.
            view.ZoomLevel = Math.Clamp(item.Zoom, -3, 5);
            view.SetAppearance(item.TransparentBackground, item.ColorMode);
            view.AudioMuted = item.AudioMuted;
            view.Audio.GainDb = item.AudioGainDb;
        }
        // Ensures tabs[0] exists for SelectTab even when the saved tab list was empty.
        if (tabs.Count == 0) AddTab(Sample("welcome.html"));
        SelectTab(tabs[0]);
        // In smoke-test mode, any saved output whose device id lacks the "preview:" prefix aborts
        // startup.
        if (BrowserApplication.SmokeTestSession && session?.Outputs.Any(o => !o.DeviceId.StartsWith("preview:", StringComparison.Ordinal)) == true)
            throw new InvalidOperationException("Session restore smoke tests support software monitors only.");
        await DiscoverAsync();
        Configure(session?.Outputs ?? [new("Program", "preview:1", "1080p30", false), new("DSM 1", "preview:2", "720p30", false)]);
        Status.Text = "Ready. Add or configure devices in Outputs, start an output, then use a tab’s destination buttons to route it.";
        await RestoreOutputSessionsAsync(session?.OutputSessions, true);
        // Timers start only after tabs and outputs have been set up.
        statusTimer.Start();
        deviceTimer.Start();
    }

    private async Task RunOutputScalingAcceptance(string directory)
    {
        var log = new List<string>();
        // Failures are logged rather than thrown, so later checks still run.
        void Check(bool condition, string name) => log.Add((condition ? "PASS " : "FAIL ") + name);
        try
        {
            var browser = tabs[0];
            await WaitForAsync(() => !browser.IsLoading);
            await SaveWorkspaceAsync();
            await CheckOutputPreferencesAsync(log);
            var capabilities = Resampling.Probe();
            Check(capabilities.UnavailableReason(ResampleFilter.HighQualityCubic, 0, 0) is null,
                "Hardware high-quality bicubic available: " + capabilities.AdapterName);
            // Both outputs stretch the source: the 720p one uses high-quality cubic filtering, and
            // the 1080p one matches the source raster.
            Configure([
                new("Filtered", "preview:1", "720p30", false, AlphaMode.Premultiplied, ScaleMode.Stretch, null, null, 16, ResampleFilter.HighQualityCubic),
                new("Direct", "preview:2", "1080p30", false, AlphaMode.Premultiplied, ScaleMode.Stretch, null, null, 16)]);
            // Both destinations take the first tab as their program source before starting
            // concurrently.
            foreach (var destination in destinations) destination.Route.Take(browser);
            await Task.WhenAll(destinations.Select(d => d.StartAsync()));
            var filtered = destinations[0];
            var direct = destinations[1];
            Check(filtered.Output is not null && direct.Output is not null, "Filtered and matching-raster outputs start together");
            await WaitForAsync(new FilterTestState { filtered = filtered }.FilteredOutputRunning);
            Check(filtered.Output!.Statistics.Error == null, "Live Chromium frames scale from 1080p to 720p through Direct2D");
            await SaveWorkspaceAsync();
            Check(ShowSettings.Load()!.Outputs[0].Filter == ResampleFilter.HighQualityCubic, "Workspace saves the selected filter");
            var beforeDirect = direct.Output;
            var beforeFiltered = filtered.Output;
            // Only the filter changes; the following check requires both output objects and the
            // route to be the same as before.
            await filtered.ReconfigureAsync(filtered.Configuration with { Filter = ResampleFilter.CpuNearestNeighbor });
            Check(filtered.Output == beforeFiltered && direct.Output == beforeDirect && filtered.Route.ProgramTabId == browser.Id,
                "Changing filter preserves both sessions and the source route");
            await filtered.StartAsync();
            Check(filtered.Output is not null, "Output restarts with CpuNearestNeighbor filtering");
            await WaitForAsync(new FilterTestState { filtered = filtered }.FilteredOutputRunningAgain);
            Check(filtered.Output!.Statistics.Error == null, "Restarted filter renders without resource errors");
            // Clears the route, waits briefly, then retakes it, so the final check covers release
            // after that cycle plus stop.
            filtered.Route.Clear();
            await Task.Delay(150);
            filtered.Route.Take(browser);
            await Task.WhenAll(destinations.Select(d => d.StopAsync()));
            Check(destinations.All(d => d.Output is null && d.Error is null), "Clear, retake, and stop release output resources");
        }
        catch (Exception exception) { log.Add("FAIL " + exception); }
        finally { File.WriteAllLines(Path.Combine(directory, "result.txt"), log); Closed += (_, _) => Dispatcher.InvokeShutdown(); Close(); }
    }
}
