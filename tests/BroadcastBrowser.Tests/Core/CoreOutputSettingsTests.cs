/*
 * Checks which keying modes a device accepts for a video mode, and which settings changes require
 * restarting the transport.
 */
using BroadcastBrowser.Core;

namespace BroadcastBrowser.Tests;

public class CoreOutputSettingsTests
{
    /// <summary>
    /// Hd and Sd differ in id and size, so switching between them counts as a mode change.
    /// </summary>
    private static readonly VideoMode Hd = new("1080p25", "1080p25", 1920, 1080, 1000, 25_000);
    private static readonly VideoMode Sd = new("576i50", "576i50", 720, 576, 1000, 25_000);

    [Theory]
    [InlineData(KeyingMode.Off, false, false, "", true)]
    [InlineData(KeyingMode.Internal, false, true, null, true)]
    [InlineData(KeyingMode.Internal, true, false, null, false)]
    [InlineData(KeyingMode.External, true, false, "1080p25,576i50", true)]
    [InlineData(KeyingMode.External, true, false, "576i50", false)]
    [InlineData(KeyingMode.External, true, false, "", false)]
    public void KeyingDependsOnTheDeviceAndMode(KeyingMode keying, bool external, bool @internal, string? modeIds, bool supported)
    {
        var device = new OutputDevice("1", "Card", "decklink", [Hd], external, @internal, modeIds?.Split(',', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(supported, device.SupportsKeying(keying, Hd.Id));
    }

    [Theory]
    [InlineData(null, false, KeyingMode.AlphaLuma, false, false, false)]
    [InlineData(null, false, null, true, false, true)]
    [InlineData(KeyingMode.Internal, false, KeyingMode.External, false, false, true)]
    [InlineData(KeyingMode.AlphaLuma, true, null, false, false, false)]
    [InlineData(null, false, null, false, true, true)]
    public void RestartOnlyForAModeOrHardwareKeyingChange(KeyingMode? before, bool externalBefore, KeyingMode? after, bool externalAfter, bool modeChanged, bool restart)
    {
        var previous = new OutputSettings(Hd, externalBefore, AlphaMode.Premultiplied, before);
        var next = new OutputSettings(modeChanged ? Sd : Hd, externalAfter, AlphaMode.Premultiplied, after);
        Assert.Equal(restart, next.RequiresTransportRestart(previous));
    }
}
