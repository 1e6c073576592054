/*
 * Checks the Zenvarex pixel conversions against fixed expected bytes, compares the vector and
 * scalar conversion paths on random frames, and checks the conversion cost list and the receiver
 * compatibility decisions. Small helpers build raw payloads: floats and 32-bit words in the
 * machine's byte order, or a single word written big-endian, so each theory row can spell out a
 * pixel as bytes. The conversion theories feed a source format and its bytes either to
 * TryGetFormat followed by Convert, or to ConvertToBgra with the vector flag on or off. The
 * receiver theory evaluates one shared ready source against a fresh 16 by 8 sRGB BGRA track for
 * each row.
 */
using System.Buffers.Binary;
using Zenvarex.Transport;

namespace BroadcastBrowser.Tests.Zenvarex;

/// <summary>Pixel conversions, their cost estimates and the receiver's compatibility rules.</summary>
public sealed class ConversionTests
{
    /// <summary>
    /// BitConverter writes each float as four bytes in the machine's byte order, so Floats(1, 0, 0,
    /// 0.2f) gives one 16-byte pixel.
    /// </summary>
    static byte[] Floats(params float[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

    /// <summary>
    /// Writes the word most significant byte first, the order the 10-bit rows use for both their
    /// source pixels and their expected outputs.
    /// </summary>
    static byte[] BigEndian(uint word)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, word);
        return bytes;
    }

    /// <summary>
    /// Concatenates whole words in the machine's byte order; the v210 row is built from four such
    /// words.
    /// </summary>
    static byte[] LittleEndian(params uint[] words) => words.SelectMany(BitConverter.GetBytes).ToArray();

    /// <summary>Rec. 709 white, black and red at 8 and 10 bits; v210 pads its row to 128 bytes.</summary>
    public static TheoryData<VideoFormat, byte[]> YuvFrames => new()
    {
        { VideoFormat.Uyvy(6, 1), [128, 235, 128, 235, 128, 16, 128, 16, 102, 63, 240, 63] },
        { VideoFormat.V210(6, 1), [.. LittleEndian(512 | 940 << 10 | 512 << 20, 940 | 512 << 10 | 64 << 20,
            512 | 64 << 10 | 408 << 20, 252 | 960 << 10 | 252 << 20), .. new byte[112]] },
    };

    /// <summary>
    /// Both rows must produce the same 24 bytes, and the last argument false keeps ConvertToBgra on
    /// the scalar path.
    /// </summary>
    [Theory]
    [MemberData(nameof(YuvFrames))]
    public void YuvLayoutsConvertToKnownBgra(VideoFormat source, byte[] pixels)
    {
        // Twenty-four bytes hold six pixels at four bytes each, which is the width of both
        // sources.
        var output = new byte[24];
        VideoFormatConverter.ConvertToBgra(pixels, source, output, false);
        Assert.Equal([255, 255, 255, 255, 255, 255, 255, 255, 0, 0, 0, 255, 0, 0, 0, 255, 0, 1, 255, 255, 0, 1, 255, 255], output);
    }

    /// <summary>Source pixel to destination pixel for each RGB family, through the receiver's Convert.</summary>
    public static TheoryData<VideoFormat, byte[], uint, byte[]> RgbPixels => new()
    {
        // Channel repacks keep every byte in BGRA order.
        { VideoFormat.Packed(VideoPixelFormats.Argb8, 1, 1) with { Alpha = AlphaMode.Straight }, [10, 20, 30, 40], 1, [40, 30, 20, 10] },
        { VideoFormat.Packed(VideoPixelFormats.Rgba8, 1, 1) with { Alpha = AlphaMode.Straight }, [20, 30, 40, 10], 1, [40, 30, 20, 10] },
        { VideoFormat.Packed(VideoPixelFormats.Argb8, 1, 1) with { Alpha = AlphaMode.Ignore }, [10, 20, 30, 40], 1, [40, 30, 20, 255] },
        { VideoFormat.Packed(VideoPixelFormats.Argb16, 1, 1) with { Alpha = AlphaMode.Straight }, [1, 2, 3, 4, 5, 6, 7, 8], 8, [7, 8, 5, 6, 3, 4, 1, 2] },
        // 10-bit codes: blue in bits 0 to 9, red in 20 to 29, big-endian; 128 of 255 is code 514.
        { VideoFormat.Bgra(1, 1), [255, 0, 128, 255], 4, BigEndian(1023 | 514u << 20) },
        { VideoFormat.R210(1, 1), BigEndian(1023 | 512u << 10), 1, [255, 128, 0, 255] },
        { VideoFormat.Bgra(1, 1) with { Alpha = AlphaMode.Straight }, [255, 0, 0, 51], 5, Floats(1, 0, 0, 0.2f) },
        // Float is clipped to 0..1 and NaN reads as 0.
        { VideoFormat.BgraFloat(1, 1), Floats(0.5f, float.NaN, 2, 1), 1, [128, 0, 255, 255] },
        { VideoFormat.BgraFloat(1, 1), Floats(1, 0.5f, 0, 1), 4, BigEndian(1023 | 512u << 10) },
        { VideoFormat.BgraFloat(1, 1) with { Alpha = AlphaMode.Straight }, Floats(1, 0.5f, -1, 0.5f), 8, [255, 255, 0, 128, 0, 0, 0, 128] },
    };

