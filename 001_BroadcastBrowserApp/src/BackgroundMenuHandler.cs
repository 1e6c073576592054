/*
 * Replaces Chromium's native context menu with a WPF ContextMenu built from a copy of Chromium's
 * menu model, then appends items for editing element backgrounds. RunContextMenu copies the model
 * on the CEF side, increments a generation counter, and hands the copy to ShowMenuAsync on the UI
 * dispatcher, so a newer right-click makes any older pending menu stale. ShowMenuAsync converts
 * the entries to MenuItems, installs the menu on the surface, awaits AddBackgroundItemsAsync, and
 * opens the menu only if nothing changed in the meantime. Each way out of that path, including
 * when the menu later closes, goes through Finish, which cancels Chromium's callback. Background
 * actions carry a token read when the menu was built, and ExecuteBackgroundAsync checks it again
 * before applying anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CefSharp;
using CefSharp.Wpf;
using CefSharp.Wpf.Handler;

namespace BroadcastBrowser.App;

// Offer background controls only on ordinary rendered content.
internal sealed class BackgroundMenuHandler(BrowserSurface surface) : ContextMenuHandler(false)
{
    private readonly BrowserSurface browserSurface = surface;
    /// <summary>
    /// Incremented once per menu request; ShowMenuAsync compares its captured value against this
    /// field, so with requests 1 and 2 pending, the call holding 1 sees 2 and finishes without
    /// showing a menu.
    /// </summary>
    private int menuGeneration;

    protected override bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
        IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
    {
        if (browserSurface.ContextEditsLocked)
        {
            callback.Cancel();
            return true; // Suppress Chromium's menu even during an unavoidable transition race.
        }

        // Click context is copied into locals so the snapshot and later command execution use only
        // these values, not the params object after this method returns.
        var suggestions = parameters.DictionarySuggestions.ToList();
        var x = parameters.XCoord;
        var y = parameters.YCoord;
        var selection = parameters.SelectionText;
        var misspelling = parameters.MisspelledWord;
        // Recursively copies each item, giving it its own ContextMenuExecuteModel with its command
        // id plus the shared click context; an item without a submenu gets an empty child list.
        List<MenuEntry> Snapshot(IMenuModel source)
        {
            var result = new List<MenuEntry>();
            for (var itemIndex = 0; itemIndex < source.Count; itemIndex++)
            {
                var submenu = source.GetSubMenuAt(itemIndex);
                result.Add(new MenuEntry(
                    source.GetLabelAt(itemIndex), source.GetTypeAt(itemIndex), source.IsEnabledAt(itemIndex),
                    source.IsCheckedAt(itemIndex),
                    new ContextMenuExecuteModel(source.GetCommandIdAt(itemIndex), suggestions, x, y, selection, misspelling),
                    submenu == null ? [] : Snapshot(submenu)));
            }
            return result;
        }
        var items = Snapshot(model);
        var frameId = frame.Identifier;
        // Interlocked because this runs off the UI thread while ShowMenuAsync reads the field on
        // the dispatcher.
        var generation = Interlocked.Increment(ref menuGeneration);
        _ = browserSurface.Dispatcher.InvokeAsync(() => ShowMenuAsync(items, frameId, generation, callback));
        // Returning true keeps Chromium's menu from showing; the callback stays pending until
        // Finish cancels it.
        return true;
    }

    private async Task ShowMenuAsync(List<MenuEntry> entries, string frameId, int generation, IRunContextMenuCallback callback)
    {
        var menu = new BrowserContextMenu
        {
            PlacementTarget = browserSurface,
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint
        };
        // Finish can be reached from Dismissed, Closed and the early exits; this flag makes
        // clearing and cancelling happen once.
        var finished = false;
        void Finish()
        {
            if (finished)
            {
                return;
            }
            finished = true;
            // Only clears the surface's menu if it is still this one, so a newer menu installed
            // meanwhile is left alone.
            if (ReferenceEquals(browserSurface.ContextMenu, menu))
            {
                browserSurface.ContextMenu = null;
            }
            if (!callback.IsDisposed)
            {
                callback.Cancel(); // Never let Chromium display its obsolete native menu.
            }
        }
        try
        {
            if (browserSurface.IsDisposed || browserSurface.ContextEditsLocked || generation != menuGeneration)
            {
                Finish();
                return;
            }
            var browser = browserSurface.GetBrowser();
            void Convert(ItemCollection target, List<MenuEntry> items, IBrowser browser)
            {
                foreach (var entry in items)
                {
                    if (entry.Type == MenuItemType.Separator)
                    {
                        target.Add(new Separator());
                        continue;
                    }
                    var command = entry.Command;
                    // Separators were handled above; other entries without a usable command are
                    // dropped.
                    if (command.MenuCommand == CefMenuCommand.NotFound)
                    {
                        continue;
                    }
                    var item = new MenuItem
                    {
                        Header = entry.Label.Replace("&", "_"),
                        IsEnabled = entry.Enabled,
                        IsCheckable = entry.Type is MenuItemType.Check or MenuItemType.Radio,
                        IsChecked = entry.Checked
                    };
                    // Items with children only open a submenu; only leaf items execute a command.
                    if (entry.Children.Count > 0)
                    {
                        Convert(item.Items, entry.Children, browser);
                    }
                    else
                    {
                        item.Click += (_, _) => ExecuteCommand(browser, entry.Command);
                    }
                    target.Add(item);
                }
            }
            Convert(menu.Items, entries, browser);
            // Installed before the await so AddBackgroundItemsAsync's ReferenceEquals check on the
            // surface's menu passes.
            browserSurface.ContextMenu = menu;
            menu.Dismissed = Finish;
            // Both hooks lead to Finish; the finished flag absorbs whichever fires second.
            menu.Closed += (_, _) => Finish();
            // requireOpen is false here because the menu is opened only after this returns.
            await AddBackgroundItemsAsync(menu, browser, frameId, false);
            // Reading frames can take time, so lock, disposal, generation, menu ownership and
            // callback are all checked again before opening.
            if (browserSurface.IsDisposed || browserSurface.ContextEditsLocked || generation != menuGeneration
                || !ReferenceEquals(browserSurface.ContextMenu, menu) || callback.IsDisposed)
            {
                Finish();
                return;
            }
            menu.IsOpen = true;
        }
        catch
        {
            Finish();
        }
    }

    /// <summary>
    /// Raises Dismissed when IsOpen changes from true to false.
    /// </summary>
    private sealed class BrowserContextMenu : ContextMenu
    {
        public Action Dismissed { get; set; } = null!;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (ReferenceEquals(e.Property, IsOpenProperty) && e.OldValue is true && e.NewValue is false)
            {
                Dismissed?.Invoke();
            }
        }
    }

    private sealed record MenuEntry(string Label, MenuItemType Type, bool Enabled, bool Checked,
        ContextMenuExecuteModel Command, List<MenuEntry> Children);

    protected override void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
    {
        // Cancel has already completed Chromium's callback; do not execute its default command now.
    }

    /// <summary>
    /// Reads the clicked frame's background state and adds the counts from every other frame,
    /// ignoring frames that fail; with 2 changes in the clicked frame and 1 elsewhere, count is 3
    /// and reset is offered.
    /// </summary>
    internal async Task AddBackgroundItemsAsync(ContextMenu menu, IBrowser browser, string frameId, bool requireOpen = true)
    {
        try
        {
            BackgroundMenuState state;
            int count;
            using (var frame = browser.GetFrameByIdentifier(frameId))
            {
                if (frame?.IsValid != true)
                {
                    return;
                }
                state = await ElementBackgrounds.ReadAsync(frame);
                count = state?.Count ?? 0;
                foreach (var otherId in browser.GetFrameIdentifiers().Where(id => id != frameId))
                {
                    try
                    {
                        using var otherFrame = browser.GetFrameByIdentifier(otherId);
                        var otherState = otherFrame?.IsValid == true
                            ? await ElementBackgrounds.ReadAsync(otherFrame) : null;
                        count += otherState?.Count ?? 0;
                    }
                    catch { }
                }
            }
            // After the awaits, gives up if the surface is gone or locked, or the menu was
            // replaced, or (when requireOpen) the menu already closed.
            if (browserSurface.IsDisposed || browserSurface.ContextEditsLocked
                || requireOpen && !menu.IsOpen || !ReferenceEquals(browserSurface.ContextMenu, menu))
            {
                return;
            }

            var separatorAdded = false;
            void Add(string label, string action)
            {
                // The separator is added once and only when the menu already has items above it.
                if (!separatorAdded && menu.Items.Count > 0)
                {
                    menu.Items.Add(new Separator());
                }
                separatorAdded = true;
                var item = new MenuItem { Header = label };
                item.Click += async (_, _) => await ExecuteBackgroundAsync(
                    browser, frameId, action, state?.Token);
                menu.Items.Add(item);
            }

            // Restore takes priority; an element shows at most one of restore or remove.
            if (state?.Modified == true)
            {
                Add("Restore Background", "restore");
            }
            else if (state?.Removable == true)
            {
                Add("Remove Background", "remove");
            }

            if (count > 0)
            {
                Add("Reset All Background Changes", "reset");
            }
        }
        catch { }
    }

    /// <summary>
    /// Rechecks the clicked frame's token first; reset then applies to every frame of the browser,
    /// while other actions apply only to the clicked frame.
    /// </summary>
    internal async Task ExecuteBackgroundAsync(IBrowser browser, string frameId, string action, string? token)
    {
        if (browserSurface.ContextEditsLocked || browserSurface.IsDisposed)
        {
            return;
        }
        try
        {
            using var origin = browser.GetFrameByIdentifier(frameId);
            if (origin?.IsValid != true || (await ElementBackgrounds.ReadAsync(origin))?.Token != token)
            {
                return; // The selected element or its inline value changed before the delayed command.
            }
            var frameIds = action == "reset" ? browser.GetFrameIdentifiers() : [frameId];
            foreach (var id in frameIds)
            {
                // The lock is checked between frames, so a reset can stop partway through.
                if (browserSurface.ContextEditsLocked || browserSurface.IsDisposed)
                {
                    return;
                }
                using var frame = browser.GetFrameByIdentifier(id);
                if (frame?.IsValid == true)
                {
                    await ElementBackgrounds.ApplyAsync(frame, action, token);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Chromium commands are ignored while context edits are locked.
    /// </summary>
    protected override void ExecuteCommand(IBrowser browser, ContextMenuExecuteModel model)
    {
        if (!browserSurface.ContextEditsLocked)
        {
            base.ExecuteCommand(browser, model);
        }
    }
}
