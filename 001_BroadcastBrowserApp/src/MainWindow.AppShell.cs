/*
 * Runs self-checks against the live window and reports each result through a check callback. The
 * checks cover output configuration edits, output thumbnails, per-tab page appearance and URL
 * dropping. The same window also handles tab reordering by drag and drop, URLs dropped anywhere on
 * the shell, installing a downloaded update, capturing the workspace, clearing all outputs and
 * starting an output only once its source page is ready. Tab drags and URL drops share the
 * `draggedTab` field. `IsTabDrag` keeps a tab drag from being treated as a URL drop.
 */
using System.IO;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CefSharp;
using CefSharp.Wpf;
using Core = BroadcastBrowser.Core;
using DeckLink = BroadcastBrowser.DeckLink;

namespace BroadcastBrowser.App;

/// <summary>One Broadcast Browser window.</summary>
public partial class MainWindow : Window
{
  /// <summary>
  /// Drives two configured destinations and a clock tab through reorder, add, remove, rename,
  /// format and keying changes. It compares output object references to tell a reused session from
  /// a restarted one, then checks thumbnail refresh, hiding and pixel accuracy, and leaves the
  /// first destination routed to the clock tab.
  /// </summary>
  async Task CheckOutputImprovementsAsync(Destination one, Destination two, BrowserSurface clock,
    string directory, Action<bool, string> check)
  {
    var firstSession = one.Configuration;
    var secondSession = two.Configuration;
    var firstOutput = one.Output;
    var secondOutput = two.Output;
    long firstOutputFrames = firstOutput.Statistics.Frames;
    // Listing the second session first reorders the destinations, and the third entry names a new
    // device that becomes `destinations[2]`.
    await ApplyConfigurationAsync([
      secondSession,
      firstSession,
      new DestinationSettings("Extra",
        "preview:3", "720p30", false, Core.AlphaMode.Opaque, Core.ScaleMode.Stretch)]);
    // Reference equality shows the reorder kept the existing destination and output objects
    // instead of recreating them.
    check(destinations[0] == two && destinations[1] == one && one.Output == firstOutput && two.Output == secondOutput,
      "Adding and reordering outputs preserves existing sessions and destinations");
    var extra = destinations[2];
    check(extra.Output is null && extra.Route.ProgramTabId is null,
      "Added output starts stopped and unassigned");
    // The extra output is started so the next step can show that removing it from the list stops
    // it.
    await extra.StartAsync();
    // The extra setting is left out, which removes it. The `with` copy changes only Name and Scale
    // on the first session.
    await ApplyConfigurationAsync([firstSession with { Name = "Renamed", Scale = Core.ScaleMode.Fill }, secondSession]);
    check(extra.Output is null && one.Output == firstOutput && two.Output == secondOutput && one.Route.Name == "Renamed" && one.Route.Scale == Core.ScaleMode.Fill,
      "Removing an output stops only it; rename and scaling apply without restarting others");
    await ApplyConfigurationAsync([firstSession, secondSession with { ModeId = "1080p30" }]);
    check(two.Output is null && two.Route.ProgramTabId == clock.Id && one.Output == firstOutput,
      "Format change stops only the affected output and preserves its route");
    // Restores the original format and restarts the second output, so the loop below begins from a
    // running session.
    await ApplyConfigurationAsync([firstSession, secondSession]);
    await two.StartAsync();
    foreach (var changed in new[]
    {
      secondSession with { ModeId = "1080p30" },
      secondSession with { Keying = Core.KeyingMode.AlphaLuma },
      secondSession with { Keying = Core.KeyingMode.AlphaLuma, AlphaLumaThreshold = 32 },
      secondSession
    })
    {
      var previousOutput = two.Output;
      // Compared with the format in effect before saving. Traced through the four entries, the
      // first changes to 1080p30 and the second returns to the original format, so both expect a
      // restart. The last two keep that format, so their keying changes must apply to the same
      // output object.
      bool expectsRestart = changed.ModeId != two.Configuration.ModeId;
      await SaveOutputConfigurationAsync([firstSession, changed], null);
      // `(two.Output == previousOutput) != expectsRestart` holds when the output was reused
      // exactly when no restart was expected.
      check(two.Output is not null && (two.Output == previousOutput) != expectsRestart
        && two.Output.Statistics.Error is null
        && two.Route.ProgramTabId == clock.Id
        && one.Output == firstOutput,
        "Saving output changes restarts only format changes and applies AlphaLuma live");
      // Waits for three frames so the output is known to be producing video before the saved
      // workspace is read.
      await WaitForAsync(() => two.Output.Statistics.Frames >= 3);
      check(ShowSettings.Load().OutputSessions.Single(s => s.DeviceId == secondSession.DeviceId).Running,
        "Saved workspace records the restarted output as running");
    }
    await two.StopAsync();
    await SaveOutputConfigurationAsync([firstSession, secondSession with { ModeId = "1080p30" }], null);
    check(two.Output is null,
      "Saving configuration changes leaves a previously stopped output stopped");
    // Only the first device counts as running when setup opened. Stopping it afterwards mimics an
    // output stopping while setup is open, and resuming must restart it and leave the second
    // stopped.
    var runningAtOpen = new HashSet<string> { firstSession.DeviceId };
    await one.StopAsync();
    await ResumeConfiguredOutputsAsync(runningAtOpen);
    check(one.Output is not null && two.Output is null,
      "Closing setup restores its opening running state even if an output stopped while setup was open");
    // Resuming created a new output object, so the reference and frame count are captured again
    // before playback progress is measured.
    firstOutput = one.Output;
    firstOutputFrames = firstOutput.Statistics.Frames;
    await SaveOutputConfigurationAsync([firstSession, secondSession], null);
    await two.StartAsync();
    await WaitForAsync(() => firstOutput.Statistics.Frames > firstOutputFrames);
    check(one.Route.ProgramTabId == clock.Id,
      "Unchanged output continues playback and routing through configuration edits");

    SelectOutputsTab();
    var thumbnail = outputThumbnails[one];
    check(thumbnail.Updates > 0, "Outputs screen displays a thumbnail for a running routed source");
    // Takes six samples. Each polls every 25 ms for a new thumbnail update and fails if none
    // arrives within 1000 ms.
    for (int sample = 0; sample < 6; sample++)
    {
      long previousUpdates = thumbnail.Updates;
      var elapsed = System.Diagnostics.Stopwatch.StartNew();
      while (thumbnail.Updates == previousUpdates && elapsed.ElapsedMilliseconds < 1000)
        await Task.Delay(25);
      check(thumbnail.Updates > previousUpdates && elapsed.ElapsedMilliseconds < 1000,
        $"Visible animated thumbnail refreshes within one second (sample {sample + 1}: {elapsed.ElapsedMilliseconds} ms)");
    }

    UpdateLayout();
    // Renders the whole window at 96 DPI into a premultiplied BGRA bitmap and saves it as
    // `running-thumbnails.png` in the given directory.
    var image = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
    image.Render(this);
    var encoder = new PngBitmapEncoder();
    encoder.Frames.Add(BitmapFrame.Create(image));
    using (var file = File.Create(Path.Combine(directory, "running-thumbnails.png")))
      encoder.Save(file);

    long hiddenUpdates = thumbnail.Updates;
    // Selecting the clock tab hides the Outputs screen. `UpdateOutputStatus` is then called
    // directly, so a status pass runs while it is hidden and must not touch the thumbnail.
    SelectTab(clock);
    await Task.Delay(600);
    UpdateOutputStatus();
    check(thumbnail.Updates == hiddenUpdates, "Hidden Outputs screen performs no thumbnail updates");
    SelectOutputsTab();
    await WaitForAsync(() => thumbnail.Updates > hiddenUpdates);
    // Reaching this line means the wait succeeded, because `WaitForAsync` throws on timeout.
    check(true, "Thumbnail updates resume when Outputs screen is shown");
    hiddenUpdates = thumbnail.Updates;
    WindowState = WindowState.Minimized;
    await Task.Delay(600);
    UpdateOutputStatus();
    check(thumbnail.Updates == hiddenUpdates, "Minimized shell performs no thumbnail updates");
    WindowState = WindowState.Normal;

    // Builds a 640x480 test frame with 4 bytes per pixel. The first two bytes ramp with x and y
    // modulo 128, the third is fixed at 60 and the fourth at 128. Pixel (130, 5), for example,
    // holds 2, 5, 60, 128.
    using var pattern = new Core.VideoFrame(640, 480, false);
    for (int y = 0; y < pattern.Height; y++)
      for (int x = 0; x < pattern.Width; x++)
      {
        int offset = y * pattern.Stride + x * 4;
        pattern.Pixels[offset] = (byte)(x % 128);
        pattern.Pixels[offset + 1] = (byte)(y % 128);
        pattern.Pixels[offset + 2] = 60;
        pattern.Pixels[offset + 3] = 128;
      }
    var mode = one.Device.Modes.Single(m => m.Id == firstSession.ModeId);
    var expected = new byte[mode.Width * mode.Height * 4];
    foreach (Core.ScaleMode scale in Enum.GetValues<Core.ScaleMode>())
    {
      one.Route.Scale = scale;
      var sampledThumbnail = new OutputThumbnail();
      // The same frame is passed twice, and only one update may be counted.
      sampledThumbnail.Update(one, pattern);
      sampledThumbnail.Update(one, pattern);
      check(sampledThumbnail.Updates == 1, $"{scale} thumbnail skips unchanged frames");
      // The thumbnail view is a Grid whose first child is the Image, followed by a TextBlock
      // label.
      var thumbnailImage = (BitmapSource)((Image)((Grid)sampledThumbnail.View.Child).Children[0]).Source;
      var actualThumbnailPixels = new byte[thumbnailImage.PixelWidth * thumbnailImage.PixelHeight * 4];
      thumbnailImage.CopyPixels(actualThumbnailPixels, thumbnailImage.PixelWidth * 4, 0);
      // Renders the reference at the full output mode size with Opaque alpha, so the half-alpha
      // pattern comes out composited the way the output would show it.
      new Core.CpuFrameProcessor().Render(pattern, expected, mode.Width, mode.Height, mode.Width * 4,
        scale, Core.AlphaMode.Opaque);
      bool matches = true;
      for (int y = 0; y < thumbnailImage.PixelHeight; y++)
        for (int x = 0; x < thumbnailImage.PixelWidth; x++)
        {
          // Maps each thumbnail pixel's centre back into the full-size raster. With a 1280-wide
          // mode and a 160-wide thumbnail, x = 0 samples column 4 and x = 1 samples column 12.
          int sourceX = (int)((x + 0.5) * mode.Width / thumbnailImage.PixelWidth);
          int sourceY = (int)((y + 0.5) * mode.Height / thumbnailImage.PixelHeight);
          // Only the first three components are compared; the alpha byte is left out.
          for (int component = 0; component < 3; component++)
            matches &= actualThumbnailPixels[(y * thumbnailImage.PixelWidth + x) * 4 + component]
              == expected[(sourceY * mode.Width + sourceX) * 4 + component];
        }
      check(matches, $"{scale} thumbnail matches sampled output raster and alpha over black");
    }
    one.Route.Scale = firstSession.Scale;
    one.Route.Clear();
    // Passing a null frame after clearing the route must empty the image and set the label to
    // "Clear".
    thumbnail.Update(one, null);
    var clearedThumbnail = (Grid)thumbnail.View.Child;
    check(((Image)clearedThumbnail.Children[0]).Source is null
      && ((TextBlock)clearedThumbnail.Children[1]).Text == "Clear", "Clear removes stale thumbnail");
    // Routes the clock tab again, so later checks find the first destination as they expect.
    one.Route.Take(clock);
    SelectTab(clock);
  }
  /// <summary>
  /// Writes a test page that is light grey by default and dark under prefers-color-scheme dark,
  /// with an opaque red box. It then toggles the Dark, Light and Transparent controls, confirms
  /// each effect by script in the page and checks that the settings follow tab selection, saving
  /// and reload.
  /// </summary>
  async Task CheckAppearanceAsync(string directory, Action<bool, string> check)
  {
    string appearanceUrl = new Uri(Path.Combine(directory, "appearance.html")).AbsoluteUri;
    await File.WriteAllTextAsync(Path.Combine(directory, "appearance.html"), """
      <!doctype html><style>
      html, body { margin:0; background:rgb(240,240,240); color:black; }
      @media (prefers-color-scheme:dark) { body { background:rgb(20,20,20); color:white; } }
      </style><body><div style="position:absolute;left:100px;top:100px;width:100px;height:100px;background:red">Content</div></body>
      """);
    var previous = selected;
    var tab = AddTab(appearanceUrl);
    var appearance = new AppearanceTestState { tab = tab };
    await WaitForAsync(() => tab.IsBrowserInitialized && !tab.IsLoading);
    // Dark and Light are exclusive, so checking Dark must leave Light unchecked.
    DarkPage.IsChecked = true;
    await appearance.WaitForAppearanceAsync(
      "matchMedia('(prefers-color-scheme:dark)').matches && getComputedStyle(document.body).backgroundColor === 'rgb(20, 20, 20)'");
    check(tab.ColorMode == PageColorMode.Dark && LightPage.IsChecked == false,
      "Dark checkbox updates actual page theme and excludes light mode");
    LightPage.IsChecked = true;
    await appearance.WaitForAppearanceAsync(
      "matchMedia('(prefers-color-scheme:light)').matches && getComputedStyle(document.body).backgroundColor === 'rgb(240, 240, 240)'");
    check(tab.ColorMode == PageColorMode.Light && DarkPage.IsChecked == false,
      "Light checkbox updates actual page theme and excludes dark mode");
    TransparentPage.IsChecked = true;
    await WaitForAsync(() => tab.TransparentBackground && appearance.HasTransparentBackground());
    check(true, "Transparent background produces zero alpha while content remains opaque");
    SelectTab(previous);
    check(TransparentPage.IsChecked == previous.TransparentBackground
      && LightPage.IsChecked == (previous.ColorMode == PageColorMode.Light),
      "Appearance controls follow the selected tab");
    SelectTab(tab);
    check(TransparentPage.IsChecked == true && LightPage.IsChecked == true,
      "Tab appearance survives switching tabs");
    await SaveWorkspaceAsync();
    // `Single` fails unless exactly one saved tab has this address.
    var saved = ShowSettings.Load().Tabs.Single(s => s.Address == appearanceUrl);
    check(saved.TransparentBackground && saved.ColorMode == PageColorMode.Light,
      "Workspace saves per-tab appearance");
    tab.Reload();
    await Task.Delay(500);
    // A light scheme with a fully transparent body shows that both the theme and transparency were
    // reapplied after the reload.
    await appearance.WaitForAppearanceAsync(
      "matchMedia('(prefers-color-scheme:light)').matches && getComputedStyle(document.body).backgroundColor === 'rgba(0, 0, 0, 0)'");
    check(true, "Appearance survives page reload");
    TransparentPage.IsChecked = false;
    await WaitForAsync(() => !tab.TransparentBackground && appearance.HasOpaqueBackground());
    check(true, "Disabling transparency restores the original page background");
    LightPage.IsChecked = false;
    check(tab.ColorMode == PageColorMode.Default && DarkPage.IsChecked == false,
      "Unchecking both theme overrides restores default mode");
    CloseTab(tab);
    SelectTab(previous);
  }
  /// <summary>
  /// Evaluates the condition before each 100 ms pause, so a condition that is already true returns
  /// at once. A `TimeoutException` is thrown once 20 seconds have passed since the call.
  /// </summary>
  static async Task WaitForAsync(Func<bool> condition)
  {
    var deadline = DateTime.UtcNow.AddSeconds(20);
    while (!condition())
    {
      if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for browser/output progress.");
      await Task.Delay(100);
    }
  }

