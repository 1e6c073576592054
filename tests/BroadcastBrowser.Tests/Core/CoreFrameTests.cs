/*
 * Checks the video path from a tab's published frames through OutputRoute into OutputFrameCache
 * and CpuFrameProcessor. A route can take only a tab that has a frame, and a frame still held
 * keeps its pixel buffer out of the pool that new VideoFrames draw from. The cache scales each
 * frame into a fixed output raster and reapplies alpha processing when settings change. AlphaLuma
 * and FrameScaling.RequiresResampling are checked pixel by pixel and case by case.
 */
using BroadcastBrowser.Core;

namespace BroadcastBrowser.Tests;

public class CoreFrameTests
{
    [Fact]
    public void TakenTabFramesReachTheOutput()
    {
        using var tab = new CoreTab();
        var route = new OutputRoute("Program");
        // A tab that has published no frame cannot be taken.
        Assert.Throws<InvalidOperationException>(() => route.Take(tab));
        tab.Frames.Publish(CoreFrames.Make(1, 1, 1));
        route.Take(tab);
        Assert.Equal(tab.Id, route.ProgramTabId);
        using var held = route.AcquireFrame()!;
        var next = CoreFrames.Make(1, 1, 2);
        tab.Frames.Publish(next);
        // The route hands out the very object most recently published.
        using (var latest = route.AcquireFrame()) Assert.Same(next, latest);
        // The store let go of the first frame, but the held reference keeps its buffer out of the pool.
        using (var fresh = new VideoFrame(1, 1)) Assert.NotSame(held.Pixels, fresh.Pixels);
        route.Clear();
        Assert.Null(route.AcquireFrame());
        Assert.Null(route.ProgramTabId);
        // RestoreSource reattaches the tab after Clear.
        route.RestoreSource(tab);
        Assert.Equal(tab.Id, route.ProgramTabId);
    }

    [Fact]
    public void DisposedTabReleasesFramesAndCannotBeTaken()
    {
        var tab = new CoreTab();
        tab.Frames.Publish(CoreFrames.Make(1, 1, 1));
        tab.Dispose();
        var late = CoreFrames.Make(1, 1, 2);
        tab.Frames.Publish(late);
        // After Dispose, a late publish is not kept: its buffer goes straight back to the pool,
        // and the next 1×1 frame reuses it.
        using (var fresh = new VideoFrame(1, 1)) Assert.Same(late.Pixels, fresh.Pixels);
        Assert.Throws<InvalidOperationException>(() => new OutputRoute("Program").Take(tab));
    }

    [Fact]
    public void OutputFrameIsKeyedWithSettingsChangedWhileRunning()
    {
        int? threshold = null;
        // The cache is a 2×1 raster with an 8-byte stride. RefreshProcessing reads the captured
        // threshold during Prepare, so changing that variable takes effect at the next call.
        using var cache = new OutputFrameCache(2, 1, 8, AlphaMode.Premultiplied)
        {
            RefreshProcessing = c => c.UpdateProcessing(AlphaMode.Premultiplied, threshold)
        };
        // In little-endian order the first pixel is B 64, G 0, R 0, A 128; the second is fully
        // transparent.
        using var frame = CoreFrames.Make(2, 1, 0x80000040, 0);
        // With no threshold, premultiplied bytes pass through unchanged.
        Assert.Equal(new byte[] { 64, 0, 0, 128, 0, 0, 0, 0 }, cache.Prepare(frame, ScaleMode.Fit));
        cache.Prepare(frame, ScaleMode.Fill);
        // Fill of a frame already the raster's size yields the same raster, so Revision is still
        // 1.
        Assert.Equal(1, cache.Revision);
        threshold = 255;
        // Threshold 255 replaces each colour with its alpha, giving 128 for the first pixel and 0
        // for the transparent one, and makes every alpha 255.
        Assert.Equal(new byte[] { 128, 128, 128, 255, 0, 0, 0, 255 }, cache.Prepare(frame, ScaleMode.Fit));
        Assert.Equal(2, cache.Revision);
    }

    [Theory]
    [InlineData(2, 2, ScaleMode.Fit, "1122/1122/3344/3344")]
    [InlineData(4, 2, ScaleMode.Fit, "0000/1234/5678/0000")]
    [InlineData(2, 4, ScaleMode.Fill, "3344/3344/5566/5566")]
    [InlineData(2, 4, ScaleMode.Stretch, "1122/3344/5566/7788")]
    [InlineData(2, 2, ScaleMode.Native, "0000/0120/0340/0000")]
    public void FrameIsScaledIntoTheOutputRaster(int width, int height, ScaleMode scale, string expected)
    {
        using var cache = new OutputFrameCache(4, 4, 16, AlphaMode.Premultiplied);
        using var frame = CoreFrames.Numbered(width, height);
        Assert.Equal(expected, CoreFrames.Rows(cache.Prepare(frame, scale), 4, 4, 16));
    }

