using System;
using System.Text.Json;

namespace TortaBex;

/// <summary>Installations registered for a license, with used, maximum and available counts.</summary>
public sealed record InstallationList(InstallationInfo[] Installations, int UsedInstallations, int MaxInstallations, int AvailableInstallations);

/// <summary>
/// Raised when the server refuses the request.
/// </summary>
public sealed class SoftwareAuthException : Exception
{
    /// <summary>
    /// The status defaults to 0 when the caller passes none.
    /// </summary>
    public SoftwareAuthException(string code, string message, int httpStatus = 0) : base(message)
    {
        Code = code;
        HttpStatus = httpStatus;
    }

    /// <summary>Machine-readable error code.</summary>
    public string Code { get; }

    /// <summary>
    /// HTTP status of the refused response, or 0 when the caller gave none.
    /// </summary>
    public int HttpStatus { get; }
}

// --- JSON payload types --------------------------------------------------

sealed record TokenResponse(string AccessToken, string InstallationKey, LicenseInfo License, DateTimeOffset ServerTime, SignedLease OfflineLease);

sealed record CheckResponse(string InstallationKey, LicenseInfo License, DateTimeOffset ServerTime, SignedLease OfflineLease);

/// <summary>
/// Only the installation id and access token are required; the lease, last-seen time, offline state
/// and last release may be null.
/// </summary>
sealed record SavedCredential(string InstallationId, string AccessToken, SignedLease? Lease = null, DateTimeOffset? LastSeenUtc = null, OfflineState? Offline = null, string? LastRelease = null);

/// <summary>A device-code login request awaiting approval.</summary>
public sealed class LinkRequest
{
    /// <summary>Device code.</summary>
    public required string DeviceCode { get; init; }

    /// <summary>
    /// Kept out of JSON, so the value exists only in this process and is lost if the request is
    /// serialized and read back.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? CallbackState { get; internal set; }

    /// <summary>
    /// Excluded from JSON like the other client-side fields, so a deserialized request starts with
    /// the default value.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal long StartedAt { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    internal long LastPoll { get; set; }

    /// <summary>
    /// Excluded from JSON, so a deserialized request always starts as not yet polled.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal bool HasPolled { get; set; }

    /// <summary>
    /// Token for listing and releasing the licence's installations while the link is pending, when
    /// the link was started with manageInstallations.
    /// </summary>
    [System.Text.Json.Serialization.JsonInclude]
    internal string? AccessToken { get; init; }

    /// <summary>Short code the customer enters at the verification URL.</summary>
    public required string UserCode { get; init; }

    public required Uri VerificationUri { get; init; }

    /// <summary>Suggested poll interval.</summary>
    public int Interval { get; init; }

    /// <summary>
    /// Lifetime of the device code as sent by the server.
    /// </summary>
    public int ExpiresIn { get; init; }
}

/// <summary>A lease envelope: the signed payload plus its signature and key id.</summary>
public sealed record SignedLease(string? KeyId, string? Payload, string? Signature);
