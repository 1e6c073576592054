/*
 * Manages the window's browser tabs: it creates and attaches tabs, switches between a tab's page
 * and the outputs view, builds the tab strip with routing, mute and close controls, and closes
 * tabs. The shared state is the tabs list, the hosts map from tab Id to its Viewbox, the selected
 * tab, the showingOutputs flag, pageLoadErrors and the destinations whose routes point at tab Ids.
 * Browser events may arrive off the UI thread, so each handler posts its work through
 * Dispatcher.BeginInvoke. Most state changes end in BuildTabs, which rebuilds the whole strip from
 * this state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CefSharp;
using CefSharp.Wpf;
using Microsoft.Win32;
using BroadcastBrowser.Core;
using BroadcastBrowser.DeckLink;
using System.Windows.Media;
using System.Net;
using System.Windows.Threading;
using System.Runtime.InteropServices;
namespace BroadcastBrowser.App;
public partial class MainWindow : Window
{
    private BrowserSurface AddTab(string address, Guid? id = null)
    {
        var createAddress = address;
        // A requested id is dropped (null is passed) when it is Guid.Empty or already belongs to
        // an open tab, so no two tabs share an Id; hosts is keyed by Id.
        var tab = new BrowserSurface(createAddress, id == Guid.Empty || tabs.Any(t => t.Id == id) ? null : id)
        {
            LifeSpanHandler = TabLifeSpanHandler.Create(
                popup => AttachTab(popup),
                popup => Dispatcher.BeginInvoke((Action)(() =>
                {
                    // The close callback runs later on the UI thread, so the popup may already be
                    // closed or the window shutting down; both cases are skipped.
                    if (!shuttingDown && tabs.Contains(popup))
                        CloseTab(popup);
                })))
        };
        return AttachTab(tab);
    }
    private BrowserSurface AttachTab(BrowserSurface tab)
    {
        // The tab joins the list before SelectTab runs, because SelectTab walks every tab and
        // looks up its host.
        tabs.Add(tab);
        tab.RequestHandler = new PageFailureHandler(message =>
            Dispatcher.BeginInvoke((Action)(() => SetPageLoadError(tab, message))));
        // Every host starts invisible and ignores input; SelectTab gives only the selected host
        // full opacity. Uniform stretch scales the page to the panel while keeping its aspect
        // ratio.
        var host = new Viewbox { Stretch = Stretch.Uniform }; host.Child = tab; host.Opacity = 0; host.IsHitTestVisible = false;
        hosts.Add(tab.Id, host); BrowserHosts.Children.Add(host);
        // Title changes only rebuild the strip, after checking shuttingDown on the UI thread.
        void Refresh()
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (shuttingDown) return;
                BuildTabs();
            }));
        }
        tab.TitleChanged += (_, _) => Refresh();
        tab.AddressChanged += (_, _) => Dispatcher.BeginInvoke((Action)(() =>
        {
            // Only the selected tab's address is mirrored into the address box.
            if (!shuttingDown && ReferenceEquals(selected, tab))
                Address.Text = tab.Address;
        }));
        tab.LoadError += (_, e) =>
        {
            // Only main-frame failures are reported; subframe errors and aborted navigations are
            // ignored.
            if (!e.Frame.IsMain || e.ErrorCode == CefErrorCode.Aborted) return;
            var message = $"Could not load {e.FailedUrl}: {PageLoadErrorDescription(e.ErrorCode, e.ErrorText)}";
            Dispatcher.BeginInvoke((Action)(() => SetPageLoadError(tab, message)));
        };
        tab.FrameLoadEnd += (_, e) =>
        {
            // A status of 400 or more records an error; any other positive status passes null,
            // which clears an earlier error. For example, 404 then 200 shows and then removes the
            // message.
            if (!e.Frame.IsMain || e.HttpStatusCode <= 0) return;
            Dispatcher.BeginInvoke((Action)(() => SetPageLoadError(tab, e.HttpStatusCode >= 400
                ? $"The page returned HTTP {e.HttpStatusCode}. Check the address or login, then reload and route it again."
                : null)));
        };
        SelectTab(tab);
        return tab;
    }
    private void SelectTab(BrowserSurface tab)
    {
        showingOutputs = false;
        BrowserToolbar.Visibility = Visibility.Visible;
        BrowserControls.Visibility = Visibility.Visible;
        BrowserView.Opacity = 1; BrowserView.IsHitTestVisible = true;
        OutputsView.Visibility = Visibility.Collapsed;
        selected = tab;
        foreach (var other in tabs)
        {
            // The selected host also gets Z-index 1, so it draws above the hidden hosts in the
            // shared panel.
            hosts[other.Id].Opacity = ReferenceEquals(other, tab) ? 1 : 0;
            Panel.SetZIndex(hosts[other.Id], ReferenceEquals(other, tab) ? 1 : 0);
        }
        Address.Text = tab.Address;
        // updating stays true only while the toolbar controls are set from the tab's own values.
        updating = true;
        // Known sizes map to list positions, for example 1280 × 720 to 1 and 3840 × 2160 to 4; any
        // other size falls back to 0.
        Viewport.SelectedIndex = (tab.Width, tab.Height) switch { (1280, 720) => 1, (1024, 768) => 2, (3840, 2160) => 3, (7680, 4320) => 4, _ => 0 };
        TransparentPage.IsChecked = tab.TransparentBackground;
        LightPage.IsChecked = tab.ColorMode == PageColorMode.Light;
        DarkPage.IsChecked = tab.ColorMode == PageColorMode.Dark;
        updating = false;
        BuildTabs();
        UpdateInteraction();
        UpdatePageLoadStatus();
    }
    private void SelectOutputsTab()
    {
        showingOutputs = true;
        BrowserToolbar.Visibility = Visibility.Collapsed;
        BrowserControls.Visibility = Visibility.Collapsed;
        BrowserView.Opacity = 0;
        BrowserView.IsHitTestVisible = false;
        OutputsView.Visibility = Visibility.Visible;
        BuildTabs();
        UpdateInteraction();
        UpdateOutputStatus();
    }
    /// <summary>
    /// A tab counts as routed when any destination's route has it as ProgramTabId.
    /// </summary>
    private bool IsRouted(BrowserSurface tab) => destinations.Any(d => d.Route.ProgramTabId == tab.Id);
    private void UpdateInteraction()
    {
        foreach (var tab in tabs)
        {
            // With Lock live checked, a routed tab locks context edits and its host takes no
            // input.
            tab.ContextEditsLocked = LockLive.IsChecked == true && IsRouted(tab);
            // Only the selected tab's host takes input, and none does while the outputs view is
            // shown.
            hosts[tab.Id].IsHitTestVisible = !showingOutputs && ReferenceEquals(selected, tab) && !(LockLive.IsChecked == true && IsRouted(tab));
        }
        // Zoom is shown as 1.2 raised to ZoomLevel: level 0 shows 100 %, level 1 shows 120 % and
        // level -1 shows 83 %.
        SelectionInfo.Text = selected is null ? "" : $"{selected.Width:0} × {selected.Height:0} · {Math.Pow(1.2, selected.ZoomLevel):P0} zoom";
    }
    private void BuildTabs()
    {
        // While a tab is being dragged, the strip is left alone, because clearing it would discard
        // the buttons taking part in the drag.
        if (draggedTab is not null) return;
        TabStrip.Children.Clear();
        foreach (var tab in tabs)
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // A recorded load error adds a warning mark to the title and its message to the
            // tooltip.
            var b = new Button { Content = (pageLoadErrors.ContainsKey(tab) ? "⚠ " : "") + ShortTitle(tab), Background = Brushes.Transparent, ToolTip = tab.Title + "\n" + tab.Address + "\nDrag the title to reorder tabs" + (pageLoadErrors.TryGetValue(tab, out var tabError) ? "\n" + tabError : ""), MinWidth = 100, Height = 30, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0,0,6,0) };
            // Clicking the tab that is already selected reloads it; clicking any other tab selects
            // it.
            b.Click += (_,e) => { if (ReferenceEquals(selected, tab)) Reload_Click(b, e); else SelectTab(tab); }; EnableTabDrag(b, tab); row.Children.Add(b);
            foreach (var d in destinations)
            {
                bool assigned = d.Route.ProgramTabId == tab.Id; // solid = assigned; outline = available
                var c = DestinationColor(d);
                // An assigned swatch is filled solid with a thicker border and a glow. An
                // available one uses the same color at alpha 35.
                var swatch = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(2), BorderBrush = new SolidColorBrush(c), BorderThickness = new Thickness(assigned ? 2 : 1),
                    Background = new SolidColorBrush(assigned ? c : Color.FromArgb(35, c.R, c.G, c.B)),
                    Effect = assigned ? new System.Windows.Media.Effects.DropShadowEffect { Color = c, BlurRadius = 8, ShadowDepth = 0, Opacity = .7 } : null };
                var sc = new Button { Content = swatch, Width = 26, Height = 26, Padding = new Thickness(4), Margin = new Thickness(1,2,1,2), Background = Brushes.Transparent,
                    ToolTip = $"{d.Route.Name} · {(assigned ? "Assigned" : "Route this tab")} · {(d.Output is null ? "Stopped" : "Started")}" };
                System.Windows.Automation.AutomationProperties.SetName(sc, $"Route {ShortTitle(tab)} to {d.Route.Name}");
                System.Windows.Automation.AutomationProperties.SetItemStatus(sc, assigned ? "Assigned" : "Unassigned");
                // Take refuses a tab that has not rendered yet; its message is shown as the status.
                sc.Click += (_, _) => { try { d.Route.Take(tab); } catch (InvalidOperationException error) { Status.Text = error.Message; return; } UpdateOutputStatus(); SelectTab(tab); }; row.Children.Add(sc);
            }
            var mute = new System.Windows.Controls.Primitives.ToggleButton
            {
                Content = new TextBlock { FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 14 },
                Width = 28,
                Height = 26,
                Padding = new Thickness(0),
                Foreground = ThemeBrush("TextBrush"),
                BorderThickness = new Thickness(0),
                Style = (Style)FindResource("TabMuteStyle"),
                Margin = new Thickness(4,2,0,2),
            };
            // The icon, pressed state, background and tooltip follow the tab's mute state.
            void ShowMuteState() { ((TextBlock)mute.Content).Text = tab.AudioMuted ? "\uE74F" : "\uE767"; mute.IsChecked = tab.AudioMuted; mute.Background = tab.AudioMuted ? ThemeBrush("ActiveBrush") : Brushes.Transparent; mute.ToolTip = tab.AudioMuted ? "Unmute this tab on all outputs" : "Mute this tab on all outputs"; }
            ShowMuteState();
            // This ToggleButton stays pressed while muted, so keep its meaning visible
            // in assistive technology — speakers alone are ambiguous to screen readers.
            System.Windows.Automation.AutomationProperties.SetName(mute, "Mute " + ShortTitle(tab));
            // A click toggles mute and rebuilds the strip, which recreates this button from the
            // new state.
            mute.Click += (_, _) => { tab.AudioMuted = !tab.AudioMuted; BuildTabs(); Status.Text = tab.AudioMuted ? "Muted tab on every output." : "Unmuted tab on every output."; };
            // The popup's changes refresh only this button: rebuilding the strip would unload it and close the popup.
            SourceVolumePopup.Attach(mute, tab.Audio, ShowMuteState);
            row.Children.Add(mute);
            var close = new Button { Content = "×", Width = 26, Height = 26, Padding = new Thickness(0), Margin = new Thickness(6,2,0,2), Background = Brushes.Transparent, ToolTip = "Close tab" };
            // Closing goes through RequestCloseTab, which asks for confirmation first. The row is
            // highlighted only for the selected tab and only while the outputs view is hidden.
            System.Windows.Automation.AutomationProperties.SetName(close, "Close " + ShortTitle(tab)); close.Click += (_,_) => RequestCloseTab(tab); row.Children.Add(close); var p = new Border { Child = row, Background = ThemeBrush(ReferenceEquals(tab, selected) && !showingOutputs ? "ActiveBrush" : "PanelBrush"), CornerRadius = new CornerRadius(6), Padding = new Thickness(6,4,6,4), Margin = new Thickness(0,0,8,0) }; EnableTabDrop(p, tab); TabStrip.Children.Add(p);
        }
        var add = new Button { Content = new TextBlock { Text = "\uE710", FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 16 }, Width = 34, Height = 34, Padding = new Thickness(0), Margin = new Thickness(0, 2, 0, 2), ToolTip = "New tab" };
        System.Windows.Automation.AutomationProperties.SetName(add, "New tab");
        // The Outputs button shows the active brush only while the outputs view is shown.
        add.Click += NewTab_Click; EnableTabDrop(add, null); TabStrip.Children.Add(add); OutputsButton.Background = ThemeBrush(showingOutputs ? "ActiveBrush" : "PanelBrush");
    }
    private void Outputs_Click(object sender, RoutedEventArgs e) => SelectOutputsTab();

    /// <summary>
    /// ColorHex is parsed by WPF's ColorConverter, so any string it accepts, such as "#RRGGBB",
    /// works.
    /// </summary>
    private static Color DestinationColor(Destination destination) => (Color)ColorConverter.ConvertFromString(destination.Configuration.ColorHex);
    private static string ShortTitle(BrowserSurface tab)
    {
        var title = string.IsNullOrWhiteSpace(tab.Title) ? "New tab" : tab.Title;
        // A blank title shows as "New tab". A title longer than 24 characters keeps its first 22
        // and gains an ellipsis, so a 30-character title shows as 23 characters.
        return title.Length > 24 ? title[..22] + "…" : title;
    }
    private Brush ThemeBrush(string key) => (Brush)FindResource(key);
    private void RequestCloseTab(BrowserSurface tab)
    {
        // Collects the names of every route that currently takes this tab.
        var routes = destinations.Where(d => d.Route.ProgramTabId == tab.Id).Select(d => d.Route.Name).ToArray();
        if (routes.Length > 0)
        {
            string names = string.Join("\n", routes.Select(name => "• " + name));
            // Cancel is the default answer, and only OK goes on to close the tab.
            var answer = MessageBox.Show(this, $"Close “{ShortTitle(tab)}”?\n\nThis tab is assigned to:\n{names}\n\nClosing it will clear these output assignments. Running outputs will send clear video and silent audio.",
                "Close tab assigned to outputs", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
            if (answer != MessageBoxResult.OK) return;
        }
        CloseTab(tab);
    }
    private void CloseTab(BrowserSurface tab)
    {
        // A tab can be closed twice, for example through a popup's close callback, so a tab that
        // is already gone is ignored.
        if (!tabs.Contains(tab)) return;
        // A tab is the output source. Closing it should retire any assignment that
        // could otherwise block or continue video/audio from the renderer.
        foreach (var output in destinations.Where(d => d.Route.ProgramTabId == tab.Id)) output.Route.Clear();
        // The host is removed from the panel and from the map before the tab is disposed.
        BrowserHosts.Children.Remove(hosts[tab.Id]); hosts.Remove(tab.Id); tabs.Remove(tab);
        pageLoadErrors.Remove(tab);
        tab.Dispose();
        // The window never keeps zero tabs: it reopens the welcome sample. Otherwise, if the
        // closed tab was selected, the first tab is selected; if not, the current tab is
        // reselected, which rebuilds the strip.
        if (tabs.Count == 0) AddTab(Sample("welcome.html"));
        else SelectTab(ReferenceEquals(selected, tab) ? tabs[0] : selected!);
        // The output status is refreshed after the routes have been cleared.
        UpdateOutputStatus();
    }
    /// <summary>
    /// Builds a 34 × 34 button that shows one icon-font glyph, with a tooltip.
    /// </summary>
    private static Button OutputIconButton(string glyph, string tooltip)
    {
        return new Button
        {
            Content = new TextBlock { Text = glyph, FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 16 },
            Width = 34, Height = 34, Padding = new Thickness(0), ToolTip = tooltip
        };
    }
}
