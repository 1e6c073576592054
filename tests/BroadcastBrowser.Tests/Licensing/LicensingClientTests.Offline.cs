/*
 * Tests of the offline licensing paths and of lease and licence verification, sharing the per-test
 * harness set up in LicensingClientTests.cs. A client facing a refusing server can still export an
 * offline activation request, and the store keeps that request across restarts. An imported
 * activation file or a stored lease is refused unless its signature verifies, and a refused one
 * leaves the client unable to save. LeaseVerifier.ValidateLicense refuses licences for another
 * product, for test mode, or for another edition.
 */
using System.Text.Json;
using TortaBex;

namespace BroadcastBrowser.Tests.Licensing;

public sealed partial class LicensingClientTests
{
    static readonly string UnknownKey = new('0', 16);

    /// <summary>
    /// Base64url without padding: "a" encodes as "YQ==" and becomes "YQ", with '+' and '/' turned
    /// into '-' and '_'.
    /// </summary>
    static string Encoded(string json) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public async Task TheOfflineRequestAndItsInstallationComeBackFromTheStoreAfterARestart()
    {
        var first = Path.Combine(harness.Folder, "first.json");
        var second = Path.Combine(harness.Folder, "second.json");
        using (var client = harness.Start(new RefusingServer()))
            await client.ExportOfflineRequestAsync(first);

        using var restarted = harness.Start(new RefusingServer());
        await restarted.ExportOfflineRequestAsync(second);

        // Equal files show that the request ID, installation ID and public key all came back from
        // the store.
        Assert.Equal(File.ReadAllText(first), File.ReadAllText(second));
        var request = JsonDocument.Parse(File.ReadAllText(first)).RootElement;
        Assert.Equal("zenvarex-software-auth-permanent-activation-request", request.GetProperty("kind").GetString());
        Assert.Equal("BROADCASTBROWSER", request.GetProperty("product_key").GetString());
        Assert.StartsWith("-----BEGIN PUBLIC KEY-----", request.GetProperty("public_key").GetString());
        // The exported file carries only the public key.
        Assert.DoesNotContain("PRIVATE", File.ReadAllText(first));
        Assert.False(restarted.IsLinked);
        // Exporting a request links nothing and unlocks no saving.
        Assert.False(restarted.CanSave);
    }

    [Theory]
    [InlineData("null")]
    [InlineData("oversized")]
    [InlineData("unknown key")]
    [InlineData("bad signature")]
    public async Task AMalformedOrUntrustedActivationFileIsRefused(string kind)
    {
        using var client = harness.Start(new RefusingServer());
        var requestPath = Path.Combine(harness.Folder, "request.json");
        await client.ExportOfflineRequestAsync(requestPath);
        var request = JsonDocument.Parse(File.ReadAllText(requestPath)).RootElement;
        // Everything but the signature fits the request, so only the signature check can refuse it.
        var payload = Encoded(JsonSerializer.Serialize(new PermanentPayload(2, "zenvarex-software-auth-permanent-activation", Guid.NewGuid().ToString(),
            request.GetProperty("request_id").GetString()!, request.GetProperty("installation_id").GetString()!, request.GetProperty("public_key").GetString()!,
            1, LicensingHarness.License() with { LicenseModel = "one_time" }), global::Licensing.JsonDefaults.Options));
        var path = Path.Combine(harness.Folder, "activation.json");
        File.WriteAllText(path, kind switch
        {
            "null" => "null",
            "oversized" => new string(' ', 64 * 1024 + 1),
            _ => JsonSerializer.Serialize(new SignedLease(kind == "unknown key" ? UnknownKey : ProductionLicenseTrust.KeyId, payload, new string('A', 512)), global::Licensing.JsonDefaults.Options)
        });

        // All four kinds of file surface as license_mismatch.
        Assert.Equal("license_mismatch", (await Assert.ThrowsAsync<SoftwareAuthException>(() => client.ImportOfflineActivationAsync(path))).Code);

        Assert.False(client.IsPermanentOffline);
        Assert.False(client.CanSave);
        // The store's offline activation stays empty.
        Assert.Null(harness.Store.Load()!.Offline!.Activation);
    }

    [Fact]
    public async Task WithoutAPermanentActivationThereIsNoReleaseToExport()
    {
        using var client = harness.Start(new RefusingServer());
        var path = Path.Combine(harness.Folder, "release.json");

        Assert.Equal("missing_token", (await Assert.ThrowsAsync<SoftwareAuthException>(() => client.ExportOfflineReleaseAsync(path))).Code);
        // The refusal comes before any file is created.
        Assert.False(File.Exists(path));
    }

    const string Installation = "0123456789abcdef0123456789abcdef";

    /// <summary>A lease that fits this installation and product in all but its signature.</summary>
    static readonly string LeaseBody = Encoded(JsonSerializer.Serialize(
        new LeasePayload(1, Installation, 1_900_000_000, 2_000_000_000, LicensingHarness.License()), global::Licensing.JsonDefaults.Options));

    /// <summary>
    /// In order, the cases are: all fields null, the UnknownKey id, the production key id with a
    /// made-up signature, a signature that is not base64, and a body padded by 32 KiB.
    /// </summary>
    public static TheoryData<SignedLease> BadLeases => new()
    {
        new SignedLease(null, null, null),
        new SignedLease(UnknownKey, LeaseBody, new string('A', 512)),
        new SignedLease(ProductionLicenseTrust.KeyId, LeaseBody, new string('A', 512)),
        new SignedLease(ProductionLicenseTrust.KeyId, LeaseBody, "not base64!"),
        new SignedLease(ProductionLicenseTrust.KeyId, LeaseBody + new string('A', 32 * 1024), new string('A', 512))
    };

    [Theory, MemberData(nameof(BadLeases))]
    public void ALeaseThatDoesNotVerifyIsRefusedAndNotTakenIntoForceAfterARestart(SignedLease lease)
    {
        Assert.Equal("invalid_signature", Assert.Throws<SoftwareAuthException>(
            () => LeaseVerifier.Verify(lease, LicensingHarness.Options, Installation)).Code);

        // The same lease is written to the store as though linked. On restart, the client stays
        // linked but takes no licence, expiry or save right from the lease.
        harness.SaveLinked(lease);
        using var client = harness.Start(new RefusingServer());
        Assert.True(client.IsLinked);
        Assert.Null(client.License);
        Assert.Null(client.OfflineValidUntil);
        Assert.False(client.CanSave);
    }

    public static TheoryData<LicenseInfo?> ForeignLicences => new()
    {
        null,
        LicensingHarness.License(product: "OTHERPRODUCT"),
        LicensingHarness.License(testMode: true),
        LicensingHarness.License(edition: "other", allEditions: false)
    };

    [Theory, MemberData(nameof(ForeignLicences))]
    public void ALicenceForAnotherProductModeOrEditionIsRefused(LicenseInfo? license)
    {
        var options = LicensingHarness.Options with { EditionKey = "pro" };

        // license! passes the null case straight through to the validator, which refuses it with
        // the same code.
        Assert.Equal("license_invalid", Assert.Throws<SoftwareAuthException>(() => LeaseVerifier.ValidateLicense(license!, options)).Code);
    }
}
