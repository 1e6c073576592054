/*
 * Lists the conversions a raw video format can take, with a deterministic work estimate and loss
 * flags for each, and can time one conversion on this machine. Describe calls GetOptions once per
 * distinct candidate and flattens the lists into a catalog. GetOptions uses the same
 * format-resolution helpers as VideoFormatConverter, so each listed destination is one that
 * Convert accepts. Calibrate rebuilds the option through GetOptions, so only the caller's Source
 * and Destination matter. It then runs the real conversion and replaces the estimate basis with a
 * measured median.
 */
using System.Diagnostics;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Numerics;

namespace Zenvarex.Transport;

/// <summary>Deterministic conversion-work estimates and exact single-thread calibration.</summary>
public static class VideoConversionCosts
{
    /// <summary>Frozen-v1 capability token.</summary>
    public const string Feature = "video.conversionCosts.v1";

    /// <summary>Estimates all ordered pairs among distinct, validated source formats.</summary>
    /// <param name="candidates">One to eight registered raw formats.</param>
    /// <exception cref="ArgumentException">Candidates are absent, invalid, or not all registered.</exception>
    public static VideoConversionCostCatalog Describe(IEnumerable<VideoFormat> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // Taking at most nine items is enough to detect "more than eight" without enumerating an
        // arbitrarily long sequence.
        var values = candidates.Take(9).ToArray();
        if (values.Length is < 1 or > 8 || values.Any(static format => format is null))
            throw new ArgumentException("Supply one to eight complete candidate formats.", nameof(candidates));
        // Validate throws for a malformed format before any estimate is built; GetOptions
        // validates again for its direct callers.
        foreach (var format in values) format.Validate();

        // Distinct relies on record equality, so duplicate formats collapse to one source. Each
        // source's options stay grouped in candidate order, with its native entry first.
        return new()
        {
            Costs = values.Distinct().SelectMany(GetOptions).ToArray()
        };
    }

    /// <summary>Returns native aliasing plus every registered destination.</summary>
    public static IReadOnlyList<VideoConversionCost> GetOptions(VideoFormat source)
    {
        ArgumentNullException.ThrowIfNull(source);
        source.Validate();

        // Every source gets a zero-cost native entry whose destination is the source itself;
        // Calibrate returns it unchanged.
        var options = new List<VideoConversionCost>
        {
            new()
            {
                Source = source,
                Destination = source,
                Operation = VideoConversionOperation.Native,
                Implementation = "native",
                MillisecondsPerFrame = 0
            }
        };
        // Sources with an RGB layout try the four target ids in this fixed order. Other sources
        // can reach only the BGRA8 destination below.
        if (RgbLayouts.Supports(source))
        {
            var sourceLayout = VideoFormats.Get(source);
            foreach (var id in new uint[] { 5, 8, 4, 1 })
            {
                // Targets that cannot be resolved, or that resolve to a record equal to the
                // source, are skipped, so the native entry is never duplicated.
                if (!VideoFormatConverter.TryGetFormat(
                    source,
                    id,
                    out var destination) ||
                    source == destination) continue;
                var layout = VideoFormats.Get(destination);
                var repack = PackedRgbConverter.Repack(source, destination);
                // Source format 5 with opaque alpha going to id 1 or 4 is the pair that
                // ConvertToBgra and Convert route through FloatRgbConverter.ConvertRow. A row of
                // Width*4 floats must hold at least one full Vector<float> for the vector path to
                // be counted.
                var vectorFloat = source.PixelFormat == 5 &&
                    source.Alpha == AlphaMode.Opaque &&
                    (id == 1 || id == 4) &&
                    Vector.IsHardwareAccelerated &&
                    source.Width * 4 >= Vector<float>.Count;
                // Only active row bytes count as read, so stride padding adds no work.
                var row = (long)source.ActiveRowBytes * source.Height;
                // EstimatedWorkUnits is bytes read plus bytes written plus pixels times 0
                // (repack), 12 (vector float) or 48 (other conversions). Repacks set neither loss
                // flag.
                options.Add(new()
                {
                    Source = source,
                    Destination = destination,
                    Operation = repack
                        ? VideoConversionOperation.Repack
                        : VideoConversionOperation.Convert,
                    Implementation = repack ? "parallel-channel-repack" :
                        vectorFloat ? "vector-float-with-scalar-tail" : "parallel-packed-rgb",
                    EstimatedWorkUnits = checked((long)row +
                        destination.PayloadBytes +
                        (long)source.Width * source.Height * (repack ? 0 :
                            vectorFloat ? 12L : 48)),
                    BytesReadPerFrame = row,
                    BytesWrittenPerFrame = destination.PayloadBytes,
                    MayLosePrecision = !repack &&
                        ((sourceLayout.FloatingPoint && !layout.FloatingPoint) ||
                        layout.BitsPerComponent < sourceLayout.BitsPerComponent),
                    MayClipExcursions = !repack && !layout.FloatingPoint &&
                        (sourceLayout.FloatingPoint || sourceLayout.BitsPerComponent == 16)
                });
            }
            return options;
        }
        // Only the native option is returned when no BGRA8 format is reachable or it equals the
        // source.
        if (!VideoFormatConverter.TryGetBgraFormat(source, out var destinationFormat) ||
            source == destinationFormat) return options;

        var copy = source.PixelFormat == 1;
        // These predicate checks follow the SIMD entry points ConvertToBgra uses. Format 3 needs
        // at least 6 pixels (one V210 group of six); the other formats need 8.
        var simd = source.PixelFormat == 4 ? Avx2.IsSupported && source.Width >= 8 :
            YuvToBgraSimd.IsSupported && source.Width >= (source.PixelFormat == 3 ? 6 : 8);
        var area = (long)source.Width * source.Height;
        var inputBytes = (long)source.ActiveRowBytes * source.Height;
        var outputBytes = destinationFormat.PayloadBytes;
        // Example: 1920x1080 format 2 with SIMD, ActiveRowBytes 3840 and a BGRA payload of
        // 8,294,400 gives 4,147,200 + 8,294,400 + 2,073,600*8 = 29,030,400 units.
        var perPixelUnits = copy ? 0 : source.PixelFormat switch
        {
            2 => simd ? 8 : 32,
            4 => simd ? 4 : 16,
            _ => simd ? 12 : 48
        };
        options.Add(new()
        {
            Source = source,
            Destination = destinationFormat,
            Operation = copy ? VideoConversionOperation.Repack : VideoConversionOperation.Convert,
            Implementation = copy ? "row-copy" : simd ? "avx2-with-scalar-tail" : "scalar",
            EstimatedWorkUnits = checked(inputBytes + outputBytes + area * perPixelUnits),
            BytesReadPerFrame = inputBytes,
            BytesWrittenPerFrame = outputBytes,
            MayLosePrecision = !copy,
            MayClipExcursions = source.PixelFormat is 2 or 3
        });
        return options;
    }

