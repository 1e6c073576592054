namespace Zenvarex.Transport;

/// <summary>Relative effort and explicit risk for converting one raw layout into another.</summary>
public sealed record VideoConversionCost
{
    /// <summary>Source raw layout.</summary>
    public required VideoFormat Source { get; init; }
    /// <summary>Destination raw layout.</summary>
    public required VideoFormat Destination { get; init; }
    /// <summary>Required processing operation.</summary>
    public required VideoConversionOperation Operation { get; init; }
    /// <summary>Identity of the implementation covered by the estimate.</summary>
    public required string Implementation { get; init; }
    /// <summary>Basis used for all costs in this catalog.</summary>
    public string EstimateBasis { get; init; } = "relative-work-v1";
    /// <summary>Relative effort: bytes touched plus pixel work weighted by implementation.</summary>
    public long EstimatedWorkUnits { get; init; }
    /// <summary>Bytes the conversion reads per frame.</summary>
    public long BytesReadPerFrame { get; init; }
    /// <summary>Bytes the conversion produces per frame.</summary>
    public long BytesWrittenPerFrame { get; init; }
    /// <summary>Source payload bytes carried by the transport per frame.</summary>
    public long TransportPayloadBytesPerFrame => Source.PayloadBytes;
    /// <summary>The destination cannot exactly retain source precision.</summary>
    public bool MayLosePrecision { get; init; }
    /// <summary>Out-of-range floating-point or YUV excursions may be clamped.</summary>
    public bool MayClipExcursions { get; init; }
    /// <summary>Median wall time when this exact conversion was measured locally.</summary>
    public double? MillisecondsPerFrame { get; init; }
    /// <summary>Number of measured conversions behind the timing.</summary>
    public int CalibrationSamples { get; init; }
}

/// <summary>Conversion-cost catalog for a bounded candidate set.</summary>
public sealed record VideoConversionCostCatalog
{
    /// <summary>Version of the estimate language, not this transport wire.</summary>
    public int ModelVersion { get; init; } = 1;
    /// <summary>Scope explicitly excludes ZENVAREX network, SHM, and process delay.</summary>
    public string Scope { get; init; } = "zenvarex-conversion-only";
    /// <summary>Ordered estimate entries.</summary>
    public VideoConversionCost[] Costs { get; init; } = [];
}
