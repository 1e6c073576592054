/*
 * Keeps the licence decision for a desktop installation: it links the installation to an account
 * through a device-code flow, refreshes the licence from the server, and allows saving only while
 * the licence is active and inside its offline grace window. The constructor restores the saved
 * credential together with either a permanent activation or a signed lease. ApplyVerification is
 * where a server response sets currentLicense, offlineUntil and the trusted time anchor.
 * TrustedNow combines that anchor, elapsed monotonic time and the last-seen time so that moving
 * the wall clock back cannot extend the window. The async operations take gate, and each one that
 * changes the credential saves it to the store.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Licensing;

namespace TortaBex;

public sealed partial class LicensingClient : IDisposable
{
    private readonly AuthOptions options;

    private readonly ServerTimeClient client;

    private readonly CredentialStore store;

    private readonly TimeProvider clock;

    private readonly SemaphoreSlim gate = new(1, 1);

    private SavedCredential credential;

    private LicenseInfo currentLicense;

    /// <summary>
    /// Stays at MaxValue until a lease or a server verification sets a finite bound; permanent
    /// offline keeps it there.
    /// </summary>
    private DateTimeOffset offlineUntil = DateTimeOffset.MaxValue;

    /// <summary>
    /// Later of server and local time at the last verification or clock check; trustedStamp is the
    /// monotonic timestamp taken at that moment.
    /// </summary>
    private DateTimeOffset trustedTime;

    private long trustedStamp;

    /// <summary>
    /// Pending device-link request; cleared on success, on expired_token or access_denied, and
    /// stays set otherwise.
    /// </summary>
    private LinkRequest? linkRequest;

    public LicensingClient(AuthOptions options) : this(
        options,
        null,
        null,
        TimeProvider.System)
    {
    }

    /// <summary>
    /// Loads the saved credential, or starts with a new installation id, then takes a permanent
    /// activation or a stored lease back into force, so an unexpired licence still works after a
    /// restart without the network. Null client and store mean the licensing endpoint and the
    /// user's profile.
    /// </summary>
    internal LicensingClient(AuthOptions options, ServerTimeClient? client, CredentialStore? store, TimeProvider clock)
    {
        this.options = options;
        this.client = client ?? new ServerTimeClient(options);
        this.store = store ?? new CredentialStore(CredentialStore.UserFolder(options));
        this.clock = clock;
        // A newly created credential is not saved until some operation changes it.
        credential = this.store.Load() ?? new SavedCredential(Guid.NewGuid().ToString("N"), null);
        if (IsPermanentOffline) LoadOfflineActivation();
        else if (credential.Lease != null)
        {
            // A lease that no longer verifies is ignored; the next refresh replaces it.
            try
            {
                var payload = LeaseVerifier.Verify(credential.Lease, options, credential.InstallationId);
                var until = DateTimeOffset.FromUnixTimeSeconds(payload.ExpiresAt);
                // Grace ends at the earlier of the lease and licence expiries: a lease ending at
                // T+7d and a licence ending at T+3d give T+3d.
                offlineUntil = payload.License.ExpiresAt is { } exp && exp < until ? exp : until;
                currentLicense = payload.License;
            }
            catch (SoftwareAuthException) { }
        }
    }

    public LicenseInfo? License => currentLicense;

    /// <summary>
    /// Null when there is no deadline to show: permanent offline, no stored lease, or no current
    /// licence.
    /// </summary>
    public DateTimeOffset? OfflineValidUntil => IsPermanentOffline || credential.Lease == null || currentLicense == null
        ? null
        : offlineUntil;

    public bool IsLinked => credential.AccessToken != null || IsPermanentOffline;
    public bool CanSave
    {
        get
        {
            // Permanent offline uses MinValue as the current time, so the offlineUntil and expiry
            // comparisons pass and only the licence fields decide.
            var now = IsPermanentOffline ? DateTimeOffset.MinValue : TrustedNow();
            var l = currentLicense;
            if (l == null || !l.Valid || l.Status != "active" || now >= offlineUntil) return false;
            // A licence without ExpiresAt does not expire here.
            return l.ExpiresAt is not { } x || now < x;
        }
    }
    /// <summary>
    /// Returns MaxValue, which makes CanSave false, when the wall clock is more than five minutes
    /// behind LastSeenUtc. Otherwise it takes the later of the wall clock and the anchor plus
    /// elapsed time, but never earlier than LastSeenUtc. Example: anchor 12:00 set 30 minutes ago,
    /// wall clock 12:18, LastSeen 12:20 gives 12:30; a wall clock of 11:00 gives MaxValue.
    /// </summary>
    private DateTimeOffset TrustedNow()
    {
        var now = clock.GetUtcNow();
        if (credential.LastSeenUtc is { } seen && now < seen.AddMinutes(-5)) return DateTimeOffset.MaxValue;
        var trusted = trustedTime + clock.GetElapsedTime(trustedStamp);
        var start = now > trusted ? now : trusted;
        return credential.LastSeenUtc is { } v && v > start ? v : start;
    }
    private void RecordLastSeen()
    {
        if (IsPermanentOffline) return;
        var now = TrustedNow();
        // A backward clock jump raises an error instead of saving MaxValue as the last-seen time.
        if (now == DateTimeOffset.MaxValue) throw new SoftwareAuthException("clock_changed", "The system clock changed backwards. Connect online to re-establish trusted time.");
        credential = credential with { LastSeenUtc = now };
        store.Save(credential);
    }
    public async Task<LinkRequest> StartLinkAsync(bool manageInstallations = true, CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            if (IsPermanentOffline) throw new SoftwareAuthException("link_not_required", "This offline licence has already been activated.");
            // Only with a callback configured: 24 random bytes become 48 lowercase hex characters.
            var callbackState = options.CallbackUri == null ? null : Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            var request = await client.Request<LinkRequest>(new
            {
                route = "/api/installations/device",
                product = options.ProductKey, edition = options.EditionKey, installationId = credential.InstallationId,
                name = Environment.MachineName, version = options.AppVersion,
                manageInstallations, callbackUrl = options.CallbackUri?.OriginalString,
                callbackState
            }, null, cancellation).ConfigureAwait(false);
            // The verification page must be HTTPS on the endpoint's host and port with no user
            // info; expiry must be 1–600 s, the poll interval 5–60 s, and the device code 1–4096
            // URL-safe characters.
            bool invalid = request.VerificationUri.Scheme != Uri.UriSchemeHttps
                || request.VerificationUri.Authority != options.Endpoint.Authority
                || request.VerificationUri.UserInfo.Length != 0
                || request.ExpiresIn is <= 0 or > 600 || request.Interval is < 5 or > 60
                || !Regex.IsMatch(request.DeviceCode, "^[A-Za-z0-9_-]{1,4096}$");
            if (invalid) throw new SoftwareAuthException("invalid_response", "The verification URI or polling interval is invalid.");
            request.CallbackState = callbackState;
            // Expiry is measured from this monotonic timestamp, so wall-clock changes do not
            // affect it.
            request.StartedAt = clock.GetTimestamp();
            linkRequest = request;
            return request;
        }
        finally { gate.Release(); }
    }
    public static void OpenBrowser(LinkRequest link) => Process.Start(new ProcessStartInfo(link.VerificationUri.AbsoluteUri) { UseShellExecute = true });

    /// <summary>
    /// Matches only a URI at the configured callback path, with no fragment and exactly two
    /// distinct query parameters, each equal to one of the two expected strings built from the
    /// pending request's CallbackState, before the request expires. It reads state without taking
    /// gate and changes nothing.
    /// </summary>
    public bool AcceptCallback(Uri uri)
    {
        if (linkRequest == null || options.CallbackUri == null || !uri.IsAbsoluteUri || uri.Fragment.Length != 0
            || uri.GetLeftPart(UriPartial.Path) != options.CallbackUri.GetLeftPart(UriPartial.Path)) return false;
        var parameters = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
        if (parameters.Length != 2) return false;
        var names = new[] { "result", "state" + linkRequest.CallbackState };
        if (parameters.Distinct(StringComparer.Ordinal).Count() != 2) return false;
        return parameters.All(x => names.Contains(x, StringComparer.Ordinal))
            && clock.GetElapsedTime(linkRequest.StartedAt).TotalSeconds < linkRequest.ExpiresIn;
    }

    public async Task<LicenseInfo> CompleteLinkAsync(CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            var request = CurrentLinkRequest();
            if (request.HasPolled)
            {
                // With a 5 s interval and a poll 2 s ago, this waits 3 s.
                var remaining = TimeSpan.FromSeconds(request.Interval) - clock.GetElapsedTime(request.LastPoll);
                if (remaining > TimeSpan.Zero) await Task.Delay(remaining, clock, cancellation).ConfigureAwait(false);
            }
            // Checked again because the request can expire during the wait.
            CurrentLinkRequest();
            // Recorded before the request, so a failed poll still counts toward the interval.
            request.LastPoll = clock.GetTimestamp();
            request.HasPolled = true;
            TokenResponse response;
            try { response = await client.Request<TokenResponse>(new { route = "/api/installations/token", deviceCode = request.DeviceCode }, null, cancellation).ConfigureAwait(false); }
            catch (SoftwareAuthException x) when (x.Code is "expired_token" or "access_denied") { linkRequest = null; throw; }
            if (!Regex.IsMatch(response.AccessToken, "^[A-Za-z0-9_-]{1,4096}$")) throw new SoftwareAuthException("invalid_response", "The access token is invalid.");
            // Going online discards the lease and offline state. The token is saved before
            // ApplyVerification, so it is kept even if the response then fails to verify.
            credential = credential with { AccessToken = response.AccessToken, Lease = null, Offline = null }; currentLicense = null; store.Save(credential);
            linkRequest = null;
            ApplyVerification(response.License, response.ServerTime, response.OfflineLease);
            return response.License;
        }
        finally { gate.Release(); }
    }

    private LinkRequest CurrentLinkRequest() => linkRequest == null || clock.GetElapsedTime(linkRequest.StartedAt).TotalSeconds >= linkRequest.ExpiresIn
        ? throw new SoftwareAuthException("expired_token", "No device-link request is pending.") : linkRequest;

    /// <summary>
    /// currentLicense is cleared first so that any throw leaves the client unlicensed. Server time
    /// must be within five minutes of local time. Without a lease, grace is server time plus
    /// CheckAfterSeconds clamped to 1–3600: server time 10:00 with 7200 gives 11:00. A verified
    /// lease uses its own expiry instead, and licence expiry caps either.
    /// </summary>
    private void ApplyVerification(LicenseInfo x, DateTimeOffset time, SignedLease? lease)
    {
        currentLicense = null;
        LeaseVerifier.ValidateLicense(x, options);
        if (time < DateTimeOffset.UnixEpoch || (time - clock.GetUtcNow()).Duration() > TimeSpan.FromMinutes(5))
            throw new SoftwareAuthException("clock_changed", "The server time is outside the supported range.");
        var validUntil = time.AddSeconds(Math.Clamp(x.CheckAfterSeconds, 1, 3600));
        if (lease != null)
        {
            var payload = LeaseVerifier.Verify(lease, options, credential.InstallationId);
            // The lease may not be issued more than 5 s after server time, must be unexpired at
            // server time, and its licence must compare equal to the response licence.
            if (payload.IssuedAt > time.ToUnixTimeSeconds() + 5 || payload.ExpiresAt <= time.ToUnixTimeSeconds() || payload.License != x)
                throw new SoftwareAuthException("invalid_signature", "The offline authorisation does not match the server response.");
            validUntil = DateTimeOffset.FromUnixTimeSeconds(payload.ExpiresAt);
        }
        if (x.ExpiresAt is { } exp && exp < validUntil) validUntil = exp;
        trustedTime = time > clock.GetUtcNow() ? time : clock.GetUtcNow();
        trustedStamp = clock.GetTimestamp();
        // A lease is kept only for a valid licence.
        credential = credential with { Lease = x.Valid ? lease : null, LastSeenUtc = trustedTime };
        store.Save(credential);
        offlineUntil = validUntil;
        currentLicense = x;
    }

    public async Task<LicenseInfo> RefreshAsync(CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // Re-verifies the activation locally without any network call and leaves
            // currentLicense unchanged.
            if (IsPermanentOffline)
            {
                var vouchedOffline = VerifyActivation(credential.Offline!.Activation!);
                return vouchedOffline.License;
            }
            if (credential.AccessToken == null) throw new SoftwareAuthException("missing_token", "This installation has not been linked.");
            try
            {
                var response = await client.Request<CheckResponse>(new { route = "/api/licenses/verify", version = options.AppVersion }, credential.AccessToken, cancellation).ConfigureAwait(false);
                ApplyVerification(response.License, response.ServerTime, response.OfflineLease);
                return response.License;
            }
            catch (SoftwareAuthException x) when (x.Code is "unauthorized" or "installation_revoked")
            {
                // A revoked token drops both token and lease, so the installation must be linked
                // again.
                currentLicense = null; credential = credential with { AccessToken = null, Lease = null }; store.Save(credential);
                throw;
            }
            catch (SoftwareAuthException x) when (x.Code is "license_invalid" or "invalid_signature" or "clock_changed")
            {
                // The token is kept but the lease is dropped; a later successful refresh can store
                // a new one.
                currentLicense = null; credential = credential with { Lease = null }; store.Save(credential);
                throw;
            }
        }
        finally { gate.Release(); }
    }

    public async Task<DateTimeOffset> CheckClockAsync(CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // For permanent offline the local clock is compared with itself, so the range check
            // passes and the anchor is reset to local time.
            var time = IsPermanentOffline
                ? clock.GetUtcNow()
                : await client.GetServerTimeAsync(cancellation).ConfigureAwait(false);
            // Keep a fast clock usable. The higher floor prevents a server-time
            // rollback from extending the desktop grace period.
            if ((time - clock.GetUtcNow()).Duration() > TimeSpan.FromMinutes(5))
            {
                // A deviation over five minutes drops the lease and the licence.
                currentLicense = null; credential = credential with { Lease = null }; store.Save(credential);
                throw new SoftwareAuthException("clock_changed", "The server time is outside the supported range.");
            }
            trustedTime = time > clock.GetUtcNow() ? time : clock.GetUtcNow();
            trustedStamp = clock.GetTimestamp();
            credential = credential with { LastSeenUtc = trustedTime };
            store.Save(credential);
            return time;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Waits half of the remaining grace, clamped to 30 s–1 day, before each refresh: 4 hours left
    /// gives a 2-hour wait; without a grace deadline it waits 60 s. Refresh errors other than
    /// cancellation go to onError, while cancellation during the delay throws out of the loop.
    /// </summary>
    public async Task MonitorAsync(Action<Exception>? onError = null, CancellationToken cancellation = default)
    {
        while (!cancellation.IsCancellationRequested)
        {
            var delay = TimeSpan.FromSeconds(60);
            if (License is { } license && OfflineValidUntil is { } until)
                delay = TimeSpan.FromSeconds(Math.Clamp((until - clock.GetUtcNow()).TotalSeconds / 2, 30, 24 * 60 * 60));
            await Task.Delay(delay, clock, cancellation).ConfigureAwait(false);
            try { await RefreshAsync(cancellation).ConfigureAwait(false); }
            catch (Exception x) when (x is not OperationCanceledException)
            {
                onError?.Invoke(x);
            }
        }
    }

    public Task<InstallationList> ListInstallationsAsync(bool pendingLink = false, CancellationToken cancellation = default)
        => Installations(null, pendingLink, cancellation);

    public Task<InstallationList> ReleaseInstallationAsync(string installationKey, bool pendingLink = false, CancellationToken cancellation = default)
        => Installations(installationKey, pendingLink, cancellation);

    private async Task<InstallationList> Installations(string? key, bool pendingLink, CancellationToken cancellation)
    {
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // The missing_token throw applies only when pendingLink is false; a pending link uses
            // the link request's AccessToken.
            var token = pendingLink ? CurrentLinkRequest().AccessToken! : credential.AccessToken
                ?? throw new SoftwareAuthException("missing_token", "This installation has not been linked.");
            // Without a key, lists installations for this product and marks the current one; with
            // a key, addresses that installation's path.
            return await client.Request<InstallationList>(
                new { route = key == null ? $"/api/installations?product={Uri.EscapeDataString(options.ProductKey)}&currentInstallationId={Uri.EscapeDataString(credential.InstallationId)}" : $"/api/installations/{Uri.EscapeDataString(key)}" },
                token,
                cancellation).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    public async Task DeactivateAsync(CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            if (IsPermanentOffline) throw new SoftwareAuthException("unavailable", "Offline licences do not use this online deactivation endpoint.");
            // An unauthorized reply is ignored, but other errors propagate before the local token
            // is cleared.
            if (credential.AccessToken != null)
                try { await client.Request<JsonElement>(new { route = "/api/installations/current" }, credential.AccessToken, cancellation).ConfigureAwait(false); }
                catch (SoftwareAuthException x) when (x.Code == "unauthorized") { }
            currentLicense = null; credential = credential with { AccessToken = null, Lease = null }; store.Save(credential);
        }
        finally { gate.Release(); }
    }

    public async Task<bool> IsAuthorizedAsync(CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        // A read-only check that, unlike EnsureAuthorizedAsync, records no last-seen time.
        try { return CanSave; }
        finally { gate.Release(); }
    }
    public async Task EnsureAuthorizedAsync(CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        // Recording last-seen can raise clock_changed even when the licence itself is valid.
        try { RequireAuthorized(); RecordLastSeen(); }
        finally
        {
            gate.Release();
        }
    }

    private void RequireAuthorized() { if (!CanSave) throw new SoftwareAuthException("license_unverified", "This installation is not within a verified offline grace period."); }
    /// <summary>
    /// Same temporary-file-and-move pattern as WriteVerified, without the read-back. Authorization
    /// is checked again just before the move, so a grace window that ends during a long write stops
    /// the replacement.
    /// </summary>
    public async Task SaveFileAsync(string path, ReadOnlyMemory<byte> content, CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            RequireAuthorized(); RecordLastSeen(); var full = Path.GetFullPath(path); var temp = Path.Combine(Path.GetDirectoryName(full)!, ".zenvarex-auth-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 8192, FileOptions.Asynchronous))
                { await stream.WriteAsync(content, cancellation).ConfigureAwait(false); await stream.FlushAsync(cancellation).ConfigureAwait(false); stream.Flush(true); }
                cancellation.ThrowIfCancellationRequested(); RequireAuthorized(); File.Move(temp, full, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        finally { gate.Release(); }
    }
    public void Dispose() { client.Dispose(); gate.Dispose(); }
}
