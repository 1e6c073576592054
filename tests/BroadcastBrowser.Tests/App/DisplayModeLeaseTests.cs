/*
 * Exercises DisplayModeLease over an injected fake display. The fake reports the current mode and
 * offers three modes. Its apply call logs each test or set as "test " or "set " plus the mode id,
 * throws on a real set of a refused mode, and otherwise makes a set mode current. The tests cover
 * switching and restoring on release, holding a display with only one lease at a time, and rolling
 * back refused switches. They also cover reporting a restore that did not take and a mode changed
 * outside the lease.
 */
using BroadcastBrowser.App;
using Mode = BroadcastBrowser.App.DesktopDisplays.DisplayMode;

namespace BroadcastBrowser.Tests.App;

/// <summary>The GPU output's hold on a desktop display's mode, over injected display calls.</summary>
public sealed class DisplayModeLeaseTests
{
    static readonly Mode Hd = new(0, 0, 1920, 1080, 60, 32, 0), Uhd = new(0, 0, 3840, 2160, 60, 32, 0), Hd50 = new(0, 0, 1920, 1080, 50, 32, 0);
    /// <summary>
    /// A new id per test keeps this test's display holds apart from those of other tests.
    /// </summary>
    readonly string id = "display:" + Guid.NewGuid();
    Mode current = Hd;
    readonly List<string> applied = [];
    /// <summary>Modes that Windows refuses to set for real (testing them passes).</summary>
    readonly HashSet<Mode> refused = [];
    /// <summary>
    /// When set, a real set to Hd is logged but leaves the current mode unchanged, so a restore
    /// silently does not take.
    /// </summary>
    bool ignoreRestore;

    DisplayModeLease Lease() => new(id, display => new(display, "Display", @"\\.\DISPLAY1", current), _ => [Hd, Uhd, Hd50], (device, mode, test) =>
    {
        applied.Add((test ? "test " : "set ") + DesktopDisplays.ModeId(mode));
        if (!test && refused.Contains(mode)) throw new InvalidOperationException("Windows rejected " + DesktopDisplays.ModeId(mode));
        if (!test && !(ignoreRestore && mode == Hd)) current = mode;
    });

    [Fact]
    public void LeaseSwitchesTheDisplayAndRestoresItOnRelease()
    {
        using (var lease = Lease())
        {
            Assert.Equal(Uhd, lease.Start("3840x2160@60").Current);
            // A switch is tested before it is set, and ModeId writes a mode as width x height @
            // rate.
            Assert.Equal(["test 3840x2160@60", "set 3840x2160@60"], applied);
        }
        Assert.Equal(Hd, current);
    }

    [Fact]
    public void DisplayIsHeldByOneLeaseAndTheCurrentModeIsNotReapplied()
    {
        var first = Lease();
        first.Start("1920x1080@60");
        Assert.Throws<InvalidOperationException>(() => Lease().Start("1920x1080@60"));
        first.Dispose();
        using var second = Lease();
        second.Start("1920x1080@60");
        // Starting at the mode already current applies nothing, not even a test.
        Assert.Empty(applied);
    }

    [Fact]
    public void ModeThatIsNoLongerOfferedFailsWithoutTouchingTheDisplay()
    {
        Assert.Contains("no longer available", Assert.Throws<InvalidOperationException>(() => Lease().Start("1280x720@60")).Message);
        using var next = Lease();
        next.Start("1920x1080@50");
        Assert.Equal(Hd50, current);
    }

    [Fact]
    public void RefusedSwitchRollsBackAndAFailedRestoreIsReported()
    {
        refused.Add(Uhd);
        Assert.Equal("Windows rejected 3840x2160@60", Assert.Throws<InvalidOperationException>(() => Lease().Start("3840x2160@60")).Message);
        // The refused set is followed by a set back to the original Hd mode.
        Assert.Equal(["test 3840x2160@60", "set 3840x2160@60", "set 1920x1080@60"], applied);
        refused.Add(Hd);
        var both = Assert.Throws<AggregateException>(() => Lease().Start("3840x2160@60"));
        // When the rollback is refused too, both failures come back in order inside one
        // AggregateException.
        Assert.Equal(["Windows rejected 3840x2160@60", "Windows rejected 1920x1080@60"], both.InnerExceptions.Select(error => error.Message));
        refused.Clear();
        ignoreRestore = true;
        var lease = Lease();
        lease.Start("3840x2160@60");
        // Release finds Hd not current after its restore and throws "did not restore".
        Assert.Contains("did not restore", Assert.Throws<InvalidOperationException>(lease.Dispose).Message);
        // A new lease can start here, so the failed release still gave up its hold on the display.
        Lease().Start("3840x2160@60");
    }

    [Fact]
    public void ModeChangedOutsideIsReportedAndLeftAloneOnRelease()
    {
        var lease = Lease();
        lease.Start("3840x2160@60");
        current = Hd50;
        // The lease notices that the mode differs from the one it set. Dispose then leaves the
        // outside choice, Hd50, in place.
        Assert.Contains("changed outside", Assert.Throws<InvalidOperationException>(() => lease.Check()).Message);
        lease.Dispose();
        Assert.Equal(Hd50, current);
    }
}
