using System;
using System.Collections.Generic;

namespace TortaBex;

/// <summary>Configuration for <see cref="LicensingClient"/>. Only ProductKey is required.</summary>
public sealed record AuthOptions
{
    /// <summary>Client endpoint URL. Defaults to https://api.licensing.example/client.</summary>
    public Uri Endpoint { get; init; } = new Uri("https://api.licensing.example/client");

    /// <summary>Your product key.</summary>
    public required string ProductKey { get; init; }

    /// <summary>Optional edition key when the product is edition-based.</summary>
    public string? EditionKey { get; init; }

    /// <summary>Optional app version string.</summary>
    public string? AppVersion { get; init; } = typeof(LicensingClient).Assembly.GetName().Version?.ToString() ?? "1.0";

    /// <summary>Request test licenses.</summary>
    public bool TestMode { get; init; }

    /// <summary>Optional callback URI.</summary>
    public Uri? CallbackUri { get; init; }

    /// <summary>Public keys trusted for offline verification, keyed by key id. Defaults to the production trust set.</summary>
    public IReadOnlyDictionary<string, string> TrustedPublicKeys { get; init; } = ProductionLicenseTrust.Keys;
}
