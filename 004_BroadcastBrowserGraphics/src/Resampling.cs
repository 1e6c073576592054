using System.Linq;
using BroadcastBrowser.Core;

namespace BroadcastBrowser.Graphics;

public sealed record ResamplingCapabilities(int MaximumBitmapSize, IReadOnlyDictionary<ResampleFilter, string> Failures, string? AdapterName = null)
{
    public string? UnavailableReason(ResampleFilter filter, int width = 0, int height = 0)
    {
        if (!Enum.IsDefined(filter)) return "Unknown resampling filter.";
        // The CPU filter does not depend on the GPU, so it is always reported as available.
        if (filter == ResampleFilter.CpuNearestNeighbor) return null;
        if (Failures.TryGetValue(filter, out string? reason)) return reason;
        // A width and height of zero, the default, skip the size check unless MaximumBitmapSize is
        // negative.
        return Math.Max(width, height) > MaximumBitmapSize
            ? $"This GPU supports images up to {MaximumBitmapSize} pixels per dimension."
            : null;
    }
}

/// <summary>Construction and user-visible metadata for resampling filters.</summary>
public static class Resampling
{
    internal static int? ThresholdFor(OutputSettings value) =>
        value.EffectiveKeying == KeyingMode.AlphaLuma ? value.AlphaLumaThreshold : null;

    public static OutputFrameCache CreateCache(OutputSettings settings, int width, int height,
        int stride, AlphaMode unkeyedAlpha = AlphaMode.Opaque)
    {
        ResampleFilter filter = settings.Filter;
        // Alpha from the settings is used only when hardware keying is active. Otherwise the
        // caller's unkeyed alpha mode applies.
        return new(width, height, stride,
            settings.UsesHardwareKeying ? settings.Alpha : unkeyedAlpha, ThresholdFor(settings),
            Create(filter)) {
            RefreshProcessing = cache => {
                if (settings.CurrentProcessingSettings == null) return;
                OutputSettings value = settings.CurrentProcessingSettings();
                // A new processor is created only when the filter has changed. Passing null keeps
                // the current processor in the cache.
                IFrameProcessor? processor = value.Filter == filter ? null : Create(value.Filter);
                cache.UpdateProcessing(value.UsesHardwareKeying ? value.Alpha : unkeyedAlpha,
                    ThresholdFor(value), processor);
                // The captured filter is updated after the cache accepts the change, so the next
                // refresh compares against the processor that is now in use.
                filter = value.Filter;
            }
        };
    }

    public static string Description(ResampleFilter filter) => filter switch {
        ResampleFilter.CpuNearestNeighbor => "Preserves hard pixel edges using the CPU. Useful for pixel art or when GPU filtering is unavailable.",
        ResampleFilter.NearestNeighbor => "Preserves hard pixel edges using the GPU. Useful for pixel art.",
        ResampleFilter.Linear => "Smooth interpolation for general browser content; fine text can appear softer.",
        ResampleFilter.Cubic => "Sharper interpolation for text and graphics.",
        ResampleFilter.MultiSampleLinear => "Additional samples smooth edges when reducing an image by a small amount.",
        ResampleFilter.HighQualityCubic => "High-quality text and graphics scaling, with prefiltering when reducing large viewports.",
        _ => "Unknown filter.",
    };

    public static string Label(ResampleFilter filter) => filter switch {
        ResampleFilter.CpuNearestNeighbor => "Nearest neighbor (CPU)",
        ResampleFilter.NearestNeighbor => "Nearest neighbor (GPU)",
        ResampleFilter.Linear => "Bilinear (GPU)",
        ResampleFilter.Cubic => "Bicubic (GPU)",
        ResampleFilter.MultiSampleLinear => "Multisample linear (GPU)",
        ResampleFilter.HighQualityCubic => "High-quality bicubic (GPU)",
        _ => "Unknown filter",
    };

    /// <summary>Creates one processor instance.</summary>
    public static IFrameProcessor Create(ResampleFilter filter) => filter == ResampleFilter.CpuNearestNeighbor
        ? new CpuFrameProcessor()
        : new Direct2DFrameProcessor(filter);

    /// <summary>Attempts small GPU conversions and reports the reason for every failing filter.</summary>
    public static ResamplingCapabilities Probe()
    {
        Dictionary<ResampleFilter, string> failures = new();
        int maximumSize = 0;
        string? adapterName = null;
        // Only GPU filters are probed, since the CPU filter needs no adapter.
        ResampleFilter[] filters = Enum.GetValues<ResampleFilter>().Where(f => f != ResampleFilter.CpuNearestNeighbor).ToArray();
        try {
            using Direct2DFrameProcessor probe = new(ResampleFilter.NearestNeighbor);
            maximumSize = probe.MaximumBitmapSize;
            adapterName = probe.AdapterName;
            using VideoFrame source = new(8, 8, false);
            // An opaque white source means every filter yields the same valid pixels, so only an
            // exception counts as a failure.
            source.Pixels.AsSpan(0, source.Stride * source.Height).Fill(255);
            byte[] destination = new byte[16 * 16 * 4];
            foreach (ResampleFilter filter in filters) {
                try {
                    probe.SetFilter(filter);
                    // The probe renders at 4x4 and then 16x16, so each filter is tried for both
                    // downscaling and upscaling from 8x8. The second size also exercises
                    // reallocation of the target bitmaps.
                    probe.Render(source, destination, 4, 4, 16, ScaleMode.Stretch, AlphaMode.Premultiplied);
                    probe.Render(source, destination, 16, 16, 64, ScaleMode.Stretch, AlphaMode.Premultiplied);
                } catch (Exception e) {
                    failures[filter] = $"Unavailable on this GPU: {e.Message}";
                }
            }
        } catch (Exception e) {
            // If device creation or the size query fails, every GPU filter is marked unavailable
            // with the same reason, and the maximum size stays 0.
            foreach (ResampleFilter filter in filters)
                failures[filter] = $"Direct3D/Direct2D hardware scaling is unavailable: {e.Message}";
        }
        return new(maximumSize, failures, adapterName);
    }
}