  /// <summary>
  /// Records the press position in TabStrip coordinates and starts a Move drag once the pointer
  /// leaves the system drag threshold. The drag carries the tab Id string in `TabDragFormat`.
  /// Releasing the button before that clears the start point, so the press stays an ordinary click.
  /// </summary>
  void EnableTabDrag(Button title, BrowserSurface tab)
  {
    Point? start = null;
    title.PreviewMouseLeftButtonDown += (_, e) =>
    {
      start = e.GetPosition(TabStrip);
    };
    title.PreviewMouseLeftButtonUp += (_, _) => start = null;
    title.PreviewMouseMove += (_, e) =>
    {
      // Ignores moves with no recorded press, with the left button up, or while another tab drag
      // is already running.
      if (start is not { } origin || e.LeftButton != MouseButtonState.Pressed || draggedTab is not null) return;
      var point = e.GetPosition(TabStrip);
      // The drag starts as soon as either axis reaches its threshold.
      if (Math.Abs(point.X - origin.X) < SystemParameters.MinimumHorizontalDragDistance
        && Math.Abs(point.Y - origin.Y) < SystemParameters.MinimumVerticalDragDistance) return;
      start = null; // A drag owns this pointer sequence; an ordinary click still selects after release.
      e.Handled = true;
      draggedTab = tab;
      title.ReleaseMouseCapture();
      // `DoDragDrop` blocks until the drop ends. The finally block resets `draggedTab` and
      // rebuilds the strip even if a drop handler throws.
      try { DragDrop.DoDragDrop(title, new DataObject(TabDragFormat, tab.Id.ToString()), DragDropEffects.Move); }
      finally { draggedTab = null; BuildTabs(); }
    };
  }

