/*
 * Restores saved output sessions when a workspace opens, tracks page load errors for each tab, and
 * runs the self-checks for session restore, workspace saving and script popups.
 * RestoreOutputSessionsAsync matches saved sessions to destinations by device, reroutes each one
 * and starts the resumable outputs at the same time through RestoreRunningOutputAsync.
 * RestoreRunningOutputAsync waits for the source page to render before it starts an output.
 * SetPageLoadError and UpdatePageLoadStatus share the pageLoadErrors map: recording an error
 * detaches the outputs fed by that tab, and only the selected tab's error is shown. The
 * self-checks write their results to files in the smoke test directory and then close the window.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CefSharp;
using BroadcastBrowser.Core;
using BroadcastBrowser.Graphics;
using BroadcastBrowser.DeckLink;

namespace BroadcastBrowser.App;

public partial class MainWindow
{
    /// <summary>
    /// A null sessions list only resets the banner, issues and pending state and then refreshes the
    /// status. Otherwise every problem found is gathered into one message, which is shown only
    /// after all concurrent restores have finished.
    /// </summary>
    private async Task RestoreOutputSessionsAsync(List<OutputSessionSettings>? sessions, bool resumeAutomatically = false)
    {
        // Reset first so that issues and pending resumes from an earlier restore do not carry
        // over.
        resumeBannerDismissed = false;
        RestoreIssues.Text = "";
        pendingResume.Clear();
        if (sessions is null)
        {
            UpdateOutputStatus();
            return;
        }
        List<string> skipped = new();
        List<Task> restores = new();
        foreach (Destination destination in destinations)
        {
            // Only the first session saved for a device is used, and destinations without a saved
            // session are left as they are.
            OutputSessionSettings? saved = sessions.FirstOrDefault(s => s.DeviceId == destination.Configuration.DeviceId);
            if (saved is null) continue;
            BrowserSurface? source = tabs.FirstOrDefault(t => t.Id == saved.TabId);
            // source is null both when no tab was saved and when the saved tab no longer exists,
            // and it is passed to RestoreSource in either case.
            destination.Route.RestoreSource(source);
            // A session saved without a tab is not reported; only a saved tab id that matches no
            // open tab is.
            if (saved.TabId.HasValue && source is null) skipped.Add($"{destination.Route.Name} (saved source tab is missing)");
            if (!destination.Available) skipped.Add($"{destination.Route.Name} (device or format unavailable)");
            // Stopped sessions end here. A running one is always recorded as pending, even when it
            // will not be restarted now.
            if (!saved.Running) continue;
            pendingResume.Add(destination.Configuration.DeviceId);
            // Restarted only when all three hold. Example: a running session on an available
            // device whose saved tab was closed stays pending and produces a "saved source tab is
            // missing" entry.
            if (destination.Available && resumeAutomatically
                && (!saved.TabId.HasValue || source is not null)) restores.Add(RestoreRunningOutputAsync(destination, source, skipped));
        }
        // The restore tasks catch their own exceptions and add them to skipped, so WhenAll does
        // not throw here.
        await Task.WhenAll(restores);
        // Example: one failure gives "Some workspace items could not be restored: Output 1 (output
        // could not start). Check Outputs before starting them."
        RestoreIssues.Text = skipped.Count is 0 ? "" : $"Some workspace items could not be restored: {string.Join("; ", skipped)}. Check Outputs before starting them.";
        BuildTabs();
        UpdateInteraction();
        UpdateOutputStatus();
    }

    /// <summary>
    /// Polls the source every 100 ms for up to 15 seconds until it is initialized, not loading and
    /// delivering frames, then starts the output. Every exception, including timeouts and start
    /// failures, becomes an entry in failures and is never rethrown.
    /// </summary>
    private async Task RestoreRunningOutputAsync(Destination destination, BrowserSurface? source, List<string> failures)
    {
        try
        {
            if (source is not null)
            {
                DateTime deadline = DateTime.UtcNow.AddSeconds(15);
                while (true)
                {
                    // A recorded page load error fails at once with its message instead of waiting
                    // out the deadline.
                    if (pageLoadErrors.TryGetValue(source, out string? error)) throw new InvalidOperationException(error);
                    using VideoFrame? frame = source.AcquireFrame();
                    // The frame is acquired only to test whether the page is rendering, and each
                    // iteration disposes it.
                    if (source.IsBrowserInitialized && !source.IsLoading && frame is not null) break;
                    // The deadline is checked after the readiness test, so a page that becomes
                    // ready on the last poll still passes.
                    if (DateTime.UtcNow >= deadline) throw new TimeoutException("source page did not become ready within 15 seconds");
                    await Task.Delay(100);
                }
                // Routing may have changed during the awaited delays, so the output is not started
                // for a route that has moved.
                if (destination.Route.ProgramTabId != source.Id) throw new InvalidOperationException("saved source is no longer routed");
            }
            // Success is judged afterwards from the output's state rather than from an exception.
            await StartReadyOutputAsync(destination);
            // The reason shown prefers the destination's error, then the output's statistics
            // error, then a generic message.
            if (destination.Output is null || destination.Output.Statistics.Error is not null)
                throw new InvalidOperationException(destination.Error ?? destination.Output?.Statistics.Error ?? "output could not start");
        }
        catch (Exception ex) { failures.Add($"{destination.Route.Name} ({ex.Message})"); }
    }
    /// <summary>
    /// Has two paths. When the workspace failed to restore, it verifies the warning and the stopped
    /// outputs and, if a marker file exists, an explicit recovery save. Otherwise it checks each
    /// output's running state and routing against the saved sessions. Both paths write
    /// session-result.txt and close the window.
    /// </summary>
    private async Task RunSessionRestoreSmokeTestAsync()
    {
        List<string> log = new();
        try
        {
            if (workspaceRestoreFailed)
            {
                if (WorkspaceWarning.Visibility is not Visibility.Visible || destinations.Any(d => d.Output is not null))
                    throw new InvalidOperationException("Failed restoration must retain its warning and leave outputs stopped.");
                log.Add("PASS Failed restoration preserves a visible warning and suppresses exit saving.");
                // The recovery save check runs only when this marker file is present.
                if (File.Exists(Path.Combine(BrowserApplication.SmokeTestDirectory, "save-recovered-workspace")))
                {
                    // Read before saving so a backup can be matched against the exact original
                    // text.
                    string original = File.ReadAllText(ShowSettings.FilePath);
                    // The save must succeed, clear the failure flag and hide the warning, and a
                    // show.json.unrestored-*.bak backup must hold the original content.
                    if (!await SaveWorkspaceAsync() || workspaceRestoreFailed || WorkspaceWarning.Visibility is not Visibility.Collapsed || ShowSettings.Load() is null
                        || !Directory.GetFiles(BrowserApplication.DataDirectory, "show.json.unrestored-*.bak")
                            .Any(p => File.ReadAllText(p) == original))
                        throw new InvalidOperationException("Explicit recovery save must preserve the original and resume normal saving.");
                    log.Add("PASS Explicit save backs up the unread workspace and resumes normal saving.");
                }
                log.Add("ALL SESSION RESTORE CHECKS PASSED");
                File.WriteAllLines(Path.Combine(BrowserApplication.SmokeTestDirectory, "session-result.txt"), log);
                Close();
                return;
            }
            // Loaded with ! because this path runs only when the workspace restored.
            ShowSettings saved = ShowSettings.Load()!;
            foreach (Destination destination in destinations)
            {
                // An output should be running only if its saved session was running, its device
                // is available now and its saved tab, if any, still exists. Every other
                // combination must be stopped.
                bool shouldRun = saved.OutputSessions?.Any(s => s.DeviceId == destination.Configuration.DeviceId && s.Running
                    && (!s.TabId.HasValue || tabs.Any(t => t.Id == s.TabId))) == true && destination.Available;
                // Checked at once, before waiting for pages, so it reflects the state at startup.
                if ((destination.Output is not null) != shouldRun) throw new InvalidOperationException("Incorrect automatic output restoration state.");
            }
            log.Add("PASS Startup automatically restores previously running outputs and keeps stopped outputs stopped.");
            // Every tab must be loaded and ready for scripts before the preference checks run.
            await WaitForAsync(() => tabs.All(t => !t.IsLoading && t.CanExecuteJavascriptInMainFrame));
            await CheckOutputPreferencesAsync(log);
            foreach (Destination destination in destinations)
            {
                OutputSessionSettings? state = saved.OutputSessions?.FirstOrDefault(s => s.DeviceId == destination.Configuration.DeviceId);
                bool expectedRunning = state?.Running == true && destination.Available
                    && (!state.TabId.HasValue || tabs.Any(t => t.Id == state.TabId));
                // The saved tab id if that tab still exists, otherwise null, including when no
                // session was saved.
                Guid? expectedSource = tabs.FirstOrDefault(t => t.Id == state?.TabId)?.Id;
                // Routing is compared too, so a stopped output must still point at its saved
                // source.
                if ((destination.Output is not null) != expectedRunning || destination.Route.ProgramTabId != expectedSource)
                    throw new InvalidOperationException($"Incorrect restored state: {destination.Route.Name}");
                if (expectedRunning)
                {
                    // Three frames show that the output is producing frames and not only created.
                    await WaitForAsync(() => destination.Output!.Statistics.Frames >= 3);
                    if (expectedSource.HasValue) await WaitForAsync(() => { using VideoFrame? f = destination.Route.AcquireFrame(); return f is not null; });
                }
                log.Add($"PASS {destination.Route.Name}: running={expectedRunning}, source={expectedSource}");
            }
            if (!preferences.AutoSaveWorkspaceOnExit)
            {
                // Widening by one unit makes the open workspace differ from the saved file.
                tabs[0].Width += 1d;
                log.Add("PASS Prepared an unsaved viewport edit to verify exit leaves the workspace unchanged.");
            }
            log.Add("ALL SESSION RESTORE CHECKS PASSED");
        }
        catch (Exception ex) { log.Add($"FAIL {ex}"); }
        // Reached on success and on failure, so a result file is always written before closing.
        File.WriteAllLines(Path.Combine(BrowserApplication.SmokeTestDirectory, "session-result.txt"), log);
        Close();
    }

    /// <summary>
    /// Self-check of the workspace: saving with backups, export, import, backup recovery, and an
    /// update restart that a failed save cancels and that otherwise waits for the preference save
    /// and for outputs and browsers to be released. Passed checks go to progress.txt; result.txt is
    /// written when the window closes, or at once when a check fails.
    /// </summary>
    private async Task RunWorkspaceSmokeTestAsync()
    {
        string directory = BrowserApplication.SmokeTestDirectory;
        WorkspaceTestLog testLog = new() { log = new(), directory = directory, window = this };
        // RunContinuationsAsynchronously keeps SetResult from running awaiting continuations
        // inline on the caller.
        UpdateRestartState state = new() { testLog = testLog, releasePreference = new(TaskCreationOptions.RunContinuationsAsynchronously) };
        try
        {
            await WaitForAsync(testLog.TabsReady);
            // Passes only if the save succeeds and the file holds as many tabs as are open.
            testLog.Check(await SaveWorkspaceAsync() && ShowSettings.Load()!.Tabs.Count == tabs.Count, "Workspace saves every open tab");
            string export = Path.Combine(directory, "exported-workspace.json");
            await WriteWorkspaceExportAsync(export);
            // Tab addresses must match in order.
            testLog.Check(ShowSettings.Load(export)!.Tabs.Select(t => t.Address).SequenceEqual(tabs.Select(t => t.Address)), "Export writes a loadable copy of the workspace");
            // The extra tab marks this version so its backup can be found later.
            state.extraId = AddTab(Sample("welcome.html")).Id;
            testLog.Check(await SaveWorkspaceAsync() && state.WorkspaceHasExtraTab(ShowSettings.FilePath)
                && Directory.GetFiles(SettingsStorage.BackupDirectory, "Workspace-*.json").Length > 0, "Saving a changed workspace keeps the previous one as a backup");
            // Applied directly, as ImportWorkspaceAsync does once the operator confirms.
            await ApplyWorkspaceAsync(ShowSettings.Load(export)!);
            await WaitForAsync(testLog.TabsReadyAfterReload);
            testLog.Check(tabs.All(state.IsNotExtraTab) && !state.WorkspaceHasExtraTab(ShowSettings.FilePath), "Import replaces the open workspace");
            // Sorts the backup names and takes the last one that contains the extra tab. If none
            // does, Last throws and the check fails.
            string backup = Directory.GetFiles(SettingsStorage.BackupDirectory, "Workspace-*.json").Order().Last(state.WorkspaceHasExtraTab);
            await ApplyWorkspaceAsync(ShowSettings.Load(backup)!);
            await WaitForAsync(testLog.TabsReadyAfterRestore);
            testLog.Check(tabs.Any(state.IsExtraTab) && destinations.All(d => d.Output is null), "Recovering the replaced workspace from its backup restores its tabs with outputs stopped");
            // A running output lets the canceled update be checked for leaving outputs running.
            await destinations[0].StartAsync();
            // A workspace file held open makes the exit save fail, which must cancel the update.
            using (new FileStream(ShowSettings.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Starting the update would throw, and the later check expects the cancel to clear
                // this back to null.
                pendingUpdateRestart = () => throw new InvalidOperationException("Update started without a saved workspace.");
                Close();
                // Waits inside the using block so the file stays locked for the whole exit save
                // attempt.
                await WaitForAsync(testLog.IsNotShuttingDown);
            }
            await WaitForAsync(testLog.TabsReadyAfterClose);
            // The status text must begin with "Update canceled" (ordinal comparison).
            testLog.Check(pendingUpdateRestart is null && destinations[0].Output is not null && Status.Text.StartsWith("Update canceled", StringComparison.Ordinal),
                "A failed exit save cancels the update restart and keeps outputs and tabs running");
            // Closing the extra tab is left unsaved; with autosave turned off it must not reach the file.
            CloseTab(tabs.Single(state.IsExtraTab));
            // Snapshot taken after the tab was closed in memory but before any save, for state to
            // compare with later.
            state.beforeClose = File.ReadAllText(ShowSettings.FilePath);
            // The pending preference save is the task that turns autosave off.
            preferenceSave = state.DisableAutoSaveAsync();
            pendingUpdateRestart = state.OnUpdaterStarting;
            Closed += state.OnClosed;
            Close();
            // Had the shutdown not waited for the preference save, autosave would still be on, so
            // the workspace would have been saved and the updater started by now.
            await Task.Delay(500);
            // Recorded as passed only if the window is still shutting down and the updater has not
            // started after the delay.
            state.waitedForPreference = shuttingDown && !state.updaterStarted;
            // Completed only after the measurement, so the shutdown could not go ahead before it
            // was taken.
            state.releasePreference.SetResult();
        }
        catch (Exception ex)
        {
            testLog.log.Add("FAIL " + ex);
            // A failure writes result.txt at once, instead of when the window closes.
            File.WriteAllLines(Path.Combine(directory, "result.txt"), testLog.log);
            Close();
        }
    }

    /// <summary>
    /// Four common CEF errors get specific advice. Any other code falls back to the detail text and
    /// the code name, for example "detail (Aborted). Check the address or connection and try
    /// reloading."
    /// </summary>
    private static string PageLoadErrorDescription(CefSharp.CefErrorCode code, string detail)
    {
        return code switch
        {
            CefSharp.CefErrorCode.InternetDisconnected => "The network is disconnected. Reconnect and reload the page.",
            CefSharp.CefErrorCode.NameNotResolved => "The website address could not be found. Check the address and network connection.",
            CefSharp.CefErrorCode.ConnectionRefused =>
                "The server refused the connection. Check that the server is running and the address is correct.",
            CefSharp.CefErrorCode.FileNotFound => "The local file was not found. Check its path and try again.",
            _ => $"{detail} ({code}). Check the address or connection and try reloading.",
        };
    }

    /// <summary>
    /// Ignored while shutting down or for tabs that are no longer open. A null message clears the
    /// tab's error, and any other message records it. Both cases rebuild the tab strip and the
    /// status line.
    /// </summary>
    private void SetPageLoadError(BrowserSurface tab, string? message)
    {
        if (shuttingDown || !tabs.Contains(tab)) return;
        if (message is null)
        {
            // Clearing a tab that has no error changes nothing, so nothing is rebuilt.
            if (!pageLoadErrors.Remove(tab)) return;
        }
        else
        {
            // A new message replaces any earlier one for the tab.
            pageLoadErrors[tab] = message;
            // Every destination using this tab as its program source is detached, not only the
            // selected one.
            foreach (Destination destination in destinations.Where(d => d.Route.ProgramTabId == tab.Id))
                destination.Route.Clear();
            tab.Audio.Reset();
            UpdateInteraction();
            UpdateOutputStatus();
        }
        BuildTabs();
        UpdatePageLoadStatus();
    }

    private void UpdatePageLoadStatus()
    {
        // Only the selected tab's error is shown, and with no selection the line is hidden.
        string? message = selected is null ? null : pageLoadErrors.GetValueOrDefault(selected);
        PageLoadStatus.Text = message ?? "";
        PageLoadStatus.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Exercises window.open popups opened as tabs and reports each result through check(passed,
    /// description). The tab count must return to its starting value, and the controller is
    /// selected again and its button removed at the end.
    /// </summary>
    private async Task CheckScriptPopupAsync(BrowserSurface controller, Action<bool, string> check)
    {
        int originalCount = tabs.Count;
        SelectTab(controller);
        // The button is fixed at the top left at 180×80 with the highest z-index, so a click at
        // (40, 30) always hits it. The open then happens inside a real click handler.
        await controller.EvaluateScriptAsync(
            "window.prompterTest = undefined;\n" +
            "const launch = document.createElement('button');\n" +
            "launch.id = 'launch-prompter-test';\n" +
            "launch.textContent = 'Prompter';\n" +
            "launch.style = 'position:fixed;left:0;top:0;width:180px;height:80px;z-index:2147483647';\n" +
            "launch.onclick = () => {\n" +
            "\twindow.prompterTest = window.open('', 'BroadcastBrowserPrompterTest');\n" +
            "\tif (window.prompterTest) {\n" +
            "\t\tprompterTest.document.write('<!doctype html><body style=\"background:navy;color:white\">" +
            "<h1>Prompter ready</h1></body>');\n" +
            "\t\tprompterTest.document.close();\n" +
            "\t}\n" +
            "};\n" +
            "document.body.appendChild(launch);");
        // Mouse down followed by mouse up makes a single left click at the button's coordinates.
        controller.GetBrowserHost().SendMouseClickEvent(new CefSharp.MouseEvent(40, 30, CefSharp.CefEventFlags.LeftMouseButton), CefSharp.MouseButtonType.Left, false, 1);
        controller.GetBrowserHost().SendMouseClickEvent(new CefSharp.MouseEvent(40, 30, CefSharp.CefEventFlags.None), CefSharp.MouseButtonType.Left, true, 1);
        // Gives the click handler and window.open time to run before the result is read.
        await Task.Delay(500);
        CefSharp.JavascriptResponse blocked = await controller.EvaluateScriptAsync("!!window.prompterTest");
        check(blocked.Success && blocked.Result is bool b && b,
            $"window.open returns a real window instead of reporting popup blocked "
            + $"(success={blocked.Success}, result={blocked.Result}, message={blocked.Message})");
        // The popup must appear as exactly one new tab that becomes selected and initialized.
        await WaitForAsync(() => tabs.Count == originalCount + 1 && selected != controller && selected!.IsBrowserInitialized);
        BrowserSurface popup = selected!;
        CefSharp.JavascriptResponse popupState = await popup.EvaluateScriptAsync(
            "document.querySelector('h1')?.textContent === 'Prompter ready' && !!window.opener");
        check(popupState.Success && popupState.Result is bool b2 && b2, "Controller writes into its blank popup and popup retains window.opener");
        // Waits until the popup tab delivers a frame; the frame is disposed after each test.
        await WaitForAsync(() =>
        {
            using VideoFrame? frame = popup.AcquireFrame();
            return frame is not null;
        });
        check(true, "Real popup renders frames through the broadcast surface");

        // Opening the same name again must return the same window and add no tab.
        CefSharp.JavascriptResponse namedReuse = await controller.EvaluateScriptAsync(
            "window.open('', 'BroadcastBrowserPrompterTest') === window.prompterTest");
        check(namedReuse.Success && namedReuse.Result is bool b3 && b3 && tabs.Count == originalCount + 1,
            "Named window.open reuses the existing popup tab");

        // The popup gets its own button at the same place, to open a nested popup.
        await popup.EvaluateScriptAsync(
            "const secondLaunch = document.createElement('button');\n" +
            "secondLaunch.style = 'position:fixed;left:0;top:0;width:180px;height:80px;z-index:2147483647';\n" +
            "secondLaunch.onclick = () => { window.secondPopup = window.open('', 'BroadcastBrowserSecondPopupTest'); };\n" +
            "document.body.appendChild(secondLaunch);");
        popup.GetBrowserHost().SendMouseClickEvent(new CefSharp.MouseEvent(40, 30, CefSharp.CefEventFlags.LeftMouseButton), CefSharp.MouseButtonType.Left, false, 1);
        popup.GetBrowserHost().SendMouseClickEvent(new CefSharp.MouseEvent(40, 30, CefSharp.CefEventFlags.None), CefSharp.MouseButtonType.Left, true, 1);
        // The nested popup must add a second tab and take the selection.
        await WaitForAsync(() => tabs.Count == originalCount + 2 && selected != popup && selected!.IsBrowserInitialized);
        BrowserSurface secondPopup = selected!;
        CefSharp.JavascriptResponse parentChildren = await popup.EvaluateScriptAsync("!!secondPopup && !secondPopup.closed");
        check(parentChildren.Success && parentChildren.Result is bool b4 && b4,
            "Two popup tabs coexist with the same parent window handle");
        await popup.EvaluateScriptAsync("secondPopup.close()");
        // Closing from script must remove the nested popup's tab.
        await WaitForAsync(() => !tabs.Contains(secondPopup));
        check(tabs.Contains(popup), "Closing a nested popup leaves the original popup alive");

        SelectTab(popup);
        await popup.EvaluateScriptAsync(
            "window.addEventListener('message', e => { if(e.data === 'controller ping') { " +
            "document.querySelector('h1').textContent = e.data; window.opener.postMessage('prompter pong', '*'); } });");
        await controller.EvaluateScriptAsync(
            "window.popupReply = null; window.addEventListener('message', e => { if(e.source === prompterTest) window.popupReply = e.data; }); " +
            "prompterTest.postMessage('controller ping', '*');");
        // Polls up to 40 times at 50 ms, about two seconds. It does not fail on its own; the
        // evaluation below decides.
        for (int attempt = 0; attempt < 40; attempt++)
        {
            CefSharp.JavascriptResponse ready = await controller.EvaluateScriptAsync("window.popupReply === 'prompter pong'");
            if (ready.Success && ready.Result is bool r && r) break;
            await Task.Delay(50);
        }
        CefSharp.JavascriptResponse message = await controller.EvaluateScriptAsync(
            "window.popupReply === 'prompter pong' && prompterTest.document.querySelector('h1').textContent === 'controller ping'");
        check(message.Success && message.Result is bool b5 && b5, "Controller and popup exchange postMessage in both directions");

        string destination = Sample("welcome.html") + "?script-popup-navigation";
        // Serialize turns the address into a quoted and escaped JavaScript string literal.
        await controller.EvaluateScriptAsync($"prompterTest.location.href = {JsonSerializer.Serialize(destination)}");
        await WaitForAsync(() => popup.Address == destination && !popup.IsLoading);
        check(true, "Controller navigates its initially blank popup to the prompter URL");

        await controller.EvaluateScriptAsync("prompterTest.close()");
        await WaitForAsync(() => !tabs.Contains(popup));
        CefSharp.JavascriptResponse closed = await controller.EvaluateScriptAsync("prompterTest.closed");
        // Passes only if the popup's tab is gone, the controller's reference reports closed and
        // the tab count is back to the start.
        check(closed.Success && closed.Result is bool b6 && b6 && tabs.Count == originalCount,
            "Script close removes popup tab and updates the controller's window reference");
        // Restores the controller's selection and removes the test button so later checks start
        // from the original page.
        SelectTab(controller);
        await controller.EvaluateScriptAsync("document.getElementById('launch-prompter-test').remove()");
    }
}
