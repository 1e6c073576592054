/*
 * Tests of the resampling that fits frames into an output raster. Resampling.CreateCache builds an
 * OutputFrameCache for an output mode. Its Prepare scales a VideoFrame by a ScaleMode and applies
 * the alpha chosen from the keying mode, through a CPU or Direct2D processor picked by the filter.
 * The cache can re-read its settings on each Prepare. The remaining tests cover which filters are
 * reported available, and with what reason when not, with a probe that finds no Direct3D.
 */
using BroadcastBrowser.Core;
using BroadcastBrowser.Graphics;

namespace BroadcastBrowser.Tests.Graphics;

public class ResamplingTests
{
    /// <summary>
    /// The output is 8×8, so a raster row is 8 × 4 = 32 bytes, the stride that Pixel assumes.
    /// </summary>
    static readonly VideoMode Mode = new("8x8", "8x8", 8, 8, 1, 30);
    static readonly ResampleFilter[] GpuFilters = Enum.GetValues<ResampleFilter>().Where(f => f != ResampleFilter.CpuNearestNeighbor).ToArray();

    // 4x2 premultiplied source at alpha 128: blue is 10 per column, green 10 per row, red 64.
    static VideoFrame Source()
    {
        VideoFrame frame = new(4, 2);
        for (int y = 0; y < 2; y++)
            for (int x = 0; x < 4; x++)
                new byte[] { (byte)(10 * (x + 1)), (byte)(10 * (y + 1)), 64, 128 }.CopyTo(frame.Pixels, y * frame.Stride + x * 4);
        return frame;
    }

    /// <summary>
    /// Reads the 4 bytes of pixel (x, y) from an 8-pixel-wide raster.
    /// </summary>
    static byte[] Pixel(byte[] raster, int x, int y) => raster.AsSpan(y * 32 + x * 4, 4).ToArray();

    static OutputSettings Settings(KeyingMode keying = KeyingMode.Off, AlphaMode alpha = AlphaMode.Premultiplied,
        ResampleFilter filter = ResampleFilter.CpuNearestNeighbor) => new(Mode, false, alpha, keying, 16, filter);

    // Each quad is an output x, y and the source column, row expected there (-1 for the letterbox).
    [Theory]
    [InlineData(ScaleMode.Stretch, new[] { 0, 0, 0, 0, 7, 7, 3, 1, 3, 3, 1, 0 })]
    [InlineData(ScaleMode.Fit, new[] { 0, 0, -1, -1, 7, 7, -1, -1, 0, 2, 0, 0, 7, 5, 3, 1 })]
    [InlineData(ScaleMode.Fill, new[] { 0, 0, 1, 0, 7, 7, 2, 1 })]
    [InlineData(ScaleMode.Native, new[] { 0, 0, -1, -1, 2, 3, 0, 0, 5, 4, 3, 1, 6, 4, -1, -1 })]
    public void CpuCacheScalesToTheOutputInEachMode(ScaleMode scale, int[] quads)
    {
        using VideoFrame source = Source();
        using OutputFrameCache cache = Resampling.CreateCache(Settings(), 8, 8, 32, AlphaMode.Premultiplied);
        // Stretch doubles columns and quadruples rows, so output (3,3) is source (3/2, 3/4) =
        // (1,0). Fit scales by 2 to 8×4, with rows 2 to 5 holding the image. Fill scales by 4 to
        // 16×8 and crops 4 columns on each side, so output x 7 is source column (7+4)/4 = 2.
        // Native centres the 4×2 image at offset (2,3).
        byte[] raster = cache.Prepare(source, scale);
        for (int i = 0; i < quads.Length; i += 4) {
            // Letterbox pixels are all zero, and image pixels keep the source's premultiplied
            // bytes because this cache is Premultiplied with keying off.
            byte[] expected = quads[i + 2] < 0 ? new byte[4] : [(byte)(10 * (quads[i + 2] + 1)), (byte)(10 * (quads[i + 3] + 1)), 64, 128];
            Assert.Equal(expected, Pixel(raster, quads[i], quads[i + 1]));
        }
    }

    // Hardware keying takes the settings' alpha, other keying the caller's (opaque when not given,
    // as the preview calls it); AlphaLuma keys from premultiplied pixels whatever the alpha.
    [Theory]
    [InlineData(KeyingMode.Off, AlphaMode.Premultiplied, AlphaMode.Straight, new byte[] { 20, 20, 128, 128 }, new byte[] { 0, 0, 0, 0 })]
    [InlineData(KeyingMode.Off, AlphaMode.Straight, null, new byte[] { 10, 10, 64, 255 }, new byte[] { 0, 0, 0, 255 })]
    [InlineData(KeyingMode.External, AlphaMode.Straight, AlphaMode.Opaque, new byte[] { 20, 20, 128, 128 }, new byte[] { 0, 0, 0, 0 })]
    [InlineData(KeyingMode.AlphaLuma, AlphaMode.Straight, null, new byte[] { 17, 17, 68, 255 }, new byte[] { 0, 0, 0, 255 })]
    public void CacheChoosesAlphaByKeying(KeyingMode keying, AlphaMode settingsAlpha, AlphaMode? unkeyedAlpha, byte[] image, byte[] letterbox)
    {
        using VideoFrame source = Source();
        OutputSettings settings = Settings(keying, settingsAlpha);
        using OutputFrameCache cache = unkeyedAlpha is AlphaMode alpha
            ? Resampling.CreateCache(settings, 8, 8, 32, alpha)
            : Resampling.CreateCache(settings, 8, 8, 32);
        // Under Fit, output (0,2) is source (0,0), with bytes 10, 10, 64, 128, and (0,0) is
        // letterbox. Straight alpha divides the colour by 128/255, giving 20, 20, 128. Opaque
        // keeps the colour and sets alpha to 255.
        byte[] raster = cache.Prepare(source, ScaleMode.Fit);
        Assert.Equal(image, Pixel(raster, 0, 2));
        Assert.Equal(letterbox, Pixel(raster, 0, 0));
    }

