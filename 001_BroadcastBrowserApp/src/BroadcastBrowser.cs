/*
 * Holds small helper classes nested in the main window. Each one keeps references to the window, a
 * destination, a tab or a test log, and exposes methods that are handed out as click, drag and
 * close handlers or as conditions that are checked again and again until they hold. The output-row
 * helpers send their work through RunUiOperationAsync together with a failure message. The test
 * helpers read frames from browser surfaces, compare output frame counters against thresholds and
 * append PASS lines to a log that is rewritten to disk after every check. The close handlers write
 * the final result.txt.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using BroadcastBrowser.Core;
using BroadcastBrowser.DeckLink;
using CefSharp;
using CefSharp.Wpf;
using NAudio.CoreAudioApi;
using SystemColors = System.Windows.SystemColors;
using BroadcastBrowser.Graphics;
using Microsoft.Win32;
using UiApplication = System.Windows.Application;
namespace BroadcastBrowser.App;
public partial class MainWindow:Window, System.Windows.Markup.IComponentConnector {
sealed partial class dd {
public MainWindow agy;public Destination destination;
/// <summary>
/// Compares by Id rather than by reference, so a mode taken from a fresh enumeration still matches
/// the destination's configured ModeId.
/// </summary>
internal bool MatchesConfiguredMode(VideoMode m)=>m.Id==destination.Configuration.ModeId;
/// <summary>
/// The route is cleared first because the three refresh calls that follow run after it and would
/// otherwise see the old route.
/// </summary>
internal void OnClearRouteClick(object a,RoutedEventArgs b){destination.Route.Clear();agy.BuildTabs();agy.UpdateInteraction();agy.UpdateOutputStatus();}
/// <summary>
/// Hands the task-returning method, not a started task, to RunUiOperationAsync, paired with the
/// message used if the setup fails.
/// </summary>
internal void OnEditOutputClick(object a,RoutedEventArgs b)=>agy.RunUiOperationAsync(EditOutput,"Output setup failed");
internal Task EditOutput()=>agy.EditOutputAsync(destination);}
sealed class PowerButtonHandlers {
public Button power;public dd owner;public Func<Task> toggleOperation;
internal void OnPowerClick(object a,RoutedEventArgs b){owner.agy.RunUiOperationAsync(ToggleOutput,"Output start/stop failed");}
/// <summary>
/// Passes both the owning destination and the clicked power button to ToggleOutputAsync.
/// </summary>
internal Task ToggleOutput()=>owner.agy.ToggleOutputAsync(owner.destination,power);}
sealed class AutoSaveTestState {
public MainWindow window;public string workspace;public OutputDevice gpu;public OutputDevice keyed;
/// <summary>
/// Setting IsChecked from code does not raise Click in WPF, so the event is raised by hand. The
/// method then waits for the in-memory preference, reloads preferences from disk and requires the
/// workspace file text to be unchanged, so toggling autosave must write only preferences.
/// </summary>
internal async Task SetAutoSaveAsync(bool value){window.AutoSaveWorkspaceOnExit.IsChecked=value;window.AutoSaveWorkspaceOnExit.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));await WaitForAsync(()=>window.preferences.AutoSaveWorkspaceOnExit==value);if(AppPreferences.Load().AutoSaveWorkspaceOnExit!=value||File.ReadAllText(ShowSettings.FilePath)!=workspace)throw new InvalidOperationException("Autosave toggle did not persist independently of workspace.");}
internal bool MatchesGpu(OutputDevice d)=>d.Id==gpu.Id;
internal bool MatchesGpuDevice(OutputDevice d)=>d.Id==gpu.Id;
internal bool MatchesKeyed(OutputDevice d)=>d.Id==keyed.Id;}
sealed class ScreenshotCapture {
public string directory;public MainWindow window;
/// <summary>
/// UpdateLayout runs first so pending layout is in the render. The size is cast to int, so a window
/// 1024.6 wide renders 1024 pixels at 96 DPI. The parameter window shadows the field of the same
/// name.
/// </summary>
internal void SaveScreenshot(Window window,string name){window.UpdateLayout();RenderTargetBitmap bitmap=new RenderTargetBitmap((int)window.ActualWidth,(int)window.ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render(window);PngBitmapEncoder encoder=new();encoder.Frames.Add(BitmapFrame.Create(bitmap));using FileStream file=File.Create(Path.Combine(directory,name));encoder.Save(file);}}
sealed class ProgressCheck {
public List<string> log;public ScreenshotCapture capture;
/// <summary>
/// Throws before logging, so a failed check never shows as PASS. The whole progress file is
/// rewritten after each pass, so an abort leaves the last passed step on disk.
/// </summary>
internal void Check(bool value,string message){if(!value)throw new InvalidOperationException(message);log.Add("PASS "+message);File.WriteAllLines(Path.Combine(capture.directory,"progress.txt"),log);}}
sealed class AudioTestState {
public BrowserSurface tab;public float[] levels;public Destination one;public int tabCount;public BrowserSurface popup;public ProgressCheck progress;
internal bool IsTabReady()=>tab.IsBrowserInitialized&&!tab.IsLoading;
/// <summary>
/// A non-null Error also ends the wait, so a failing audio source stops the polling instead of
/// stalling it past the 4,800-sample threshold.
/// </summary>
internal bool HasPublishedAudio()=>tab.Audio.SamplesPublished>4_800||tab.Audio.Error!=null;
/// <summary>
/// Levels hold two values per channel index i. For i = 1 it compares levels[2] with levels[3], and
/// it is true when they differ by more than 0.01.
/// </summary>
internal bool IsChannelDifferent(int i)=>Math.Abs(levels[2*i]-levels[2*i+1])>0.01f;
/// <summary>
/// Finds the mute toggle by its automation name, "Mute " followed by the tab's short title.
/// </summary>
internal bool IsMuteButtonForTab(ToggleButton c)=>AutomationProperties.GetName(c)=="Mute "+ShortTitle(tab);
internal bool MatchesTabSettings(TabSettings t)=>t.Id==tab.Id;
/// <summary>
/// The popup counts as selected only when exactly one tab was added, the selection has moved off
/// the original tab and the new browser is initialized.
/// </summary>
internal bool IsPopupSelected()=>progress.capture.window.tabs.Count==tabCount+1&&!ReferenceEquals(progress.capture.window.selected,tab)&&progress.capture.window.selected.IsBrowserInitialized;
internal bool HasPopupAudio()=>popup.Audio.SamplesPublished>4_800;
internal bool IsPopupClosed()=>!progress.capture.window.tabs.Contains(popup);}
sealed class RouteReadState {
public ManualResetEventSlim reading;public ManualResetEventSlim finish;public AudioTestState audio;
/// <summary>
/// Signals reading once the reader is open, then reads 960-float blocks and counts those with any
/// sample above 0.005 in magnitude. finish.Wait(10) both ends the loop and spaces reads about 10 ms
/// apart. As a do-while, it reads at least one block even if finish is already set.
/// </summary>
internal int CountLoudBlocks(){using AudioRouteReader reader=new(audio.one.Route,false);float[] buffer=new float[960];int loud=0;reading.Set();do{reader.Read(buffer);if(buffer.Any(v=>Math.Abs(v)>0.005f))loud++;}while(!finish.Wait(10));return loud;}}
sealed class IntegrationLog {
public List<string> log;public string directory;public MainWindow window;
internal void Check(bool value,string message){if(!value)throw new InvalidOperationException(message);log.Add("PASS "+message);File.WriteAllLines(Path.Combine(directory,"progress.txt"),log);}
/// <summary>
/// Any destination still holding an output or busy, or any undisposed tab, adds a FAIL line. The
/// summary line is added only when no line starts with "FAIL ", and result.txt is written either
/// way.
/// </summary>
internal void OnClosed(object a,EventArgs b){if(window.destinations.Any(d=>d.Output!=null||d.Busy)||window.tabs.Any(t=>!t.IsDisposed))log.Add("FAIL Shutdown did not release outputs and browsers");if(!log.Any(line=>line.StartsWith("FAIL ")))log.Add("ALL INTEGRATION CHECKS PASSED");File.WriteAllLines(Path.Combine(directory,"result.txt"),log);}}
sealed class FilterTestState {
public BrowserSurface browser;public Destination filtered;
/// <summary>
/// AcquireFrame may return null before the first frame; a using statement skips Dispose on null, so
/// this check is enough.
/// </summary>
internal bool HasFrame(){using VideoFrame frame=browser.AcquireFrame();return frame!=null;}
/// <summary>
/// Three frames, or any reported error, ends the wait.
/// </summary>
internal bool FilteredOutputRunning()=>filtered.Output.Statistics.Frames>=3||filtered.Output.Statistics.Error!=null;
internal bool FilteredOutputRunningAgain()=>filtered.Output.Statistics.Frames>=3||filtered.Output.Statistics.Error!=null;}
sealed class OutputTestLog {
public List<string> log;public string directory;public MainWindow window;
internal void Check(bool value,string message){if(!value)throw new InvalidOperationException(message);log.Add("PASS "+message);File.WriteAllLines(Path.Combine(directory,"progress.txt"),log);}
/// <summary>
/// Same shutdown check as the integration log, but on success it also records a PASS line naming
/// BrowserApplication.SmokeTestShutdownMode.
/// </summary>
internal void OnClosed(object a,EventArgs b){if(window.destinations.Any(d=>d.Output!=null||d.Busy)||window.tabs.Any(t=>!t.IsDisposed))log.Add("FAIL Window closed before output/browser cleanup completed");else log.Add("PASS Window closed cleanly with "+BrowserApplication.SmokeTestShutdownMode+" outputs");if(!log.Any(line=>line.StartsWith("FAIL ")))log.Add("ALL INTEGRATION CHECKS PASSED");File.WriteAllLines(Path.Combine(directory,"result.txt"),log);}}
sealed class OutputTestState {
public BrowserSurface clock;public BrowserSurface lower;public int originalTabCount;public string popupAddress;public Destination one;public Destination two;public BrowserSurface closingTab;public OutputDevice connected;public long sequence;public long otherFrames;public long before;public OutputTestLog testLog;
internal bool BothTabsRendering(){using VideoFrame primary=clock.AcquireFrame();using VideoFrame other=lower.AcquireFrame();return primary!=null&&other!=null;}
internal bool IsPopupLoaded()=>testLog.window.tabs.Count==originalTabCount+1&&testLog.window.selected.Address==popupAddress&&testLog.window.selected.IsBrowserInitialized&&!testLog.window.selected.IsLoading;
/// <summary>
/// Checks that the clock tab now renders at the 1280×720 size.
/// </summary>
internal bool IsHdFrame(){using VideoFrame frame=clock.AcquireFrame();return frame.Width==1280&&frame.Height==720;}
internal bool IsFullHdFrame(){using VideoFrame frame=clock.AcquireFrame();return frame.Width==1920&&frame.Height==1080;}
internal bool BothOutputsRunning()=>one.Output.Statistics.Frames>=3&&two.Output.Statistics.Frames>=3;
internal bool IsClosingTabReady()=>closingTab.IsBrowserInitialized&&!closingTab.IsLoading;
internal bool SecondOutputRunning()=>two.Output.Statistics.Frames>=3||two.Output.Statistics.Error!=null;
internal bool MatchesProvider(IVideoOutputProvider p)=>p.Id==connected.ProviderId;
internal bool SelectsConnectedDevice(ComboBox c)=>c.SelectedItem is OutputDevice d&&d.Id==connected.Id;
internal bool SelectsConfiguredMode(ComboBox c)=>c.SelectedItem is VideoMode m&&m.Id==one.Configuration.ModeId;
/// <summary>
/// Strictly greater than the recorded sequence, so a repeated copy of the same frame does not count
/// as new.
/// </summary>
internal bool HasNewFrame(){using VideoFrame frame=clock.AcquireFrame();return frame.Sequence>sequence;}
internal bool HasNewerFrame(){using VideoFrame frame=clock.AcquireFrame();return frame.Sequence>sequence;}
internal bool HasLatestFrame(){using VideoFrame frame=clock.AcquireFrame();return frame.Sequence>sequence;}
/// <summary>
/// Finds the software output window by a title prefix built from the device name.
/// </summary>
internal bool IsSoftwareOutputWindow(Window candidate)=>candidate.Title.StartsWith(one.Device.Name+" — software output");
internal bool IsFirstOutputStopped()=>one.Output==null&&!one.Busy;
/// <summary>
/// Compares against the frame count saved before an action, so it holds only once the second output
/// has advanced past it.
/// </summary>
internal bool SecondOutputAdvanced()=>two.Output.Statistics.Frames>otherFrames;
internal bool IsSoftwareOutputWindowAgain(Window candidate)=>candidate.Title.StartsWith(one.Device.Name+" — software output");
internal bool SecondOutputAdvancedSinceBefore()=>two.Output.Statistics.Frames>before;}
sealed class MissingNdiState {
public NdiOutput missingNdi;public VideoMode ndiMode;
/// <summary>
/// Starts the NDI output opaque and with Fit scaling, using a frame source that always returns
/// null.
/// </summary>
internal void StartMissingNdi()=>missingNdi.Start(new OutputSettings(ndiMode,false,AlphaMode.Opaque),()=>null,()=>ScaleMode.Fit);}
sealed class DisplayTestState {
public Destination gpu;public string modeId;public DesktopDisplays.Display display;
internal bool GpuOutputRunning()=>gpu.Output.Statistics.Frames>=3;
internal bool GpuOutputStopped()=>gpu.Output==null&&!gpu.Busy;
/// <summary>
/// For a 1920×1080 desktop at 60, a 1280×720 mode with TimeScale 60 and a different Id qualifies. A
/// 1024-wide mode fails the lower width bound, and a 2560-wide mode exceeds the desktop width.
/// </summary>
internal bool IsAlternativeMode(VideoMode mode)=>mode.Id!=modeId&&mode.Width>=1280&&mode.Width<=display.Current.Width&&mode.Height<=display.Current.Height&&mode.TimeScale==display.Current.Frequency;}
sealed class ResizeTestState {
public Destination resized;
internal bool ResizedOutputRunning()=>resized.Output.Statistics.Frames>=3;}
sealed class AppearanceTestState {
public BrowserSurface tab;
internal bool IsTabReady()=>tab.IsBrowserInitialized&&!tab.IsLoading&&tab.CanExecuteJavascriptInMainFrame;
/// <summary>
/// Polls up to 100 times, 50 ms apart, which is about five seconds plus the time each evaluation
/// takes. Only a boolean true result counts, not any truthy value.
/// </summary>
internal async Task WaitForAppearanceAsync(string expression){for(int attempt=0;attempt<100;attempt++){JavascriptResponse response=await tab.EvaluateScriptAsync(expression);if(response.Success&&response.Result is bool value&&value)return;await Task.Delay(50);}throw new InvalidOperationException("Appearance did not match: "+expression);}
/// <summary>
/// Pixels are 4 bytes each, so index 3 is the alpha of pixel (0,0) and (150*Width+150)*4+3 is the
/// alpha at row 150, column 150. The corner must be transparent and that point opaque.
/// </summary>
internal bool HasTransparentBackground(){using VideoFrame frame=tab.AcquireFrame();return frame!=null&&frame.Pixels[3]==0&&frame.Pixels[(150*frame.Width+150)*4+3]==255;}
internal bool MatchesTabAddress(TabSettings t)=>t.Address==tab.Address;
/// <summary>
/// Requires the first pixel to be fully opaque, with its first byte equal to 240.
/// </summary>
internal bool HasOpaqueBackground(){using VideoFrame frame=tab.AcquireFrame();return frame!=null&&frame.Pixels[3]==255&&frame.Pixels[0]==240;}}
sealed class TabDropTarget {
public FrameworkElement target;public MainWindow window;public BrowserSurface tab;
internal void OnLoaded(object a,RoutedEventArgs b)=>target.AllowDrop=true;
/// <summary>
/// The resting padding of 6 matches the indicator layouts, where a 2-pixel border plus 4 padding
/// also totals 6 on the marked side, so the content does not shift.
/// </summary>
internal void ResetIndicator(){if(target is Border resting){resting.BorderThickness=new Thickness(0);resting.BorderBrush=Brushes.Transparent;resting.Padding=new Thickness(6,4,6,4);}}
/// <summary>
/// The left half of the target means insert before. No indicator is drawn while hovering over the
/// tab being dragged, and non-tab drags get no drop effect.
/// </summary>
internal void OnDragOver(object a,DragEventArgs e){bool tabDrag=window.IsTabDrag(e);e.Effects=tabDrag?DragDropEffects.Move:DragDropEffects.None;e.Handled=true;if(tabDrag&&target is Border border&&!ReferenceEquals(tab,window.draggedTab)){bool before=e.GetPosition(target).X<target.ActualWidth/2;border.BorderBrush=window.ThemeBrush("TextBrush");border.BorderThickness=new Thickness(before?2:0,0,before?0:2,0);border.Padding=new Thickness(before?4:6,4,before?6:4,4);}}
internal void OnDragLeave(object a,DragEventArgs b)=>ResetIndicator();
/// <summary>
/// Effects are reset to None first, so only a tab drag reports Move. With a null tab the before
/// flag is always false.
/// </summary>
internal void OnDrop(object a,DragEventArgs e){e.Handled=true;e.Effects=DragDropEffects.None;ResetIndicator();if(window.IsTabDrag(e)){window.MoveTab(window.draggedTab,tab,tab!=null&&e.GetPosition(target).X<target.ActualWidth/2);e.Effects=DragDropEffects.Move;}}}
sealed class WorkspaceTestLog {
public List<string> log;public string directory;public MainWindow window;
/// <summary>
/// Same check-then-log pattern: throws on failure and rewrites progress.txt after each pass.
/// </summary>
internal void Check(bool condition,string description){if(!condition)throw new InvalidOperationException(description);log.Add("PASS "+description);File.WriteAllLines(Path.Combine(directory,"progress.txt"),log);}
internal bool TabsReady()=>window.tabs.All(t=>!t.IsLoading&&t.CanExecuteJavascriptInMainFrame);
internal bool TabsReadyAfterReload()=>window.tabs.All(t=>!t.IsLoading&&t.CanExecuteJavascriptInMainFrame);
internal bool TabsReadyAfterRestore()=>window.tabs.All(t=>!t.IsLoading&&t.CanExecuteJavascriptInMainFrame);
internal bool TabsReadyAfterClose()=>window.tabs.All(t=>!t.IsLoading&&t.CanExecuteJavascriptInMainFrame);
internal bool IsNotShuttingDown()=>!window.shuttingDown;}
sealed class UpdateRestartState {
public Guid extraId;public bool updaterStarted;public TaskCompletionSource releasePreference;public bool waitedForPreference;public string beforeClose;public WorkspaceTestLog testLog;public Func<TabSettings,bool> matchesExtraTab;
internal bool IsNotExtraTab(BrowserSurface t)=>t.Id!=extraId;
/// <summary>
/// The predicate is created once and cached through ??=, then reused for later workspace loads.
/// </summary>
internal bool WorkspaceHasExtraTab(string p)=>ShowSettings.Load(p).Tabs.Any(matchesExtraTab??=new Func<TabSettings,bool>(IsExtraTabSettings));
internal bool IsExtraTabSettings(TabSettings t)=>t.Id==extraId;
internal bool IsExtraTab(BrowserSurface t)=>t.Id==extraId;
/// <summary>
/// Throws if the updater starts while any output is still attached or busy, or any browser is still
/// undisposed.
/// </summary>
internal void OnUpdaterStarting(){if(testLog.window.destinations.Any(d=>d.Output!=null||d.Busy)||testLog.window.tabs.Any(t=>!t.IsDisposed))throw new InvalidOperationException("Update started before outputs and browsers were released.");updaterStarted=true;}
/// <summary>
/// Waits on releasePreference so the test decides when the preference save may go ahead, then
/// unchecks autosave and saves it.
/// </summary>
internal async Task DisableAutoSaveAsync(){await releasePreference.Task;testLog.window.AutoSaveWorkspaceOnExit.IsChecked=false;await testLog.window.SaveAutoSavePreferenceAsync();}
/// <summary>
/// A failed Check throws, and the exception is logged as a FAIL line; result.txt is written in both
/// cases.
/// </summary>
internal void OnClosed(object a,EventArgs b){try{testLog.Check(waitedForPreference&updaterStarted&&!testLog.window.preferences.AutoSaveWorkspaceOnExit&&File.ReadAllText(ShowSettings.FilePath)==beforeClose,"Update restart waits for preferences and output/browser cleanup, preserving unsaved edits when autosave is disabled");testLog.log.Add("ALL WORKSPACE CHECKS PASSED");}catch(Exception ex){testLog.log.Add("FAIL "+ex);}File.WriteAllLines(Path.Combine(testLog.directory,"result.txt"),testLog.log);}}
sealed class BackgroundMenuTestState {
public BrowserSurface tab;public IFrame main;public Action<bool,string> check;public BackgroundMenuHandler handler;public IBrowser browser;public Func<bool> menuOpen;
internal bool IsTabReady()=>tab.IsBrowserInitialized&&!tab.IsLoading&&tab.CanExecuteJavascriptInMainFrame;
/// <summary>
/// Runs the expression in the main frame and passes only when the result is exactly boolean true.
/// </summary>
internal async Task ExpectAsync(string expression,string message){JavascriptResponse response=await main.EvaluateScriptAsync(expression,"about:blank",1);check(response.Success&&response.Result is bool value&&value,message);}
/// <summary>
/// The event is dispatched with bubbles and composed set so it also crosses shadow DOM boundaries.
/// The selector is spliced into a single-quoted string. A WPF menu is then attached to the tab,
/// opened, and filled by the handler for that frame.
/// </summary>
internal async Task<ContextMenu> OpenContextMenuAsync(IFrame frame,string selector){await frame.EvaluateScriptAsync("document.querySelector('"+selector+"').dispatchEvent(new MouseEvent('contextmenu', {bubbles:true, composed:true}))", "about:blank", 1);ContextMenu menu=new(){PlacementTarget=tab};tab.ContextMenu=menu;menu.IsOpen=true;await handler.AddBackgroundItemsAsync(menu,browser,frame.Identifier,true);return menu;}
internal bool MenuOffersRemoveBackground()=>tab.ContextMenu?.IsOpen==true&&ks(tab.ContextMenu).Contains("Remove Background");
/// <summary>
/// Looks at the pixel at row 150, column 350 and requires its first three bytes to be 30, 20 and
/// 10.
/// </summary>
internal bool HasBackgroundColor(){using VideoFrame frame=tab.AcquireFrame();int offset=(150*frame.Width+350)*4;return frame.Pixels[offset]==30&&frame.Pixels[offset+1]==20&&frame.Pixels[offset+2]==10;}
internal bool IsMenuOpen()=>tab.ContextMenu?.IsOpen==true;}
/// <summary>
/// The headers of a menu's own items, in order; separators and nested items are left out.
/// </summary>
static string[] ks(ContextMenu menu)=>menu.Items.OfType<MenuItem>().Select(item=>item.Header?.ToString()??"").ToArray();
}
