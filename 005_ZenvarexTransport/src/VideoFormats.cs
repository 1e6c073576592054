using System.Buffers.Binary;

namespace Zenvarex.Transport;

/// <summary>
/// Storage of one pixel format. NominalWhite is the code of full intensity; FloatingPoint layouts
/// use 1.
/// </summary>
internal sealed record VideoPixelLayout(int BytesPerPixel, int BitsPerComponent, VideoSampleType SampleType, VideoColorModel ColorModel, int NominalWhite)
{
    internal bool FloatingPoint => SampleType == VideoSampleType.Float32;
}

/// <summary>The layout of every code in <see cref="VideoPixelFormats"/>.</summary>
internal static class VideoFormats
{
    internal static VideoPixelLayout Get(VideoFormat format) => Get(format.PixelFormat);

    /// <summary>
    /// v210 packs six pixels in 16 bytes, so it has no whole size per pixel and reads as 0; its rows
    /// are counted in groups. An unknown code throws ArgumentException.
    /// </summary>
    internal static VideoPixelLayout Get(uint pixelFormat) => pixelFormat switch
    {
        VideoPixelFormats.Bgra8 or VideoPixelFormats.Argb8 or VideoPixelFormats.Rgba8 => new(4, 8, VideoSampleType.UnsignedInteger, VideoColorModel.Rgb, 255),
        VideoPixelFormats.Uyvy8 => new(2, 8, VideoSampleType.UnsignedInteger, VideoColorModel.YCbCr, 235),
        VideoPixelFormats.V210 => new(0, 10, VideoSampleType.UnsignedInteger, VideoColorModel.YCbCr, 940),
        VideoPixelFormats.R210 => new(4, 10, VideoSampleType.UnsignedInteger, VideoColorModel.Rgb, 1023),
        VideoPixelFormats.Bgra16 or VideoPixelFormats.Argb16 => new(8, 16, VideoSampleType.UnsignedInteger, VideoColorModel.Rgb, 65535),
        VideoPixelFormats.Bgra32Float or VideoPixelFormats.Argb32Float => new(16, 32, VideoSampleType.Float32, VideoColorModel.Rgb, 1),
        _ => throw new ArgumentException("Unknown video pixel format.")
    };
}

/// <summary>Reads and codes the RGB layouts, one component at a time, as intensities of 0 to 1.</summary>
internal static class RgbLayouts
{
    internal static bool Supports(VideoFormat format) => VideoFormats.Get(format).ColorModel == VideoColorModel.Rgb;

    /// <summary>
    /// r210 is a big-endian word with blue in bits 0 to 9, green in 10 to 19 and red in 20 to 29.
    /// The others hold four equal components: ARGB formats alpha first, RGBA red first, the rest
    /// blue first. Ignored alpha reads as opaque.
    /// </summary>
    internal static void Read(ReadOnlySpan<byte> row, int x, VideoFormat format, out double red, out double green, out double blue, out double alpha)
    {
        var layout = VideoFormats.Get(format);
        var pixel = row.Slice(x * layout.BytesPerPixel, layout.BytesPerPixel);
        if (format.PixelFormat == VideoPixelFormats.R210)
        {
            var word = BinaryPrimitives.ReadUInt32BigEndian(pixel);
            red = (word >> 20 & 1023) / 1023d; green = (word >> 10 & 1023) / 1023d; blue = (word & 1023) / 1023d; alpha = 1;
            return;
        }
        var (b, g, r, a) = format.PixelFormat switch
        {
            VideoPixelFormats.Argb8 or VideoPixelFormats.Argb16 or VideoPixelFormats.Argb32Float => (3, 2, 1, 0),
            VideoPixelFormats.Rgba8 => (2, 1, 0, 3),
            _ => (0, 1, 2, 3)
        };
        blue = Component(pixel, b, layout); green = Component(pixel, g, layout); red = Component(pixel, r, layout);
        alpha = format.Alpha == AlphaMode.Ignore ? 1 : Component(pixel, a, layout);
    }

    static double Component(ReadOnlySpan<byte> pixel, int index, VideoPixelLayout layout) => layout.BitsPerComponent switch
    {
        32 => BinaryPrimitives.ReadSingleLittleEndian(pixel.Slice(index * 4, 4)),
        16 => BinaryPrimitives.ReadUInt16LittleEndian(pixel.Slice(index * 2, 2)) / (double)layout.NominalWhite,
        _ => pixel[index] / (double)layout.NominalWhite
    };

    /// <summary>Rounds to the nearest code; values past 0 or 1, and NaN, are clipped.</summary>
    internal static int Code(double value, int white) => value > 0 ? value < 1 ? (int)(value * white + 0.5) : white : 0;
}
