/*
 * Immutable records for offline activation: the activation request, which carries the product key,
 * device details and a public key; the stored state, which holds a key pair and an optional signed
 * lease; the permanent activation payload; and the release payload.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Licensing;

namespace TortaBex;

/// <summary>
/// Activation defaults to null, so the state can exist before any signed lease is held.
/// </summary>
internal sealed record OfflineState(
    string RequestId,
    string PrivateKey,
    string PublicKey,
    SignedLease? Activation = null);

internal sealed record PermanentPayload(
    int Version,
    string Kind,
    string ActivationId,
    string RequestId,
    string InstallationId,
    string PublicKey,
    long IssuedAt,
    LicenseInfo License);

internal sealed record ReleasePayload(
    int Version,
    string Kind,
    string ActivationId,
    string InstallationId,
    string ProductKey,
    bool TestMode);

public sealed record OfflineActivationRequest(
    int Version,
    string Kind,
    string RequestId,
    string InstallationId,
    string ProductKey,
    string EditionKey,
    string DeviceName,
    string AppVersion,
    bool TestMode,
    string PublicKey);
