namespace BroadcastBrowser.Core;

/// <summary>Constant-time output-geometry decisions for frames.</summary>
public static class FrameScaling
{
    // Exact equality avoids an unnecessary resample.
    public static bool RequiresResampling(VideoFrame? source, int width, int height, ScaleMode scale) =>
        source is not null && scale != ScaleMode.Native &&
        (source.Width != width || source.Height != height) &&
        scale switch
        {
            ScaleMode.Fit => (source.Width != width || source.Height > height) &&
                             (source.Height != height || source.Width > width),
            ScaleMode.Fill => (source.Width != width || source.Height < height) &&
                              (source.Height != height || source.Width < width),
            _ => true,
        };
}
