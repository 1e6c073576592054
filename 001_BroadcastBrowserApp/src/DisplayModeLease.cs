/*
 * Reserves a desktop display for one output, switches it to a requested mode and restores the
 * original mode when released. A static set of display ids allows at most one lease per display in
 * the process. Start reserves the display, records the original mode, applies and verifies the new
 * one; Check re-verifies while running; Dispose restores. The find, modes and apply delegates are
 * injected, and the internal constructor binds them to DesktopDisplays.
 */
using System.Linq;

namespace BroadcastBrowser.App;

internal sealed class DisplayModeLease : IDisposable
{
    /// <summary>
    /// Shared by all leases and guarded by locking on the set itself.
    /// </summary>
    private static readonly HashSet<string> reserved = new();
    private readonly string id;
    private readonly Func<string, DesktopDisplays.Display> find;
    private readonly Func<string, IReadOnlyList<DesktopDisplays.DisplayMode>> modes;
    private readonly Action<string, DesktopDisplays.DisplayMode, bool> apply;
    private DesktopDisplays.Display original;
    private string selectedMode;
    /// <summary>
    /// acquired means this lease holds the reservation; changed means the mode was switched and
    /// must be restored.
    /// </summary>
    private bool acquired;
    private bool changed;

    public DisplayModeLease(string id,
        Func<string, DesktopDisplays.Display> find,
        Func<string, IReadOnlyList<DesktopDisplays.DisplayMode>> modes,
        Action<string, DesktopDisplays.DisplayMode, bool> apply)
    {
        this.id = id;
        this.find = find;
        this.modes = modes;
        this.apply = apply;
    }

    internal DisplayModeLease(string id) : this(id,
        DesktopDisplays.Find, DesktopDisplays.Modes, DesktopDisplays.Apply) { }

    internal DesktopDisplays.Display Start(string modeId)
    {
        lock (reserved)
        {
            // Rejects a second Start on the same lease and a display already reserved by another
            // lease.
            if (acquired || !reserved.Add(id))
                throw new InvalidOperationException(
                    "This display is already in use by another output.");
            acquired = true;
        }
        try
        {
            original = find(id);
            var selected = modes(original.DeviceName)
                .FirstOrDefault(mode => DesktopDisplays.ModeId(mode) == modeId);
            if (!DesktopDisplays.IsSupported(selected))
                throw new InvalidOperationException(
                    "The selected display mode is no longer available. Reopen Output setup.");
            selectedMode = modeId;
            // A display already in the requested mode is left untouched and not restored on
            // release. changed is set after the first apply call, so a failure in the second still
            // triggers rollback.
            if (DesktopDisplays.ModeId(original.Current) != modeId)
            {
                apply(original.DeviceName, selected, true);
                changed = true;
                apply(original.DeviceName, selected, false);
            }
            return Check();
        }
        catch (Exception error)
        {
            // Any failure rolls back and frees the reservation; if the rollback also fails, both
            // errors are raised together.
            try { Release(rollback: true); }
            catch (Exception cleanup)
            { throw new AggregateException("Output start failed and the previous display mode could not be restored.", error, cleanup); }
            throw;
        }
    }

    internal DesktopDisplays.Display Check()
    {
        var current = find(id);
        // Fails when the current mode is unsupported, differs from the selected one, or the
        // orientation differs from the original.
        if (!DesktopDisplays.IsSupported(current.Current)
            || DesktopDisplays.ModeId(current.Current) != selectedMode
            || current.Current.Orientation != original.Current.Orientation)
            throw new InvalidOperationException(
                "The display mode changed outside this output. Stop it and reopen Output setup.");
        return current;
    }

    public void Dispose() => Release(rollback: false);

    private void Release(bool rollback)
    {
        if (!acquired) return;
        try
        {
            if (changed)
            {
                var current = find(id);
                // On a normal release the original mode is restored only if the display still
                // shows the leased mode and orientation, so a change made outside is left in
                // place; rollback always restores. The result is verified by reading the mode
                // again.
                if (rollback || DesktopDisplays.IsSupported(current.Current)
                    && DesktopDisplays.ModeId(current.Current) == selectedMode
                    && current.Current.Orientation == original.Current.Orientation)
                {
                    apply(current.DeviceName, original.Current, false);
                    if (DesktopDisplays.ModeId(find(id).Current) != DesktopDisplays.ModeId(original.Current))
                        throw new InvalidOperationException(
                            "Windows did not restore the previous display mode. Check Windows Display settings.");
                }
            }
        }
        finally
        {
            // The reservation is freed even when restoring fails.
            changed = false;
            acquired = false;
            lock (reserved) reserved.Remove(id);
        }
    }
}
