/*
 * Holds the main window's state fields, the About dialog handler and an end-to-end audio smoke
 * test. RunAudioSmokeTestAsync injects Web Audio pages into real Chromium tabs, routes them to
 * preview, fake and (when configured) physical DeckLink destinations, and records PASS, FAIL or
 * SKIP lines. It writes those lines to result.txt and then closes the window.
 * CheckDeckLinkAudioAsync reports through the same Check callback. BlockAudioTestUi spins the UI
 * thread so checks can show that audio keeps flowing off that thread, and Descendants finds the
 * controls that the test drives.
 */
using BroadcastBrowser.DeckLink;
using BroadcastBrowser.Graphics;
using CefSharp;
using Velopack;
using Velopack.Sources;
using System.Text.Json;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using TortaBex;
using System.Net.Http;
using BroadcastBrowser.Core;

namespace BroadcastBrowser.App;

public partial class MainWindow : Window
{
    List<Bookmark> bookmarks = [];
    Task bookmarkSave = Task.CompletedTask;
    bool bookmarksLoaded;
    readonly DispatcherTimer licenseTimer = new() { Interval = TimeSpan.FromSeconds(14.75) };
    bool enforcingOutputLicense;
    /// <summary>
    /// Uses ordinal comparison, so entries match only when they are exactly equal, including case.
    /// </summary>
    readonly HashSet<string> pendingResume = new(StringComparer.Ordinal);
    bool resumeBannerDismissed;
    const string TabDragFormat = "BroadcastBrowser.Tab";
    BrowserSurface? draggedTab;
    Action? pendingUpdateRestart;
    readonly List<BrowserSurface> tabs = [];
    readonly Dictionary<Guid, Viewbox> hosts = [];
    BrowserSurface? selected;
    bool workspaceRestoreFailed;
    /// <summary>
    /// Has one slot, so at most one caller can hold it at a time.
    /// </summary>
    readonly SemaphoreSlim workspaceSaves = new(1, 1);
    string? discoveryMessage;
    bool shuttingDown, closingAllowed, updating, setupBusy;
    bool shutdownSaveAttempted;
    bool showingOutputs;
    OutputSetupWindow? setupDialog;

    void About_Click(object sender, RoutedEventArgs e)
    {
        // Owner ties the dialog to this window, so it centres on it and stays above it while
        // ShowDialog blocks.
        var about = new AboutWindow { Owner = this };
        about.ShowDialog();
        // UpdatesRequested is read only after the modal dialog has closed, so the update view
        // opens after the About window is gone.
        if (about.UpdatesRequested) ShowUpdates();
    }

    async Task CheckDeckLinkAudioAsync(BrowserSurface tab, Action<bool, string> check)
    {
        // Single throws if no DeckLink device has the configured id, or if more than one does; the
        // caller's catch then logs that exception as a FAIL.
        var descriptor = devices.Single(d => d.Id == BrowserApplication.SmokeTestAudioDevice && d.ProviderId == "decklink");
        // Runs on the thread pool because the idle check is a blocking call, which would otherwise
        // stall the UI thread.
        await Task.Run(() => DeckLinkProvider.RequireIdle(descriptor.Id));
        var hardware = new Destination(new("Audio test", descriptor.Id, BrowserApplication.SmokeTestAudioMode, AudioDeviceId: "native"), descriptor, new DeckLinkProvider());
        hardware.Route.Take(tab);
        try
        {
            // Each pass starts with one audio choice and then switches to the other, so both
            // directions of a live switch are exercised.
            foreach (var choice in new[] { "native", "embedded" })
            {
                await hardware.ReconfigureAsync(hardware.Configuration with { AudioDeviceId = choice });
                await hardware.StartAsync();
                // If the output is not an IEmbeddedAudioOutput, this logs FAIL and the cast a few
                // lines below throws, which ends the whole smoke test through the caller's catch.
                check(hardware.Output is IEmbeddedAudioOutput, $"Physical DeckLink starts with {choice}: {hardware.Error ?? hardware.AudioStatus}");
                // Waits three seconds so that peak, underrun and device-gap statistics cover a
                // sustained stretch of playback, not just startup.
                await Task.Delay(3000);
                var output = hardware.Output!;
                var embedded = (IEmbeddedAudioOutput)output;
                var stats = output.Statistics;
                check(stats.Error is null && embedded.AudioReader.Peak > .005 && embedded.AudioReader.Underruns == 0 &&
                    stats.AudioStatus.Contains("device gaps 0", StringComparison.Ordinal),
                    $"Chromium → {choice} → physical DeckLink: {stats.Error ?? stats.AudioStatus}");
                await hardware.ReconfigureAsync(hardware.Configuration with { AudioDeviceId = choice == "native" ? "embedded" : "native" });
                // Reference equality shows that changing the audio choice reconfigured the running
                // output rather than replacing the hardware session.
                check(output == hardware.Output, "Automatic/Embedded selection retains the physical DeckLink session");
                await hardware.StopAsync();
            }
        }
        finally { await hardware.StopAsync(); }
    }

