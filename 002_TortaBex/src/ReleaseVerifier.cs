/*
 * Turns an embedded RSA public key into a canonical PEM, derives a short key id from it, and
 * exposes a single-entry read-only map from that id to the PEM. Static initializers run in textual
 * order, so PublicKeyPem must stay above KeyId and Keys.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace TortaBex;

internal sealed record ReleaseEnvelope(string Payload, string Signature);

public static class ProductionLicenseTrust {
    private const string EmbeddedPublicKeyPem = "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA5XbB6Mq2/XIctfsp1t+J\n" +
        "ZW0MwBJVfXgmHzoIQ2UGpHdTBrPZKrdmu008NNvXn/EKZkDCrFqGTg523gZtEqpS\n" +
        "E/0iWIrRhDkfKAiWzMjIwcQnEm75uhD0wCxOrazH1B7LCNeqPZfrudi0m7EYfYJm\n" +
        "EG3VbVsgU3hW8/C1Pe9oPPWDPtaHWomQnEPgJiEgHttOiXIvVVute2OgKVYxKRps\n" +
        "USl3DKqjLcMy9VwXD2r8FD1oofwVL06sZ7OOy0+ppE3sgjUyIy9rz/iOmQCIu3EF\n" +
        "wSb3Jr6SIG5lYzAfB2dj4k7TMy7TXe4qNLm/K0JHDdaEvJXoBRbP5XAN/eWjV3mE\n" +
        "YyTOc5KLnwRoZ7JSlccslVKQrmOAwr9fY2ReMFQOACgu22bbEWqevJ/tW7ziUNzY\n" +
        "LRzstBhOaq3f3xrnnYp74xHl46fFvZphtDXgUb+dhN7yBXgCh9y1L7uEqhDnMgIV\n" +
        "bXMN8cnPGtTlCj3GZWBnNcvB6WHSP1qaaFyvVDm4jnSdAgMBAAE=\n" +
        "-----END PUBLIC KEY-----";

    public static string PublicKeyPem { get; } = LoadCanonicalPem();
    /// <summary>
    /// Hashes the canonical PEM's ASCII bytes, so any change in line endings or the trailing
    /// newline changes the id; 16 hex characters are the hash's first 8 bytes.
    /// </summary>
    public static string KeyId { get; } = Convert.ToHexStringLower(SHA256.HashData(
        Encoding.ASCII.GetBytes(PublicKeyPem))).Substring(0, 16);
    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive, so only the lowercase id matches.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Keys { get; } =
        new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>(StringComparer.Ordinal) {
                [KeyId] = PublicKeyPem
            });

    /// <summary>
    /// Round-tripping through RSA normalizes the PEM text, and invalid embedded PEM throws here,
    /// failing type initialization.
    /// </summary>
    private static string LoadCanonicalPem() {
        using var key = RSA.Create();
        key.ImportFromPem(EmbeddedPublicKeyPem.AsSpan());
        return key.ExportSubjectPublicKeyInfoPem()
            .Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";
    }
}
