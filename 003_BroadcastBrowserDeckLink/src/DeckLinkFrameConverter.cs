/*
 * Converts a BGRA raster into another DeckLink pixel format with the driver's video conversion
 * object, for outputs whose frames are not BGRA. The constructor creates a BGRA source frame and a
 * destination frame in the target format. Prepare copies bytes in and converts them, and CopyTo
 * copies the converted bytes out into a frame buffer. revision records which source content was
 * converted last, so repeated Prepare calls for the same revision do no work.
 */
using System.Runtime.InteropServices;
using DeckLinkAPI;

namespace BroadcastBrowser.DeckLink;

public sealed class DeckLinkFrameConverter : IDisposable
{
    IDeckLinkVideoConversion_v15_3_1? converter;
    IDeckLinkMutableVideoFrame? source, destination;
    readonly int sourceBytes, destinationBytes;
    /// <summary>
    /// -1 means nothing has been converted yet; CopyTo refuses to run until Prepare sets it.
    /// </summary>
    long revision = -1;

    public DeckLinkFrameConverter(IDeckLinkOutput_v15_3_1 output, int width, int height,
        int sourceStride, int destinationStride, _BMDPixelFormat format)
    {
        sourceBytes = checked(sourceStride*height); destinationBytes = checked(destinationStride*height);
        try
        {
            converter = DeckLinkCompatibility.Require<IDeckLinkVideoConversion_v15_3_1>(
                new CDeckLinkVideoConversion_v15_3_1Class(), "video conversion");
            DeckLinkInteropOutputParameters.CreateVideoFrame(output, width, height, sourceStride,
                _BMDPixelFormat.bmdFormat8BitBGRA, 0, out source);
            DeckLinkInteropOutputParameters.CreateVideoFrame(output, width, height, destinationStride,
                format, 0, out destination);
        }
        catch { Dispose(); throw; }
    }

    public void Prepare(byte[] bgra, long newRevision)
    {
        if (revision == newRevision) return;
        ArgumentNullException.ThrowIfNull(bgra);
        if (bgra.Length < sourceBytes)
            throw new ArgumentException("The source buffer is smaller than the conversion raster.", nameof(bgra));
        IDeckLinkVideoBuffer_v15_3_1 buffer = DeckLinkCompatibility.Require<IDeckLinkVideoBuffer_v15_3_1>(
            source, "video buffer");
        buffer.StartAccess(_BMDBufferAccessFlags.bmdBufferAccessWrite);
        // Only sourceBytes are copied, so the tail of a larger bgra array is ignored.
        try { DeckLinkInteropOutputParameters.GetBytes(buffer, out nint target); Marshal.Copy(bgra, 0, target, sourceBytes); }
        finally { buffer.EndAccess(_BMDBufferAccessFlags.bmdBufferAccessWrite); }
        converter!.ConvertFrame((IDeckLinkVideoFrame)source!, (IDeckLinkVideoFrame)destination!);
        revision = newRevision;
    }

    public void CopyTo(nint target, int targetBytes)
    {
        if (revision < 0) throw new InvalidOperationException("Prepare a converted frame before copying it.");
        IDeckLinkVideoBuffer_v15_3_1 buffer = DeckLinkCompatibility.Require<IDeckLinkVideoBuffer_v15_3_1>(
            destination, "video buffer");
        buffer.StartAccess(_BMDBufferAccessFlags.bmdBufferAccessRead);
        try { DeckLinkInteropOutputParameters.GetBytes(buffer, out nint source); NativeFrameCopy.Copy(source, destinationBytes, target, targetBytes); }
        finally { buffer.EndAccess(_BMDBufferAccessFlags.bmdBufferAccessRead); }
    }

    /// <summary>
    /// Releases destination, source and converter and clears the fields; revision is left
    /// unchanged.
    /// </summary>
    public void Dispose()
    {
        DeckLinkProvider.Release(destination); DeckLinkProvider.Release(source);
        DeckLinkProvider.Release(converter); destination = source = null; converter = null;
    }
}
