/*
 * Converts raw camera frames described by VideoFormat records into tightly packed BGRA8, and
 * converts RGB layouts into r210, 16-bit or float BGRA. TryGetBgraFormat and TryGetFormat derive
 * the exact destination record. The public Convert overloads accept only a destination equal to
 * that record, then dispatch to ConvertToBgra, FloatRgbConverter or PackedRgbConverter.
 * ConvertToBgra handles format 1 copies, float, big-endian 10-bit and the two YUV layouts (format
 * 2 and format 3) row by row. Each row uses SIMD where available and finishes its tail with scalar
 * code. The YUV paths share one fixed-point pixel routine.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Numerics;

namespace Zenvarex.Transport;

/// <summary>Software, exact BGRA8 normalization for supported camera layouts.</summary>
public static partial class VideoFormatConverter
{
    /// <summary>Returns the BGRA format reached by normalizing <paramref name="source"/>.</summary>
    public static bool TryGetBgraFormat(VideoFormat source, out VideoFormat destination)
    {
        // Invalid input reports false instead of throwing; only argument and overflow errors are
        // converted.
        destination = null!;
        if (source is null) return false;
        try { source.Validate(); } catch (Exception exception)
            when (exception is ArgumentException or OverflowException) { return false; }
        // Formats 2 and 3 are the YUV paths, whose arithmetic assumes limited range, so they are
        // refused for any other range.
        if ((source.PixelFormat is 2 or 3) && source.Range != "limited") return false;
        // The destination keeps every other field of the source, such as size. Stride is tightened
        // to Width*4, and non-RGB sources become opaque because WritePixel always writes alpha
        // 255.
        destination = source with
        {
            PixelFormat = 1,
            Stride = checked(source.Width * 4),
            Matrix = "identity",
            Range = "full",
            Alpha = RgbLayouts.Supports(source) ? source.Alpha : AlphaMode.Opaque
        };
        try
        {
            // The rewritten record is validated again because the new stride or other fields may
            // break its own rules.
            destination.Validate();
        }
        catch (ArgumentException)
        {
            destination = null!;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the format reached by converting <paramref name="source"/> to <paramref name="pixelFormat"/>:
    /// BGRA8 from every layout, and r210, 16-bit or float BGRA from the RGB layouts.
    /// </summary>
    public static bool TryGetFormat(VideoFormat source, uint pixelFormat, out VideoFormat destination)
    {
        // BGRA keeps the normalization's own rules, since Convert compares the records exactly.
        if (pixelFormat == VideoPixelFormats.Bgra8) return TryGetBgraFormat(source, out destination);
        // Only the three non-BGRA8 targets are handled here; any other id is refused.
        destination = null!;
        if (source is null || pixelFormat is not (VideoPixelFormats.R210 or VideoPixelFormats.Bgra16 or VideoPixelFormats.Bgra32Float))
            return false;
        try
        {
            source.Validate();
            if (!RgbLayouts.Supports(source)) return false;
            // r210 has no alpha, so its frames are opaque.
            var format = source with
            {
                PixelFormat = pixelFormat,
                Stride = checked(source.Width * VideoFormats.Get(pixelFormat).BytesPerPixel),
                Alpha = pixelFormat == VideoPixelFormats.R210 ? AlphaMode.Opaque : source.Alpha
            };
            // Errors from Validate, VideoFormats.Get or the checked stride become a false result
            // rather than an exception.
            format.Validate();
            destination = format;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>Allocates the complete BGRA8 raster for a validated source frame.</summary>
    public static byte[] ConvertToBgra(ReadOnlyMemory<byte> pixels, VideoFormat source)
    {
        ValidateInput(pixels, source, out var destination);
        // The output length is taken from the destination payload, and the checked cast throws
        // instead of wrapping for payloads above int.MaxValue.
        var output = GC.AllocateUninitializedArray<byte>(checked((int)destination.PayloadBytes));
        ConvertToBgra(pixels, source, output);
        return output;
    }

    /// <summary>Writes accelerated, tightly-packed BGRA8 rows into caller-owned storage.</summary>
    public static void ConvertToBgra(
        ReadOnlyMemory<byte> pixels,
        VideoFormat source,
        Memory<byte> destination) =>
        ConvertToBgra(pixels, source, destination, true);

    internal static void ConvertToBgra(
        ReadOnlyMemory<byte> pixels,
        VideoFormat source,
        Memory<byte> destination,
        bool useSimd)
    {
        ValidateInput(pixels, source, out var format);
        if (destination.Length < format.PayloadBytes)
            throw new ArgumentException("The BGRA destination is too small.", nameof(destination));
        // Rows are converted in parallel from the source while writing the destination, so
        // overlapping buffers would be read after being overwritten.
        if (pixels.Span.Overlaps(destination.Span))
            throw new ArgumentException("Source and destination must not overlap.", nameof(destination));
        // These are fixed-point chroma weights. WritePixel shifts the sum right by 8 for 8-bit
        // input and by 10 for 10-bit input, so the same weights serve both depths. Any matrix
        // other than the two named ones uses the last set.
        var (bCb, gCb, gCr, rCr) = source.Matrix switch
        {
            "rec601" => (516, -100, -208, 409),
            "rec2020_ncl" => (548, -48, -166, 430),
            _ => (541, -55, -136, 459)
        };
        // RGB layouts other than 1, 4 and opaque 5 go to PackedRgbConverter; format 5 with
        // non-opaque alpha goes there too.
        if (RgbLayouts.Supports(source) && source.PixelFormat != 1 &&
            !(source.PixelFormat == 5 && source.Alpha == AlphaMode.Opaque) &&
            source.PixelFormat != 4)
        {
            PackedRgbConverter.Convert(pixels, source, format, destination);
            return;
        }
        // The memory types are captured in place of spans because a lambda cannot capture a Span.
        // Each row writes its own output slice, so rows run independently.
        Parallel.For(0, source.Height, row =>
        {
            var input = pixels.Span.Slice(row * source.Stride, source.Stride);
            var output = destination.Span.Slice(row * format.Stride, format.Stride);
            if (source.PixelFormat == 5)
            {
                FloatRgbConverter.ConvertRow(input, output, source.Width, false, useSimd);
                return;
            }
            if (source.PixelFormat == 1)
            {
                // Only the first Width*4 bytes of the source row are copied, dropping any stride
                // padding.
                input[..format.Stride].CopyTo(output);
                return;
            }
            if (source.PixelFormat == 4)
            {
                // The SIMD call returns the first pixel it did not convert; the scalar loop
                // finishes from there.
                var x = useSimd && Avx2.IsSupported ? PackedRgbToBgraSimd.R210(input, output, source.Width) : 0;
                for (; x < source.Width; x++)
                {
                    // Each pixel is one big-endian 32-bit word; bits 0-9 go to the first output
                    // byte, 10-19 to the second and 20-29 to the third.
                    var word = BinaryPrimitives.ReadUInt32BigEndian(input.Slice(x * 4, 4));
                    output[x * 4] = Scale10(word & 0x3ff);
                    output[x * 4 + 1] = Scale10(word >> 10 & 0x3ff);
                    output[x * 4 + 2] = Scale10(word >> 20 & 0x3ff);
                    output[x * 4 + 3] = 255;
                }
                return;
            }
            if (source.PixelFormat == 2)
            {
                var x = useSimd && YuvToBgraSimd.IsSupported ?
                    YuvToBgraSimd.Uyvy(input, output, source.Width, bCb, gCb, gCr, rCr) : 0;
                for (; x < source.Width; x += 2)
                {
                    // Each pair of pixels occupies four bytes: the shared chroma values at offsets
                    // 0 and 2, and the two luma values at offsets 1 and 3.
                    var i = x * 2;
                    WritePixel(output, x * 4, input[i + 1], input[i], input[i + 2], 8, 16, 128,
                        bCb, gCb, gCr, rCr);
                    WritePixel(output, (x + 1) * 4, input[i + 3], input[i], input[i + 2], 8, 16, 128,
                        bCb, gCb, gCr, rCr);
                }
                return;
            }
            // The SIMD result is divided by 6 to get the first V210 group still to convert.
            var group = (useSimd && YuvToBgraSimd.IsSupported ?
                YuvToBgraSimd.V210(input, output, source.Width, bCb, gCb, gCr, rCr) : 0) / 6;
            // The group count rounds up; for width 1280 there are 214 groups, and WriteV210 drops
            // the four surplus pixels of the last group.
            for (; group < (source.Width + 5) / 6; group++)
            {
                // Each group packs six pixels into four little-endian words of three 10-bit
                // fields; pixels share chroma in pairs.
                var i = group * 16;
                var o = group * 6;
                var w0 = BinaryPrimitives.ReadUInt32LittleEndian(input.Slice(i, 4));
                var w1 = BinaryPrimitives.ReadUInt32LittleEndian(input.Slice(i + 4, 4));
                var w2 = BinaryPrimitives.ReadUInt32LittleEndian(input.Slice(i + 8, 4));
                var w3 = BinaryPrimitives.ReadUInt32LittleEndian(input.Slice(i + 12, 4));
                WriteV210(output, source.Width, o, Ten(w0 >> 10), Ten(w0), Ten(w0 >> 20),
                    bCb, gCb, gCr, rCr);
                WriteV210(output, source.Width, o + 1, Ten(w1), Ten(w0), Ten(w0 >> 20),
                    bCb, gCb, gCr, rCr);
                WriteV210(output, source.Width, o + 2, Ten(w1 >> 20), Ten(w1 >> 10), Ten(w2),
                    bCb, gCb, gCr, rCr);
                WriteV210(output, source.Width, o + 3, Ten(w2 >> 10), Ten(w1 >> 10), Ten(w2),
                    bCb, gCb, gCr, rCr);
                WriteV210(output, source.Width, o + 4, Ten(w3), Ten(w2 >> 20), Ten(w3 >> 10),
                    bCb, gCb, gCr, rCr);
                WriteV210(output, source.Width, o + 5, Ten(w3 >> 20), Ten(w2 >> 20), Ten(w3 >> 10),
                    bCb, gCb, gCr, rCr);
            }
        });
    }

    /// <summary>Allocates the output of a registered raw conversion.</summary>
    public static byte[] Convert(
        ReadOnlyMemory<byte> pixels,
        VideoFormat source,
        VideoFormat destination)
    {
        if (!(TryGetFormat(source, destination.PixelFormat, out var expected) && expected == destination))
            throw new NotSupportedException("Conversion is not registered for this destination descriptor.");
        // The length must match exactly; a longer buffer is rejected too.
        if (pixels.Length != source.PayloadBytes)
            throw new ArgumentException("Raster length differs from its descriptor.", nameof(pixels));
        var output = GC.AllocateUninitializedArray<byte>(checked((int)destination.PayloadBytes));
        Convert(pixels, source, destination, output);
        return output;
    }

    /// <summary>Converts a registered raw format to caller-owned output.</summary>
    public static void Convert(
        ReadOnlyMemory<byte> pixels,
        VideoFormat source,
        VideoFormat destination,
        Memory<byte> output)
    {
        // The destination must equal the derived record field for field, so a custom stride or
        // matrix is refused.
        if (!(TryGetFormat(source, destination.PixelFormat, out var expected) && expected == destination))
            throw new NotSupportedException("Conversion is not registered for this destination descriptor.");
        if (pixels.Length != source.PayloadBytes || output.Length < destination.PayloadBytes ||
            pixels.Span.Overlaps(output.Span))
            throw new ArgumentException("Invalid raster sizes or overlapping source/destination.");
        if (destination.PixelFormat == 1)
        {
            ConvertToBgra(pixels, source, output);
            return;
        }
        // Format 5 to 4 runs FloatRgbConverter row by row, always requesting SIMD and passing only
        // active row bytes.
        if (source.PixelFormat == 5 && destination.PixelFormat == 4)
        {
            Parallel.For(0, source.Height, row => FloatRgbConverter.ConvertRow(
                pixels.Span.Slice(row * source.Stride, source.ActiveRowBytes),
                output.Span.Slice(row * destination.Stride, destination.ActiveRowBytes),
                source.Width, true, true));
            return;
        }
        PackedRgbConverter.Convert(pixels, source, destination, output);
    }

    private static void ValidateInput(ReadOnlyMemory<byte> pixels, VideoFormat source,
        out VideoFormat destination)
    {
        if (!TryGetBgraFormat(source, out destination))
            throw new NotSupportedException("No BGRA8 conversion is registered for this video layout/range.");
        destination.Validate();
        if (pixels.Length != source.PayloadBytes)
            throw new ArgumentException("Raster length differs from its descriptor.", nameof(pixels));
    }

    private static int Ten(uint word) => (int)(word & 1023);

    /// <summary>
    /// Rounds a 10-bit code to 8 bits: 1023 gives 255 and 512 gives (130560 + 511) / 1023 = 128.
    /// </summary>
    private static byte Scale10(uint code) => (byte)((code * 255 + 511) / 1023);

    private static void WriteV210(
        Span<byte> output,
        int width,
        int x,
        int y,
        int cb,
        int cr,
        int bCb,
        int gCb,
        int gCr,
        int rCr)
    {
        // Pixels past the frame width in the last V210 group are skipped.
        if (x >= width) return;
        WritePixel(output, x * 4, y, cb, cr, 10, 64, 512, bCb, gCb, gCr, rCr);
    }

    private static void WritePixel(Span<byte> output, int at, int y, int cb, int cr,
        int shift, int black, int center, int bCb, int gCb, int gCr, int rCr)
    {
        // The rounding term is half of the divisor 2^shift.
        var round = 1 << shift - 1;
        // Luma below black is clamped to zero before scaling. In 8-bit, luma 235 with neutral
        // chroma gives (219*298 + 128) >> 8 = 255.
        var yc = Math.Max(0, y - black) * 298;
        var u = cb - center;
        var v = cr - center;
        // The sums are clamped to 0-255, so out-of-range YUV values clip rather than wrap.
        output[at] = (byte)Math.Clamp(yc + bCb * u + round >> shift, 0, 255);
        output[at + 1] = (byte)Math.Clamp(yc + gCb * u + gCr * v + round >> shift, 0, 255);
        output[at + 2] = (byte)Math.Clamp(yc + rCr * v + round >> shift, 0, 255);
        output[at + 3] = 255;
    }
}
