/*
 * Holds one shared, reusable set of JSON serializer options.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Licensing;

internal static class JsonDefaults
{
    /// <summary>
    /// Property names map to lowercase snake_case and are matched case-sensitively, and null
    /// properties are left out when writing.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
