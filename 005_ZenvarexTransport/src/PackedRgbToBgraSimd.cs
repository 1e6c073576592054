/*
 * Converts a row of big-endian 32-bit words holding three 10-bit fields into 4-byte pixels with
 * AVX2, eight pixels per pass.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace Zenvarex.Transport;

internal static class PackedRgbToBgraSimd
{
    public static int R210(ReadOnlySpan<byte> input, Span<byte> output, int width)
    {
        // Multiplying by 4L widens to long, so a large width cannot overflow int here.
        if (input.Length < width * 4L || output.Length < width * 4L)
        {
            throw new ArgumentException("The conversion row is too small.");
        }

        // This pattern reverses the bytes of each 32-bit word. It is repeated in both halves
        // because the AVX2 byte shuffle works within each 128-bit half.
        var shuffle = Vector256.Create(
            Vector128.Create((byte)3, 2, 1, 0, 7, 6, 5, 4, 11, 10, 9, 8, 15, 14, 13, 12));
        var mask = Vector256.Create(1023u);
        var i = 0;
        for (; i <= width - 8; i += 8)
        {
            var packed = Avx2.Shuffle(Vector256.LoadUnsafe(ref MemoryMarshal.GetReference(input), (nuint)(i * 4)), shuffle).AsUInt32();
            var red = Scale(packed & mask);
            var green = Scale((Avx2.ShiftRightLogical(packed, 10) & mask));
            var blue = Scale((Avx2.ShiftRightLogical(packed, 20) & mask));
            // Bits 0-9 land in byte 0, bits 10-19 in byte 1, bits 20-29 in byte 2, and byte 3 is
            // 0xFF.
            var bgra = red | Avx2.ShiftLeftLogical(green, 8) | Avx2.ShiftLeftLogical(blue, 16) | Vector256.Create(0xff000000u);
            bgra.AsByte().StoreUnsafe(ref MemoryMarshal.GetReference(output), (nuint)(i * 4));
        }

        // Returns the pixels done, a multiple of 8: width 21 returns 16, leaving five for the
        // caller.
        return i;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<uint> Scale(Vector256<uint> code)
    {
        // 255*x/1023 with rounding, avoiding a slow per-lane division.
        var numerator = Avx2.MultiplyLow(code, Vector256.Create(255u)) + Vector256.Create(511u);
        // This computes n/1023 as roughly (n + 1 + n/1024)/1024 with n = 255x + 511. For x = 1023,
        // n = 261376, and (261376 + 1 + 255) >> 10 gives 255.
        return Avx2.ShiftRightLogical(numerator + Vector256.Create(1u) + Avx2.ShiftRightLogical(numerator, 10), 10);
    }
}
