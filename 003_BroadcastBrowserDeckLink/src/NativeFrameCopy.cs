/*
 * Copies a native frame raster into another native buffer after checking that both addresses are
 * nonzero and that the destination holds at least sourceBytes. Destination bytes past sourceBytes
 * are left as they were.
 */
namespace BroadcastBrowser.DeckLink;

internal static class NativeFrameCopy
{
    public static unsafe void Copy(nint source, int sourceBytes, nint destination, int destinationBytes)
    {
        if (source==0 || destination==0) throw new ArgumentException("Frame buffer addresses must not be null.");
        if (sourceBytes<0 || destinationBytes<sourceBytes)
            throw new ArgumentOutOfRangeException(nameof(destinationBytes),
                "The output buffer must hold the complete converted raster.");
        new ReadOnlySpan<byte>((void*)source, sourceBytes).CopyTo(new Span<byte>((void*)destination, destinationBytes));
    }
}
