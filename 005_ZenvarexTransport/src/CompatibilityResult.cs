using System.Text.Json.Serialization;

namespace Zenvarex.Transport;

public sealed record CompatibilityResult(
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    CompatibilityStatus Status,
    string Reason)
{
    /// <summary>
    /// The library conversion the delivery takes; null when the track is delivered as published.
    /// </summary>
    public VideoConversionCost? ZenvarexConversionCost { get; init; }
}
