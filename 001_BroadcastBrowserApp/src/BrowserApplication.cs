/*
 * Starts the WPF application. It reads smoke-test arguments, then either hands the launch URL to
 * an already running instance or becomes the listening one. It registers the URL scheme, starts
 * licensing and initializes Chromium before showing the main window. Launch URLs from the command
 * line and from later processes both reach ReceiveLaunchUrl on the UI thread. On exit, licensing,
 * the instance listener and Chromium are shut down in that order. AppLicensing owns the licensing
 * client and its background refresh and monitoring tasks, and it records failures as display text
 * in Error instead of throwing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Data;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;
using BroadcastBrowser.Core;

namespace BroadcastBrowser.App;

public partial class BrowserApplication : Application
{
    /// <summary>
    /// This stays null outside smoke tests; several paths test it to choose unattended behaviour.
    /// </summary>
    public static string SmokeTestDirectory { get; private set; } = null!;
    public static bool SmokeTestGpu { get; private set; }
    public static bool SmokeTestSession { get; private set; }
    public static bool SmokeTestWorkspace { get; private set; }
    public static bool SmokeTestResampling { get; private set; }
    public static bool SmokeTestAudio { get; private set; }
    public static bool SmokeTestNoOptionalOutputs { get; private set; }
    public static string SmokeTestAudioDevice { get; private set; } = null!;
    public static string SmokeTestAudioMode { get; private set; } = null!;
    public static string? DataDirectory { get; private set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BroadcastBrowser");
    public static string SmokeTestShutdownMode { get; private set; } = "stopped";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            StartApplication(e);
        }
        catch (Exception exception)
        {
            var report = StartupDiagnostics.Write(exception);
            // A smoke test gets its failure written to result.txt and exits with code 1, instead
            // of showing a dialog that would block an unattended run.
            if (SmokeTestDirectory is not null)
            {
                try
                {
                    File.WriteAllText(Path.Combine(SmokeTestDirectory, "result.txt"),
                        "FAIL Startup: " + exception + "\nSupport report: " + report);
                }
                catch (Exception writeException)
                {
                    StartupDiagnostics.Write(writeException);
                }

                Shutdown(exitCode: 1);
                return;
            }

            MessageBox.Show("Broadcast Browser could not start. " + exception.Message +
                "\n\nCheck that the complete application folder was installed and that your Windows profile is writable. Native Chromium loading failures may require repair of the x64 Visual C++ runtime.\n\n" +
                (report is null ? "A support report could not be written." : "Support report: " + report),
                "Broadcast Browser — startup failed", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(exitCode: 1);
        }
    }

    private void StartApplication(StartupEventArgs e)
    {
        // Smoke mode needs a known flag plus an output folder, or --smoke-test-audio with a
        // folder, device and mode (four arguments in all); any other shape starts normally.
        if ((e.Args.Length == 2 && e.Args[0] is "--smoke-test" or "--smoke-test-running" or "--smoke-test-session"
             or "--smoke-test-empty" or "--smoke-test-audio" or "--smoke-test-gpu" or "--smoke-test-workspace" or "--smoke-test-resampling"
             or "--smoke-test-no-blackmagic" or "--smoke-test-no-optional-outputs") ||
            (e.Args.Length == 4 && e.Args[0] == "--smoke-test-audio"))
        {
            if (e.Args.Length == 4)
            {
                SmokeTestAudioDevice = e.Args[2];
                SmokeTestAudioMode = e.Args[3];
            }
            SmokeTestAudio = e.Args[0] == "--smoke-test-audio";
            SmokeTestNoOptionalOutputs = e.Args[0] is "--smoke-test-no-blackmagic" or "--smoke-test-no-optional-outputs";
            SmokeTestSession = e.Args[0] == "--smoke-test-session";
            SmokeTestWorkspace = e.Args[0] == "--smoke-test-workspace";
            SmokeTestResampling = e.Args[0] == "--smoke-test-resampling";
            SmokeTestGpu = e.Args[0] == "--smoke-test-gpu";
            SmokeTestShutdownMode = e.Args[0] switch
            {
                "--smoke-test-running" => "running",
                "--smoke-test-empty" => "empty",
                _ => "stopped"
            };
            SmokeTestDirectory = Path.GetFullPath(e.Args[1]);
            // The profile inside the smoke-test folder replaces the user's data directory, so the
            // Chromium cache, preferences and logs stay in the test folder.
            DataDirectory = Path.Combine(SmokeTestDirectory, "profile");
        }

        // Smoke runs get a pipe and mutex suffix derived from the uppercased data directory. They
        // therefore neither hand off to a normal instance nor collide with a run in another
        // folder, while differently cased spellings of one folder share a suffix.
        var scope = SmokeTestDirectory is null ? "" : ".Smoke." + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(DataDirectory!.ToUpperInvariant()))).Substring(0, 24);
        // The pipe callback fires on a background thread, so the URL is queued onto the
        // dispatcher; a false result means another instance took the URL and this one exits.
        if (!AppProtocol.Start(e.Args, value => Dispatcher.BeginInvoke(() => ReceiveLaunchUrl(value)), scope))
        {
            Shutdown();
            return;
        }
        Directory.CreateDirectory(DataDirectory!);
        if (SmokeTestDirectory is null)
        {
            // A registration failure only warns, and smoke runs skip registration so they leave
            // the user's registry untouched.
            try { AppProtocol.Register(); }
            catch (Exception exception)
            {
                MessageBox.Show("Could not register djpbrowser:// links for this Windows user. " + exception.Message,
                    "Broadcast Browser", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Relative paths used from here on resolve against the application folder rather than the
        // launching process's directory.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        AppLicensing.Start();
        var settings = new CefSettings
        {
            RootCachePath = Path.Combine(DataDirectory!, "Chromium"),
            CachePath = Path.Combine(DataDirectory!, "Chromium", "Default"),
            LogFile = Path.Combine(DataDirectory!, "chromium.log"),
            WindowlessRenderingEnabled = true,
            BackgroundColor = Cef.ColorSetARGB(0, 0, 0, 0)
        };
        // Keep broadcast rendering smooth even while the source is not focused.
        settings.CefCommandLineArgs.Add("disable-lcd-text");
        settings.CefCommandLineArgs.Add("disable-background-timer-throttling");
        settings.CefCommandLineArgs.Add("disable-renderer-backgrounding");
        if (!Cef.Initialize(settings))
        {
            var exit = Cef.GetExitCode();
            // One specific failure code adds advice about administrator sessions to the message;
            // every failure is rethrown for OnStartup to report.
            var elevatedRelaunch = exit == (CefSharp.Enums.ResultCode)38
                ? " Chromium attempted to relaunch without administrator rights. Start Broadcast Browser from a normal, non-administrator session."
                : "";
            throw new InvalidOperationException(
                $"Chromium could not initialize (exit code {exit}).{elevatedRelaunch} See chromium.log in {DataDirectory}");
        }

        var window = new MainWindow();
        window.Show();
        // The command-line URL is handled directly because this code already runs on the UI
        // thread.
        ReceiveLaunchUrl(LaunchUrl.FromArguments(e.Args));
    }

    private void ReceiveLaunchUrl(string value)
    {
        if (MainWindow is MainWindow window)
        {
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
            var address = LaunchUrl.WebAddress(value);
            if (address is not null)
            {
                window.OpenLaunchUrl(address);
            }
        }

        // A registration callback is forwarded to every open license window, whether or not a web
        // address was also opened.
        if (Uri.TryCreate(value, UriKind.Absolute, out var callback) && LaunchUrl.IsRegistration(callback))
        {
            foreach (var licenseWindow in Windows.OfType<LicenseWindow>())
            {
                licenseWindow.ReceiveCallback(callback);
            }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Each shutdown step has its own catch, so a failure is logged and the later steps still
        // run.
        try { AppLicensing.StopAsync().GetAwaiter().GetResult(); }
        catch (Exception exception) { StartupDiagnostics.Write(exception); }
        try { AppProtocol.Stop(); }
        catch (Exception exception) { StartupDiagnostics.Write(exception); }
        try { if (Cef.IsInitialized == true) Cef.Shutdown(); }
        catch (Exception exception) { StartupDiagnostics.Write(exception); }
        base.OnExit(e);
    }
}

internal static class AppLicensing
{
    internal const bool TestMode = false;

    internal static TortaBex.LicensingClient? Client { get; private set; }
    internal static string? Error { get; private set; }
    internal static Task InitialCheck { get; private set; } = Task.CompletedTask;
    private static readonly CancellationTokenSource lifetime = new();
    private static Task monitor = Task.CompletedTask;
    /// <summary>
    /// This is false while no client exists, including when creating the client failed.
    /// </summary>
    internal static bool CanUseAllOutputs => Client?.CanSave ?? false;

    internal static void Start()
    {
        try
        {
            Client = new TortaBex.LicensingClient(new TortaBex.AuthOptions
            {
                ProductKey = "BROADCASTBROWSER",
                TestMode = TestMode,
                CallbackUri = new Uri("djpbrowser://register"),
                AppVersion = typeof(AppLicensing).Assembly.GetName().Version?.ToString() ?? "1.0"
            });
            InitialCheck = Task.Run(async () =>
            {
                try
                {
                    // A linked client that cannot currently save is refreshed once at startup.
                    if (Client.IsLinked && !Client.CanSave)
                    {
                        await Client.RefreshAsync(lifetime.Token);
                    }
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    Error = FriendlyError(exception);
                }
            });
            monitor = Task.Run(async () =>
            {
                // Monitoring waits for the initial refresh, so the two never run against the
                // client at the same time; that refresh catches its own errors, so this await does
                // not throw.
                await InitialCheck;
                try
                {
                    // Errors reported during monitoring overwrite Error, and cancellation during
                    // shutdown is ignored.
                    await Client.MonitorAsync(exception => Error = FriendlyError(exception), lifetime.Token);
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    Error = FriendlyError(exception);
                }
            });
        }
        catch (Exception exception)
        {
            Error = FriendlyError(exception);
        }
    }

    internal static async Task<bool> CheckAuthorizationAsync()
    {
        // This waits for the startup refresh so the answer reflects it; a client that failed to be
        // created yields false.
        await InitialCheck;
        return Client is not null && await Client.IsAuthorizedAsync(lifetime.Token);
    }

    internal static string FriendlyError(Exception exception) => exception switch
    {
        TortaBex.SoftwareAuthException error => error.Message,
        HttpRequestException => "Cannot reach licensing. An unexpired offline license can still be used.",
        OperationCanceledException => "The licensing request was canceled or timed out.",
        _ => "Licensing could not complete. Check access to the Windows user profile and try again."
    };

    internal static async Task StopAsync()
    {
        lifetime.Cancel();
        // Awaiting the monitor also waits for the initial check it depends on, so the client is
        // disposed only after both tasks finish.
        await monitor.ConfigureAwait(false);
        Client?.Dispose();
        Client = null;
    }
}
