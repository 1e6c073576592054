/*
 * Frames JSON control messages on a stream as a four-byte little-endian length followed by
 * camel-case UTF-8 JSON, with both directions capped at 65,536 bytes. The records define the
 * envelope and the typed bodies. Create serializes a body into the envelope's JsonElement, and
 * Body<T> turns it back into a record. ReadAsync and WriteAsync move whole frames, and writers
 * that share one SemaphoreSlim gate keep each header next to its own payload.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Numerics;

namespace Zenvarex.Transport;
internal static class Wire
{
    public static readonly JsonSerializerOptions Json = CreateOptions();
    /// <summary>
    /// Enums travel as camel-case strings, and MaxDepth 32 limits nesting when reading.
    /// </summary>
    private static JsonSerializerOptions CreateOptions() => new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, MaxDepth = 32,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) } };
    internal static Message Create(string type, Guid? id, object body) => new(type, id, JsonSerializer.SerializeToElement(body, Json));
    /// <summary>
    /// A body that is JSON null deserializes to null and is reported as malformedRequest.
    /// </summary>
    internal static T Body<T>(Message message) => JsonSerializer.Deserialize<T>(message.Body, Json) ?? throw new TransportException(
        "malformedRequest", "Missing message body.");
    internal static async Task<Message> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        int size = BinaryPrimitives.ReadInt32LittleEndian(header);
        // The length is checked before allocating; a header of FF FF FF FF reads as -1 and is
        // rejected.
        if (size is <= 0 or > 65_536)
            throw new TransportException("malformedRequest", "Control message size is invalid.");
        var bytes = new byte[size];
        await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<Message>(bytes, Json) ?? throw new TransportException("malformedRequest", "Missing message.");
    }
    internal static async Task WriteAsync(Stream stream, SemaphoreSlim gate, Message message, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        // The size is checked before taking the gate, so an oversized message writes no bytes.
        if (bytes.Length > 65_536)
            throw new TransportException("resourceLimit", "Control message exceeds 64 KiB.");
        byte[] header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, bytes.Length);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Both writes happen under the gate so another sender cannot slip its frame between this
        // header and payload.
        try { await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false); await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false); }
        finally { gate.Release(); }
    }
}
/// <summary>
/// Body stays a raw JsonElement so Type can be read before Body&lt;T&gt; picks a record.
/// </summary>
internal sealed record Message(string Type, Guid? RequestId, JsonElement Body);
internal sealed record HelloBody(int Major, int Minor, string[] RequiredFeatures, long QpcFrequency);
internal sealed record ConversionCostsBody(VideoFormat[] CandidateFormats);
internal sealed record SubscribeBody(Guid SourceId, long ExpectedRevision, Guid[] TrackIds);
internal sealed record AcceptedBody(Guid SubscriptionId, TrackResources[] Tracks);
internal sealed record ErrorBody(string Code, string Message);
internal sealed record GenerationBody(Guid TrackId, Guid GenerationId);
internal sealed record FormatBody(Guid TrackId, TrackResources Resources);
internal sealed record DescribeBody();
internal sealed record Empty();