    [Fact]
    public void CacheFollowsLiveFilterAndAlphaChanges()
    {
        using VideoFrame source = Source();
        OutputSettings current = Settings(KeyingMode.External);
        // The lambda reads the local current, so reassigning it below changes what the cache sees
        // on its next Prepare.
        OutputSettings settings = current with { CurrentProcessingSettings = () => current };
        using OutputFrameCache cache = Resampling.CreateCache(settings, 8, 8, 32, AlphaMode.Opaque);
        // External keying takes the settings' premultiplied alpha, so the first pixel keeps alpha
        // 128 despite the caller's Opaque.
        Assert.Equal(128, cache.Prepare(source, ScaleMode.Stretch)[3]);

        // The same frame is drawn again with the new alpha.
        current = current with { Alpha = AlphaMode.Opaque };
        Assert.Equal(255, cache.Prepare(source, ScaleMode.Stretch)[3]);

        // A GPU filter swaps in the Direct2D processor: it needs the device only to resample.
        current = current with { Filter = ResampleFilter.Linear };
        // Native needs no scaling here, so the letterbox pixel comes back opaque black without a
        // Direct3D device.
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, Pixel(cache.Prepare(source, ScaleMode.Native), 0, 0));

        current = current with { Filter = ResampleFilter.CpuNearestNeighbor };
        // Under Stretch, output (7,7) is source (3,1), which is 40, 20, 64, drawn opaque by the
        // CPU filter again.
        Assert.Equal(new byte[] { 40, 20, 64, 255 }, Pixel(cache.Prepare(source, ScaleMode.Stretch), 7, 7));
    }

    [Fact]
    public void ProbeWithoutDirect3DKeepsOnlyTheCpuFilter()
    {
        ResamplingCapabilities capabilities = Resampling.Probe();
        // Without Direct3D, the probe reports a maximum size of 0, yet the CPU filter still
        // accepts 7680×4320.
        Assert.Equal(0, capabilities.MaximumBitmapSize);
        Assert.Null(capabilities.UnavailableReason(ResampleFilter.CpuNearestNeighbor, 7680, 4320));
        Assert.All(GpuFilters, filter =>
            Assert.StartsWith("Direct3D/Direct2D hardware scaling is unavailable: ", capabilities.UnavailableReason(filter)));
        // Every filter gets its own distinct label.
        Assert.Equal(Enum.GetValues<ResampleFilter>().Length, Enum.GetValues<ResampleFilter>().Select(Resampling.Label).Distinct().Count());
    }

    [Theory]
    [InlineData(ResampleFilter.CpuNearestNeighbor, 8192, 0, null)]
    [InlineData(ResampleFilter.Cubic, 0, 0, "Unavailable on test GPU")]
    [InlineData(ResampleFilter.Linear, 4096, 2160, null)]
    [InlineData(ResampleFilter.Linear, 1920, 4097, "This GPU supports images up to 4096 pixels per dimension.")]
    [InlineData((ResampleFilter)99, 0, 0, "Unknown resampling filter.")]
    public void UnavailableReasonAnswersPerFilterAndSize(ResampleFilter filter, int width, int height, string? reason)
    {
        // The limit is 4096 pixels and Cubic is marked unavailable. The CPU filter ignores the
        // limit (8192 passes), 4096 itself fits, 4097 is refused, and an undefined filter value
        // gets its own reason.
        ResamplingCapabilities capabilities = new(4096, new Dictionary<ResampleFilter, string> { [ResampleFilter.Cubic] = "Unavailable on test GPU" });
        Assert.Equal(reason, capabilities.UnavailableReason(filter, width, height));
    }

    [Fact]
    public void CreateGivesTheCpuProcessorOnlyForTheCpuFilter()
    {
        Assert.IsType<CpuFrameProcessor>(Resampling.Create(ResampleFilter.CpuNearestNeighbor));
        Assert.All(GpuFilters, filter => Assert.IsType<Direct2DFrameProcessor>(Resampling.Create(filter)));
        // Direct2DFrameProcessor refuses the CPU filter.
        Assert.Throws<ArgumentOutOfRangeException>(() => new Direct2DFrameProcessor(ResampleFilter.CpuNearestNeighbor));
    }
}
