/*
 * Tests of NativeFrameCopy and DeckLinkFrameConverter. NativeFrameCopy copies a source block into
 * a destination at least as large. The converter creates two frames from the output: a BGRA source
 * and a destination in the requested format. A caller must Prepare a BGRA raster with a revision
 * before CopyTo can copy the destination raster out.
 */
using System.Runtime.InteropServices;
using BroadcastBrowser.DeckLink;
using DeckLinkAPI;

namespace BroadcastBrowser.Tests.DeckLink;

public class DeckLinkFrameTests
{
    static unsafe void Copy(byte[] source, byte[] destination, int destinationBytes)
    {
        // fixed pins both arrays for the native copy, and the source length is the number of bytes
        // copied.
        fixed (byte* from = source, to = destination)
            NativeFrameCopy.Copy((nint)from, source.Length, (nint)to, destinationBytes);
    }

    [Fact]
    public void CopyFillsAPaddedTargetAndLeavesThePadding()
    {
        byte[] target = Enumerable.Repeat((byte)9, 6).ToArray();
        // Copying 4 bytes into 6 writes the first 4 and leaves the trailing 9s untouched.
        Copy(new byte[] { 1, 2, 3, 4 }, target, target.Length);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 9, 9 }, target);
    }

    [Fact]
    public void CopyRejectsAShortTargetOrNullAddress()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => Copy(new byte[4], new byte[4], 3));
        Assert.Throws<ArgumentException>(() => NativeFrameCopy.Copy(0, 4, 0, 4));
    }

    [Fact]
    public void ConverterPreparesOncePerRevisionAndCopiesTheWholeRaster()
    {
        var output = new FakeOutput();
        // The frame is 2×2 pixels, with 8 source row bytes (2 pixels × 4 BGRA bytes) and 12
        // destination row bytes. The output's first created frame is the source and its second is
        // the destination.
        using var converter = new DeckLinkFrameConverter(output, 2, 2, 8, 12, _BMDPixelFormat.bmdFormat8BitYUV);
        var (source, sourceRowBytes, sourceFormat) = output.Frames[0];
        var destination = output.Frames[1].Frame;
        Assert.Equal((8, _BMDPixelFormat.bmdFormat8BitBGRA), (sourceRowBytes, sourceFormat));
        Assert.Equal((12, _BMDPixelFormat.bmdFormat8BitYUV), (output.Frames[1].RowBytes, output.Frames[1].Format));

        byte[] bgra = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        converter.Prepare(bgra, 1);
        // Preparing revision 1 again skips the write, and the bytes from the first raster stay.
        converter.Prepare(new byte[16], 1);
        Assert.Equal(1, source.Writes);
        Assert.Equal(bgra, source.Bytes);
        converter.Prepare(new byte[16], 2);
        Assert.Equal(2, source.Writes);

        destination.Bytes.AsSpan().Fill(5);
        byte[] target = GC.AllocateArray<byte>(30, pinned: true);
        // 12 row bytes × 2 rows = 24 bytes are copied into the 30-byte target, and the last 6 stay
        // zero.
        converter.CopyTo(Marshal.UnsafeAddrOfPinnedArrayElement(target, 0), target.Length);
        Assert.Equal(24, target.Count(b => b == 5));
    }

    [Fact]
    public void ConverterRejectsCopyBeforePrepareAndAShortSource()
    {
        using var converter = new DeckLinkFrameConverter(new FakeOutput(), 2, 2, 8, 12, _BMDPixelFormat.bmdFormat8BitYUV);
        // Address 1 is never reached, because the missing Prepare is checked first.
        Assert.Throws<InvalidOperationException>(() => converter.CopyTo(1, 24));
        // 15 bytes is one short of 8 row bytes × 2 rows.
        Assert.Throws<ArgumentException>(() => converter.Prepare(new byte[15], 1));
    }
}
