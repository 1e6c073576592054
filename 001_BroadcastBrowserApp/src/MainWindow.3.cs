/*
 * Main window logic for choosing browser output devices, keeping them in step with the hardware
 * found, opening and saving workspaces, and starting up and shutting down. The constructor hooks
 * Loaded to LoadWindowAsync, and the window stays disabled until that finishes. A 3-second timer
 * then keeps calling RefreshDevicesAsync, which runs DiscoverAsync and re-binds every Destination
 * to its current device and provider. The flags initializing, shuttingDown and setupBusy, together
 * with each Destination's Busy flag, gate almost every user action. Closing is cancelled at first;
 * ShutdownAsync then waits for pending work, saves, stops outputs and closes again with
 * closingAllowed set.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BroadcastBrowser.Core;
using BroadcastBrowser.DeckLink;

namespace BroadcastBrowser.App;

public partial class MainWindow
{
    /// <summary>
    /// DiscoverAsync enumerates providers in this list order. In smoke-test runs without optional
    /// outputs, DeckLinkProvider is given a factory that always throws a COMException, so the run
    /// goes through the path where that factory fails.
    /// </summary>
    private readonly List<IVideoOutputProvider> providers =
    [
        new PreviewOutputProvider(),
        new GpuDisplayOutputProvider(),
        new NdiOutputProvider("Broadcast Browser"),
        new ZenvarexOutputProvider(),
        BrowserApplication.SmokeTestNoOptionalOutputs
            ? new DeckLinkProvider(() => throw new COMException("Class not registered", -2147221164))
            : new DeckLinkProvider()
    ];
    /// <summary>
    /// Holds the last discovery result. DiscoverAsync replaces it as a whole, and
    /// RefreshDevicesAsync keeps the old reference so it can compare the two.
    /// </summary>
    private IReadOnlyList<OutputDevice> devices = [];
    /// <summary>
    /// Configure and ApplyConfigurationAsync replace this list as a whole; the busy guards check
    /// every entry for Busy.
    /// </summary>
    private List<Destination> destinations = [];
    private AppPreferences preferences = new(true);
    /// <summary>
    /// ShutdownAsync awaits this before its exit save, so a preference write still in flight
    /// finishes first.
    /// </summary>
    private Task preferenceSave = Task.CompletedTask;
    private readonly Dictionary<BrowserSurface, string> pageLoadErrors = [];
    /// <summary>
    /// Ticks every 500 ms to refresh output status. Window_Closing stops it, and ShutdownAsync
    /// starts it again if an update restart is cancelled.
    /// </summary>
    private readonly DispatcherTimer statusTimer = new(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly Dictionary<Destination, TextBlock> outputLabels = [];
    private readonly Dictionary<Destination, Button> powerButtons = [];
    private readonly Dictionary<Destination, OutputThumbnail> outputThumbnails = [];
    /// <summary>
    /// Stays true until LoadWindowAsync ends, whether it succeeds or fails. While it is true,
    /// guarded operations return early and launch URLs are queued.
    /// </summary>
    private bool initializing = true;
    private readonly Queue<string> pendingLaunchUrls = [];

    /// <summary>
    /// Each tick starts a refresh only when the previous one has completed, so at most one refresh
    /// runs at a time.
    /// </summary>
    private readonly DispatcherTimer deviceTimer = new(DispatcherPriority.Normal) { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// The refresh in flight. ApplyWorkspaceAsync and ShutdownAsync await it so the device list is
    /// not replaced while they work.
    /// </summary>
    private Task deviceRefresh = Task.CompletedTask;
    private readonly List<Button> outputManagement = [];

    /// <summary>
    /// Restarts outputs whose device id is in pendingResume. While it runs, setupBusy blocks other
    /// operations, and the device timer is blocked too unless setupDialog is open.
    /// </summary>
    private async Task ResumePendingOutputsAsync()
    {
        if (initializing || shuttingDown || setupBusy || destinations.Any(d => d.Busy)) return;
        setupBusy = true;
        UpdateOutputStatus();
        var failures = new List<string>();
        try
        {
            // The matching destinations are copied with ToArray before the first await.
            foreach (var destination in destinations.Where(d => pendingResume.Contains(d.Configuration.DeviceId)).ToArray())
                try
                {
                    await StartReadyOutputAsync(destination);
                    // A start that throws nothing but leaves Output null still counts as a
                    // failure, reported as route name plus the destination's error.
                    if (destination.Output is null) failures.Add(destination.Route.Name + ": " + destination.Error);
                }
                catch (Exception exception) { failures.Add(exception.Message); }
        }
        finally { setupBusy = false; UpdateOutputStatus(); }
        // For example, two failures give "Name A: error; Name B: error".
        Status.Text = failures.Count == 0 ? "Saved outputs resumed." : string.Join("; ", failures);
    }

    /// <summary>
    /// Builds a new context menu on each click. Its items are disabled under the same busy
    /// conditions that ImportWorkspaceAsync and ApplyWorkspaceAsync check.
    /// </summary>
    private void WorkspaceMenu_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        var enabled = !initializing && !shuttingDown && !setupBusy && !destinations.Any(d => d.Busy);
        // Export runs through RunUiOperationAsync, so its exceptions appear in Status with the
        // prefix "Export failed".
        foreach (var (text, action) in new (string, Action)[] { ("Export workspace…", () => _ = RunUiOperationAsync(ExportWorkspaceAsync, "Export failed")), ("Import workspace…", () => ChooseWorkspace(false)), ("Recover backup…", () => ChooseWorkspace(true)) })
        {
            var item = new MenuItem { Header = text, IsEnabled = enabled }; item.Click += (_, _) => action(); menu.Items.Add(item);
        }
        // Opens the menu at the clicked control; sender is cast to Button.
        menu.PlacementTarget = (Button)sender; menu.IsOpen = true;
    }

    private async Task ExportWorkspaceAsync()
    {
        var dialogue = new Microsoft.Win32.SaveFileDialog { Title = "Export workspace", Filter = "Broadcast Browser workspace (*.json)|*.json", FileName = "Broadcast Browser workspace.json" };
        // Cancelling the dialog returns before anything is written.
        if (dialogue.ShowDialog(this) != true) return;
        await WriteWorkspaceExportAsync(dialogue.FileName);
        Status.Text = "Workspace exported. Local pages, fonts, and browser logins must be transferred separately; URLs may contain private information.";
    }

    /// <summary>
    /// Writes CaptureWorkspace as indented UTF-8 JSON through SettingsStorage.WriteAsync.
    /// </summary>
    private Task WriteWorkspaceExportAsync(string path) =>
        SettingsStorage.WriteAsync(path, JsonSerializer.SerializeToUtf8Bytes(CaptureWorkspace(), new JsonSerializerOptions { WriteIndented = true }), false);

    private void ChooseWorkspace(bool backup)
    {
        // Backup recovery starts the dialog in SettingsStorage.BackupDirectory; a normal import
        // uses an empty initial directory.
        var dialogue = new Microsoft.Win32.OpenFileDialog { Title = backup ? "Recover workspace backup" : "Import workspace", Filter = "Broadcast Browser workspace (*.json)|*.json", InitialDirectory = backup ? SettingsStorage.BackupDirectory : "" };
        // The import is not awaited here; RunUiOperationAsync reports any exception in Status with
        // the prefix "Could not open workspace".
        if (dialogue.ShowDialog(this) == true) _ = RunUiOperationAsync(() => ImportWorkspaceAsync(dialogue.FileName), "Could not open workspace");
    }

    private async Task ImportWorkspaceAsync(string path)
    {
        if (initializing || shuttingDown || setupBusy || destinations.Any(d => d.Busy)) return;
        // A null result from ShowSettings.Load becomes a FileNotFoundException, which shows as
        // "Could not open workspace: The workspace file was not found."
        var incoming = ShowSettings.Load(path) ?? throw new FileNotFoundException("The workspace file was not found.");
        if (MessageBox.Show(this, "Replace the current workspace? Outputs will stop. Your current workspace will be saved as a recoverable backup.\n\nOnly open workspace files you trust. Local pages, fonts, logins, and output devices may need attention on this computer.", "Open workspace", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // ApplyWorkspaceAsync checks the busy guards again, because the state can change while the
        // message box is open.
        await ApplyWorkspaceAsync(incoming);
    }

    private async Task ApplyWorkspaceAsync(ShowSettings incoming)
    {
        // If any ZENVAREX output has active video subscribers, the user must agree to stop them;
        // declining leaves the workspace untouched.
        if (initializing || shuttingDown || setupBusy || destinations.Any(d => d.Busy) || !ConfirmZenvarexStop(destinations, "Replace the workspace and stop these sources?")) return;
        // setupBusy and a disabled window block other operations during the teardown and rebuild
        // below.
        setupBusy = true; IsEnabled = false;
        try
        {
            await deviceRefresh;
            // Saves the current workspace first. If that fails, the method returns with nothing
            // replaced, and finally re-enables the window.
            if (!await SaveWorkspaceAsync()) return;
            await incoming.SaveAsync();
            // Set before teardown begins, so a failure partway leaves automatic saving paused.
            // ShutdownAsync skips its exit save while this flag is set.
            workspaceRestoreFailed = true;
            await Task.WhenAll(destinations.Select(d => d.StopAsync()));
            foreach (var tab in tabs.ToArray()) tab.Dispose();
            tabs.Clear(); selected = null; hosts.Clear(); pageLoadErrors.Clear(); BrowserHosts.Children.Clear(); pendingResume.Clear();
            // Empties the destinations and their UI before tabs are rebuilt; every old destination
            // was already stopped above.
            Configure([]);
            foreach (var saved in incoming.Tabs)
            {
                var tab = AddTab(saved.Address, saved.Id);
                // Out-of-range sizes fall back to 1920×1080. For example, a saved width of 100
                // becomes 1920, while 3840 is kept.
                tab.Width = saved.Width is >= 320 and <= 7680 ? saved.Width : 1920;
                tab.Height = saved.Height is >= 240 and <= 4320 ? saved.Height : 1080;
                // Zoom is clamped to -3..5, so a saved 7 becomes 5.
                tab.ZoomLevel = Math.Clamp(saved.Zoom, -3, 5);
                tab.SetAppearance(saved.TransparentBackground, saved.ColorMode);
                tab.AudioMuted = saved.AudioMuted;
                tab.Audio.GainDb = saved.AudioGainDb;
            }
            // Guarantees at least one tab, so the tabs[0] access below is valid.
            if (tabs.Count == 0) AddTab(Sample("welcome.html"), null);
            Configure(incoming.Outputs);
            await RestoreOutputSessionsAsync(incoming.OutputSessions, false);
            // The failure flag is cleared only after every step has succeeded.
            SelectTab(tabs[0]); workspaceRestoreFailed = false; WorkspaceWarning.Visibility = Visibility.Collapsed;
            Status.Text = "Workspace opened with outputs stopped. Check pages and output devices before starting or resuming.";
        }
        catch { WorkspaceWarning.Text = "Workspace loading did not complete. Automatic saving is paused. Reopen the workspace or recover a backup."; WorkspaceWarning.Visibility = Visibility.Visible; throw; }
        finally { setupBusy = false; IsEnabled = true; UpdateOutputStatus(); }
    }

    internal void OpenLaunchUrl(string address)
    {
        if (shuttingDown) return;
        // LoadWindowAsync replays queued addresses after clearing initializing, so a replayed
        // address is opened rather than queued again.
        if (initializing) { pendingLaunchUrls.Enqueue(address); return; }
        SelectTab(AddTab(address, null));
    }

    public MainWindow()
    {
        InitializeComponent();
        InitializeUrlDropping();
        InitializeLicensing();
        // Stays disabled until LoadWindowAsync finishes.
        IsEnabled = false;
        Loaded += (_, _) => _ = RunUiOperationAsync(LoadWindowAsync, "Startup failed");
        Closing += Window_Closing;
        PreviewKeyDown += (_, e) =>
        {
            // Ctrl+Shift+F12 clears all outputs, and the key is marked handled so it goes no
            // further.
            if (e.Key == Key.F12 && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                ClearAllOutputs();
                e.Handled = true;
            }
        };
        statusTimer.Tick += (_, _) => UpdateOutputStatus();
        deviceTimer.Tick += (_, _) =>
        {
            // During setupBusy, a device refresh is allowed only while setupDialog is open.
            if (!initializing && !shuttingDown && deviceRefresh.IsCompleted && (!setupBusy || setupDialog is not null))
                deviceRefresh = RefreshDevicesAsync();
        };
    }

    /// <summary>
    /// Catches every exception and writes it to Status, so the fire-and-forget callers never see a
    /// fault.
    /// </summary>
    private async Task RunUiOperationAsync(Func<Task> operation, string failure)
    {
        try { await operation(); }
        catch (Exception exception) { Status.Text = failure + ": " + exception.Message; }
    }

    private async Task LoadWindowAsync()
    {
        try
        {
            await InitializeAsync();
            initializing = false;
            IsEnabled = true;
            while (pendingLaunchUrls.TryDequeue(out var address)) OpenLaunchUrl(address);
            if (BrowserApplication.SmokeTestDirectory is { } smokeDirectory)
            {
                // Only one smoke test runs, picked in this order of precedence.
                if (BrowserApplication.SmokeTestWorkspace) await RunWorkspaceSmokeTestAsync();
                else if (BrowserApplication.SmokeTestAudio) await RunAudioSmokeTestAsync(smokeDirectory);
                else if (BrowserApplication.SmokeTestSession) await RunSessionRestoreSmokeTestAsync();
                else if (BrowserApplication.SmokeTestResampling) await RunOutputScalingAcceptance(smokeDirectory);
                else await RunSmokeTestAsync(smokeDirectory);
            }
        }
        catch (Exception failure)
        {
            Status.Text = "Startup failed: " + failure.Message;
            // Even on failure the window is unlocked, with exit auto-save paused so a partly
            // loaded workspace does not overwrite the saved one.
            workspaceRestoreFailed = true;
            WorkspaceWarning.Text = "Startup did not complete. Automatic saving is paused to protect the saved workspace. Support report: " + (StartupDiagnostics.Write(failure) ?? "could not write a report");
            WorkspaceWarning.Visibility = Visibility.Visible;
            initializing = false;
            IsEnabled = true;
            if (BrowserApplication.SmokeTestDirectory is { } smokeDirectory)
            {
                // In smoke-test mode, the full exception text goes to result.txt and the window
                // closes.
                await File.WriteAllTextAsync(Path.Combine(smokeDirectory, "result.txt"), failure.ToString());
                Close();
            }
        }
    }

    /// <summary>
    /// Returns true when no ZenvarexOutput has active video subscriptions. Otherwise it lists lines
    /// such as "Show · 2 active video subscription(s)" and returns true only if the user picks Yes;
    /// the default button is No. Outputs of other types count as zero subscriptions.
    /// </summary>
    private bool ConfirmZenvarexStop(IEnumerable<Destination> outputs, string action)
    {
        var active = outputs
            .Select(destination => (destination.Configuration.Name, Subscriptions: (destination.Output as ZenvarexOutput)?.ActiveVideoSubscriptions ?? 0))
            .Where(output => output.Subscriptions > 0)
            .Select(output => $"{output.Name} · {output.Subscriptions} active video subscription(s)")
            .ToArray();
        return active.Length == 0 || MessageBox.Show(this, string.Join("\n", active) + "\n\nOther applications are receiving this video. " + action, "ZENVAREX Transport — active subscribers", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (closingAllowed) return;
        // Every close is cancelled unless closingAllowed is set; ShutdownAsync closes the window
        // again once cleanup is done.
        e.Cancel = true;
        if (initializing || shuttingDown || setupBusy || destinations.Any(d => d.Busy))
        {
            Status.Text = "Wait for the current output operation to finish before closing.";
            return;
        }
        if (!ConfirmZenvarexStop(destinations, "Close Broadcast Browser and stop these sources?"))
        {
            // Declining clears any pending update restart, so it does not run on a later close.
            pendingUpdateRestart = null;
            return;
        }
        shuttingDown = true;
        IsEnabled = false;
        statusTimer.Stop();
        deviceTimer.Stop();
        // The timers are stopped first, so no refresh or status tick starts during shutdown.
        _ = RunUiOperationAsync(ShutdownAsync, "Shutdown failed; close the window to retry cleanup");
    }

    private async Task ShutdownAsync()
    {
        try
        {
            // Waits for an in-flight device refresh and for pending preference and bookmark saves
            // before saving the workspace.
            await deviceRefresh;
            await preferenceSave;
            await bookmarkSave;
            if (!shutdownSaveAttempted && preferences.AutoSaveWorkspaceOnExit && !workspaceRestoreFailed)
            {
                // Set before the save, so a retried close after a later failure does not attempt
                // the exit save again.
                shutdownSaveAttempted = true;
                if (!await SaveWorkspaceAsync())
                {
                    // When an update restart is waiting, a failed save undoes the shutdown state
                    // and keeps the window open instead of closing without a saved workspace.
                    if (pendingUpdateRestart is not null)
                    {
                        pendingUpdateRestart = null;
                        shutdownSaveAttempted = false;
                        shuttingDown = false;
                        IsEnabled = true;
                        statusTimer.Start();
                        deviceTimer.Start();
                        Status.Text = "Update canceled because the workspace could not be saved. " + Status.Text;
                        return;
                    }
                    MessageBox.Show(this, "The workspace could not be saved. The previous saved workspace is unchanged.\n\n" + Status.Text, "Broadcast Browser — workspace not saved", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            await Task.WhenAll(destinations.Select(d => d.StopAsync()));
            foreach (var tab in tabs)
                if (!tab.IsDisposed) tab.Dispose();
            await AppLicensing.StopAsync();
            await Dispatcher.InvokeAsync(() =>
            {
                pendingUpdateRestart?.Invoke();
                pendingUpdateRestart = null;
                // Lets the Close call below pass through Window_Closing.
                closingAllowed = true;
                Close();
            });
        }
        catch
        {
            // Clears shuttingDown so the user can close again to retry cleanup.
            shuttingDown = false;
            throw;
        }
    }

    private static string Sample(string file) =>
        new Uri(Path.Combine(AppContext.BaseDirectory, "Samples", file)).AbsoluteUri;

    private async Task DiscoverAsync()
    {
        // The ZENVAREX provider builds its devices from the configured destinations, so it must be
        // configured before enumeration.
        providers.OfType<ZenvarexOutputProvider>().Single().Configure(destinations.Select(destination => destination.Configuration));
        var found = new List<OutputDevice>();
        var failures = new List<string>();
        foreach (var provider in providers)
        {
            // Each provider is enumerated on the thread pool in turn. A provider that throws keeps
            // the devices it reported last time and adds "id: message" to the failures.
            try { found.AddRange(await Task.Run(provider.EnumerateDevices)); }
            catch (Exception failure) { failures.Add(provider.Id + ": " + failure.Message); found.AddRange(devices.Where(d => d.ProviderId == provider.Id)); }
        }
        devices = found;
        // discoveryMessage is null only when no provider failed and at least one device has the
        // provider id "decklink". Otherwise it holds the failures or the hint text.
        discoveryMessage = failures.Count > 0 ? string.Join("\n", failures) :
            found.Any(d => d.ProviderId == "decklink") ? null :
            "No compatible Blackmagic output detected. ZENVAREX Transport, NDI outputs, GPU displays, and software monitors are available where supported. For SDI output, install Desktop Video and check the device profile.";
    }

    private async Task RefreshDevicesAsync()
    {
        try
        {
            var previous = devices;
            await DiscoverAsync();
            // Checked after each await, so no state or UI changes once shutdown has begun.
            if (shuttingDown) return;
            foreach (var destination in destinations)
            {
                var device = ResolveOutputDevice(destination.Configuration);
                // Binds each destination to its current device and the matching provider; both may
                // be null when the device is gone.
                await destination.UpdateDeviceAsync(device, providers.FirstOrDefault(provider => provider.Id == device?.ProviderId));
            }
            if (shuttingDown) return;
            var changed = !SameDevices(previous, devices);
            // The setup dialog is always given the new list, but outputs and tabs are rebuilt only
            // when the device set changed.
            setupDialog?.UpdateDevices(devices, discoveryMessage);
            if (changed)
            {
                BuildOutputs();
                BuildTabs();
                Status.Text = "Output devices updated. Reconnected outputs are ready to start when their configured format is available.";
            }
            UpdateOutputStatus();
        }
        catch (Exception failure) { if (!shuttingDown) Status.Text = "Device refresh failed: " + failure.Message; }
    }

    internal static bool SameDevices(IReadOnlyList<OutputDevice> left, IReadOnlyList<OutputDevice> right) =>
        left.Count == right.Count && left.All(a => right.Any(b => a.Id == b.Id && a.Name == b.Name && a.ProviderId == b.ProviderId && a.SupportsExternalKey == b.SupportsExternalKey && a.SupportsInternalKey == b.SupportsInternalKey && (a.KeyingModeIds ?? []).SequenceEqual(b.KeyingModeIds ?? []) && a.Modes.SequenceEqual(b.Modes)));

    private void Configure(IEnumerable<DestinationSettings> configurations)
    {
        // Creates a new Destination for every configuration without stopping existing ones;
        // ApplyWorkspaceAsync stops them all beforehand.
        destinations = OutputColors.Assign(configurations).Select(c =>
        {
            var device = ResolveOutputDevice(c);
            return new Destination(c, device, providers.FirstOrDefault(p => p.Id == device?.ProviderId));
        }).ToList();
        BuildOutputs();
        BuildTabs();
        UpdateInteraction();
    }

    private async Task ApplyConfigurationAsync(IEnumerable<DestinationSettings> configurations)
    {
        var colored = OutputColors.Assign(configurations).ToList();
        var retainedDevices = colored.Select(c => c.DeviceId).ToHashSet();
        // Destinations are matched by DeviceId. Those whose device id is no longer configured are
        // stopped, retained ones are reconfigured in place, and new ones are created. The
        // resulting list follows the order of the new configurations.
        await Task.WhenAll(destinations.Where(d => !retainedDevices.Contains(d.Configuration.DeviceId)).Select(d => d.StopAsync()));
        var next = new List<Destination>();
        foreach (var configuration in colored)
        {
            var destination = destinations.FirstOrDefault(d => d.Configuration.DeviceId == configuration.DeviceId);
            if (destination is null)
            {
                var device = ResolveOutputDevice(configuration);
                destination = new(configuration, device, providers.FirstOrDefault(p => p.Id == device?.ProviderId));
            }
            else await destination.ReconfigureAsync(configuration);
            next.Add(destination);
        }
        destinations = next;
        BuildOutputs();
        BuildTabs();
        UpdateInteraction();
    }

    private OutputDevice? ResolveOutputDevice(DestinationSettings settings) =>
        settings.DeviceId.StartsWith("zenvarex:", StringComparison.Ordinal)
            ? ZenvarexOutputProvider.Describe(settings.DeviceId, settings.Name)
            : devices.FirstOrDefault(device => device.Id == settings.DeviceId);
}