  /// <summary>
  /// A drag counts as a tab drag only if this window started it, the tab is still open and the
  /// payload Id matches. Any other data falls through to URL handling.
  /// </summary>
  bool IsTabDrag(DragEventArgs e)
    => draggedTab is not null && tabs.Contains(draggedTab)
    && e.Data.GetDataPresent(TabDragFormat)
    && Equals(e.Data.GetData(TabDragFormat), draggedTab.Id.ToString());

  void EnableTabDrop(FrameworkElement target, BrowserSurface tab)
  {
    // Left or right half of the target inserts before or after it, with a marker on that side.
    var drop = new TabDropTarget { target = target, window = this, tab = tab };
    target.Loaded += drop.OnLoaded;
    target.DragOver += drop.OnDragOver;
    target.DragLeave += drop.OnDragLeave;
    target.Drop += drop.OnDrop;
  }

  /// <summary>
  /// Ignores moving a tab onto itself or using an unknown tab. The index is computed after removal,
  /// so [A,B,C,D] moving A after C gives [B,C,D], index 1 + 1 = 2, then [B,C,A,D]. A null target
  /// appends.
  /// </summary>
  void MoveTab(BrowserSurface source, BrowserSurface target, bool before)
  {
    if (ReferenceEquals(source, target) || !tabs.Contains(source)
      || (target is not null && !tabs.Contains(target))) return;
    tabs.Remove(source);
    int index = target is null ? tabs.Count : tabs.IndexOf(target) + (before ? 0 : 1);
    tabs.Insert(index, source);
    BuildTabs();
  }

