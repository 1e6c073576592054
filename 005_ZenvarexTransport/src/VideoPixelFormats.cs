/*
 * Assigns each named pixel layout a distinct unsigned 32-bit code, numbered 1 to 10, so that
 * formats can be stored or exchanged as plain numbers.
 */
namespace Zenvarex.Transport;

/// <summary>
/// Stable 32-bit pixel format codes.
/// </summary>
public static class VideoPixelFormats
{
    public const uint Bgra8 = 1;
    public const uint Uyvy8 = 2;
    public const uint V210 = 3;
    public const uint R210 = 4;
    public const uint Bgra32Float = 5;
    public const uint Argb8 = 6;
    public const uint Rgba8 = 7;
    public const uint Bgra16 = 8;
    public const uint Argb16 = 9;
    public const uint Argb32Float = 10;
}