    async Task RunAudioSmokeTestAsync(string directory)
    {
        var log = new List<string>();
        try
        {
            // Check only records a result and never throws, so later checks still run after a
            // failure.
            void Check(bool ok, string name) => log.Add((ok ? "PASS " : "FAIL ") + name);
            var tab = tabs[0];
            await WaitForAsync(() => tab.IsBrowserInitialized);
            Configure([
                new DestinationSettings("Program", "preview:1", "720p30", AudioDeviceId: "off"),
                new DestinationSettings("Lobby", "preview:2", "720p30", AudioDeviceId: "off")]);
            var one = destinations[0];
            var two = destinations[1];
            await one.StartAsync();
            await two.StartAsync();
            one.Route.Take(tab);
            two.Route.Take(tab);
            // The page plays 440 Hz on the left and 880 Hz on the right at gain 0.02, so the two
            // channels are audible yet differ sample by sample.
            await tab.EvaluateScriptAsync("""
document.body.innerHTML = '<button style="position:fixed;left:0;top:0;width:250px;height:150px">Start stereo audio test</button>';
document.querySelector('button').onclick = () => {
	window.testAudio = new AudioContext({sampleRate:48000});
	const merger = testAudio.createChannelMerger(2);
	[440,880].forEach((frequency,index) => {
		const oscillator = testAudio.createOscillator(); oscillator.frequency.value=frequency;
		const gain = testAudio.createGain(); gain.gain.value=.02;
		oscillator.connect(gain); gain.connect(merger,0,index); oscillator.start();
	});
	merger.connect(testAudio.destination); testAudio.resume();
};
""");
            SelectTab(tab);
            await Task.Delay(150);
            var host = tab.GetBrowserHost();
            // The button fills the top-left 250 × 150 area, so a down and an up at (50, 50) click
            // it through browser input rather than through script.
            host.SendMouseClickEvent(50, 50, MouseButtonType.Left, false, 1, CefEventFlags.None);
            host.SendMouseClickEvent(50, 50, MouseButtonType.Left, true, 1, CefEventFlags.None);
            await WaitForAsync(() => tab.Audio.SamplesPublished > 0);
            Check(tab.Audio.Error is null, "Real Chromium captures 48 kHz stereo without stream errors");
            using var firstReader = new AudioRouteReader(one.Route);
            using var secondReader = new AudioRouteReader(two.Route);
            // 480 interleaved stereo frames, which is 960 floats or 10 ms at 48 kHz.
            var first = new float[480 * 2];
            var second = new float[480 * 2];
            firstReader.Read(first);
            secondReader.Read(second);
            Check(first.Any(v => Math.Abs(v) > .005) && second.Any(v => Math.Abs(v) > .005), "One live Chromium tab feeds two independent audio readers");
            // Looks for a frame where both channels are non-silent and differ by more than 0.001;
            // identical channels would mean a single channel was copied to both sides.
            Check(Enumerable.Range(0, 480).Any(frame => Math.Abs(first[frame * 2]) > .001 && Math.Abs(first[frame * 2 + 1]) > .001 && Math.Abs(first[frame * 2] - first[frame * 2 + 1]) > .001), "Planar Chromium channels remain distinct after stereo interleaving");
            using (var reading = new ManualResetEventSlim())
            using (var finish = new ManualResetEventSlim())
            {
                // The reader is created on the worker thread, and `reading` is set only once it
                // exists. The busy block therefore starts with a live reader, which counts loud
                // blocks until `finish` is set.
                var busy = Task.Run(new RouteReadState { reading = reading, finish = finish, audio = new AudioTestState { one = one } }.CountLoudBlocks);
                var audioBeforeBusy = tab.Audio.SamplesPublished;
                try
                {
                    // If the worker never signals within five seconds, the exception still passes
                    // through the finally below, so finish is set and the worker can end.
                    if (!reading.Wait(TimeSpan.FromSeconds(5))) throw new TimeoutException("Background audio reader did not start.");
                    // Spins the UI thread for 750 ms while the background reader keeps counting.
                    BlockAudioTestUi();
                }
                finally { finish.Set(); }
                var backgroundFrames = await busy;
                // 480 × 100 = 48,000 samples; at 48 kHz stereo that is 500 ms, out of the 750 ms
                // busy interval.
                Check(tab.Audio.SamplesPublished - audioBeforeBusy >= 480 * 100,
                    "Chromium captures at least 500 ms of audio during a 750 ms busy UI interval");
                Check(backgroundFrames >= 40, "Background route reader receives live audio throughout a busy UI interval");
            }
            if (BrowserApplication.SmokeTestAudioDevice is not null) await CheckDeckLinkAudioAsync(tab, Check);
            SelectOutputsTab();
            // Shows the Outputs view and then minimizes the window, so the tab is neither visible
            // nor on screen while capture is measured.
            WindowState = WindowState.Minimized;
            var before = tab.Audio.SamplesPublished;
            await Task.Delay(150);
            Check(tab.Audio.SamplesPublished > before, "Background/minimized tabs continue audio capture");
            WindowState = WindowState.Normal;
            // Rebuilds the tab strip so that the mute button searched for next exists in the
            // visual tree.
            BuildTabs();
            var mute = Descendants<ToggleButton>(TabStrip).Single(new AudioTestState { tab = tab }.IsMuteButtonForTab);
            // Setting IsChecked does not raise Click, so the event is raised by hand to run the
            // same handler as a user click.
            mute.IsChecked = true; mute.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            firstReader.Read(first); secondReader.Read(second);
            Check(tab.AudioMuted && first.All(v => v == 0) && second.All(v => v == 0), "Tab mute control silences every destination");
            await SaveWorkspaceAsync();
            // Single throws unless exactly one saved tab has the address about:blank; that
            // exception is logged as a FAIL.
            Check(ShowSettings.Load(null).Tabs.Single(t => t.Address == "about:blank").AudioMuted, "Workspace persists per-tab mute");
            new ScreenshotCapture { directory = directory, window = this }.SaveScreenshot(this, "audio-outputs-muted.png");
            tab.AudioMuted = false;
            await Task.Delay(100);
            one.Route.Clear();
            firstReader.Read(first); secondReader.Read(second);
            Check(first.All(v => v == 0) && second.Any(v => Math.Abs(v) > .005), "Clear silences only the cleared destination");
            // tabs[1] never received the audio script, so any sound read after this would be left
            // over from the previous route.
            one.Route.Take(tabs[1]);
            firstReader.Read(first);
            Check(first.All(v => v == 0), "Reroute to a silent tab does not retain previous audio");
            // The JSON has no AudioDeviceId, so it shows how settings saved before audio selection
            // existed resolve.
            var legacy = JsonSerializer.Deserialize<DestinationSettings>("""{"Name":"Legacy","DeviceId":"preview:1","ModeId":"720p30","ExternalKey":false,"Alpha":2,"Scale":0}""");
            Check(AudioDevices.Resolve(legacy!, "decklink") == "embedded" && AudioDevices.Resolve(legacy!, "gpu") == "default" && AudioDevices.Resolve(legacy!, "preview") == "default",
                "Existing workspaces default to embedded Blackmagic or System Default GPU/software audio");

            var audioProvider = new AudioTestProvider();
            var descriptor = new OutputDevice("decklink:audio-test", "Audio test device", "decklink", [new("test", "test", 1, 1, 1, 30)], false);
            var testDestination = new Destination(new("Test", descriptor.Id, "test"), descriptor, audioProvider);
            // A null choice stands for settings with no audio selection saved, and is labelled
            // "legacy default" in the check name.
            foreach (var choice in new[] { "native", "embedded", null })
            {
                await testDestination.ReconfigureAsync(testDestination.Configuration with { AudioDeviceId = choice });
                await testDestination.StartAsync();
                Check(testDestination.Output is AudioTestOutput { AudioReader: not null }, "Destination startup attaches embedded audio for selection " + (choice ?? "legacy default"));
                var session = testDestination.Output;
                // Native and null switch to embedded, and embedded switches to native, so every
                // pass changes the selection.
                await testDestination.ReconfigureAsync(testDestination.Configuration with { AudioDeviceId = choice == "embedded" ? "native" : "embedded" });
                Check(session == testDestination.Output, "Automatic/Embedded changes retain the running native audio session");
                await testDestination.StopAsync();
            }
            var saved = legacy! with { AudioDeviceId = "saved-endpoint-id", AudioDeviceName = "HDMI receiver" };
            // Record equality compares every property, so both the endpoint id and its name must
            // round-trip.
            Check(JsonSerializer.Deserialize<DestinationSettings>(JsonSerializer.Serialize(saved)) == saved, "Specific audio endpoint identity survives workspace serialization");
            // Show is non-modal, so the test can inspect and change the dialog's controls before
            // closing it.
            var dialog = new OutputSetupWindow(devices, saved, "Audio configuration test", null, null); dialog.Show();
            try
            {
                var audioChoice = Descendants<ComboBox>(dialog).Single(c => AutomationProperties.GetName(c) == "Audio output device");
                Check(((AudioDeviceChoice)audioChoice.SelectedItem!).Id == saved.AudioDeviceId, "Setup preserves disconnected saved audio endpoints");
                Check(!audioChoice.Items.Cast<AudioDeviceChoice>().Single(d => d.Id == "embedded").Available, "Embedded audio is unavailable for a software video destination");
                audioChoice.SelectedItem = audioChoice.Items.Cast<AudioDeviceChoice>().Single(d => d.Id == "default");
                // Refreshing the device list must keep the user's current choice rather than
                // reselecting the saved one.
                dialog.UpdateDevices(devices, "Refreshed");
                Check(((AudioDeviceChoice)audioChoice.SelectedItem!).Id == "default", "Audio selection survives device discovery refresh");
                new ScreenshotCapture { directory = directory, window = this }.SaveScreenshot(dialog, "audio-setup.png");
            }
            finally { dialog.Close(); }
            // A Windows device change is handled by the output session and must
            // preserve both its video provider and the destination's tab route.
            var originalOutput = two.Output!;
            var changedAudioOutput = one.Output!;
            await one.ReconfigureAsync(one.Configuration with { AudioDeviceId = "default" });
            // one's route still points at tabs[1] from the earlier reroute, which is why that id
            // is expected here.
            Check(one.Output == changedAudioOutput && two.Output == originalOutput &&
                one.Route.ProgramTabId == tabs[1].Id, "Windows audio device changes retain both video sessions and their routes");
            await one.StartAsync();
            // Machines with no usable Windows endpoint log SKIP, which does not block the final
            // ALL PASSED line.
            if (one.AudioStatus.StartsWith("AUDIO FAULT", StringComparison.Ordinal)) log.Add("SKIP Windows audio endpoint unavailable: " + one.AudioStatus);
            else
            {
                await Task.Delay(250);
                Check(!one.AudioStatus.StartsWith("AUDIO FAULT", StringComparison.Ordinal), "System Default WASAPI playback starts without errors on a silent route");
                var frames = one.AudioFramesRead;
                BlockAudioTestUi();
                // 480 × 50 = 24,000 frames, which is 500 ms at 48 kHz.
                Check(one.AudioFramesRead - frames >= 480 * 50 && !one.AudioStatus.StartsWith("AUDIO FAULT", StringComparison.Ordinal), "WASAPI consumes at least 500 ms of PCM during a 750 ms busy UI interval");
                await one.StopAsync();
                await one.StartAsync();
                Check(!one.AudioStatus.StartsWith("AUDIO FAULT", StringComparison.Ordinal), "Windows audio device releases and reopens with video restart");
            }
            // Closing the context ends the stream, so the following read must find nothing left
            // queued in the reader.
            await tab.EvaluateScriptAsync("testAudio.close()");
            await Task.Delay(100);
            secondReader.Read(second);
            Check(second.All(v => v == 0), "Chromium stream stop clears queued samples");
            await one.StopAsync();
            await one.ReconfigureAsync(one.Configuration with { AudioDeviceId = "missing-endpoint", AudioDeviceName = "Missing HDMI receiver" });
            await one.StartAsync();
            // The fault must affect only audio: the output still exists and the route to tabs[1]
            // survives.
            Check(one.Output is not null && one.AudioStatus.StartsWith("AUDIO FAULT", StringComparison.Ordinal) && one.Route.ProgramTabId == tabs[1].Id, "Unavailable explicit audio endpoint reports a fault while video and routing remain intact");
            await one.StopAsync();
            SelectTab(tab);
            var tabCount = tabs.Count;
            // Replaces the click handler, so the same button now opens a popup instead of starting
            // audio.
            await tab.EvaluateScriptAsync("""
document.querySelector('button').onclick = () => {
	window.audioPopup = window.open('', 'AudioPopup');
	audioPopup.document.write('<button style="position:fixed;left:0;top:0;width:250px;height:150px">Start popup audio</button>');
	audioPopup.document.close();
};
""");
            host.SendMouseClickEvent(50, 50, MouseButtonType.Left, false, 1, CefEventFlags.None);
            host.SendMouseClickEvent(50, 50, MouseButtonType.Left, true, 1, CefEventFlags.None);
            // The popup arrives as a new tab and becomes selected; waiting on both the count and
            // the selection avoids grabbing the old tab.
            await WaitForAsync(() => tabs.Count == tabCount + 1 && selected?.IsBrowserInitialized == true && selected.Address == "about:blank");
            var popup = selected!;
            await popup.EvaluateScriptAsync("""
document.querySelector('button').onclick = () => {
	window.popupContext = new AudioContext({sampleRate:48000});
	const oscillator = popupContext.createOscillator(); const gain = popupContext.createGain();
	gain.gain.value=.02; oscillator.connect(gain); gain.connect(popupContext.destination);
	oscillator.start(); popupContext.resume();
};
""");
            // Muting the opener before the popup plays shows that the popup's audio and mute state
            // belong to the popup alone.
            tab.AudioMuted = true;
            var popupHost = popup.GetBrowserHost();
            popupHost.SendMouseClickEvent(50, 50, MouseButtonType.Left, false, 1, CefEventFlags.None);
            popupHost.SendMouseClickEvent(50, 50, MouseButtonType.Left, true, 1, CefEventFlags.None);
            await WaitForAsync(() => popup.Audio.SamplesPublished > 0);
            two.Route.Take(popup);
            secondReader.Read(second);
            Check(second.Any(v => Math.Abs(v) > .005) && !popup.AudioMuted, "Popup audio is independent of its muted opener");
            popup.AudioMuted = true;
            secondReader.Read(second);
            Check(second.All(v => v == 0), "Popup mute silences its routed audio");
            await popup.EvaluateScriptAsync("window.close()");
            // Closing the popup should remove its tab and return selection to the opener.
            await WaitForAsync(() => tabs.Count == tabCount && selected == tab);
            secondReader.Read(second);
            Check(two.Route.ProgramTabId is null && second.All(v => v == 0), "Script-closing a popup clears its audio route");
            await Task.WhenAll(destinations.Select(d => d.StopAsync()));
            Check(destinations.All(d => d.Output is null), "Audio/video destinations stop cleanly");
            // Only FAIL lines block the summary; SKIP lines do not.
            if (!log.Any(line => line.StartsWith("FAIL "))) log.Add("ALL INTEGRATION CHECKS PASSED");
        }
        catch (Exception exception) { log.Add("FAIL " + exception); }
        finally
        {
            // Written in finally, so a result file exists even when the test throws, and the
            // window closes afterwards.
            await File.WriteAllLinesAsync(Path.Combine(directory, "result.txt"), log);
            Close();
        }
    }

    void BlockAudioTestUi()
    {
        // Throws when called off the dispatcher's thread, so the busy loop always blocks the UI
        // thread and never a worker.
        Dispatcher.VerifyAccess();
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < 750) Thread.SpinWait(1000);
    }

    /// <summary>
    /// Walks the visual tree depth-first in pre-order, yielding matches lazily at every depth; the
    /// root itself is never yielded.
    /// </summary>
    static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T match) yield return match;
            // Recursion continues below a match, so nested matches are returned too; this lets
            // Single detect duplicates.
            foreach (var descendant in Descendants<T>(child)) yield return descendant;
        }
    }
}