  /// <summary>
  /// While a tab drag is within 28 px of either edge, each DragOver event scrolls the strip 12 px
  /// that way.
  /// </summary>
  void TabScroller_DragOver(object sender, DragEventArgs e)
  {
    if (!IsTabDrag(e)) return;
    double x = e.GetPosition(TabScroller).X;
    if (x < 28) TabScroller.ScrollToHorizontalOffset(TabScroller.HorizontalOffset - 12);
    else if (x > TabScroller.ActualWidth - 28) TabScroller.ScrollToHorizontalOffset(TabScroller.HorizontalOffset + 12);
  }

  void ShowUpdates()
  {
    try
    {
      var window = new UpdateWindow(AppUpdates.Create()) { Owner = this };
      if (window.ShowDialog() != true) return;
      const string prompt =
        "Install the downloaded update now? All outputs will stop and Broadcast Browser will restart.\n\n"
        + "Your workspace autosave setting will be honored. Outputs stay stopped after restart until you "
        + "resume them.";
      if (MessageBox.Show(this, prompt, "Install software update", MessageBoxButton.OKCancel,
        MessageBoxImage.Information, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
      // Busy state is checked only after both dialogs close, so it reflects the moment of
      // confirmation.
      if (initializing || shuttingDown || setupBusy || destinations.Any(d => d.Busy))
      {
        Status.Text = "Wait for the current output operation to finish, then open Updates again.";
        return;
      }

      // Never quit from inside this menu's window message loop. Closing after the modal returns
      // lets WPF finish its normal handshake; the restart request is safely owned by this window.
      pendingUpdateRestart = window.RestartUpdate;
      Close();
    }
    catch (Exception ex)
    {
      // Any failure while creating or showing the updates window is reported in the status bar
      // instead of propagating.
      Status.Text = "Could not open software updates: " + ex.Message;
    }
  }

  /// <summary>
  /// Preview events tunnel from the window, so it sees drags before child elements such as the
  /// browser view.
  /// </summary>
  void InitializeUrlDropping()
  {
    // Accept drops over the entire shell, including the browser, top-edge tabs, and outputs page.
    Loaded += (_, _) => AllowDrop = true;
    PreviewDragEnter += UrlDragOver;
    PreviewDragOver += UrlDragOver;
    PreviewDrop += UrlDrop;
  }

  /// <summary>
  /// Tries each format in `DroppedUrl.Formats` in order and returns the first one `DroppedUrl.Read`
  /// accepts, or null. Only the four listed exception types are swallowed for a format; any other
  /// exception propagates.
  /// </summary>
  static string ReadDroppedUrl(IDataObject data)
  {
    foreach (string format in DroppedUrl.Formats) try
    {
      if (!data.GetDataPresent(format)) continue;
      if (DroppedUrl.Read(format, data.GetData(format)) is { } url) return url;
    }
    catch (Exception ex) when (ex is COMException ||
      ex is IOException || ex is ArgumentException || ex is NotSupportedException)
    {
      // Some drag sources expose a format without materialising cleanly; try the rest.
    }
    return null;
  }

  /// <summary>
  /// True only while the browser page is shown, a tab is selected and the pointer is inside the
  /// BrowserView bounds.
  /// </summary>
  bool IsBrowserPaneDrop(DragEventArgs e)
    => !showingOutputs && selected is not null
    && new Rect(BrowserView.RenderSize).Contains(e.GetPosition(BrowserView));

  /// <summary>
  /// Refuses drops while initializing, shutting down or disabled, and onto the browser pane when
  /// Lock Live is on and the selected tab is routed. Otherwise it prefers Link, falls back to Copy,
  /// and gives None if the source allows neither.
  /// </summary>
  DragDropEffects UrlDropEffect(DragEventArgs e)
    => initializing || shuttingDown || !IsEnabled
    || (IsBrowserPaneDrop(e) && LockLive.IsChecked == true && IsRouted(selected))
    ? DragDropEffects.None
    : (e.AllowedEffects & DragDropEffects.Link) != 0 ? DragDropEffects.Link
    : e.AllowedEffects & DragDropEffects.Copy;

  void UrlDragOver(object sender, DragEventArgs e)
  {
    // Tab drags and data without a URL stay unhandled, so the tab drop targets still receive them.
    if (IsTabDrag(e) || ReadDroppedUrl(e.Data) is null) return;
    e.Effects = UrlDropEffect(e);
    e.Handled = true;
  }

  void UrlDrop(object sender, DragEventArgs e)
  {
    if (IsTabDrag(e) || ReadDroppedUrl(e.Data) is not { } url) return;
    e.Effects = UrlDropEffect(e);
    // The event is marked handled before the None check, so a refused drop is still consumed here.
    e.Handled = true;
    if (e.Effects == DragDropEffects.None) return;
    OpenDroppedUrl(url, IsBrowserPaneDrop(e));
  }

  /// <summary>
  /// A pane drop navigates the selected tab only when `CanEdit` allows it and otherwise does
  /// nothing. Any other drop opens a new tab.
  /// </summary>
  void OpenDroppedUrl(string url, bool browserPane)
  {
    if (browserPane)
    {
      if (CanEdit())
      {
        Address.Text = url;
        selected.Load(url);
      }
    }
    else
      AddTab(url);
  }

  /// <summary>
  /// Routes a fresh tab to the first destination and checks navigation, lock protection and new-tab
  /// drops, including from the Outputs screen. The finally block restores the previous route, the
  /// lock state and the selection.
  /// </summary>
  async Task CheckUrlDroppingAsync(Action<bool, string> check)
  {
    var previous = selected;
    bool wasLocked = LockLive.IsChecked == true;
    string startUrl = Sample("welcome.html") + "?drop-start";
    var tab = AddTab(startUrl);
    int count = tabs.Count;
    var destination = destinations.First();
    var previousRoute = destination.Route.ProgramTabId;
    try
    {
      string url = Sample("welcome.html") + "?drop-current";
      await WaitForAsync(() => tab.IsBrowserInitialized && !tab.IsLoading);
      OpenDroppedUrl(url, browserPane: true);
      await WaitForAsync(() => tab.Address == url && !tab.IsLoading);
      check(selected == tab && tabs.Count == count, "URL drop in browser pane navigates the current Chromium tab");

      destination.Route.RestoreSource(tab);
      LockLive.IsChecked = true;
      OpenDroppedUrl(Sample("welcome.html") + "?drop-blocked", browserPane: true);
      check(tab.Address == url && tabs.Count == count, "URL drop preserves a locked routed tab");

      OpenDroppedUrl(Sample("welcome.html") + "?drop-new", browserPane: false);
      check(tabs.Count == count + 1 && selected != tab && tab.Address == url,
        "URL drop outside browser pane selects a new tab and preserves the routed page");
      CloseTab(selected);

      SelectOutputsTab();
      OpenDroppedUrl(Sample("welcome.html") + "?drop-outputs", browserPane: false);
      check(!showingOutputs && tabs.Count == count + 1 && selected != tab,
        "URL drop on Outputs switches to a new browser tab");
      CloseTab(selected);
    }
    finally
    {
      // The earlier route is found again by Id. If that tab is gone, `FirstOrDefault` yields null.
      destination.Route.RestoreSource(tabs.FirstOrDefault(tab => tab.Id == previousRoute));
      LockLive.IsChecked = wasLocked;
      CloseTab(tab);
      SelectTab(previous);
    }
  }

  /// <summary>
  /// Saves each output as running if it is waiting to be resumed, or if it is available with a
  /// session that has no error. This keeps pending resumes across a save.
  /// </summary>
  ShowSettings CaptureWorkspace()
    => new(tabs.Select(t => new TabSettings(t.Address, t.Width, t.Height, t.ZoomLevel,
        t.TransparentBackground, t.ColorMode, t.Id, t.AudioMuted, t.Audio.GainDb))
      .ToList(),
      destinations.Select(d => d.Configuration).ToList(),
      destinations.Select(d => new OutputSessionSettings(
        d.Configuration.DeviceId,
        pendingResume.Contains(d.Configuration.DeviceId) || (d.Available && d.Output is not null && d.Output.Statistics.Error is null),
        d.Route.ProgramTabId)).ToList());

  void ClearAll_Click(object sender, RoutedEventArgs e) => ClearAllOutputs();
  /// <summary>
  /// Clears every route but leaves sessions running. It empties `pendingResume` so cleared outputs
  /// are not resumed later, then refreshes the tabs, controls and status.
  /// </summary>
  void ClearAllOutputs()
  {
    foreach (var destination in destinations) destination.Route.Clear();
    pendingResume.Clear();
    BuildTabs();
    UpdateInteraction();
    UpdateOutputStatus();
    Status.Text = "All outputs cleared. Running sessions continue with clear video and silent audio.";
  }

  /// <summary>
  /// If the routed tab exists, starting is refused while it is loading, has no frame yet or has a
  /// recorded load error. The failure is reported and thrown. With no matching tab, the output
  /// starts directly.
  /// </summary>
  async Task StartReadyOutputAsync(Destination destination)
  {
    var data = tabs.FirstOrDefault(t => t.Id == destination.Route.ProgramTabId);
    if (data is not null)
      using (var frame = data.AcquireFrame())
        if (data.IsLoading || frame is null || pageLoadErrors.ContainsKey(data)) // Do not consume the one-shot error for a tab which would later appear clear.
        {
          var warning = $"{destination.Route.Name}: wait for the source page to load, then retry.";
          destination.ReportStartFailure(warning);
          throw new InvalidOperationException(warning);
        }
    await destination.StartAsync();
  }

  /// <summary>
  /// Runs the resume through `RunUiOperationAsync`, which takes the error message prefix.
  /// </summary>
  void ResumeOutputs_Click(object sender, RoutedEventArgs e)
    => RunUiOperationAsync(ResumePendingOutputsAsync, "Could not resume outputs");

  /// <summary>
  /// Records the dismissal as well as hiding the banner.
  /// </summary>
  void DismissResumeBanner_Click(object sender, RoutedEventArgs e)
  {
    resumeBannerDismissed = true;
    ResumeBanner.Visibility = Visibility.Collapsed;
  }
}
