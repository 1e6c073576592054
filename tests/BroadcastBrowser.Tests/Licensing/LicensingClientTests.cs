/*
 * Tests of the licensing client's online paths against RefusingServer, which records each
 * request's URI, authorization and JSON body and answers with a refusal code and status. They
 * cover starting and completing a device link, the callback check, refresh, deactivation and
 * installation calls. Each test checks both the error reported and what the client and its store
 * keep afterwards, often by starting a second client as a restart.
 */
using System.Text.Json;
using TortaBex;

namespace BroadcastBrowser.Tests.Licensing;

public sealed partial class LicensingClientTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own harness, which Dispose
    /// releases.
    /// </summary>
    readonly LicensingHarness harness = new();

    public void Dispose() => harness.Dispose();

    [Fact]
    public async Task StartingALinkAgainstARefusingServerReportsTheRefusalAndStaysUnlinked()
    {
        var server = new RefusingServer("access_denied");
        using var client = harness.Start(server);

        var error = await Assert.ThrowsAsync<SoftwareAuthException>(() => client.StartLinkAsync());

        Assert.Equal(("access_denied", "Refused: access_denied", 403), (error.Code, error.Message, error.HttpStatus));
        Assert.False(client.IsLinked);
        Assert.False(client.CanSave);
        var (uri, authorization, body) = Assert.Single(server.Requests);
        Assert.Equal(LicensingHarness.Options.Endpoint, uri);
        // No authorization header is sent before a link exists.
        Assert.Null(authorization);
        Assert.Equal("/api/installations/device", body.GetProperty("route").GetString());
        Assert.Equal("BROADCASTBROWSER", body.GetProperty("product").GetString());
        // The request carries a 48-character callback state.
        Assert.Equal(48, body.GetProperty("callback_state").GetString()!.Length);
    }

    [Fact]
    public async Task AnUnlicensedClientKeepsLicensedOutputsAndSavingLocked()
    {
        using var client = harness.Start(new RefusingServer());
        var path = Path.Combine(harness.Folder, "workspace.json");

        Assert.Equal("license_unverified", (await Assert.ThrowsAsync<SoftwareAuthException>(() => client.EnsureAuthorizedAsync())).Code);
        Assert.False(await client.IsAuthorizedAsync());
        Assert.Equal("license_unverified", (await Assert.ThrowsAsync<SoftwareAuthException>(() => client.SaveFileAsync(path, new byte[] { 1 }))).Code);
        // Nothing was written to the folder.
        Assert.Empty(Directory.GetFiles(harness.Folder));
    }

    [Theory]
    [InlineData("djpbrowser://register?result&stateab12", 0, true)]
    [InlineData("djpbrowser://register?result&stateab12", 600, false)]
    [InlineData("djpbrowser://register?result&stateother", 0, false)]
    [InlineData("djpbrowser://register?result&stateab12&extra", 0, false)]
    [InlineData("djpbrowser://register?result&result", 0, false)]
    [InlineData("djpbrowser://register?result&stateab12#x", 0, false)]
    [InlineData("djpbrowser://other?result&stateab12", 0, false)]
    public void AcceptCallbackAcceptsOnlyTheExactCallbackForThePendingLinkBeforeExpiry(string callback, int secondsLater, bool accepted)
    {
        using var client = harness.Start(new RefusingServer());
        // With no pending link, every callback is refused.
        Assert.False(client.AcceptCallback(new Uri(callback)));
        harness.Pending(client);
        harness.Clock.Advance(TimeSpan.FromSeconds(secondsLater));

        // Only the exact URI for the pending link set up by harness.Pending is accepted. Arriving
        // 600 seconds later, another state, an extra or repeated parameter, a fragment, or another
        // host each refuse it.
        Assert.Equal(accepted, client.AcceptCallback(new Uri(callback)));
    }

    [Theory]
    [InlineData("slow_down", true)]
    [InlineData("access_denied", false)]
    [InlineData("expired_token", false)]
    public async Task PollingKeepsThePendingLinkUntilTheServerDeniesOrExpiresIt(string refusal, bool stillPending)
    {
        var server = new RefusingServer(refusal, 400);
        using var client = harness.Start(server);
        harness.Pending(client);

        // slow_down leaves the link pending for another poll. access_denied and expired_token end
        // it, so the same callback is refused afterwards.
        Assert.Equal(refusal, (await Assert.ThrowsAsync<SoftwareAuthException>(() => client.CompleteLinkAsync())).Code);

        Assert.Equal("/api/installations/token", server.Route());
        Assert.Equal("device-1", server.Requests[^1].Body.GetProperty("device_code").GetString());
        Assert.Equal(stillPending, client.AcceptCallback(new Uri("djpbrowser://register?result&stateab12")));
        Assert.False(client.IsLinked);
    }

    [Fact]
    public async Task CompletingALinkWithNonePendingIsRefusedWithoutAskingTheServer()
    {
        var server = new RefusingServer();
        using var client = harness.Start(server);

        Assert.Equal("expired_token", (await Assert.ThrowsAsync<SoftwareAuthException>(() => client.CompleteLinkAsync())).Code);
        // With pendingLink the call checks the pending link and reports expired_token; without it,
        // the call checks the stored token and reports missing_token.
        Assert.Equal("expired_token", (await Assert.ThrowsAsync<SoftwareAuthException>(() => client.ListInstallationsAsync(pendingLink: true))).Code);
        Assert.Equal("missing_token", (await Assert.ThrowsAsync<SoftwareAuthException>(() => client.ListInstallationsAsync())).Code);
        Assert.Equal("missing_token", (await Assert.ThrowsAsync<SoftwareAuthException>(() => client.RefreshAsync())).Code);
        // Each call is refused locally, before any request is sent.
        Assert.Empty(server.Requests);
    }

    [Theory]
    [InlineData("unauthorized", false, false)]
    [InlineData("license_invalid", true, false)]
    [InlineData("request_failed", true, true)]
    public async Task ARefusedRefreshDropsWhatTheRefusalRevokesAndTheStoreKeepsIt(string refusal, bool linked, bool leaseKept)
    {
        harness.SaveLinked(new SignedLease("unknown", "e30", "AA"));
        var server = new RefusingServer(refusal, 401);
        using (var client = harness.Start(server))
        {
            Assert.Equal(refusal, (await Assert.ThrowsAsync<SoftwareAuthException>(() => client.RefreshAsync())).Code);
            // The refresh sends the stored token as a bearer header.
            Assert.Equal(("/api/licenses/verify", "Bearer token-1"), (server.Route(), server.Requests[0].Authorization));
        }

        using var restarted = harness.Start(new RefusingServer());
        // unauthorized drops both the link and the lease, license_invalid keeps the link but drops
        // the lease, and request_failed keeps both. The restart shows that the store kept the same
        // state.
        Assert.Equal(linked, restarted.IsLinked);
        Assert.Equal(leaseKept, harness.Store.Load()!.Lease != null);
    }

    [Fact]
    public async Task ANetworkFailureStaysANetworkErrorAndKeepsTheLink()
    {
        harness.SaveLinked();
        using var client = harness.Start(new RefusingServer(unreachable: true));

        // The transport exception is not wrapped in a SoftwareAuthException.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.RefreshAsync());

        Assert.True(client.IsLinked);
    }

    [Theory]
    [InlineData("unauthorized", false)]
    [InlineData("request_failed", true)]
    public async Task DeactivationClearsTheLinkUnlessTheServerRefusesForAnotherReason(string refusal, bool stillLinked)
    {
        harness.SaveLinked();
        var server = new RefusingServer(refusal, 401);
        using (var client = harness.Start(server))
        {
            // The task is started here and awaited below, so either outcome can be checked
            // afterwards.
            var deactivation = client.DeactivateAsync();
            // An unauthorized refusal lets deactivation complete and clears the link, while
            // request_failed throws and keeps it.
            if (stillLinked) await Assert.ThrowsAsync<SoftwareAuthException>(() => deactivation); else await deactivation;
            Assert.Equal("/api/installations/current", server.Route());
        }

        using var restarted = harness.Start(new RefusingServer());
        Assert.Equal(stillLinked, restarted.IsLinked);
    }

    [Theory]
    [InlineData("list")]
    [InlineData("release")]
    [InlineData("clock")]
    public async Task ServerCallsReportTheRefusal(string call)
    {
        harness.SaveLinked();
        var server = new RefusingServer("installation_revoked", 403);
        using var client = harness.Start(server);

        var error = await Assert.ThrowsAsync<SoftwareAuthException>(() => call switch
        {
            "list" => client.ListInstallationsAsync(),
            "release" => client.ReleaseInstallationAsync("other/pc"),
            _ => client.CheckClockAsync()
        });

        Assert.Equal("installation_revoked", error.Code);
        // The list query carries the current installation ID, and the released ID is escaped so
        // that "/" becomes %2F.
        Assert.Equal(call switch
        {
            "list" => "/api/installations?product=BROADCASTBROWSER&currentInstallationId=0123456789abcdef0123456789abcdef",
            "release" => "/api/installations/other%2Fpc",
            _ => "/api/time"
        }, server.Route());
    }

    [Theory]
    [InlineData("", 503)]
    [InlineData("""{"detail":"nope"}""", 500)]
    public async Task ARefusalWithoutAReadableCodeStillRefuses(string body, int status)
    {
        using var client = harness.Start(new RefusingServer(status: status, body: body));

        var error = await Assert.ThrowsAsync<SoftwareAuthException>(() => client.StartLinkAsync());

        // An empty body, or one with no code field, falls back to request_failed with the server's
        // status.
        Assert.Equal(("request_failed", status), (error.Code, error.HttpStatus));
    }
}