    [Fact]
    public void CacheRendersAgainOnlyWhenTheRasterChanges()
    {
        using var cache = new OutputFrameCache(4, 4, 16, AlphaMode.Opaque);
        using var full = new VideoFrame(4, 4, isOpaque: true);
        // A full-size opaque frame in Fit is returned as its own pixel array, with no copy.
        Assert.Same(full.Pixels, cache.Prepare(full, ScaleMode.Fit));
        using var wide = CoreFrames.Numbered(4, 2);
        Assert.Equal("0000/1234/5678/0000", CoreFrames.Rows(cache.Prepare(wide, ScaleMode.Fit), 4, 4, 16));
        Assert.Equal("1234/1234/5678/5678", CoreFrames.Rows(cache.Prepare(wide, ScaleMode.Stretch), 4, 4, 16));
        // A missing frame renders black, and Opaque mode sets alpha to 255.
        var blank = cache.Prepare(null, ScaleMode.Fit);
        Assert.Equal("0000/0000/0000/0000", CoreFrames.Rows(blank, 4, 4, 16));
        Assert.Equal(255, blank[3]);
        Assert.Throws<ArgumentOutOfRangeException>(() => cache.UpdateProcessing(AlphaMode.Opaque, 256));
        cache.Dispose();
        // Prepare after Dispose throws.
        Assert.Throws<ObjectDisposedException>(() => cache.Prepare(full, ScaleMode.Fit));
    }

    [Theory]
    [InlineData(1, ScaleMode.Fit, AlphaMode.Straight, new byte[] { 128, 0, 0, 128 })]
    [InlineData(1, ScaleMode.Fit, AlphaMode.Opaque, new byte[] { 64, 0, 0, 255 })]
    [InlineData(2, ScaleMode.Stretch, AlphaMode.Straight, new byte[] { 128, 0, 0, 128, 128, 0, 0, 128 })]
    [InlineData(2, ScaleMode.Fit, AlphaMode.Opaque, new byte[] { 64, 0, 0, 255, 0, 0, 0, 255 })]
    [InlineData(2, ScaleMode.Fit, AlphaMode.Premultiplied, new byte[] { 64, 0, 0, 128, 0, 0, 0, 0 })]
    public void ProcessorAppliesTheAlphaMode(int width, ScaleMode scale, AlphaMode alpha, byte[] expected)
    {
        // The source is B 64, A 128. Straight unpremultiplies 64 × 255/128 to 128, and Opaque
        // keeps 64 with alpha 255. In a 2-wide Fit the spare pixel is zero, or opaque black in
        // Opaque mode.
        using var frame = CoreFrames.Make(1, 1, 0x80000040);
        var destination = new byte[width * 4];
        new CpuFrameProcessor().Render(frame, destination, width, 1, width * 4, scale, alpha);
        Assert.Equal(expected, destination);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(16)]
    [InlineData(255)]
    public void AlphaLumaBlendsEveryPixelOfARow(int threshold)
    {
        // Long enough for the vector loop and its scalar tail; colours premultiplied, one pixel fully transparent.
        var row = new byte[37 * 4];
        // Seeding with the threshold keeps each case repeatable.
        new Random(threshold).NextBytes(row);
        row[3] = 0;
        // i | 3 is the alpha byte of a pixel; clamping colour to alpha keeps the data valid
        // premultiplied.
        for (var i = 0; i < row.Length; i++) if (i % 4 != 3) row[i] = Math.Min(row[i], row[i | 3]);
        // Every alpha becomes 255 and transparent pixels become black. Otherwise each colour moves
        // toward its alpha by threshold/255, rounded with +127: threshold 0 leaves colours alone.
        var expected = row.Select((value, i) => i % 4 == 3 ? (byte)255 : row[i | 3] == 0 ? (byte)0 :
            (byte)((value * (255 - threshold) + row[i | 3] * threshold + 127) / 255)).ToArray();
        PixelOperations.AlphaLuma(row, threshold);
        Assert.Equal(expected, row);
    }

    [Theory]
    [InlineData(1920, 800, ScaleMode.Fit, false)]
    [InlineData(1920, 1200, ScaleMode.Fit, true)]
    [InlineData(1280, 1080, ScaleMode.Fit, false)]
    [InlineData(1920, 1200, ScaleMode.Fill, false)]
    [InlineData(1920, 800, ScaleMode.Fill, true)]
    [InlineData(1280, 720, ScaleMode.Native, false)]
    [InlineData(1920, 800, ScaleMode.Stretch, true)]
    [InlineData(1920, 1080, ScaleMode.Stretch, false)]
    public void ResamplingOnlyWhenTheScaleFactorIsNotOne(int width, int height, ScaleMode scale, bool expected)
    {
        using var frame = new VideoFrame(width, height);
        Assert.Equal(expected, FrameScaling.RequiresResampling(frame, 1920, 1080, scale));
    }
}
