/*
 * Chooses the pixel format for fill or keyed output and asks the driver whether a display mode
 * supports it.
 */
using System.Runtime.InteropServices;
using DeckLinkAPI;

namespace BroadcastBrowser.DeckLink;

internal static class DeckLinkPixelFormats
{
    /// <summary>
    /// Asks the driver whether the mode supports the format with no output conversion, adding the
    /// keying flag when keying is requested. Returns the format, or null when the mode is
    /// unsupported or the call throws ArgumentException.
    /// </summary>
    public static _BMDPixelFormat? Select(IDeckLinkOutput_v15_3_1 output, _BMDDisplayMode mode, bool keying)
    {
        _BMDSupportedVideoModeFlags flags = keying ? _BMDSupportedVideoModeFlags.bmdSupportedVideoModeKeying : 0;
        _BMDPixelFormat format = ForKeying(keying);
        try
        {
            DeckLinkInteropOutputParameters.DoesSupportVideoMode(output,
                _BMDVideoConnection.bmdVideoConnectionUnspecified, mode, format,
                _BMDVideoOutputConversionMode.bmdNoVideoOutputConversion, flags,
                out _, out int supported);
            return supported != 0 ? format : null;
        }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Keyed output uses 8-bit BGRA, which carries alpha; fill-only output uses 8-bit YUV.
    /// </summary>
    internal static _BMDPixelFormat ForKeying(bool keying) => keying
        ? _BMDPixelFormat.bmdFormat8BitBGRA : _BMDPixelFormat.bmdFormat8BitYUV;
}
