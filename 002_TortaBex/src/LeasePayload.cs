/*
 * Immutable record for a lease: version, installation identifier, issue and expiry times, and its
 * license.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TortaBex;

internal sealed record LeasePayload(
    int Version,
    string InstallationId,
    long IssuedAt,
    long ExpiresAt,
    LicenseInfo License);