    /// <summary>
    /// TryGetFormat must find a registered destination for the requested pixel format code before
    /// Convert runs, and the expected bytes are the whole one-pixel output.
    /// </summary>
    [Theory]
    [MemberData(nameof(RgbPixels))]
    public void RgbLayoutsConvertToKnownValues(VideoFormat source, byte[] pixel, uint pixelFormat, byte[] expected)
    {
        Assert.True(VideoFormatConverter.TryGetFormat(source, pixelFormat, out var destination));
        Assert.Equal(expected, VideoFormatConverter.Convert(pixel, source, destination));
    }

    /// <summary>The vector paths, where the machine has them, must match the scalar rows and tails.</summary>
    [Theory]
    [InlineData(VideoPixelFormats.Uyvy8)]
    [InlineData(VideoPixelFormats.V210)]
    [InlineData(VideoPixelFormats.R210)]
    [InlineData(VideoPixelFormats.Bgra32Float)]
    public void VectorPathsMatchTheScalarPath(uint pixelFormat)
    {
        // A width of 34 is not a multiple of 4, 8 or 16, so each row ends in a partial tail, and
        // three rows make the conversion step from row to row.
        var source = VideoFormat.Packed(pixelFormat, 34, 3);
        var pixels = new byte[source.PayloadBytes];
        // Seeding with the format code makes each payload repeatable from run to run.
        new Random((int)pixelFormat).NextBytes(pixels);
        // Both outputs are sized for 34 by 3 pixels at four bytes each, whatever the source
        // payload size is.
        byte[] vector = new byte[34 * 3 * 4], scalar = new byte[vector.Length];
        VideoFormatConverter.ConvertToBgra(pixels, source, vector, true);
        VideoFormatConverter.ConvertToBgra(pixels, source, scalar, false);
        Assert.Equal(scalar, vector);
    }

    [Fact]
    public void ConversionRequiresTheRegisteredDestinationExactly()
    {
        // Covers a destination not registered for UYVY, a full-range source, the registered BGRA8
        // destination, and that same destination with a changed stride, which Convert refuses.
        var source = VideoFormat.Uyvy(4, 2);
        Assert.False(VideoFormatConverter.TryGetFormat(source, VideoPixelFormats.Bgra16, out _));
        Assert.False(VideoFormatConverter.TryGetFormat(source with { Range = "full" }, VideoPixelFormats.Bgra8, out _));
        Assert.True(VideoFormatConverter.TryGetFormat(source, VideoPixelFormats.Bgra8, out var bgra));
        Assert.Throws<NotSupportedException>(() => VideoFormatConverter.Convert(new byte[source.PayloadBytes], source, bgra with { Stride = 32 }));
        // An unknown pixel format code is rejected when the format is built, before any conversion
        // is attempted.
        Assert.Throws<ArgumentException>(() => VideoFormat.Packed(99, 4, 2));
    }

