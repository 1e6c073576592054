namespace Zenvarex.Transport;

/// <summary>Media or metadata track carried by a source.</summary>
public enum TrackKind
{
    Video,
    Audio,
}

/// <summary>Alpha interpretation associated with a full video frame.</summary>
public enum AlphaMode
{
    Opaque,
    Straight,
    Premultiplied,
    /// <summary>Alpha bytes are present but carry nothing; receivers write them as opaque.</summary>
    Ignore,
}

/// <summary>Color model interpretation associated with a full video frame.</summary>
public enum VideoColorModel
{
    Rgb,
    YCbCr,
}

/// <summary>
/// Sample types shared by video pixel formats and capabilities.
/// </summary>
public enum VideoSampleType
{
    UnsignedInteger,
    Float32,
}

/// <summary>Lifecycle state reported by a local media source.</summary>
public enum SourceState
{
    Ready,
    Running,
    NoSignal,
    Stopped,
    Faulted,
}

/// <summary>Conversion class of a source frame to a consumer pixel format.</summary>
public enum VideoConversionOperation
{
    /// <summary>
    /// Native needs no change. Repack only reorders or rescales samples. Convert changes the colour
    /// model.
    /// </summary>
    Native,
    Repack,
    Convert,
}

/// <summary>Whether a source frame is compatible with a consumer request.</summary>
public enum CompatibilityStatus
{
    Compatible,
    CompatibleWithConversion,
    Incompatible,
    /// <summary>
    /// Unavailable is kept separate from Incompatible, so a missing source can be told apart from a
    /// format mismatch.
    /// </summary>
    Unavailable,
}
