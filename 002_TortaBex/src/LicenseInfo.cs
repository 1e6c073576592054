using System;

namespace TortaBex;

/// <summary>The product/license facts returned by a successful authorization.</summary>
public sealed record LicenseInfo(
    bool Valid,
    string? LicenseKey,
    int ProductId,
    string? ProductKey,
    string? ProductName,
    int EditionId,
    string? EditionKey,
    string? EditionName,
    bool AllEditions,
    string? LicenseModel,
    string? Status,
    DateTimeOffset? ExpiresAt,
    int MaxInstallations,
    int CheckAfterSeconds,
    bool TestMode,
    AuthorizedUser? AuthorizedUser
);