    /// <summary>Executes one conversion single-threaded and records the median local wall time.</summary>
    /// <param name="samples">Measured samples after one warmup; each source and destination is at most 128 MiB.</param>
    /// <exception cref="NotSupportedException">The destination is not registered for the source.</exception>
    public static VideoConversionCost Calibrate(
        VideoConversionCost option,
        int samples = 5,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(option);
        // The sample count is capped at 16 so the timing array and run time stay small.
        if (samples is < 1 or > 16) throw new ArgumentOutOfRangeException(nameof(samples));
        // Re-resolving the option discards any estimate fields the caller edited. SingleOrDefault
        // yields null when no destination matches, which becomes NotSupportedException.
        var selected = GetOptions(option.Source).SingleOrDefault(candidate =>
            candidate.Destination == option.Destination) ??
            throw new NotSupportedException("Conversion is not registered.");
        if (selected.Operation == VideoConversionOperation.Native) return selected;
        // 134217728 bytes is the 128 MiB limit on the two buffers combined, checked before either
        // is allocated.
        if (selected.Source.PayloadBytes + selected.Destination.PayloadBytes > 134217728)
            throw new ArgumentException("Calibration source and destination exceed the 128 MiB budget.");

        cancellationToken.ThrowIfCancellationRequested();
        // The input is a zero-filled frame, so the timings reflect that content. The output is
        // left uninitialized because every conversion overwrites it.
        var pixels = new byte[checked((int)selected.Source.PayloadBytes)];
        var output = GC.AllocateUninitializedArray<byte>(
            checked((int)selected.Destination.PayloadBytes));
        // This untimed run is the warmup; it also surfaces any conversion error before timing
        // starts.
        VideoFormatConverter.Convert(pixels, selected.Source, selected.Destination, output);
        var timings = new double[samples];
        for (var index = 0; index < samples; index++)
        {
            // Cancellation is observed only between runs; a conversion already in progress
            // finishes.
            cancellationToken.ThrowIfCancellationRequested();
            var start = Stopwatch.GetTimestamp();
            VideoFormatConverter.Convert(pixels, selected.Source, selected.Destination, output);
            timings[index] = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        }
        // After sorting, index samples/2 is the median for odd counts and the upper middle for
        // even ones; with 4 samples it is the third-smallest time.
        Array.Sort(timings);
        return selected with
        {
            EstimateBasis = "measured-local-median",
            MillisecondsPerFrame = timings[samples / 2],
            CalibrationSamples = samples
        };
    }
}
