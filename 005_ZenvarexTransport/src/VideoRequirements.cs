using System;
using System.Linq;

namespace Zenvarex.Transport;

/// <summary>
/// High-level video policy of a receiver: precision, chroma, alpha and colour-space rules. A null
/// list accepts every value.
/// </summary>
public sealed record VideoRequirements
{
    /// <summary>Least bits per component; 0 accepts any precision.</summary>
    public int MinBitsPerComponent { get; init; }
    public VideoSampleType[]? SampleTypes { get; init; }
    /// <summary>Rgb carries full chroma; YCbCr the 4:2:2 layouts.</summary>
    public VideoColorModel[]? ColorModels { get; init; }
    public AlphaMode[]? AlphaModes { get; init; }
    public string[]? Primaries { get; init; }
    public string[]? Transfers { get; init; }

    /// <summary>Copies the lists so later changes to the caller's arrays do not affect this snapshot.</summary>
    internal VideoRequirements Snapshot()
        => this with
        {
            SampleTypes = (VideoSampleType[]?)SampleTypes?.Clone(),
            ColorModels = (VideoColorModel[]?)ColorModels?.Clone(),
            AlphaModes = (AlphaMode[]?)AlphaModes?.Clone(),
            Primaries = (string[]?)Primaries?.Clone(),
            Transfers = (string[]?)Transfers?.Clone()
        };

    internal bool Accepts(VideoFormat format)
    {
        var layout = VideoFormats.Get(format);
        return layout.BitsPerComponent >= MinBitsPerComponent
            && SampleTypes?.Contains(layout.SampleType) != false
            && ColorModels?.Contains(layout.ColorModel) != false
            && AlphaModes?.Contains(format.Alpha) != false
            && Primaries?.Contains(format.Primaries) != false
            && Transfers?.Contains(format.Transfer) != false;
    }
}
