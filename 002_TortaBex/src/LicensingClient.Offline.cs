/*
 * Runs the offline licensing path: it writes an activation request file, imports and verifies a
 * server-signed permanent activation, and writes a release file that gives that activation up.
 * ExportOfflineRequestAsync creates and saves an RSA key pair and a request id before writing the
 * request. ImportOfflineActivationAsync checks the returned activation against that saved state
 * through VerifyActivation. ExportOfflineReleaseAsync signs a release with the saved private key
 * and then replaces the whole credential. Each public method holds gate while it reads or replaces
 * credential, currentLicense and offlineUntil, and writes its file through WriteVerified.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Licensing;

namespace TortaBex;

public sealed partial class LicensingClient
{
    /// <summary>
    /// True only once an activation has been imported into the offline state; an exported request
    /// alone does not count.
    /// </summary>
    public bool IsPermanentOffline => credential.Offline?.Activation != null;
    public bool HasOfflineRelease => credential.LastRelease != null;

    /// <summary>
    /// URL-safe Base64 without padding: the bytes FB FF give "+/8=" and become "-_8".
    /// </summary>
    private static string Base64UrlEncode(byte[] x) => Convert.ToBase64String(x).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Padding is restored by rounding the length up to a multiple of four, so a 6-character input
    /// is padded to 8 characters with two '='.
    /// </summary>
    internal static byte[] Base64UrlDecode(string x) => Convert.FromBase64String(x.Replace('-', '+').Replace('_', '/').PadRight((x.Length + 3) / 4 * 4, '='));

    /// <summary>
    /// Accepts an activation only when offline state exists, the key id is trusted, the RSA SHA-256
    /// PKCS#1 signature over the ASCII payload text verifies, the decoded payload names this
    /// installation, request and public key, and it carries an active one-time licence with no
    /// expiry. Its own checks raise license_mismatch, while PEM import, Base64 decoding and JSON
    /// parsing can throw their own exceptions.
    /// </summary>
    private PermanentPayload VerifyActivation(SignedLease x)
    {
        var state = credential.Offline ?? throw new SoftwareAuthException("license_mismatch", "This activation does not match this device.");
        // Size limits apply before any cryptographic work, and an unknown KeyId is reported the
        // same way as a mismatch.
        if (x.Payload.Length > 32 * 1024 || x.Signature.Length > 2048 || !options.TrustedPublicKeys.TryGetValue(x.KeyId, out var key))
            throw new SoftwareAuthException("license_mismatch", "This activation does not match this device.");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(key);
        // Trusted keys under 2048 bits are refused. The signature covers the encoded payload
        // string exactly as received, not the decoded JSON.
        if (rsa.KeySize < 2048 || !rsa.VerifyData(Encoding.ASCII.GetBytes(x.Payload), Base64UrlDecode(x.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new SoftwareAuthException("license_mismatch", "The activation signature is invalid.");
        var payload = JsonSerializer.Deserialize<PermanentPayload>(Base64UrlDecode(x.Payload), JsonDefaults.Options) ?? throw new SoftwareAuthException("license_mismatch", "The activation is invalid.");
        // The request id and public key must equal those saved when the request was exported.
        // ActivationId must be 36 hex-or-hyphen characters, the length of a hyphenated GUID.
        if (payload.Version != 2 || payload.Kind != "zenvarex-software-auth-permanent-activation" || payload.InstallationId != credential.InstallationId
            || payload.RequestId != state.RequestId || payload.PublicKey != state.PublicKey || payload.IssuedAt <= 0
            || !Regex.IsMatch(payload.ActivationId ?? "", @"^[0-9a-fA-F-]{36}$"))
            throw new SoftwareAuthException("license_mismatch", "This activation is for a different device or request.");
        LeaseVerifier.ValidateLicense(payload.License, options);
        if (!payload.License.Valid || payload.License.Status != "active" || payload.License.LicenseModel != "one_time" || payload.License.ExpiresAt != null)
            throw new SoftwareAuthException("license_mismatch", "The activation is not an active one-time licence.");
        // The stored private key must still pair with the stored public key, since releases are
        // later signed with that private key.
        using var local = RSA.Create();
        using var exchange = RSA.Create();
        local.ImportFromPem(state.PrivateKey);
        exchange.ImportFromPem(state.PublicKey);
        if (!local.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(exchange.ExportSubjectPublicKeyInfo()))
            throw new SoftwareAuthException("license_mismatch", "This activation was created for a different key exchange.");
        return payload;
    }

    /// <summary>
    /// Runs from the constructor. Any verification failure leaves currentLicense null, so the
    /// client starts unlicensed instead of throwing. offlineUntil of MaxValue means there is no
    /// grace deadline.
    /// </summary>
    private void LoadOfflineActivation()
    {
        try
        {
            currentLicense = VerifyActivation(credential.Offline!.Activation!).License;
            offlineUntil = DateTimeOffset.MaxValue;
        }
        catch (Exception x) when (
            x is SoftwareAuthException or CryptographicException or FormatException or JsonException or ArgumentException)
        { currentLicense = null; }
    }

    public async Task ExportOfflineRequestAsync(string path, CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // IsLinked is also true after a permanent activation, so a new request is refused once
            // an activation exists.
            if (IsLinked || linkRequest != null) throw new SoftwareAuthException("unavailable", "This licence is already online-capable. Clear local state before creating an offline request.");
            // The key pair and request id are created once and reused, so exporting again writes
            // the same request and a later activation still matches.
            if (credential.Offline == null)
            {
                using var rsa = RSA.Create(2048);
                // A fresh installation id replaces the current one, so the offline request never
                // carries the id used before.
                var saved = credential with
                {
                    InstallationId = Guid.NewGuid().ToString("N"),
                    Offline = new OfflineState(Guid.NewGuid().ToString("N"), rsa.ExportPkcs8PrivateKeyPem(), rsa.ExportSubjectPublicKeyInfoPem(), null)
                };
                // Saved before the file is written, so the private key survives a failed write.
                store.Save(saved);
                credential = saved;
            }
            var request = new OfflineActivationRequest(1, "zenvarex-software-auth-permanent-activation-request", credential.Offline.RequestId,
                credential.InstallationId, options.ProductKey, options.EditionKey, Environment.MachineName, options.AppVersion, options.TestMode, credential.Offline.PublicKey);
            WriteVerified(path, JsonSerializer.Serialize(request, JsonDefaults.Options), cancellation);
        }
        finally { gate.Release(); }
    }

    public async Task ImportOfflineActivationAsync(string path, CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // Tests AccessToken rather than IsLinked, so an installation that is already
            // permanently offline still reaches the check below.
            if (credential.AccessToken != null || linkRequest != null) throw new SoftwareAuthException("unavailable", "This licence is already online-capable. Clear local state before creating an offline request.");
            // FileInfo.Length throws when the file does not exist.
            if (new FileInfo(path).Length > 64 * 1024) throw new SoftwareAuthException("license_mismatch", "The activation file is too large.");
            var text = File.ReadAllText(path);
            var activation = JsonSerializer.Deserialize<SignedLease>(text, JsonDefaults.Options) ?? throw new SoftwareAuthException("license_mismatch", "The activation file is invalid.");
            var payload = VerifyActivation(activation);
            if (IsPermanentOffline && credential.Offline!.Activation != activation) throw new SoftwareAuthException("link_not_required", "This installation already has a different activation.");
            cancellation.ThrowIfCancellationRequested();
            // The lease and LastSeenUtc are cleared because permanent offline uses neither;
            // RecordLastSeen returns early in that mode.
            var saved = credential with { Offline = credential.Offline! with { Activation = activation }, Lease = null, LastSeenUtc = null };
            store.Save(saved);
            credential = saved;
            currentLicense = payload.License;
            offlineUntil = DateTimeOffset.MaxValue;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Produces a release: a newly signed one for a permanent activation, or the release saved by
    /// an earlier export otherwise.
    /// </summary>
    public async Task ExportOfflineReleaseAsync(string path, CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            string release;
            if (IsPermanentOffline)
            {
                // Verifying again means ActivationId comes from a signed payload rather than from
                // unchecked saved data.
                var payload = VerifyActivation(credential.Offline!.Activation!);
                var body = Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(new ReleasePayload(1, "zenvarex-software-auth-offline-release", payload.ActivationId!, credential.InstallationId, options.ProductKey, options.TestMode), JsonDefaults.Options));
                using var rsa = RSA.Create();
                rsa.ImportFromPem(credential.Offline.PrivateKey);
                // The envelope pairs the Base64Url body with a signature made by this device's
                // private key, mirroring how activations are signed.
                release = JsonSerializer.Serialize(new ReleaseEnvelope(body, Base64UrlEncode(rsa.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))), JsonDefaults.Options);
            }
            else
            {
                release = credential.LastRelease ?? throw new SoftwareAuthException("missing_token", "No signed release is available. Connect online first.");
            }
            // The file is written before local state is dropped, so a failed write keeps the
            // activation.
            WriteVerified(path, release, cancellation);
            if (IsPermanentOffline)
            {
                var id = Guid.NewGuid().ToString("N");
                // Replaces the credential with a new installation id that holds only the release,
                // discarding keys and activation; afterwards the else branch can export the same
                // release again.
                var saved = new SavedCredential(id, null, null, null, null, release);
                store.Save(saved);
                credential = saved;
                currentLicense = null;
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file in the target's directory, flushes it to disk,
    /// moves it over the target, then reads the target back and compares bytes. Cancellation is
    /// honoured only before the move; the finally removes the temporary file whenever the move did
    /// not happen.
    /// </summary>
    internal static void WriteVerified(string path, string text, CancellationToken cancellation)
    {
        var full = Path.GetFullPath(path);
        var temp = Path.Combine(Path.GetDirectoryName(full)!, ".zenvarex-auth-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { stream.Write(bytes); stream.Flush(true); }
            cancellation.ThrowIfCancellationRequested();
            File.Move(temp, full, true);
            var written = File.ReadAllBytes(full);
            if (!written.AsSpan().SequenceEqual(bytes)) throw new IOException("The file could not be verified after writing.");
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
