using System;

namespace TortaBex;

/// <summary>Record for one activated installation of a license.</summary>
public sealed record InstallationInfo(
    string InstallationKey,
    string? DeviceName,
    string? AppVersion,
    DateTimeOffset? LastCheckin,
    bool IsCurrent,
    bool PermanentOffline = false);
