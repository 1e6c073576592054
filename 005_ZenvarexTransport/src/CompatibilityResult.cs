using System.Text.Json.Serialization;

namespace Zenvarex.Transport;

public sealed record CompatibilityResult(
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    CompatibilityStatus Status,
    string Reason)
{
    /// <summary>
    /// Defaults to None when the conversion cost is not set; serialized as its enum name.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public VideoConversionCost ZenvarexConversionCost { get; init; } = VideoConversionCost.None;
}
