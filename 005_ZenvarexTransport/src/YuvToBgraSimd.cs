/*
 * Converts one row of packed 8-bit UYVY or 10-bit v210 Y'CbCr into 32-bit BGRA pixels using AVX2.
 * Each row method unpacks luma and chroma into eight int32 lanes and passes them to Kernel, which
 * applies the caller's fixed-point chroma coefficients, clamps the result and packs opaque pixels.
 * Only whole groups of pixels are converted, and the returned count tells the caller where its own
 * tail handling must start.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace Zenvarex.Transport;

internal static class YuvToBgraSimd
{
    /// <summary>
    /// Both row methods use AVX2 and SSSE3 intrinsics, so callers need this to be true before
    /// calling them.
    /// </summary>
    public static bool IsSupported => Avx2.IsSupported && Ssse3.IsSupported;

    /// <summary>
    /// Converts whole 8-pixel groups (16 input bytes to 32 output bytes) and returns the number of
    /// pixels written, a multiple of 8. For example, width 21 gives 16, leaving 5 pixels for the
    /// caller.
    /// </summary>
    public static int Uyvy(
        ReadOnlySpan<byte> input,
        Span<byte> output,
        int width,
        int bCb,
        int gCb,
        int gCr,
        int rCr)
    {
        // Each pair of pixels takes 4 bytes, and an odd final pixel needs 3 more. Long arithmetic
        // keeps the width products from overflowing.
        if (input.Length < (width / 2) * 4L + (width % 2 == 0 ? 0 : 3) ||
            output.Length < width * 4L)
        {
            throw new ArgumentException("The conversion row is too small.");
        }

        var convert = new Kernel(bCb, gCb, gCr, rCr);
        // Selects the odd bytes 1..15, which in UYVY order are the eight luma samples. The result
        // feeds y even though the mask is named lowU. The upper eight indices are ignored because
        // only the low 8 bytes are widened.
        var lowU = Vector128.Create(
            (byte)1,
            (byte)3,
            (byte)5,
            (byte)7,
            (byte)9,
            (byte)11,
            (byte)13,
            (byte)15,
            (byte)0,
            (byte)0,
            (byte)0,
            (byte)0,
            (byte)0,
            (byte)0,
            (byte)0,
            (byte)0);
        // Repeats byte 0, 4, 8 or 12, each a Cb sample, for both pixels of its pair, so chroma is
        // shared by two pixels.
        var lowY = Vector128.Create(
            (byte)0,
            (byte)0,
            (byte)4,
            (byte)4,
            (byte)8,
            (byte)8,
            (byte)12,
            (byte)12,
            (byte)0,
            (byte)0,
            (byte)0,
            (byte)0,
            (byte)0,
            (byte)0,
            (byte)0,
            (byte)0);
        // Repeats the Cr bytes 2, 6, 10 and 14, each for two adjacent pixels.
        var lowV = Vector128.Create(
            (byte)2,
            (byte)2,
            (byte)6,
            (byte)6,
            (byte)10,
            (byte)10,
            (byte)14,
            (byte)14,
            (byte)0,
            (byte)0,
            (byte)0,
            (byte)0,
            (byte)0,
            (byte)0,
            (byte)0,
            (byte)0);

        var x = 0;
        // The bound x <= width - 8 keeps the 16-byte load and the 32-byte store inside the row.
        for (; x <= width - 8; x += 8)
        {
            var packed = Vector128.LoadUnsafe(ref MemoryMarshal.GetReference(input), (nuint)(x * 2));
            // Zero-extends the low eight shuffled bytes into eight int32 lanes.
            var y = Avx2.ConvertToVector256Int32(Ssse3.Shuffle(packed, lowU));
            var u = Avx2.ConvertToVector256Int32(Ssse3.Shuffle(packed, lowY));
            var v = Avx2.ConvertToVector256Int32(Ssse3.Shuffle(packed, lowV));
            var rgba = convert.Convert(y, u, v);
            Vector256.StoreUnsafe(
                rgba.AsByte(),
                ref MemoryMarshal.GetReference(output),
                (nuint)(x * 4));
        }

        return x;
    }

    /// <summary>
    /// Converts whole 6-pixel v210 groups, each four little-endian 32-bit words holding twelve
    /// 10-bit samples, into 24 BGRA bytes. Returns the pixels written, a multiple of 6.
    /// </summary>
    public static int V210(
        ReadOnlySpan<byte> input,
        Span<byte> output,
        int width,
        int bCb,
        int gCb,
        int gCr,
        int rCr)
    {
        // The number of groups is rounded up, so width 7 needs two groups, 32 bytes.
        if (input.Length < ((width + 5L) / 6) * 16 ||
            output.Length < width * 4L)
        {
            throw new ArgumentException("The conversion row is too small.");
        }

        var convert = new Kernel(bCb, gCb, gCr, rCr, tenBit: true);
        // Each lane picks a source word and a shift for pixel 0..5. For example, Y2 is word 1
        // shifted right 20, and Cr1 is word 2 shifted right 0. Lanes 6 and 7 are computed but
        // never stored.
        var yLane = Vector256.Create(0, 1, 1, 2, 3, 3, 0, 0);
        var uLane = Vector256.Create(0, 0, 1, 1, 2, 2, 0, 0);
        var vLane = Vector256.Create(0, 0, 2, 2, 3, 3, 0, 0);
        var yShift = Vector256.Create(10u, 0u, 20u, 10u, 0u, 20u, 0u, 0u);
        var uShift = Vector256.Create(0u, 0u, 10u, 10u, 20u, 20u, 0u, 0u);
        var vShift = Vector256.Create(20u, 20u, 0u, 0u, 10u, 10u, 0u, 0u);
        var mask = Vector256.Create(1023u);

        var x = 0;
        for (; x <= width - 6; x += 6)
        {
            var source = (x / 6) * 16;
            var packed = Vector128.LoadUnsafe(
                ref MemoryMarshal.GetReference(input),
                (nuint)source).AsInt32();
            // The undefined upper half is harmless because the permute indices only reach words
            // 0..3.
            var packedWide = Vector128.ToVector256Unsafe(packed);
            var y = (Avx2.ShiftRightLogicalVariable(Avx2.PermuteVar8x32(packedWide, yLane).AsUInt32(), yShift) & mask).AsInt32();
            var u = (Avx2.ShiftRightLogicalVariable(Avx2.PermuteVar8x32(packedWide, uLane).AsUInt32(), uShift) & mask).AsInt32();
            var v = (Avx2.ShiftRightLogicalVariable(Avx2.PermuteVar8x32(packedWide, vLane).AsUInt32(), vShift) & mask).AsInt32();
            var rgba = convert.Convert(y, u, v);
            // Writes 16 bytes and then 8 bytes, 24 in total, so the store never touches the bytes
            // of pixel x + 6.
            Vector128.StoreUnsafe(
                rgba.GetLower().AsByte(),
                ref MemoryMarshal.GetReference(output),
                (nuint)(x * 4));
            Vector64.StoreUnsafe(
                rgba.GetUpper().GetLower().AsByte(),
                ref MemoryMarshal.GetReference(output),
                (nuint)(x * 4 + 16));
        }

        return x;
    }

    /// <summary>
    /// Shared fixed-point conversion. The same coefficients serve both depths because the 10-bit
    /// offsets are four times larger and the shift is two bits wider.
    /// </summary>
    private readonly struct Kernel
    {
        private readonly Vector256<int> blueCb;
        private readonly Vector256<int> greenCb;
        private readonly Vector256<int> greenCr;
        private readonly Vector256<int> redCr;
        private readonly Vector256<int> black;
        private readonly Vector256<int> center;
        private readonly Vector256<int> rounding;
        private readonly bool tenBit;

        public Kernel(
            int bCb,
            int gCb,
            int gCr,
            int rCr,
            bool tenBit = false)
        {
            blueCb = Vector256.Create(bCb);
            greenCb = Vector256.Create(gCb);
            greenCr = Vector256.Create(gCr);
            redCr = Vector256.Create(rCr);
            // Video black is 16 for 8-bit input and 64 for 10-bit, and the chroma zero point is
            // 128 for 8-bit and 512 for 10-bit.
            black = Vector256.Create(tenBit ? 64 : 16);
            center = Vector256.Create(tenBit ? 512 : 128);
            rounding = Vector256.Create(tenBit ? 512 : 128);
            this.tenBit = tenBit;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector256<int> Convert(
            Vector256<int> y,
            Vector256<int> u,
            Vector256<int> v)
        {
            // Luma below black is clamped to zero before scaling. For 8-bit y 235, (219 * 298 +
            // 128) >> 8 = 255, and y 16 gives 0.
            var scaledY = Avx2.MultiplyLow(
                Avx2.Max(y - black, Vector256<int>.Zero),
                Vector256.Create(298)) + rounding;
            var uo = u - center;
            var vo = v - center;
            var blue = scaledY + Avx2.MultiplyLow(blueCb, uo);
            var green = scaledY + Avx2.MultiplyLow(greenCb, uo) +
                Avx2.MultiplyLow(greenCr, vo);
            var red = scaledY + Avx2.MultiplyLow(redCr, vo);
            blue = tenBit
                ? Avx2.ShiftRightArithmetic(blue, 10)
                : Avx2.ShiftRightArithmetic(blue, 8);
            green = tenBit
                ? Avx2.ShiftRightArithmetic(green, 10)
                : Avx2.ShiftRightArithmetic(green, 8);
            red = tenBit
                ? Avx2.ShiftRightArithmetic(red, 10)
                : Avx2.ShiftRightArithmetic(red, 8);
            var maximum = Vector256.Create(255);
            // Clamping to 0..255 keeps each channel inside its own byte before the OR.
            blue = Avx2.Min(Avx2.Max(blue, Vector256<int>.Zero), maximum);
            green = Avx2.Min(Avx2.Max(green, Vector256<int>.Zero), maximum);
            red = Avx2.Min(Avx2.Max(red, Vector256<int>.Zero), maximum);
            // Packs blue into byte 0, green into byte 1, red into byte 2 and 0xFF alpha into byte
            // 3, which is BGRA order in little-endian memory.
            return blue | Avx2.ShiftLeftLogical(green, 8) |
                Avx2.ShiftLeftLogical(red, 16) |
                Vector256.Create(unchecked((int)0xff000000));
        }
    }
}
