/*
 * Builds and refreshes one card per output destination, runs output start, stop, setup and
 * removal, saves the workspace and the auto-save preference, and handles the browser toolbar for
 * the selected tab. BuildOutputs creates each card's controls and registers them in collections
 * keyed by destination. UpdateOutputStatus then reads those collections to refresh text,
 * thumbnails and button states, so BuildOutputs must run for the current destinations first. Setup
 * and removal share the setupBusy guard and both go through SaveOutputConfigurationAsync. That
 * method confirms the interruption, applies the settings, restarts the outputs that were running,
 * then persists the workspace. Navigation and view commands pass through CanEdit, which refuses
 * when no tab is selected or when the selected tab is routed while locked.
 */
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;
using CefSharp;
using Cef = CefSharp.Cef;
using System.Windows.Threading;
using BroadcastBrowser.Core;
using BroadcastBrowser.DeckLink;
using BroadcastBrowser.Graphics;
using Zenvarex;
using Microsoft.Win32;
using Velopack;

namespace BroadcastBrowser.App;

public partial class MainWindow : Window {
    /// <summary>
    /// Every registry is emptied before the cards are recreated, so controls of removed
    /// destinations don't linger and each destination is registered once with its new controls.
    /// </summary>
    private void BuildOutputs() {
        OutputCards.Children.Clear();
        outputManagement.Clear();
        outputLabels.Clear();
        powerButtons.Clear();
        outputThumbnails.Clear();
        OutputsEmpty.Visibility = destinations.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var destination in destinations) {
            StackPanel details = new() { Width = 290 };
            DockPanel heading = new();
            var delete = OutputIconButton("\uE74D", "Stop and remove this output");
            AutomationProperties.SetName(delete, "Remove output " + destination.Route.Name);
            // Each lambda captures the loop's destination, so every card's buttons act on their
            // own output.
            delete.Click += async (_, _) => await RunUiOperationAsync(() => RemoveOutputAsync(destination), "Could not remove output");
            DockPanel.SetDock(delete, Dock.Right);
            heading.Children.Add(delete);
            // Controls in outputManagement are enabled or disabled together by UpdateOutputStatus,
            // following SetupButton.
            outputManagement.Add(delete);
            heading.Children.Add(new Border { Width = 18, Height = 18, Background = new SolidColorBrush(DestinationColor(destination)), CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 10, 0) });
            heading.Children.Add(new TextBlock { Text = destination.Route.Name, FontSize = 18, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = destination.Route.Name, FontWeight = FontWeights.SemiBold });
            details.Children.Add(heading);
            // Shows the device mode whose Id or Name equals the configured ModeId. If the device
            // is null or no mode matches, the raw ModeId is shown, for example "Unavailable device
            // · " followed by the stored ModeId.
            details.Children.Add(new TextBlock { Text = (destination.Device?.Name ?? "Unavailable device") + " · " + (destination.Device?.Modes.FirstOrDefault(m => destination.Configuration.ModeId is var id && (m.Id == id || m.Name == id))?.Name ?? destination.Configuration.ModeId), FontSize = 11, Foreground = ThemeBrush("MutedTextBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) });
            var thumbnail = new OutputThumbnail();
            outputThumbnails.Add(destination, thumbnail);
            details.Children.Add(thumbnail.View);
            TextBlock status = new() { TextWrapping = TextWrapping.Wrap, MinHeight = 48, FontSize = 12 };
            details.Children.Add(status);
            outputLabels.Add(destination, status);
            WrapPanel buttons = new();
            details.Children.Add(buttons);
            // UpdateOutputStatus casts this button's Content to TextBlock to swap the start and
            // stop glyphs.
            var power = OutputIconButton("\uE768", "Start output");
            powerButtons.Add(destination, power);
            buttons.Children.Add(power);
            power.Click += async (_, _) => await RunUiOperationAsync(() => ToggleOutputAsync(destination, power), "Output control failed");
            Button clear = new() { Content = "Clear", ToolTip = "Send transparent black (black for opaque outputs) and silence" };
            buttons.Children.Add(clear);
            clear.Click += new dd { agy = this, destination = destination }.OnClearRouteClick;
            StackPanel configure = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
            configure.Children.Add(new TextBlock { Text = "\uE713", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            configure.Children.Add(new TextBlock { Text = "Configure", VerticalAlignment = VerticalAlignment.Center });
            Button changeDevice = new() { Content = configure, ToolTip = "Configure this output" };
            AutomationProperties.SetName(changeDevice, "Configure output " + destination.Route.Name);
            changeDevice.Click += async (_, _) => await RunUiOperationAsync(() => EditOutputAsync(destination), "Could not open output setup");
            buttons.Children.Add(changeDevice);
            outputManagement.Add(changeDevice);
            OutputCards.Children.Add(new Border { Background = ThemeBrush("PanelBrush"), CornerRadius = new CornerRadius(8), Padding = new Thickness(16), Margin = new Thickness(0, 0, 16, 16), Child = details });
        }
        // Fills the freshly built labels, thumbnails and buttons right away instead of waiting for
        // the next refresh.
        UpdateOutputStatus();
    }
    
    /// <summary>
    /// Recomputes every card from live destination and tab state, then recomputes the window-wide
    /// setup and resume controls.
    /// </summary>
    private void UpdateOutputStatus() {
        foreach (var destination in destinations) {
            var output = destination.Output?.Statistics;
            var routedTab = tabs.FirstOrDefault(t => t.Id == destination.Route.ProgramTabId);
            // Priority order: Busy wins, then unavailable, then no output (STOPPED). A running
            // output with no statistics error is RUNNING; otherwise it is FAULT. For example, an
            // available destination whose output reports an error shows FAULT.
            var state = destination.Busy ? "Working…" : !destination.Available ? "UNAVAILABLE" : destination.Output == null ? "STOPPED" : output?.Error == null ? "RUNNING" : "FAULT";
            // Outputs from the "gpu" provider report only render ticks. Other providers also
            // report late and dropped frame counts.
            var timing = destination.Device?.ProviderId == "gpu"
                ? $"{output?.Frames ?? 0:N0} render ticks · best-effort display timing"
                : $"{output?.Frames ?? 0:N0} frames · {output?.LateFrames ?? 0} late · {output?.DroppedFrames ?? 0} dropped";
            // The first line names the routed tab, or "Clear" when no tab matches the route. The
            // second line prefers the destination error, then the output error, then the timing
            // counts.
            outputLabels[destination].Text = state + " · " + (routedTab == null ? "Clear" : ShortTitle(routedTab)) + "\n" + (destination.Error ?? output?.Error ?? timing);
            if (output?.InputStatus != null) outputLabels[destination].Text += "\n" + output.InputStatus;
            outputLabels[destination].Text += "\n" + destination.AudioStatus;
            if (output?.AudioStatus != null) outputLabels[destination].Text += "\n" + output.AudioStatus;
            if (routedTab?.AudioMuted == true) outputLabels[destination].Text += " · TAB MUTED";
            else if (routedTab?.Audio.Error is { } audioProblem) outputLabels[destination].Text += "\nAudio capture: " + audioProblem;
            // The frame is disposed at the end of each iteration. Thumbnails are only redrawn
            // while the outputs view is shown and the window isn't minimized, but the source size
            // is still appended whenever a frame exists.
            using var frame = routedTab?.AcquireFrame();
            if (showingOutputs && IsVisible && WindowState != WindowState.Minimized) outputThumbnails[destination].Update(destination, frame);
            if (frame != null) outputLabels[destination].Text += $"\nSource: {frame.Width} × {frame.Height}";
            ((TextBlock)powerButtons[destination].Content).Text = destination.Output == null ? "\uE768" : "\uE71A";
            var action = destination.Output == null ? "Start" : "Stop";
            powerButtons[destination].ToolTip = action + " output";
            AutomationProperties.SetName(powerButtons[destination], action + " output " + destination.Route.Name);
            // A running output stays stoppable even if its device became unavailable. Starting
            // needs the device available, the destination idle and no setup in progress.
            powerButtons[destination].IsEnabled = !destination.Busy && !setupBusy && (destination.Available || destination.Output != null);
        }
        SetupButton.IsEnabled = !setupBusy && !destinations.Any(d => d.Busy);
        // Drops pending resume ids that no destination uses any more, or whose destination is
        // already running again.
        pendingResume.RemoveWhere(id => !destinations.Any(d => d.Configuration.DeviceId == id) || destinations.Any(d => d.Configuration.DeviceId == id && d.Output != null));
        ResumeBanner.Visibility = !string.IsNullOrEmpty(RestoreIssues.Text) && !resumeBannerDismissed ? Visibility.Visible : Visibility.Collapsed;
        ResumeButton.Visibility = pendingResume.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Resume also waits until initialization is over and is blocked during shutdown.
        ResumeButton.IsEnabled = SetupButton.IsEnabled && !initializing && !shuttingDown;
        foreach (var control in outputManagement) control.IsEnabled = SetupButton.IsEnabled;
    }
    
    private void Setup_Click(object sender, RoutedEventArgs e) => RunUiOperationAsync(() => EditOutputAsync(null), "Output setup failed");
    
    /// <summary>
    /// The button is disabled for the operation. The finally block rebuilds tabs and status, which
    /// restores IsEnabled even when the stop confirmation is declined.
    /// </summary>
    private async Task ToggleOutputAsync(Destination destination, Button power) {
        power.IsEnabled = false;
        try {
            if (destination.Output == null) { await StartReadyOutputAsync(destination); }
            else if (!ConfirmZenvarexStop([destination], "Stop this source?")) return;
            else await destination.StopAsync();
        } finally {
            BuildTabs();
            UpdateOutputStatus();
        }
    }
 
    /// <summary>
    /// A null target means a new output is being added. Running devices are captured before the
    /// dialog so the same outputs can be resumed whether the dialog is saved or cancelled.
    /// </summary>
    private async Task EditOutputAsync(Destination? target) {
        // Guards against reentry while another setup runs or any destination is busy.
        if (setupBusy || destinations.Any(d => d.Busy)) return;
        setupBusy = true;
        var runningDevices = destinations.Where(d => d.Output != null).Select(d => d.Configuration.DeviceId).ToHashSet();
        UpdateOutputStatus();
        try {
            // Any pending device refresh is awaited before discovery and again after the dialog
            // closes, so the dialog and the save don't overlap a refresh.
            await deviceRefresh;
            await DiscoverAsync();
            var dialog = new OutputSetupWindow(devices, target?.Configuration, discoveryMessage, otherOutputs: destinations.Where(d => d != target).Select(d => d.Configuration)) { Owner = this };
            setupDialog = dialog;
            var save = dialog.ShowDialog() == true;
            setupDialog = null;
            await deviceRefresh;
            if (save) {
                // Keeps the existing order, swaps in the dialog result for the edited destination,
                // and appends it when adding.
                var configurations = destinations.Select(d => d == target ? dialog.Result : d.Configuration).ToList();
                if (target == null) configurations.Add(dialog.Result);
                await SaveOutputConfigurationAsync(configurations, runningDevices);
            } else await ResumeConfiguredOutputsAsync(runningDevices);
        } catch (Exception error) {
            Status.Text = "Output setup failed: " + error.Message;
        } finally {
            // Cleared again here because an exception from ShowDialog would skip the earlier
            // reset.
            setupDialog = null;
            setupBusy = false;
            UpdateOutputStatus();
        }
    }
    
    /// <summary>
    /// Saves every configuration except the target's. No running-device snapshot is passed, so
    /// SaveOutputConfigurationAsync takes its own.
    /// </summary>
    private async Task RemoveOutputAsync(Destination target) {
        if (setupBusy || destinations.Any(d => d.Busy)) return;
        setupBusy = true;
        UpdateOutputStatus();
        try {
            await deviceRefresh;
            var configurations = new List<DestinationSettings>();
            configurations.AddRange(destinations.Where(d => d != target).Select(d => d.Configuration));
            await SaveOutputConfigurationAsync(configurations);
        } catch (Exception error) {
            Status.Text = "Could not remove output: " + error.Message;
        } finally {
            setupBusy = false;
            UpdateOutputStatus();
        }
    }
    
    /// <summary>
    /// On refusal because of the live lock, it also writes the reason to the status bar.
    /// </summary>
    private bool CanEdit() {
        if (selected == null) return false;
        if (LockLive.IsChecked == true && IsRouted(selected)) {
            Status.Text = "This tab is routed. Unlock interaction to edit it.";
            return false;
        }
        return true;
    }
    
    private void Navigate() {
        if (!CanEdit()) return;
        var raw = Address.Text.Trim();
        if (string.IsNullOrEmpty(raw)) return;
        if (!raw.Contains("://") && !raw.StartsWith("about:")) raw = "https://" + raw;
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https" or "file" or "about")) {
            Status.Text = "Enter an HTTP(S) address or a file:// URL for a local HTML page.";
            return;
        }
        // CanEdit returned true, so selected is non-null here.
        selected!.Load(uri.AbsoluteUri);
    }
    
    private async Task SaveOutputConfigurationAsync(IEnumerable<DestinationSettings> configurations, HashSet<string>? runningDevices = null) {
        var requested = configurations.ToArray();
        // A destination is interrupted when its device is missing from the request or its new
        // settings need a restart. First is reached only after Any found a match, so it can't
        // throw. With duplicate device ids, the first matching settings are used.
        var restarting = destinations.Where(destination =>
            !requested.Any(settings => settings.DeviceId == destination.Configuration.DeviceId) ||
            destination.RequiresOutputRestart(requested.First(settings => settings.DeviceId == destination.Configuration.DeviceId))).ToArray();
        // Declining the Zenvarex confirmation abandons the whole save: nothing is applied, resumed
        // or written to the workspace.
        if (!ConfirmZenvarexStop(restarting, "Apply these changes and interrupt the affected sources?")) return;
        configurations = requested;
        // When no snapshot was passed, running devices are captured here, before
        // ApplyConfigurationAsync changes anything.
        runningDevices ??= destinations.Where(d => d.Output != null).Select(d => d.Configuration.DeviceId).ToHashSet();
        await ApplyConfigurationAsync(configurations);
        // The failure text begins with a space so it can be appended directly to the success
        // message.
        var failures = await ResumeConfiguredOutputsAsync(runningDevices);
        if (await SaveWorkspaceAsync())
            Status.Text = "Output setup saved. Previously running outputs resumed with their configured settings; existing device routes are retained. New outputs remain stopped." + failures;
    }
    
    /// <summary>
    /// Restarts each destination whose device id is in the snapshot. A start counts as failed when
    /// no output exists or it reports an error, for example "Main (could not start)". Returns an
    /// empty string when all succeed.
    /// </summary>
    private async Task<string> ResumeConfiguredOutputsAsync(HashSet<string> runningDevices) {
        var failures = new List<string>();
        foreach (var destination in destinations.Where(d => runningDevices.Contains(d.Configuration.DeviceId))) {
            await destination.StartAsync();
            if (destination.Output == null || destination.Output.Statistics.Error != null) failures.Add($"{destination.Route.Name} ({destination.Error ?? destination.Output?.Statistics.Error ?? "could not start"})");
        }
        UpdateOutputStatus();
        var failure = failures.Count == 0 ? "" : " Not resumed: " + string.Join("; ", failures);
        // TrimStart drops the leading space when the failure text stands alone in the status bar.
        if (failures.Count > 0) Status.Text = failure.TrimStart();
        return failure;
    }
    
    private async Task<bool> SaveWorkspaceAsync() {
        // The semaphore serializes saves so concurrent callers can't interleave writes to the
        // settings file.
        await workspaceSaves.WaitAsync();
        try {
            // After a failed restore, the current settings file is copied to a uniquely named
            // backup before being overwritten. A missing file is skipped.
            if (workspaceRestoreFailed) {
                byte[]? original = null;
                try { original = await File.ReadAllBytesAsync(ShowSettings.FilePath); } catch (FileNotFoundException) { }
                if (original != null) await SettingsStorage.WriteAsync(ShowSettings.FilePath + ".unrestored-" + Guid.NewGuid().ToString("N") + ".bak", original);
            }
            await CaptureWorkspace().SaveAsync();
            Status.Text = "Workspace saved.";
            workspaceRestoreFailed = false;
            WorkspaceWarning.Visibility = Visibility.Collapsed;
            return true;
        } catch (Exception error) { Status.Text = "Save failed: " + error.Message; return false; }
        finally { workspaceSaves.Release(); }
    }
    
    private async void Save_Click(object s, RoutedEventArgs e) => await SaveWorkspaceAsync();

    /// <summary>
    /// The save task is stored in preferenceSave rather than awaited here.
    /// </summary>
    private void AutoSaveWorkspaceOnExit_Click(object sender, RoutedEventArgs e) => preferenceSave = SaveAutoSavePreferenceAsync();

    private async Task SaveAutoSavePreferenceAsync() {
        AutoSaveWorkspaceOnExit.IsEnabled = false;
        // The with-expression builds a changed copy, and preferences is replaced only after it
        // saves. On failure the checkbox is reset to the stored value.
        var changed = preferences with { AutoSaveWorkspaceOnExit = AutoSaveWorkspaceOnExit.IsChecked == true };
        try {
            await changed.SaveAsync();
            preferences = changed;
            Status.Text = changed.AutoSaveWorkspaceOnExit ? "Workspace will be saved automatically on exit." : "Automatic save on exit is off. Use Save workspace to keep workspace changes.";
        } catch (Exception error) {
            AutoSaveWorkspaceOnExit.IsChecked = preferences.AutoSaveWorkspaceOnExit;
            Status.Text = "Could not save preference: " + error.Message;
        } finally { AutoSaveWorkspaceOnExit.IsEnabled = true; }
    }

    private void NewTab_Click(object s, RoutedEventArgs e) => AddTab(Sample("welcome.html"));
    
    private void Go_Click(object s, RoutedEventArgs e) => Navigate();
    
    private void Address_KeyDown(object s, KeyEventArgs e) {
        if (e.Key == Key.Enter)
            Navigate();
    }
    
    private void Back_Click(object s, RoutedEventArgs e) {
        if (CanEdit() && selected!.CanGoBack)
            selected!.Back();
    }
    
    private void Forward_Click(object s, RoutedEventArgs e) {
        if (CanEdit() && selected!.CanGoForward)
            selected!.Forward();
    }
    
    private void Reload_Click(object s, RoutedEventArgs e) {
        if (CanEdit())
            selected!.Reload();
    }
    
    /// <summary>
    /// Zoom moves in steps of 0.5 and is clamped to the range -3 to 5. UpdateInteraction runs even
    /// when editing is refused.
    /// </summary>
    private void ZoomIn_Click(object s, RoutedEventArgs e) {
        if (CanEdit())
            selected!.ZoomLevel = Math.Min(5, selected!.ZoomLevel + .5);
        UpdateInteraction();
    }
    
    private void ZoomOut_Click(object s, RoutedEventArgs e) {
        if (CanEdit())
            selected!.ZoomLevel = Math.Max(-3, selected!.ZoomLevel - .5);
        UpdateInteraction();
    }
    
    private void ZoomReset_Click(object s, RoutedEventArgs e) {
        if (CanEdit())
            selected!.ZoomLevel = 0;
        UpdateInteraction();
    }
    
    private void Lock_Changed(object s, RoutedEventArgs e) => UpdateInteraction();
    
    /// <summary>
    /// When editing is refused, SelectTab resets the controls to the tab's real state.
    /// </summary>
    private void Appearance_Click(object sender, RoutedEventArgs e) {
        if (updating || selected == null)
            return;
        if (!CanEdit()) {
            SelectTab(selected);
            return;
        }
        // Light and Dark are kept mutually exclusive. When neither is checked, the page uses
        // PageColorMode.Default.
        if (sender == LightPage && LightPage.IsChecked == true)
            DarkPage.IsChecked = false;
        if (sender == DarkPage && DarkPage.IsChecked == true)
            LightPage.IsChecked = false;
        selected!.SetAppearance(TransparentPage.IsChecked == true, LightPage.IsChecked == true ? PageColorMode.Light : DarkPage.IsChecked == true ? PageColorMode.Dark : PageColorMode.Default);
    }
    
    /// <summary>
    /// Index 1 is 1280×720, 2 is 1024×768, 3 is 3840×2160 and 4 is 7680×4320. Index 0 and any other
    /// index fall back to 1920×1080.
    /// </summary>
    private void Viewport_Changed(object s, SelectionChangedEventArgs e) {
        if (updating || selected == null)
            return;
        if (!CanEdit()) {
            SelectTab(selected);
            return;
        }
        (selected!.Width, selected!.Height) = Viewport.SelectedIndex switch {
            1 => (1280, 720),
            2 => (1024, 768),
            3 => (3840, 2160),
            4 => (7680, 4320),
            _ => (1920, 1080)
        };
        UpdateInteraction();
    }
}
