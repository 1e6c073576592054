using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Licensing;

namespace TortaBex;

/// <summary>
/// Checks server leases and licence facts against the client's options, with the same rules as
/// offline activation files.
/// </summary>
internal static class LeaseVerifier
{
    /// <summary>
    /// The licence must name this product and test mode, and the configured edition unless it
    /// covers all editions.
    /// </summary>
    internal static void ValidateLicense(LicenseInfo license, AuthOptions options)
    {
        if (license == null || license.ProductKey != options.ProductKey || license.TestMode != options.TestMode
            || (options.EditionKey != null && !license.AllEditions && license.EditionKey != options.EditionKey))
            throw new SoftwareAuthException("license_invalid", "The licence is for a different product, edition or mode.");
    }

    /// <summary>
    /// Returns the payload of a lease signed by a trusted key (RSA of at least 2048 bits, PKCS#1
    /// SHA-256 over the payload text) for this installation; anything else fails as
    /// "invalid_signature", or "license_invalid" when the licence inside does not fit.
    /// </summary>
    internal static LeasePayload Verify(SignedLease lease, AuthOptions options, string installationId)
    {
        try
        {
            // Size limits and a known key id are checked before any cryptographic or JSON work.
            if (lease.Payload is not { Length: <= 32 * 1024 } body || lease.Signature is not { Length: <= 2048 } signature
                || lease.KeyId == null || !options.TrustedPublicKeys.TryGetValue(lease.KeyId, out var key))
                throw Invalid("The offline authorisation is not signed by a trusted key.");
            using var rsa = RSA.Create();
            rsa.ImportFromPem(key);
            if (rsa.KeySize < 2048 || !rsa.VerifyData(Encoding.ASCII.GetBytes(body), LicensingClient.Base64UrlDecode(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw Invalid("The offline authorisation signature is invalid.");
            var payload = JsonSerializer.Deserialize<LeasePayload>(LicensingClient.Base64UrlDecode(body), JsonDefaults.Options);
            if (payload?.License == null || payload.InstallationId != installationId) throw Invalid("The offline authorisation is for a different device.");
            ValidateLicense(payload.License, options);
            return payload;
        }
        catch (Exception x) when (x is CryptographicException or FormatException or JsonException or ArgumentException)
        {
            throw Invalid("The offline authorisation is invalid.");
        }
    }

    private static SoftwareAuthException Invalid(string message) => new("invalid_signature", message);
}
