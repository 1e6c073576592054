/*
 * Tests of pixel-format selection and output lookup for DeckLink devices, using doubles that
 * implement only the interfaces each case needs. DeckLinkPixelFormats.Select asks the output
 * whether a display mode is supported and returns the matching format or null.
 * DeckLinkCompatibility.GetOutputOrNull returns the device itself when it carries the output
 * interface. Otherwise it reads the device's IO support attribute to decide between skipping the
 * device and throwing a NotSupportedException that names the missing interface.
 */
using BroadcastBrowser.DeckLink;
using DeckLinkAPI;

namespace BroadcastBrowser.Tests.DeckLink;

public class DeckLinkDeviceTests
{
    /// <summary>A device that answers attribute queries but offers no output interface.</summary>
    sealed class AttributeDevice(long ioSupport) : IDeckLink, IDeckLinkProfileAttributes_v15_3_1
    {
        public void GetDisplayName(out string displayName) => displayName = "Fake";
        /// <summary>
        /// Every flag, and every integer attribute other than IO support, reads as 0.
        /// </summary>
        public void GetFlag(_BMDDeckLinkAttributeID cfgID, out int value) => value = 0;
        public void GetInt(_BMDDeckLinkAttributeID cfgID, out long value) =>
            value = cfgID == _BMDDeckLinkAttributeID.BMDDeckLinkVideoIOSupport ? ioSupport : 0;
    }

    sealed class BareDevice : IDeckLink
    {
        public void GetDisplayName(out string displayName) => displayName = "Fake";
    }

    [Theory]
    // Keyed output needs alpha, so it asks for BGRA with the keying flag; fill-only asks for YUV.
    [InlineData(true, _BMDPixelFormat.bmdFormat8BitBGRA, _BMDSupportedVideoModeFlags.bmdSupportedVideoModeKeying)]
    [InlineData(false, _BMDPixelFormat.bmdFormat8BitYUV, (_BMDSupportedVideoModeFlags)0)]
    public void PixelFormatFollowsKeying(bool keying, _BMDPixelFormat format, _BMDSupportedVideoModeFlags flags)
    {
        var output = new FakeOutput();
        // The single recorded query must carry both the format and the keying flags, so the keying
        // request reaches the driver.
        Assert.Equal(format, DeckLinkPixelFormats.Select(output, (_BMDDisplayMode)7, keying));
        Assert.Equal((format, flags), Assert.Single(output.Queries));
    }

    [Fact]
    public void UnsupportedOrUnknownModeHasNoPixelFormat()
    {
        var output = new FakeOutput { Supports = _ => false };
        Assert.Null(DeckLinkPixelFormats.Select(output, (_BMDDisplayMode)7, false));
        // An ArgumentException from the support query yields no format instead of propagating.
        output.Supports = _ => throw new ArgumentException("unknown mode");
        Assert.Null(DeckLinkPixelFormats.Select(output, (_BMDDisplayMode)7, true));
    }

    [Fact]
    public void DeviceWithOutputInterfaceIsUsedDirectly()
    {
        var device = new FakeOutput();
        Assert.Same(device, DeckLinkCompatibility.GetOutputOrNull(device));
    }

    [Fact]
    public void DeviceWithoutOutputCapabilityIsSkipped() =>
        Assert.Null(DeckLinkCompatibility.GetOutputOrNull(new AttributeDevice(1)));

    [Fact]
    public void MissingDriverInterfacesAreReportedByName()
    {
        // Output capability without the output interface, and no attributes at all, both mean
        // an incompatible driver.
        Assert.Contains("video output", Assert.Throws<NotSupportedException>(
            () => DeckLinkCompatibility.GetOutputOrNull(new AttributeDevice(3))).Message);
        // BareDevice implements no attribute interface, so the lookup cannot read IO support at
        // all.
        Assert.Contains("device attributes", Assert.Throws<NotSupportedException>(
            () => DeckLinkCompatibility.GetOutputOrNull(new BareDevice())).Message);
    }
}
