/*
 * Runs an end-to-end smoke test of the main window against live Chromium tabs, output
 * destinations, device removal and reconnection, screenshots and, optionally, GPU fullscreen
 * output. Each outcome is appended to an in-memory log as a PASS, FAIL, SKIP, LIMITATION or
 * informational line. The checks run strictly in sequence, and each depends on the state earlier
 * steps leave behind: tab order, selection, routes and running sessions. Waits go through
 * WaitForAsync with condition predicates, some held on small state objects such as
 * OutputTestState, MissingNdiState and DisplayTestState. The log is written to result.txt in the
 * given directory, and then the window closes through its normal shutdown path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CefSharp;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using BroadcastBrowser.Core;
using BroadcastBrowser.Graphics;


namespace BroadcastBrowser.App;

public partial class MainWindow
{
    /// <summary>
    /// Runs on the UI thread; the catch below records any exception as a FAIL line, and the
    /// finally always writes the log and closes the window.
    /// </summary>
    private async Task RunSmokeTestAsync(string directory)
    {
        // CreateDirectory does nothing if the folder already exists, so a repeated run reuses it,
        // and File.Create and WriteAllLines below overwrite the earlier screenshots and result
        // file.
        Directory.CreateDirectory(directory);
        // The log is shared by the Assert local function, the catch block and the Closed handler,
        // so its entries keep the order in which the checks ran.
        var log = new List<string>();

        // Assert never throws, so a failing check is recorded and the run continues; only an
        // exception from the code under test leaves the try early. For example, Assert(false, "x")
        // adds "FAIL x".
        void Assert(bool condition, string message)
        {
            log.Add((condition ? "PASS " : "FAIL ") + message);
        }
        try
        {
            // This block runs only when the no-optional-outputs flag is set. It rediscovers
            // devices before the normal checks, which run afterwards either way.
            if (BrowserApplication.SmokeTestNoOptionalOutputs)
            {
                await DiscoverAsync();
                // Passes only when no discovered device carries the "decklink" provider id.
                Assert(devices.All(d => d.ProviderId != "decklink"),
                    "Missing Blackmagic driver yields no hardware devices on startup and rescan");
                // A null message fails this check, so discovery must report something, but not an
                // entry prefixed "decklink:".
                Assert(discoveryMessage != null && !discoveryMessage.Contains("decklink:"),
                    "Missing Blackmagic driver is informational, not a discovery failure");
                Assert(devices.Any(d => d.ProviderId == "preview"),
                    "Software outputs remain available without Blackmagic drivers");
                // The NDI output is built with a factory that always throws, so Start faults just
                // as a missing runtime would. The check then confirms discovery still lists both
                // NDI and preview devices.
                var ndiMode = NdiOutputProvider.Modes.First(m => m.Id == "720p30");
                // The using block disposes the faulting output before the tab checks begin.
                using (var missingNdi = new NdiOutput(() => throw new InvalidOperationException("NDI runtime not found (simulated).")))
                {
                    // If Start unexpectedly succeeds, this stays null, and the null-conditional in
                    // the next Assert yields null, which fails the "== true" test.
                    Exception? ndiFailure = null;
                    // Start runs on a worker thread so the UI thread stays free while the failure
                    // surfaces; the exception is caught and checked rather than left to end the
                    // run.
                    try { await Task.Run(new MissingNdiState { missingNdi = missingNdi, ndiMode = ndiMode }.StartMissingNdi); }
                    catch (Exception exception) { ndiFailure = exception; }
                    Assert(ndiFailure?.Message.Contains("NDI runtime not found", StringComparison.Ordinal) == true,
                        "Missing NDI runtime faults only the requested NDI output");
                    // The NDI devices are checked after the fault, which shows that a failed
                    // output start does not remove entries from the device list.
                    Assert(devices.Any(d => d.ProviderId == "ndi") && devices.Any(d => d.ProviderId == "preview"),
                        "NDI runtime failure leaves output discovery and software outputs available");
                }
            }
            // Assumes at least two tabs. Indexing throws if there are fewer, and the catch then
            // records a FAIL and skips every later check.
            var clock = tabs[0];
            var lower = tabs[1];
            // The fixed delay after initialization gives both pages time to load and paint before
            // any frame or script check.
            await WaitForAsync(() => clock.IsBrowserInitialized && lower.IsBrowserInitialized);
            await Task.Delay(1500);
            Assert(clock.IsBrowserInitialized && lower.IsBrowserInitialized,
                "Two interactive Chromium tabs initialized");

            var originalAddress = clock.Address;
            var originalTabCount = tabs.Count;
            // The query suffix keeps the popup's address distinct from the plain welcome page, so
            // the wait below matches only the tab opened by the link.
            var popupAddress = Sample("welcome.html") + "?popup-link-test";

            // Exercise the actual CefSharp new-window path.
            SelectTab(clock);
            // The $$ raw string makes {{...}} the interpolation marker, so the script's own braces
            // stay literal. JsonSerializer turns the address into a quoted JavaScript string. The
            // link is pinned at the top left, 200 × 100 px, with the highest z-index, so a click
            // at (50, 50) lands on it.
            var link = await clock.EvaluateScriptAsync($$"""
(() => {
	const link = document.createElement('a');
	link.href = {{JsonSerializer.Serialize(popupAddress)}};
	link.target = '_blank';
	link.id = 'popup-link-test';
	link.textContent = 'Open test tab';
	link.style.cssText = 'position:fixed;left:0;top:0;width:200px;height:100px;z-index:2147483647';
	document.body.appendChild(link);
})();
""");
            Assert(link.Success, "New-window link script executes");
            // The short pause lets the injected link take part in hit testing before the synthetic
            // click is sent.
            await Task.Delay(250);
            // Two calls make one full left click at (50, 50): the first sends the button down
            // (mouseUp false) and the second sends it up (mouseUp true), each with a click count
            // of 1.
            clock.GetBrowserHost().SendMouseClickEvent(50, 50, MouseButtonType.Left, false, 1, CefEventFlags.None);
            clock.GetBrowserHost().SendMouseClickEvent(50, 50, MouseButtonType.Left, true, 1, CefEventFlags.None);
            // Waits until a tab has been added, selection has moved off the clock tab and the
            // selected tab shows the popup address.
            await WaitForAsync(() => tabs.Count > originalTabCount && selected != clock
                && selected?.Address == popupAddress);
            Assert(clock.Address == originalAddress && selected != clock,
                "New-window link opens in a selected internal tab and preserves the original page");

            // Closing the active link tab must still leave the controller responsive.
            CloseTab(selected!);
            // This records a pass only because CloseTab returned without throwing; a throw would
            // go to the catch instead.
            Assert(true, "New-window link tab closes");

            // Remove the link used only for this synthetic click so it cannot
            // affect the remaining browser-driven checks or screenshots.
            await clock.EvaluateScriptAsync("document.getElementById('popup-link-test').remove()");
            // Reaching this line means the script call on the clock tab completed after the popup
            // closed.
            Assert(true, "Controller remains responsive after closing link popup");

            // Each helper receives the same Assert delegate, so its results go into this log in
            // order.
            await CheckScriptPopupAsync(clock, Assert);
            await CheckErrorRecoveryAsync(directory, Assert);
            await CheckBackgroundMenuAsync(directory, Assert);
            await CheckUrlDroppingAsync(Assert);

            // Reselects the clock tab, because the helpers above may have changed the selection.
            SelectTab(clock);

            await CheckAppearanceAsync(directory, Assert);

            // Each acquired frame is disposed by its using block. The check requires the full 1920
            // × 1080 raster whatever the window size.
            using (var clockFrame = clock.AcquireFrame())
            {
                Assert(clockFrame.Width == 1920 && clockFrame.Height == 1080,
                    $"1080 viewport paints a full 1920 × 1080 raster (actual {clockFrame.Width} × {clockFrame.Height})");
            }

            // Reports a 1.5 DPI scale and resizes the window. The check then expects the raster to
            // stay 1920 × 1080 with a scale factor of 1.0, so neither change reaches the broadcast
            // output.
            clock.NotifyDpiChange(1.5f);
            Width = 1100;
            Height = 720;
            await Task.Delay(500);
            using (var afterResize = clock.AcquireFrame())
            {
                Assert(afterResize.Width == 1920 && afterResize.Height == 1080
                    && clock.DpiScaleFactor == 1.0,
                    "Preview resize and monitor DPI do not change the broadcast raster");
            }

            // Changing the viewport is a real raster change, not a refit.
            Width = 1440; Height = 920;
            // Setting the tab's Width and Height changes the size Chromium renders at. The
            // Assert(true) below records a pass only after the wait has returned.
            clock.Width = 1280; clock.Height = 720;
            await WaitForAsync(new OutputTestState { clock = clock }.IsHdFrame);
            Assert(true, "Changing the viewport changes the actual source raster to 1280 × 720");
            // Restores 1920 × 1080 and waits for it, so later frame and output checks see the
            // full-HD raster again.
            clock.Width = 1920; clock.Height = 1080;
            await WaitForAsync(new OutputTestState { clock = clock }.IsFullHdFrame);

            using (var alpha = lower.AcquireFrame())
            {
                // Pixels[3] is the alpha byte of the first pixel in the 4-byte-per-pixel layout
                // that is saved as Pbgra32 further down. Zero means the top-left pixel is fully
                // transparent.
                Assert(alpha != null && alpha.Pixels[3] == 0,
                    "Transparent page preserves alpha in the raw render buffer");
            }

            // Requires exactly four software preview devices.
            Assert(devices.Count(d => d.ProviderId == "preview") == 4,
                "Software output discovery");
            // Logs the discovery message if there is one. Otherwise it lists the "decklink" device
            // names joined by commas, which gives an empty list when there are none.
            log.Add("Hardware discovery: " + (discoveryMessage ?? string.Join(", ",
                devices.Where(d => d.ProviderId == "decklink").Select(d => d.Name))));

            // Configure replaces every destination. destinations[0] and [1] follow this array
            // order, so one is the 1080p30 output and two is the 720p30 output.
            Configure(new[]
            {
                new DestinationSettings("Program", "preview:1", "1080p30"),
                new DestinationSettings("DSM 1", "preview:2", "720p30")
            });
            var one = destinations[0];
            var two = destinations[1];
            one.Route.Take(clock);
            two.Route.Take(clock);
            // Both outputs start concurrently, and the check needs both sessions to exist after
            // the two tasks complete.
            await Task.WhenAll(one.StartAsync(), two.StartAsync());
            Assert(one.Output != null && two.Output != null,
                "Two outputs start simultaneously with different formats");
            // Waits for more than two frames on each output. The second must also not be busy, so
            // its 720p path has settled before routing checks.
            await WaitForAsync(() => one.Output!.Statistics.Frames > 2
                && two.Output!.Statistics.Frames > 2 && !two.Busy);
            Assert(one.Route.ProgramTabId == clock.Id && two.Route.ProgramTabId == clock.Id,
                "One tab feeds both running outputs");

            // The extra tab must finish loading welcome.html and pass its readiness check before
            // it is routed.
            var closingTab = AddTab(Sample("welcome.html"));
            var closing = new OutputTestState { closingTab = closingTab };
            await WaitForAsync(() => closingTab.Address.EndsWith("welcome.html", StringComparison.OrdinalIgnoreCase)
                && closing.IsClosingTabReady());
            // Points both routes at the new tab, so that closing it leaves assignments for the
            // close to clear.
            one.Route.RestoreSource(closingTab);
            two.Route.RestoreSource(closingTab);
            // These session references are compared by identity after the close, to show that the
            // running outputs were kept rather than restarted.
            var runningOne = one.Output;
            var runningTwo = two.Output;
            CloseTab(closingTab);
            Assert(!tabs.Contains(closingTab) && !hosts.ContainsKey(closingTab.Id)
                && closingTab.IsDisposed,
                "Confirmed close removes and disposes a routed tab");
            Assert(one.Route.ProgramTabId == null && two.Route.ProgramTabId == null,
                "Confirmed close clears every assignment to the tab");
            Assert(runningOne != null && runningTwo != null && one.Output == runningOne && two.Output == runningTwo,
                "Closing a routed tab preserves running output sessions");
            // The close cleared both routes, so the clock tab is routed again for the checks that
            // follow.
            one.Route.Take(clock);
            two.Route.Take(clock);

            // UnavailableReason returns null when the high-quality cubic filter can be used.
            // Otherwise the reason is logged as SKIP and this block is not run.
            var probe = Resampling.Probe();
            if (probe.UnavailableReason(ResampleFilter.HighQualityCubic, 0, 0) == null)
            {
                var running = one.Output;
                var config = two.Configuration;
                var priorSession = two.Output;
                // The with expression copies the record with only Filter changed. Reconfiguring
                // must keep both sessions and the route. The output is then restarted, and it is
                // checked to produce more than five error-free frames.
                await two.ReconfigureAsync(config with { Filter = ResampleFilter.HighQualityCubic });
                Assert(two.Output == priorSession && one.Output == running
                    && two.Route.ProgramTabId == clock.Id,
                    "Filter change preserves both running sessions and routing");
                await two.StartAsync();
                Assert(two.Output != null, "GPU-filtered software output starts");
                await WaitForAsync(() => two.Output!.Statistics.Frames > 5
                    && two.Output.Statistics.Error == null);
                Assert(two.Output!.Statistics.Error == null, "Direct2D scales live Chromium frames from 1080p to 720p");
                // Reverts to the saved configuration and restarts, which checks that the output
                // comes back after the filtered pipeline is released.
                await two.ReconfigureAsync(config);
                await two.StartAsync();
                Assert(two.Output != null, "Output restarts after releasing GPU resources");
            }
            else
            {
                log.Add("SKIP Hardware resampling: " + probe.UnavailableReason(
                    ResampleFilter.HighQualityCubic, 0, 0));
            }

            var selectedBefore = selected;
            var firstOutputBefore = one.Output;
            // With false, MoveTab places the clock tab after the lower tab, as the index check
            // shows; with true, further down, it places it before.
            MoveTab(clock, lower, false);
            Assert(tabs.IndexOf(clock) > tabs.IndexOf(lower) && selected == selectedBefore
                && one.Route.ProgramTabId == clock.Id && two.Route.ProgramTabId == clock.Id
                && one.Output == firstOutputBefore,
                "Reordering tabs preserves selection, live routes and output session");
            // Saves and reloads the workspace, then compares tab addresses in order, so the stored
            // order must match the reordered tabs.
            await SaveWorkspaceAsync();
            Assert(ShowSettings.Load().Tabs.Select(t => t.Address)
                .SequenceEqual(tabs.Select(t => t.Address)), "Workspace preserves reordered tabs");

            // A reorder while Outputs is selected must not snap the view
            // back to the browser.
            SelectOutputsTab();
            MoveTab(clock, lower, true);
            Assert(showingOutputs && selected == selectedBefore
                && tabs.IndexOf(clock) < tabs.IndexOf(lower),
                "Reordering while Outputs is selected preserves the Outputs view");
            // The null-forgiving operator relies on a tab having been selected at that earlier
            // point.
            SelectTab(selectedBefore!);

            // Stop the device timer around the synthetic removal: a live
            // tick would re-open the device and race it.
            deviceTimer.Stop();
            // Let any pending device refresh settle before the removal.
            await deviceRefresh;
            // This check runs while the device timer is stopped, so a timer tick cannot change
            // device state during it.
            await CheckOutputImprovementsAsync(one, two, clock, directory, Assert);
            // The connected device is kept so the same device can be reconnected after the
            // simulated removal.
            var connected = one.Device!;
            // Passing null for the device and the provider simulates removal. UpdateOutputStatus
            // then refreshes the power buttons and labels that the check reads.
            await one.UpdateDeviceAsync(null, null);
            UpdateOutputStatus();
            Assert(one.Output == null && !one.Available
                && !powerButtons[one].IsEnabled
                && outputLabels[one].Text.Contains("UNAVAILABLE"),
                "Device removal stops output and disables Start");
            Assert(one.Route.ProgramTabId == clock.Id && two.Output != null,
                "Removal preserves routes and other running outputs");
            // Reconnects with the provider whose id matches the device. First throws if no
            // provider matches.
            await one.UpdateDeviceAsync(connected, providers.First(p => p.Id == connected.ProviderId));
            UpdateOutputStatus();
            Assert(one.Available && one.Error == null && one.Output == null
                && powerButtons[one].IsEnabled,
                "Reconnection enables manual restart without automatically going live");
            // The output is started again before the setup window opens, and the window is given
            // the current devices and configuration.
            await one.StartAsync();
            var setup = new OutputSetupWindow(devices, one.Configuration, null);
            setup.Show();
            // Single finds the name box by its automation name and throws unless exactly one
            // matches.
            var renamed = Descendants<TextBox>(setup).Single(c => AutomationProperties.GetName(c) == "Destination name");
            renamed.Text = "Unsaved output name";
            // Sends an empty device list and then restores the full one. The unsaved name and the
            // selected device and format must survive this.
            setup.UpdateDevices(Array.Empty<OutputDevice>(), "Disconnected");
            setup.UpdateDevices(devices, null);
            Assert(renamed.Text == "Unsaved output name"
                && Descendants<ComboBox>(setup).Any(c => c.SelectedItem is OutputDevice v && v.Name == one.Device!.Name)
                && Descendants<ComboBox>(setup).Any(c => c.SelectedItem is VideoMode v
                    && v.Id == one.Configuration.ModeId),
                "Open setup preserves unsaved name, device and format across removal and reconnection");
            setup.Close();
            // The device timer restarts only after the synthetic removal and reconnection are
            // done.
            deviceTimer.Start();
            two.Route.Take(lower);
            SelectTab(lower);
            Assert(one.Route.ProgramTabId == clock.Id && two.Route.ProgramTabId == lower.Id,
                "Independent routes survive browser tab selection");

            // The current frame sequence is captured, and a newer one must appear while another
            // tab is selected, which shows that the unselected program tab keeps painting.
            long sequence;
            using (var frame = clock.AcquireFrame())
            {
                sequence = frame.Sequence;
            }
            await WaitForAsync(() => clock.LatestFrameSequence != sequence
                && one.Output!.Statistics.Frames > 5 && two.Output!.Statistics.Frames > 5);
            Assert(true, "Occluded program tab keeps painting while another tab is selected");

            // The same sequence check is repeated with the Outputs view shown and then with the
            // window minimized. The window state is restored afterwards.
            SelectOutputsTab();
            using (var frame = clock.AcquireFrame())
            {
                sequence = frame.Sequence;
            }
            await WaitForAsync(() => clock.LatestFrameSequence != sequence);
            Assert(one.Route.ProgramTabId == clock.Id && two.Route.ProgramTabId == lower.Id,
                "Outputs tab keeps browser rendering and routing alive");

            SelectTab(lower);
            WindowState = WindowState.Minimized;
            using (var frame = clock.AcquireFrame())
            {
                sequence = frame.Sequence;
            }
            await WaitForAsync(() => clock.LatestFrameSequence != sequence);
            Assert(true,
                "Program keeps painting while the main window is minimized");
            WindowState = WindowState.Normal;

            // The script's last expression is the new heading text, so the result equals
            // "Integration test" only if the edit reached the live page.
            var interaction = await lower.EvaluateScriptAsync(
                "document.querySelector('h1').textContent = 'Integration test'; document.querySelector('h1').textContent");
            Assert(interaction.Success && Equals(interaction.Result, "Integration test"),
                "Live page interaction updates the actual rendered instance");

            // Assumes exactly one software output window per running software destination, titled
            // after its device; Single throws if there are none or several.
            var software = new OutputTestState { one = one };
            // Single throws unless exactly one open window matches the first destination's
            // software output.
            var monitor = Application.Current.Windows.OfType<Window>().Single(software.IsSoftwareOutputWindow);
            // Two's frame count is captured so the wait below can require more than five new
            // frames after the monitor closes.
            var otherFrames = two.Output!.Statistics.Frames;
            monitor.Close();
            await WaitForAsync(() => one.Output == null);
            UpdateOutputStatus();
            // The power button's automation name returning to "Start output " followed by the
            // route name shows that the destination stopped without recording an error.
            Assert(one.Error == null
                && AutomationProperties.GetName(powerButtons[one]) == "Start output " + one.Route.Name,
                "Closing a software monitor stops its destination without a fault");
            Assert(one.Route.ProgramTabId == clock.Id,
                "Closing a monitor retains its route for restart");
            await WaitForAsync(() => two.Output!.Statistics.Frames > otherFrames + 5);
            Assert(two.Route.ProgramTabId == lower.Id,
                "Closing one monitor leaves the other output running");
            await one.StartAsync();
            // After the restart, exactly one window may match, which shows that the closed monitor
            // did not leave a second window behind.
            Assert(one.Output != null
                && Application.Current.Windows.OfType<Window>().Count(software.IsSoftwareOutputWindowAgain) == 1,
                "Closed monitor restarts with exactly one window");

            // Clearing one's route must leave two's route on the lower tab. One is then stopped,
            // and two must gain more than ten further frames.
            one.Route.Clear();
            Assert(two.Route.ProgramTabId == lower.Id, "Clearing one destination does not reroute another");
            await one.StopAsync();

            var before = two.Output!.Statistics.Frames;
            await WaitForAsync(() => two.Output!.Statistics.Frames > before + 10);
            Assert(true, "Stopping one output leaves the other running");

            // Both outputs stop here. The one-output restart and stop leave both stopped before
            // the screenshots.
            await two.StopAsync();
            await one.StartAsync();
            Assert(one.Output != null, "Output restarts after a clean stop");
            await one.StopAsync();

            // The route, tab strip and status are rebuilt and the clock tab is selected. The delay
            // lets the shell redraw before capture.
            one.Route.Take(clock);
            BuildTabs();
            UpdateOutputStatus();
            SelectTab(clock);
            await Task.Delay(300);
            // Renders the WPF visual tree at 96 DPI into a Pbgra32 bitmap sized from the window's
            // actual size truncated to int, then saves it as a PNG.
            var shell = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            shell.Render(this);
            var shellEncoder = new PngBitmapEncoder();
            shellEncoder.Frames.Add(BitmapFrame.Create(shell));
            using (var stream = File.Create(Path.Combine(directory, "shell.png")))
            {
                shellEncoder.Save(stream);
            }

            SelectOutputsTab();
            // The layout pass makes the Outputs view measured and arranged before it is rendered.
            UpdateLayout();
            var outputsView = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            outputsView.Render(this);
            var outputsEncoder = new PngBitmapEncoder();
            outputsEncoder.Frames.Add(BitmapFrame.Create(outputsView));
            using (var stream = File.Create(Path.Combine(directory, "outputs.png")))
            {
                outputsEncoder.Save(stream);
            }

            SelectTab(clock);
            // The setup window is owned by the main window, shown, laid out, captured to setup.png
            // and closed again.
            var setupView = new OutputSetupWindow(devices, destinations[0].Configuration, discoveryMessage)
            {
                Owner = this
            };
            setupView.Show();
            setupView.UpdateLayout();
            var setupImage = new RenderTargetBitmap((int)setupView.ActualWidth, (int)setupView.ActualHeight, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            setupImage.Render(setupView);
            var setupEncoder = new PngBitmapEncoder();
            setupEncoder.Frames.Add(BitmapFrame.Create(setupImage));
            using (var stream = File.Create(Path.Combine(directory, "setup.png")))
            {
                setupEncoder.Save(stream);
            }
            setupView.Close();

            // Write the window-independent raw frame as well; screen readback
            // of a transparent CefSharp HWND is not a reliable alpha oracle.
            using (var frame = lower.AcquireFrame())
            {
                // Builds the bitmap straight from the raw frame buffer and its stride, with no
                // palette, so the saved PNG holds the renderer's own alpha.
                var alphaBitmap = System.Windows.Media.Imaging.BitmapSource.Create(
                    frame.Width, frame.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32,
                    null, frame.Pixels, checked(frame.Stride));
                var alphaEncoder = new PngBitmapEncoder();
                alphaEncoder.Frames.Add(BitmapFrame.Create(alphaBitmap));
                using var stream = File.Create(Path.Combine(directory, "alpha-frame.png"));
                alphaEncoder.Save(stream);
            }

            // With "running", both outputs are left live; with "empty", every destination is
            // removed. Any other value leaves both outputs stopped, as the steps above left them.
            if (BrowserApplication.SmokeTestShutdownMode == "running")
            {
                // Leave two live sessions open for the window shutdown to stop.
                await Task.WhenAll(one.StartAsync(), two.StartAsync());
                Assert(one.Output != null && two.Output != null,
                    "Leave two running outputs for window shutdown to stop");
            }
            else if (BrowserApplication.SmokeTestShutdownMode == "empty")
            {
                // Shut down with no destinations configured.
                Configure(Array.Empty<DestinationSettings>());
            }

            // The GPU section stops every destination and then configures a single fullscreen
            // output on the first enumerated display. Indexing throws if no display is found.
            if (BrowserApplication.SmokeTestGpu)
            {
                await Task.WhenAll(destinations.Select(destination => destination.StopAsync()));
                var display = DesktopDisplays.Enumerate()[0];
                // The current mode id is recorded so later checks can confirm the display returns
                // to it.
                var modeId = DesktopDisplays.ModeId(display.Current);
                Configure(new[] { new DestinationSettings("GPU test", display.Id, modeId, false, AlphaMode.Opaque) });
                var gpu = destinations[0];
                gpu.Route.Take(clock);
                await gpu.StartAsync();
                Assert(gpu.Output != null, $"GPU fullscreen starts: {gpu.Error}");
                // If Output is null, the lifted comparison is false, so the wait continues until
                // frames arrive.
                await WaitForAsync(() => gpu.Output?.Statistics.Frames > 0);
                // Finds the fullscreen output window by its title suffix; Single throws unless
                // exactly one window matches.
                var window = Application.Current.Windows.Cast<Window>()
                    .Single(candidate => candidate.Title.EndsWith("— fullscreen output (Esc stops)"));
                // The window's top-left and bottom-right corners are mapped to screen coordinates
                // and must match the display's position and size within 1 px.
                var origin = window.PointToScreen(new Point(0, 0));
                var limit = window.PointToScreen(new Point(window.ActualWidth, window.ActualHeight));
                Assert(Math.Abs(origin.X - display.Current.X) < 1 && Math.Abs(origin.Y - display.Current.Y) < 1
                    && Math.Abs(limit.X - origin.X - display.Current.Width) < 1
                    && Math.Abs(limit.Y - origin.Y - display.Current.Height) < 1,
                    "GPU fullscreen occupies the selected physical display bounds");
                Assert(window.WindowStyle == WindowStyle.None && window.Topmost,
                    "GPU output is borderless and topmost");
                // With the route cleared, the output should show a cleared frame. The delay lets
                // it present before readback.
                gpu.Route.Clear();
                await Task.Delay(300);
                var image = (window.Content as System.Windows.Controls.Image)!.Source
                    as System.Windows.Media.Imaging.BitmapSource;
                // A real HDR display commonly reports 16-bit scRGB; normalise the
                // readback so its format difference is never scored as colour.
                image = new System.Windows.Media.Imaging.FormatConvertedBitmap(image!,
                    System.Windows.Media.PixelFormats.Bgra32, null, 0);
                // Four bytes per pixel with a stride of width × 4; for example, 1920 × 1080 needs
                // 8,294,400 bytes.
                var pixels = new byte[image.PixelWidth * image.PixelHeight * 4];
                image.CopyPixels(pixels, checked(image.PixelWidth * 4), 0);
                // In Bgra32, index i % 4 == 3 is alpha. Every alpha byte must be 255 and every
                // colour byte 0.
                Assert(!pixels.Where((value, i) => i % 4 == 3 ? value != 255 : value != 0).Any(), "GPU clear renders opaque black");
                // Raises a synthetic Escape KeyDown routed event on the window, which the check
                // expects to stop the output.
                window.RaiseEvent(new System.Windows.Input.KeyEventArgs(
                    System.Windows.Input.Keyboard.PrimaryDevice,
                    PresentationSource.FromVisual(window)!,
                    Environment.TickCount,
                    System.Windows.Input.Key.Escape)
                { RoutedEvent = System.Windows.Input.Keyboard.KeyDownEvent });
                await WaitForAsync(new DisplayTestState { gpu = gpu }.GpuOutputStopped);
                var restoredMode = DesktopDisplays.ModeId(DesktopDisplays.Find(display.Id)!.Current);
                Assert(restoredMode == modeId,
                    $"Esc stops GPU output and preserves original display mode (before {modeId}, after {restoredMode}, error {gpu.Error ?? "none"})");

                // FirstOrDefault returns null when the device offers only its current mode, and
                // the alternate-mode check is then skipped.
                var alternateMode = gpu.Device!.Modes.FirstOrDefault(m => m.Id != modeId);
                if (alternateMode != null)
                {
                    Configure(new[] { new DestinationSettings("GPU test", display.Id, alternateMode.Id, false, AlphaMode.Opaque) });
                    var resized = destinations[0];
                    await resized.StartAsync();
                    // A null Output means the start failed. The error must then begin with
                    // "Windows rejected " and the original mode must be intact; the case is also
                    // logged as a LIMITATION.
                    if (resized.Output != null)
                    {
                        await WaitForAsync(() => DesktopDisplays.ModeId(DesktopDisplays.Find(display.Id)!.Current) == alternateMode.Id);
                        Assert(DesktopDisplays.ModeId(DesktopDisplays.Find(display.Id)!.Current) == alternateMode.Id,
                            "GPU Start applies selected Windows display mode");
                        await resized.StopAsync();
                        Assert(resized.Error == null && DesktopDisplays.ModeId(DesktopDisplays.Find(display.Id)!.Current) == modeId,
                            "GPU Stop restores original Windows display mode: " + resized.Error);
                    }
                    else
                    {
                        Assert(resized.Error?.StartsWith("Windows rejected ") == true
                            && DesktopDisplays.ModeId(DesktopDisplays.Find(display.Id)!.Current) == modeId,
                            "Rejected GPU mode leaves original display mode intact");
                        log.Add("LIMITATION Live alternate resolution unavailable: " + resized.Error);
                    }
                    // Configure replaces the destination objects, so gpu is reassigned to the new
                    // first destination before the final restart.
                    Configure(new[] { new DestinationSettings("GPU test", display.Id, modeId, false, AlphaMode.Opaque) });
                    gpu = destinations[0];
                }
                // Captures the setup window for the GPU destination to gpu-setup.png in the same
                // way as setup.png.
                OutputSetupWindow gpuSetup = new(devices, destinations[0].Configuration, discoveryMessage);
                gpuSetup.Show();
                gpuSetup.UpdateLayout();
                var gpuSetupImage = new RenderTargetBitmap((int)gpuSetup.ActualWidth, (int)gpuSetup.ActualHeight, 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                gpuSetupImage.Render(gpuSetup);
                var gpuSetupEncoder = new PngBitmapEncoder();
                gpuSetupEncoder.Frames.Add(BitmapFrame.Create(gpuSetupImage));
                using (var stream = File.Create(Path.Combine(directory, "gpu-setup.png")))
                {
                    gpuSetupEncoder.Save(stream);
                }
                gpuSetup.Close();

                // The GPU output is restarted so that window shutdown has a live session to stop.
                await gpu.StartAsync();
                Assert(gpu.Output != null, "GPU output restarts for application shutdown cleanup");
            }
        }
        catch (Exception exception)
        {
            // The exception's string form includes its type, message and stack trace. Checks after
            // the throwing step are not run.
            log.Add("FAIL " + exception);
        }
        finally
        {
            // Writing here covers both the normal and the exception path before the window closes.
            File.WriteAllLines(Path.Combine(directory, "result.txt"), log);
            // Exercise the real shutdown path; the result file above already
            // holds the checks, and the shutdown check rewrites it once the window has closed.
            Closed += new OutputTestLog { log = log, directory = directory, window = this }.OnClosed;
            // Handlers run in the order they were added, so the log handler runs before the
            // dispatcher is shut down.
            Closed += (_, _) => Dispatcher.InvokeShutdown();
            Close();
        }
    }
}