    [Fact]
    public void CostsListNativeThenEachRegisteredDestinationWithItsRisks()
    {
        // The native format comes first, with no conversion, and the registered destinations
        // follow in the listed order.
        var costs = VideoConversionCosts.GetOptions(VideoFormat.Bgra(8, 2));
        Assert.Equal([VideoPixelFormats.Bgra8, VideoPixelFormats.Bgra32Float, VideoPixelFormats.Bgra16, VideoPixelFormats.R210],
            costs.Select(cost => cost.Destination.PixelFormat));
        Assert.Equal(VideoConversionOperation.Native, costs[0].Operation);
        Assert.All(costs.Skip(1), cost => Assert.Equal(VideoConversionOperation.Convert, cost.Operation));
        // Converting from 8-bit BGRA, none of the three other destinations is flagged as losing
        // precision.
        Assert.Equal([false, false, false], costs.Skip(1).Select(cost => cost.MayLosePrecision));

        var wide = VideoConversionCosts.GetOptions(VideoFormat.Packed(VideoPixelFormats.Argb16, 8, 2));
        var repack = wide.Single(cost => cost.Destination.PixelFormat == VideoPixelFormats.Bgra16);
        // For a repack the work estimate is exactly bytes read plus bytes written, so the
        // difference checked here is 0.
        Assert.Equal((VideoConversionOperation.Repack, 0L), (repack.Operation, repack.EstimatedWorkUnits - repack.BytesReadPerFrame - repack.BytesWrittenPerFrame));
        var narrow = wide.Single(cost => cost.Destination.PixelFormat == VideoPixelFormats.Bgra8);
        // Narrowing 16-bit ARGB to 8-bit BGRA is flagged both for precision loss and for clipping
        // excursions.
        Assert.True(narrow.MayLosePrecision && narrow.MayClipExcursions);
        // For UYVY the first non-native option is a full conversion rather than a repack.
        Assert.Equal(VideoConversionOperation.Convert, VideoConversionCosts.GetOptions(VideoFormat.Uyvy(8, 2))[1].Operation);
    }

    /// <summary>
    /// Shared by every receiver row, so only the capabilities and the track decide each result.
    /// </summary>
    static readonly SourceDescriptor Source = new() { SourceId = Guid.NewGuid(), InstanceId = Guid.NewGuid(), State = SourceState.Ready };

    static TrackDescriptor Track(VideoFormat format) => new()
    {
        TrackId = Guid.NewGuid(), Kind = TrackKind.Video, Name = "Picture", ClockId = Guid.NewGuid(), ClockEpoch = Guid.NewGuid(), Video = format
    };

    /// <summary>
    /// Each row gives a receiver, the status it must return, and text its reason must contain.
    /// Default capabilities accept the track directly, while narrowing the pixel formats either
    /// forces a conversion or, when conversion is off or only UYVY is allowed, refuses it.
    /// </summary>
    public static TheoryData<ReceiverCapabilities, CompatibilityStatus, string> Receivers => new()
    {
        { new(), CompatibilityStatus.Compatible, "Supported directly" },
        { new() { PixelFormats = [VideoPixelFormats.Argb8, VideoPixelFormats.R210] }, CompatibilityStatus.CompatibleWithConversion, "Converted" },
        { new() { PixelFormats = [VideoPixelFormats.R210], AllowVideoConversion = false }, CompatibilityStatus.Incompatible, "pixel format" },
        { new() { PixelFormats = [VideoPixelFormats.Uyvy8] }, CompatibilityStatus.Incompatible, "pixel format" },
        { new() { Video = false }, CompatibilityStatus.Incompatible, "kind" },
        { new() { MaxHeight = 1 }, CompatibilityStatus.Incompatible, "size" },
        { new() { MaxMappingBytes = 1024 }, CompatibilityStatus.Incompatible, "mapping" },
        { new() { Requirements = new() { MinBitsPerComponent = 10 } }, CompatibilityStatus.Incompatible, "requirements" },
        { new() { Requirements = new() { Transfers = ["srgb"], AlphaModes = [AlphaMode.Opaque] } }, CompatibilityStatus.Compatible, "Supported directly" },
        { new() { EvaluateTrack = track => new(CompatibilityStatus.Incompatible, "policy " + track.Name) }, CompatibilityStatus.Incompatible, "policy Picture" },
    };

    [Theory]
    [MemberData(nameof(Receivers))]
    public void ReceiverCapabilitiesDecideTheDelivery(ReceiverCapabilities receiver, CompatibilityStatus status, string reason)
    {
        var result = receiver.Evaluate(Source, Track(VideoFormat.Bgra(16, 8) with { Transfer = "srgb" }));
        Assert.Equal(status, result.Status);
        Assert.Contains(reason, result.Reason);
        // A conversion cost must be present exactly when the status is CompatibleWithConversion,
        // and in that case its destination must be R210.
        Assert.Equal(status == CompatibilityStatus.CompatibleWithConversion, result.ZenvarexConversionCost?.Destination.PixelFormat == VideoPixelFormats.R210);
    }
}
