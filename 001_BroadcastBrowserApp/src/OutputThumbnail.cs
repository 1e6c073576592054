/*
 * Draws a small preview of what one output would show. Update either shows a status message or
 * takes a frame and places it into the output mode's geometry using the route's scale mode. It
 * then samples that result down to a thumbnail of at most 290×150, taking the nearest pixel. The
 * last frame sequence, scale and mode are kept so that unchanged input skips the redraw. Any
 * status message resets the sequence to -1, which forces a full redraw once frames return.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BroadcastBrowser.Core;

namespace BroadcastBrowser.App;

/// <summary>A live thumbnail of one output's sized and cropped frame.</summary>
internal sealed class OutputThumbnail
{
    private WriteableBitmap? bitmap;
    private byte[]? pixels;
    /// <summary>
    /// -1 means no frame has been drawn, so it never matches a real sequence and the next frame
    /// always redraws.
    /// </summary>
    private long sequence = -1;
    private ScaleMode lastScale;
    private VideoMode? lastMode;

    public Border View { get; }
    /// <summary>Thumbnail presentations.</summary>
    internal long Updates { get; private set; }
    private readonly Image image = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock placeholder = new()
    {
        Foreground = Brushes.Gray,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public OutputThumbnail()
    {
        // The image and the placeholder share one Grid cell, so the status text sits over the
        // picture area.
        var stack = new Grid();
        stack.Children.Add(image);
        stack.Children.Add(placeholder);
        View = new Border
        {
            Height = 150,
            Background = Brushes.Black,
            Margin = new Thickness(0, 2, 0, 10),
            Child = stack,
            ToolTip = "Routed picture over black · 2 fps · previews output sizing/cropping, not resampling quality · not a physical signal return",
        };
    }

    /// <summary>
    /// The status checks run in a fixed order. For example, an unavailable device reports
    /// Unavailable even if it is also stopped. Only when every check passes does drawing continue,
    /// with source and mode known to be non-null.
    /// </summary>
    public void Update(Destination destination, VideoFrame? source)
    {
        var mode = destination.Device?.Modes
            .FirstOrDefault(m => m.Id == destination.Configuration.ModeId);
        var message = !destination.Available ? "Unavailable"
            : destination.Output is null ? "Stopped"
            : destination.Output.Statistics.Error is not null ? "Fault"
            : source is null ? "Clear"
            : mode is null ? "Unavailable format" : null;
        placeholder.Text = message ?? "";
        if (message is not null) { image.Source = null; sequence = -1; return; }
        var scale = destination.Route.Scale;
        // The same frame, scale and mode as the last draw means the bitmap already matches, so the
        // pixel work is skipped.
        if (sequence == source!.Sequence && lastScale == scale && lastMode == mode) return;
        // Fits the output mode into 290×150. For 1920×1080 the factor is min(0.151, 0.139) =
        // 0.139, which gives a 267×150 thumbnail.
        var factor = Math.Min(290d / mode!.Width, 150d / mode.Height);
        var width = Math.Max(1, (int)Math.Round(mode.Width * factor));
        var height = Math.Max(1, (int)Math.Round(mode.Height * factor));
        // The bitmap and buffer are reallocated only when the thumbnail size changes, which
        // happens only with the mode.
        if (bitmap is null || bitmap.PixelWidth != width || bitmap.PixelHeight != height)
        {
            bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
            pixels = new byte[width * height * 4];
        }
        // These ratios map source pixels to output pixels. For example, a 1280×720 source in a
        // 1920×1080 mode gives 1.5 on both axes.
        var horizontal = (double)mode.Width / source!.Width;
        var vertical = (double)mode.Height / source.Height;
        // Fit uses the smaller ratio so the whole frame shows, Fill the larger so it covers and
        // crops, Native draws pixels unscaled.
        if (scale == ScaleMode.Fit) horizontal = vertical = Math.Min(horizontal, vertical);
        else if (scale == ScaleMode.Fill) horizontal = vertical = Math.Max(horizontal, vertical);
        else if (scale == ScaleMode.Native) horizontal = vertical = 1;
        // The offsets centre the scaled source and go negative when Fill crops. A 1000×1000 source
        // under Fill in 1920×1080 scales by 1.92, so top = (1080 − 1920) / 2 = −420.
        var left = (mode.Width - source.Width * horizontal) / 2;
        var top = (mode.Height - source.Height * vertical) / 2;
        // Zeroed Bgr32 bytes are black, so any area outside the source stays black.
        Array.Clear(pixels!);
        for (var y = 0; y < height; y++)
        {
            // Each thumbnail row maps to the centre of an output row, and then back through the
            // offset and scale to a source row. Rows that fall outside the source are skipped and
            // stay black.
            var outputY = Math.Min(mode.Height - 1, (int)((y + 0.5) * mode.Height / height));
            var sourceY = (int)Math.Floor((outputY + 0.5 - top) / vertical);
            if (sourceY < 0 || sourceY >= source.Height) continue;
            for (var x = 0; x < width; x++)
            {
                var outputX = Math.Min(mode.Width - 1, (int)((x + 0.5) * mode.Width / width));
                var sourceX = (int)Math.Floor((outputX + 0.5 - left) / horizontal);
                if (sourceX < 0 || sourceX >= source.Width) continue;
                // Source rows are addressed with the frame's stride. Only blue, green and red are
                // copied, and the fourth byte stays zero.
                var from = sourceY * source.Stride + sourceX * 4;
                var to = (y * width + x) * 4;
                pixels![to] = source.Pixels[from];
                pixels[to + 1] = source.Pixels[from + 1];
                pixels[to + 2] = source.Pixels[from + 2];
            }
        }
        bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels!, width * 4, 0);
        image.Source = bitmap;
        sequence = source.Sequence;
        lastScale = scale;
        lastMode = mode;
        // Counts only the frames actually drawn, not the calls that returned early.
        Updates++;
    }
}
