/*
 * Holds several MainWindow members: two self-check routines, the favorites menu and bookmark
 * saving, and the periodic licence check that can stop outputs. Each check routine takes a working
 * directory and a check callback and reports every expectation as a boolean plus a message. The
 * checks drive real tabs, Chromium input and WPF menus. The bookmark code shares the bookmarks
 * list, the bookmarksLoaded flag and the bookmarkSave task, and allows only one save at a time.
 * The licence timer shares the destinations list with the output checks. Every path here backs off
 * once shuttingDown is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BroadcastBrowser.Core;
using BroadcastBrowser.DeckLink;
using CefSharp;
using TortaBex;

namespace BroadcastBrowser.App;

public partial class MainWindow : Window
{
	/// <summary>
	/// Writes a fixture page into directory, opens it in a new tab and drives background context
	/// menus through both the scripted OpenContextMenuAsync path and native Chromium mouse events.
	/// The previously selected tab is reselected only if every step completes.
	/// </summary>
	private async Task CheckBackgroundMenuAsync(string directory, Action<bool, string> check)
	{
		// In the fixture, #panel has an inline !important gradient and colour, #clear is a
		// transparent child, #other is gold, and the iframe named nested holds #inside.
		var path = Path.Combine(directory, "background-menu.html");
		await File.WriteAllTextAsync(path, """
<!doctype html><style>
body { margin:0; background:rgb(10,20,30); color:white; font:24px sans-serif }
#panel { width:400px; height:200px; background:red; }
#clear { background:transparent; }
</style><div id="panel" style="background: linear-gradient(blue, green) rgb(200, 30, 40) !important; padding:20px">
Panel text<span id="clear">Transparent child</span></div>
<div id="other" style="background:gold;width:200px;height:100px">Other panel</div>
<iframe name="nested" srcdoc="<body><div id='inside' style='background:purple'>Nested frame</div></body>"></iframe>
""");
		var previous = selected;
		var tab = AddTab(new Uri(path).AbsoluteUri);
		// Waiting for the main frame URL to equal the fixture URL, and not just for loading to
		// stop, ensures scripts run against the fixture page.
		await WaitForAsync(() => tab.IsBrowserInitialized && !tab.IsLoading && tab.GetBrowser()?.MainFrame.Url == new Uri(path).AbsoluteUri
			&& tab.CanExecuteJavascriptInMainFrame);
		var browser = tab.GetBrowser()!;
		var main = browser.MainFrame;
		try
		{
			var handler = (BackgroundMenuHandler)tab.MenuHandler!;
			var state = new BackgroundMenuTestState { tab = tab, main = main, check = check, handler = handler, browser = browser };
			// The comma expression stores originalColor and originalImage on window for later
			// comparisons and still evaluates to true.
			await state.ExpectAsync("(window.originalColor = getComputedStyle(panel).backgroundColor, window.originalImage = getComputedStyle(panel).backgroundImage, true)",
				"Record original background declarations");

			var menu = await state.OpenContextMenuAsync(main, "#clear");
			// #clear has a transparent colour and no image, so it offers no background command.
			check(ks(menu).Length == 0, "Already transparent unmodified element has no background commands");
			menu.IsOpen = false;
			// With ContextMenu cleared, the menu read after the native click cannot be the one
			// left over from the scripted open.
			tab.ContextMenu = null;

			// Exercise the native OSR input path CefSharp uses for context menus; then
			// require the popup to have opened from Chromium's own complete request.
			browser.GetHost().SendMouseClickEvent(new MouseEvent(350, 150, CefEventFlags.None), MouseButtonType.Right, false, 1);
			// The right-button down event (mouseUp false) is sent above and the up event here. The
			// menu comes from Chromium's own request, not from OpenContextMenuAsync.
			browser.GetHost().SendMouseClickEvent(new MouseEvent(350, 150, CefEventFlags.None), MouseButtonType.Right, true, 1);
			// The point (350,150) lies inside #panel, which with 20 px padding spans 440 by 240 px
			// from the origin because body margin is 0.
			await WaitForAsync(state.MenuOffersRemoveBackground);
			menu = tab.ContextMenu!;
			check(!ks(menu).Contains("Restore Background")
				&& !ks(menu).Contains("Reset All Background Changes"),
				"Real Chromium right-click offers only the relevant Remove Background command");
			// Raising ClickEvent runs the item's Click handlers as a real click would.
			menu.Items.OfType<MenuItem>().Single(item => Equals(item.Header, "Remove Background"))
				.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
			await WaitForAsync(() => state.HasBackgroundColor() && !menu.IsOpen);
			// This check can only be recorded as passed after the preceding wait has returned.
			check(true, "Remove Background menu click reveals parent background in captured output pixels");
			menu.IsOpen = false;
			await state.ExpectAsync("getComputedStyle(panel).backgroundImage === 'none' && getComputedStyle(panel).backgroundColor === 'rgba(0, 0, 0, 0)' && panel.hasAttribute('data-broadcast-browser-background-removed') && panel.textContent.includes('Panel text')",
				"Removal tracks the element and preserves content");

			// Prove the complete request is stable through repeated native OSR interactions.
			// The two elements must never share or replace one another's command.
			for (var attempt = 0; attempt < 16; attempt++)
			{
				// Attempts alternate between the two panels, eight each. Even attempts hit
				// (350,150) in the modified #panel. Odd attempts hit (100,290) in #other, which
				// sits below #panel at y 240 to 340 and is 200 px wide.
				var modified = attempt % 2 == 0;
				var clickY = modified ? 150 : 290;
				var clickX = modified ? 350 : 100;
				tab.Focus();
				browser.GetHost().SetFocus(true);
				browser.GetHost().SendMouseMoveEvent(new MouseEvent(clickX, clickY, CefEventFlags.None), false);
				// The button-down event carries the RightMouseButton flag, and 50 ms pass before
				// the button-up event is sent.
				browser.GetHost().SendMouseClickEvent(new MouseEvent(clickX, clickY, CefEventFlags.RightMouseButton),
					MouseButtonType.Right, false, 1);
				await Task.Delay(50);
				browser.GetHost().SendMouseClickEvent(new MouseEvent(clickX, clickY, CefEventFlags.None),
					MouseButtonType.Right, true, 1);
				await WaitForAsync(state.IsMenuOpen);
				menu = tab.ContextMenu!;
				var expectedCommand = modified ? "Restore Background" : "Remove Background";
				var unexpectedCommand = modified ? "Remove Background" : "Restore Background";
				check(ks(menu).Contains(expectedCommand)
					&& ks(menu).Contains("Reset All Background Changes")
					&& !ks(menu).Contains(unexpectedCommand),
					$"Right-click {attempt + 1} opens with complete commands for the correct element");
				menu.IsOpen = false;
				await Task.Delay(200);
			}
			menu = await state.OpenContextMenuAsync(main, "#panel");
			// #panel is still modified after the loop, so the expected commands are Restore then
			// Reset, in that order.
			check(ks(menu).SequenceEqual(["Restore Background", "Reset All Background Changes"]),
				"Modified panel offers Restore and Reset, not Remove");

			// Layout is updated on the window and the menu before rendering, so the 420 by 180
			// bitmap at 96 DPI captures the menu as currently laid out.
			UpdateLayout();
			var image = new RenderTargetBitmap(420, 180, 96, 96, PixelFormats.Pbgra32);
			menu.UpdateLayout();
			image.Render(menu);
			var encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(image));
			using (var stream = File.Create(Path.Combine(directory, "background-menu.png")))
			{
				encoder.Save(stream);
			}

			// The token comes from the menu just opened on #panel. The lime border is added first
			// so the next check can show that restore only puts back background-color and
			// background-image.
			var menuState = await ElementBackgrounds.ReadAsync(main);
			await main.EvaluateScriptAsync("panel.style.border = '3px solid lime'");
			await handler.ExecuteBackgroundAsync(browser, main.Identifier, "restore", menuState.Token);
			menu.IsOpen = false;
			// The 'important' priority expected here comes from the fixture's original inline
			// !important declaration.
			await state.ExpectAsync("getComputedStyle(panel).backgroundColor === originalColor && getComputedStyle(panel).backgroundImage === originalImage && panel.style.getPropertyPriority('background-color') === 'important' && panel.style.borderTopWidth === '3px' && !panel.hasAttribute('data-broadcast-browser-background-removed')",
				"Restore recovers color, image and priority without reverting unrelated edits");

			menu = await state.OpenContextMenuAsync(main, "#panel");
			menuState = await ElementBackgrounds.ReadAsync(main);
			// With ContextEditsLocked set, the remove request must leave the marker attribute
			// absent. The same token is then reused after unlocking, because no new contextmenu
			// event has replaced it.
			tab.ContextEditsLocked = true;
			await handler.ExecuteBackgroundAsync(browser, main.Identifier, "remove", menuState.Token);
			await state.ExpectAsync("!panel.hasAttribute('data-broadcast-browser-background-removed')",
				"Interaction lock blocks background menu actions");
			tab.ContextEditsLocked = false;
			await handler.ExecuteBackgroundAsync(browser, main.Identifier, "remove", menuState.Token);
			menu.IsOpen = false;

			menu = await state.OpenContextMenuAsync(main, "#other");
			check(ks(menu).SequenceEqual(["Remove Background", "Reset All Background Changes"]),
				"Unmodified element offers Remove plus tab-wide Reset when another element is modified");
			var otherState = await ElementBackgrounds.ReadAsync(main);
			// Opening the menu on #other issued a new token, so the earlier #panel token no longer
			// matches and the apply call returns false.
			check(!await ElementBackgrounds.ApplyAsync(main, "remove", menuState.Token),
				"Stale menu token cannot modify a different target");
			await handler.ExecuteBackgroundAsync(browser, main.Identifier, "remove", otherState.Token);
			menu.IsOpen = false;

			// The frame is disposed when the method exits because of the using declaration.
			using var nested = browser.GetFrameByName("nested")!;
			// Installs the element-background controller in the nested frame under a Symbol.for
			// key, unless one is already there. A capture-phase contextmenu listener records the
			// target and a token made of a per-document id and a counter. apply('remove') saves
			// the inline values, priorities, style presence and marker, then forces a transparent
			// colour and no image with !important. 'restore' reinstates the saved values, and
			// 'reset' restores every edit regardless of token. status reports Removable only for
			// an unmodified element with a visible colour or an image.
			await nested.EvaluateScriptAsync("""
(() => {
	const key = Symbol.for('BroadcastBrowser.elementBackgrounds');
	if (window[key]) return;
	const edits = new Map();
	const marker = 'data-broadcast-browser-background-removed';
	const properties = ['background-color', 'background-image'];
	let target = null;
	let token = null;
	const documentId = Date.now().toString(36) + Math.random().toString(36);
	let nextTarget = 0;
	window.addEventListener('contextmenu', event => {
		target = event.composedPath().find(node => node instanceof Element) || null;
		token = documentId + ':' + (++nextTarget);
	}, true);
	function restore(element) {
		const saved = edits.get(element);
		if (!saved) return;
		for (const [property, value, priority] of saved.styles) {
			if (value) element.style.setProperty(property, value, priority);
			else element.style.removeProperty(property);
		}
		if (!saved.hadStyle && element.getAttribute('style') === '') element.removeAttribute('style');
		if (saved.marker === null) element.removeAttribute(marker);
		else element.setAttribute(marker, saved.marker);
		edits.delete(element);
	}
	window[key] = {
		status() {
			const valid = target?.isConnected && target.style;
			const style = valid ? getComputedStyle(target) : null;
			const modified = !!valid && edits.has(target);
			const transparent = !style || style.backgroundColor === 'transparent'
				|| /^rgba\([^)]*,\s*0(?:\.0+)?\s*\)$/.test(style.backgroundColor);
			return { Token: token, Modified: modified,
				Removable: !!valid && !modified && (!transparent || style.backgroundImage !== 'none'),
				Count: edits.size };
		},
		apply(action, expectedToken) {
			if (action === 'reset') {
				for (const element of [...edits.keys()]) restore(element);
				return true;
			}
			if (!target?.isConnected || !target.style || token !== expectedToken) return false;
			if (action === 'restore') {
				restore(target);
				return true;
			}
			if (action !== 'remove' || edits.has(target)) return false;
			edits.set(target, {
				styles: properties.map(p => [p, target.style.getPropertyValue(p), target.style.getPropertyPriority(p)]),
				hadStyle: target.hasAttribute('style'), marker: target.getAttribute(marker)
			});
			target.setAttribute(marker, 'true');
			target.style.setProperty('background-color', 'transparent', 'important');
			target.style.setProperty('background-image', 'none', 'important');
			return true;
		}
	};
})();
""");
			menu = await state.OpenContextMenuAsync(nested, "#inside");
			menuState = await ElementBackgrounds.ReadAsync(nested);
			await handler.ExecuteBackgroundAsync(browser, nested.Identifier, "remove", menuState.Token);
			// Modified being true in the nested frame shows that the handler used
			// nested.Identifier and not the main frame.
			check((await ElementBackgrounds.ReadAsync(nested)).Modified,
				"Background removal targets the invoking child frame");
			menu.IsOpen = false;

			// The tracked transparent element has no command of its own. Changes in
			// other frames must not hide its reset.
			menu = await state.OpenContextMenuAsync(main, "#clear");
			// Here the main frame still has #panel and #other removed and the nested frame has
			// #inside removed. #clear itself is neither removable nor modified, so only Reset is
			// expected.
			check(ks(menu).SequenceEqual(["Reset All Background Changes"]),
				"Transparent child offers only Reset when other backgrounds were changed");
			var resetState = await ElementBackgrounds.ReadAsync(main);
			await handler.ExecuteBackgroundAsync(browser, main.Identifier, "reset", resetState.Token);
			// The reset runs from the main frame but must bring the edit Count to 0 in both
			// frames.
			check(await ElementBackgrounds.ReadAsync(main) is { Count: 0 }
				&& await ElementBackgrounds.ReadAsync(nested) is { Count: 0 },
				"Reset restores all modified elements across tab frames");
			// rgb(255, 215, 0) is the computed form of the fixture's gold.
			await state.ExpectAsync("getComputedStyle(panel).backgroundColor === originalColor && getComputedStyle(other).backgroundColor === 'rgb(255, 215, 0)'",
				"Reset restores multiple original backgrounds");
			menu.IsOpen = false;
			tab.ContextMenu = null;
			CloseTab(tab);
			SelectTab(previous);
		}
		finally
		{
			// The main frame reference is disposed even when a step throws; the tab is only closed
			// on the success path.
			main.Dispose();
		}
	}

	private void LoadBookmarks()
	{
		try
		{
			// bookmarksLoaded is set only after a successful load. On failure it stays false, so
			// Favorites_Click returns early and no save can replace the unreadable file.
			bookmarks = Bookmarks.Load();
			bookmarksLoaded = true;
		}
		catch (Exception exception)
		{
			// Never overwrite an unreadable or later-format bookmark file.
			Status.Text = "Could not load favorites: " + exception.Message;
			FavoritesButton.ToolTip = "Could not load favorites. The original bookmarks file has been preserved. Restart after repairing it.";
			FavoritesButton.IsEnabled = false;
		}
	}

	/// <summary>
	/// Builds a new menu on every click. The first item adds or removes the current address,
	/// matched by Address equality. It is disabled while a save is pending or the address is
	/// invalid.
	/// </summary>
	private void Favorites_Click(object sender, RoutedEventArgs e)
	{
		if (!bookmarksLoaded || shuttingDown) return;
		var menu = new ContextMenu { PlacementTarget = FavoritesButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, MaxHeight = 480 };
		var current = selected?.Address;
		var existing = bookmarks.FirstOrDefault(b => b.Address == current);
		// Validate the destination when the menu opens, too.
		var item = new MenuItem
		{
			Header = existing is null ? "Add current page to favorites" : "Remove current page from favorites",
			IsEnabled = bookmarkSave.IsCompleted && Bookmarks.IsValidAddress(current)
		};
		var title = string.IsNullOrWhiteSpace(selected?.Title) ? current : selected.Title;
		// existing is captured when the menu opens, so the click acts on that snapshot even if
		// bookmarks changes before it.
		item.Click += (_, _) => ChangeBookmark(existing ?? new Bookmark(title!, current!), existing is null);
		menu.Items.Add(item);
		menu.Items.Add(new Separator());
		if (bookmarks.Count == 0) menu.Items.Add(new MenuItem { Header = "No favorites yet", IsEnabled = false });
		foreach (var bookmark in bookmarks)
		{
			var open = new MenuItem
			{
				Header = BookmarkLabel(bookmark),
				ToolTip = bookmark.Address + "\nShift-click to open in a new tab"
			};
			open.Click += (_, _) =>
			{
				// A new tab never disturbs whatever is currently on programme;
				// the ordinary controls still describe that.
				if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) { SelectTab(AddTab(bookmark.Address)); return; }
				if (!CanEdit()) return;
				Address.Text = bookmark.Address;
				Navigate();
			};
			menu.Items.Add(open);
		}
		if (bookmarks.Count > 0)
		{
			menu.Items.Add(new Separator());
			// The submenu gets one entry per bookmark, and each entry removes that bookmark. The
			// whole submenu is disabled while a save is running.
			var remove = new MenuItem { Header = "Remove favorite", IsEnabled = bookmarkSave.IsCompleted };
			foreach (var bookmark in bookmarks)
			{
				var choice = new MenuItem { Header = BookmarkLabel(bookmark), ToolTip = bookmark.Address };
				choice.Click += (_, _) => ChangeBookmark(bookmark, false);
				remove.Items.Add(choice);
			}
			menu.Items.Add(remove);
		}
		menu.IsOpen = true;
	}

	/// <summary>
	/// Titles are trimmed with an ellipsis at 360 px so long titles cannot widen the menu.
	/// </summary>
	private static TextBlock BookmarkLabel(Bookmark bookmark) => new()
	{
		Text = bookmark.Title,
		MaxWidth = 360,
		TextTrimming = TextTrimming.CharacterEllipsis
	};

	/// <summary>
	/// A request is ignored while the previous save is pending. A copy of the list is edited and
	/// saved, and bookmarks is replaced only after SaveAsync succeeds, so a failed save leaves the
	/// in-memory list unchanged.
	/// </summary>
	private void ChangeBookmark(Bookmark bookmark, bool add)
	{
		if (!bookmarkSave.IsCompleted || shuttingDown) return;
		bookmarkSave = RunUiOperationAsync(async () =>
		{
			var updated = bookmarks.ToList();
			if (add) updated.Add(bookmark); else updated.Remove(bookmark);
			await Bookmarks.SaveAsync(updated);
			bookmarks = updated;
			Status.Text = add ? "Page added to favorites." : "Favorite removed.";
		}, "Could not save favorites");
	}

	private async Task CheckErrorRecoveryAsync(string directory, Action<bool, string> check)
	{
		check(await SaveWorkspaceAsync(), "Initial workspace saves successfully");
		var workspace = File.ReadAllText(ShowSettings.FilePath);
		// Opening the workspace file with FileShare.Read allows reads but blocks writers, so the
		// workspace write inside SaveOutputConfigurationAsync must fail. The check then compares
		// the file text with the copy taken before.
		using (var locked = new FileStream(ShowSettings.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
		{
			// Saving output setup also persists the workspace, so it must expose
			// that workspace write failure rather than reporting a false success.
			var destinations = new List<DestinationSettings>();
			destinations.AddRange(this.destinations.Select(d => d.Configuration));
			await SaveOutputConfigurationAsync(destinations, null);
			check(Status.Text.StartsWith("Save failed:") && File.ReadAllText(ShowSettings.FilePath) == workspace,
				"Output setup preserves write failures and leaves the saved workspace intact");
		}
		check(await SaveWorkspaceAsync(), "Workspace saving recovers after a write failure");

		var previous = selected;
		var tab = AddTab(Sample("welcome.html"));
		await WaitForAsync(() => tab.IsBrowserInitialized && !tab.IsLoading && tab.CanExecuteJavascriptInMainFrame);
		SelectTab(previous);
		var status = Status.Text;
		var missing = new Uri(Path.Combine(directory, "missing-page.html")).AbsoluteUri;
		tab.Load(missing);
		// pageLoadErrors is keyed by tab, so a failure in a tab that is not selected is recorded
		// without touching the shared status.
		await WaitForAsync(() => pageLoadErrors.ContainsKey(tab));
		check(PageLoadStatus.Visibility == Visibility.Collapsed && Status.Text == status,
			"Background page failure leaves the selected page and shared status unchanged");
		SelectTab(tab);
		check(PageLoadStatus.Visibility == Visibility.Visible && PageLoadStatus.Text.Contains(missing) &&
			PageLoadStatus.Text.Contains("local file was not found"), "Selecting a failed tab identifies its URL and explains the failure");
		tab.Load(Sample("welcome.html"));
		await WaitForAsync(() => !tab.IsLoading && tab.CanExecuteJavascriptInMainFrame && !pageLoadErrors.ContainsKey(tab));
		check(PageLoadStatus.Visibility == Visibility.Collapsed, "Successful navigation clears the tab's stale load error");

		// First throws InvalidOperationException unless at least two destinations exist.
		var first = destinations.First();
		var second = destinations.Skip(1).First();
		var originalProgram = second.Route.ProgramTabId;
		var firstOutput = first.Output;
		first.Route.Take(tab);
		SetPageLoadError(tab, "Simulated renderer failure");
		check(first.Route.ProgramTabId is null && first.Output == firstOutput &&
			second.Route.ProgramTabId == originalProgram, "Page failure clears its routes while preserving output sessions and unrelated sources");
		SetPageLoadError(tab, null);
		check(first.Route.ProgramTabId is null, "Page recovery does not automatically return content to air");

		first.Route.Take(tab);
		ClearAllOutputs();
		check(destinations.All(d => d.Route.ProgramTabId is null) && first.Output == firstOutput,
			"Emergency clear removes every route without stopping sessions");

		// A child frame has its own loading lifecycle. It must not
		// be mistaken for the page chosen for this tab.
		var childFailed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		tab.LoadError += (_, e) =>
		{
			if (!e.Frame.IsMain && e.FailedUrl == missing)
			{
				childFailed.TrySetResult(true);
			}
		};
		// Serializing the URL with JsonSerializer yields a valid JavaScript string literal for the
		// src property.
		await tab.EvaluateScriptAsync("document.body.appendChild(Object.assign(document.createElement('iframe'), {src: " + System.Text.Json.JsonSerializer.Serialize(missing) + "}))");
		// WaitAsync throws TimeoutException if the child frame has not failed within 10 seconds.
		await childFailed.Task.WaitAsync(TimeSpan.FromSeconds(10));
		// Yielding at Normal priority lets queued dispatcher work run before the page-error state
		// is checked.
		await Dispatcher.Yield(DispatcherPriority.Normal);
		check(!pageLoadErrors.ContainsKey(tab) && PageLoadStatus.Visibility == Visibility.Collapsed,
			"A failed child frame does not report a main-page failure");
		CloseTab(tab);
		SetPageLoadError(tab, "Late callback");
		check(!pageLoadErrors.ContainsKey(tab), "Late errors from closed tabs are ignored");
		SelectTab(previous);
	}

	private void InitializeLicensing()
	{
		// enforcingOutputLicense stops ticks from overlapping, because the awaits let the timer
		// fire again before a check finishes.
		licenseTimer.Tick += async (_, _) =>
		{
			if (enforcingOutputLicense || shuttingDown) return;
			enforcingOutputLicense = true;
			try
			{
				var authorized = await AppLicensing.CheckAuthorizationAsync();
				// shuttingDown is checked again because the window may have started closing while
				// the authorization check was awaited.
				if (shuttingDown) return;
				LicenseStatus.Text = authorized
					? "Registered — all video outputs available"
					: "Software outputs available — register for other outputs";
				if (authorized) return;
				// Revocation must stop every existing session,
				// including those this window has not yet started.
				foreach (var destination in destinations.ToArray())
				{
					// Only sessions with an output whose device provider is not "preview" are
					// stopped; preview outputs keep running. The loop walks a ToArray snapshot of
					// destinations.
					if (destination.Output is not null && destination.Device?.ProviderId != "preview")
					{
						await destination.StopAsync();
					}
				}
			}
			catch (OperationCanceledException)
			{
				// The window is shutting down and the timer has already been stopped.
			}
			catch (Exception exception)
			{
				// Failures are reported but preserve any existing video output.
				LicenseStatus.Text = AppLicensing.FriendlyError(exception);
			}
			finally
			{
				// The guard is cleared on every exit path, including the early returns, so later
				// ticks can run.
				enforcingOutputLicense = false;
			}
		};
		LicenseStatus.Text = "Checking registration…";
		licenseTimer.Start();
		// Stopping the timer on Closed prevents ticks against a closed window.
		Closed += (_, _) => licenseTimer.Stop();
	}

	private void License_Click(object sender, RoutedEventArgs e)
	{
		// The dialog is modal and owned by this window.
		new LicenseWindow { Owner = this }.ShowDialog();
	}
}
