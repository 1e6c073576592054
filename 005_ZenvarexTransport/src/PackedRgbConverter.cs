/*
 * Converts a raster of packed RGB pixels from one video format to another, processing rows in
 * parallel. Repack is evaluated once per call. When it holds, each pixel's four equally sized
 * components are copied byte-wise in a reordered sequence. Otherwise each pixel is decoded to
 * doubles by RgbLayouts.Read and re-encoded, into one packed 32-bit word for pixel format 4 or as
 * four components through Write.
 */
using System;
using System.Buffers.Binary;
using System.Threading.Tasks;

namespace Zenvarex.Transport;

internal static class PackedRgbConverter
{
    internal static bool Repack(VideoFormat source, VideoFormat destination)
        => VideoFormats.Get(source).BitsPerComponent == VideoFormats.Get(destination).BitsPerComponent
            && VideoFormats.Get(source).SampleType == VideoFormats.Get(destination).SampleType
            && source.PixelFormat != 4u
            && destination.PixelFormat != 4u;

    internal static void Convert(ReadOnlyMemory<byte> pixels, VideoFormat source, VideoFormat destination, Memory<byte> output)
    {
        var input = VideoFormats.Get(source);
        var target = VideoFormats.Get(destination);
        var repack = Repack(source, destination);

        // Each iteration writes only its own destination row, so rows stay apart as long as Stride
        // is at least ActiveRowBytes. The spans are taken inside the lambda because a Span cannot
        // be captured by one.
        Parallel.For(0, source.Height, row =>
        {
            var sourceRow = pixels.Span.Slice(row * source.Stride, source.ActiveRowBytes);
            var destinationRow = output.Span.Slice(row * destination.Stride, destination.ActiveRowBytes);
            for (var x = 0; x < source.Width; x++)
            {
                if (repack)
                {
                    // A pixel holds four components of equal size, so group is the byte width of
                    // one component: 1 for 4-byte pixels, 2 for 8-byte pixels.
                    var group = input.BytesPerPixel / 4;
                    var offset = x * input.BytesPerPixel;
                    var reversed = source.PixelFormat is 6u
                        || source.PixelFormat is >= 9u and <= 10u;
                    var bigRed = source.PixelFormat == 7u;
                    // These are the source component indices feeding destination slots 0 to 3.
                    // Formats 6, 9 and 10 reverse all four (3,2,1,0), format 7 swaps the first and
                    // third (2,1,0,3), and any other format keeps the order. For a 4-byte pixel at
                    // x=2 in format 6, source bytes 11,10,9,8 go to destination bytes 8 to 11.
                    var redComponent = reversed ? 3 : bigRed ? 2 : 0;
                    var greenComponent = reversed ? 2 : 1;
                    var blueComponent = reversed ? 1 : bigRed ? 0 : 2;
                    var alphaComponent = reversed ? 0 : 3;
                    sourceRow.Slice(offset + redComponent * group, group).CopyTo(destinationRow.Slice(offset, group));
                    sourceRow.Slice(offset + greenComponent * group, group).CopyTo(destinationRow.Slice(offset + group, group));
                    sourceRow.Slice(offset + blueComponent * group, group).CopyTo(destinationRow.Slice(offset + group * 2, group));
                    sourceRow.Slice(offset + alphaComponent * group, group).CopyTo(destinationRow.Slice(offset + group * 3, group));
                    // With alpha ignored, the copied fourth component is overwritten by Write with
                    // value 1.
                    if (source.Alpha == AlphaMode.Ignore)
                    {
                        Write(destinationRow, offset + group * 3, target, 1);
                    }

                    continue;
                }

                RgbLayouts.Read(sourceRow, x, source, out var red, out var green, out var blue, out var alpha);
                var pixelOffset = x * target.BytesPerPixel;
                if (destination.PixelFormat == 4u)
                {
                    var r = RgbLayouts.Code(red, 1023);
                    var g = RgbLayouts.Code(green, 1023);
                    var b = RgbLayouts.Code(blue, 1023);
                    // Blue takes bits 0-9, green bits 10-19 and red bits 20-29, the top two bits
                    // stay zero, and the word is stored big-endian.
                    BinaryPrimitives.WriteUInt32BigEndian(destinationRow.Slice(pixelOffset, 4), (uint)(b | (g << 10) | (r << 20)));
                    continue;
                }

                var componentGroup = target.BytesPerPixel / 4;
                Write(destinationRow, pixelOffset, target, blue);
                Write(destinationRow, pixelOffset + componentGroup, target, green);
                Write(destinationRow, pixelOffset + componentGroup * 2, target, red);
                Write(destinationRow, pixelOffset + componentGroup * 3, target, alpha);
            }
        });
    }

    /// <summary>
    /// A floating-point layout gets a little-endian float, a 16-bit layout gets a little-endian
    /// code scaled to NominalWhite, and any other layout gets one byte scaled to 255.
    /// </summary>
    private static void Write(Span<byte> output, int offset, VideoPixelLayout layout, double value)
    {
        if (layout.FloatingPoint)
        {
            BinaryPrimitives.WriteSingleLittleEndian(output.Slice(offset, 4), (float)value);
        }
        else if (layout.BitsPerComponent == 16)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(output.Slice(offset, 2), (ushort)RgbLayouts.Code(value, layout.NominalWhite));
        }
        else
        {
            output[offset] = (byte)RgbLayouts.Code(value, 255);
        }
    }
}
