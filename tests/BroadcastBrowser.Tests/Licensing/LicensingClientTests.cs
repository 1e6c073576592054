using System.Text.Json;
using TortaBex;

namespace BroadcastBrowser.Tests.Licensing;

public sealed partial class LicensingClientTests : IDisposable
{
    readonly LicensingHarness harness = new();

    public void Dispose() => harness.Dispose();

    [Fact]
    public async Task Starting_a_link_against_a_refusing_server_reports_the_refusal_and_stays_unlinked()
    {
        var server = new RefusingServer("access_denied");
        using var client = harness.Start(server);

        var error = await Assert.ThrowsAsync<SoftwareAuthException>(() => client.StartLinkAsync());

        Assert.Equal(("access_denied", "Refused: access_denied", 403), (error.Code, error.Message, error.HttpStatus));
        Assert.False(client.IsLinked);
        Assert.False(client.CanSave);
        var (uri, authorization, body) = Assert.Single(server.Requests);
        Assert.Equal(LicensingHarness.Options.Endpoint, uri);
        Assert.Null(authorization);
        Assert.Equal("/api/installations/device", body.GetProperty("route").GetString());
        Assert.Equal("BROADCASTBROWSER", body.GetProperty("product").GetString());
        Assert.Equal(48, body.GetProperty("callback_state").GetString()!.Length);
    }

    [Fact]
    public async Task An_unlicensed_client_keeps_licensed_outputs_and_saving_locked()
    {
        using var client = harness.Start(new RefusingServer());
        var path = Path.Combine(harness.Folder, "workspace.json");

        Assert.Equal("license_unverified", (await Assert.ThrowsAsync<SoftwareAuthException>(() => client.EnsureAuthorizedAsync())).Code);
        Assert.False(await client.IsAuthorizedAsync());
        Assert.Equal("license_unverified", (await Assert.ThrowsAsync<SoftwareAuthException>(() => client.SaveFileAsync(path, new byte[] { 1 }))).Code);
        Assert.Empty(Directory.GetFiles(harness.Folder));
    }

    public static TheoryData<string> Unusable => new() { "none", "expired", "grace ended", "suspended", "invalid", "clock turned back" };

    [Theory, MemberData(nameof(Unusable))]
    public void CanSave_is_false_for_a_licence_that_is_missing_lapsed_or_behind_a_turned_back_clock(string state)
    {
        var now = harness.Clock.GetUtcNow();
        if (state == "clock turned back") harness.SaveLinked(lastSeen: now.AddMinutes(6));
        using var client = harness.Start(new RefusingServer());
        var license = state switch
        {
            "none" => null,
            "expired" => LicensingHarness.License(expiresAt: now.AddSeconds(-1)),
            "suspended" => LicensingHarness.License("suspended"),
            "invalid" => LicensingHarness.License(valid: false),
            _ => LicensingHarness.License(expiresAt: now.AddDays(30))
        };
        LicensingHarness.Set(client, "currentLicense", license);
        LicensingHarness.Set(client, "offlineUntil", state == "grace ended" ? now.AddSeconds(-1) : now.AddDays(1));

        Assert.False(client.CanSave);
    }

    [Theory]
    [InlineData("djpbrowser://register?result&stateab12", 0, true)]
    [InlineData("djpbrowser://register?stateab12&result", 0, true)]
    [InlineData("djpbrowser://register?result&stateab12", 600, false)]
    [InlineData("djpbrowser://register?result&stateother", 0, false)]
    [InlineData("djpbrowser://register?result&stateab12&extra", 0, false)]
    [InlineData("djpbrowser://register?result&result", 0, false)]
    [InlineData("djpbrowser://register?stateab12", 0, false)]
    [InlineData("djpbrowser://register?result&stateab12#x", 0, false)]
    [InlineData("djpbrowser://other?result&stateab12", 0, false)]
    [InlineData("https://register/?result&stateab12", 0, false)]
    public void AcceptCallback_accepts_only_the_exact_callback_for_the_pending_link_before_expiry(string callback, int secondsLater, bool accepted)
    {
        using var client = harness.Start(new RefusingServer());
        Assert.False(client.AcceptCallback(new Uri(callback)));
        harness.Pending(client);
        harness.Clock.Advance(TimeSpan.FromSeconds(secondsLater));

        Assert.Equal(accepted, client.AcceptCallback(new Uri(callback)));
    }

    [Theory]
    [InlineData("authorization_pending", true)]
    [InlineData("slow_down", true)]
    [InlineData("access_denied", false)]
    [InlineData("expired_token", false)]
    public async Task Polling_keeps_the_pending_link_until_the_server_denies_or_expires_it(string refusal, bool stillPending)
    {
        var server = new RefusingServer(refusal, 400);
        using var client = harness.Start(server);
        harness.Pending(client);

        Assert.Equal(refusal, (await Assert.ThrowsAsync<SoftwareAuthException>(() => client.CompleteLinkAsync())).Code);

        Assert.Equal("/api/installations/token", server.Route());
        Assert.Equal("device-1", server.Requests[^1].Body.GetProperty("device_code").GetString());
        Assert.Equal(stillPending, client.AcceptCallback(new Uri("djpbrowser://register?result&stateab12")));
        Assert.False(client.IsLinked);
    }

    [Fact]
    public async Task Completing_a_link_with_none_pending_is_refused_without_asking_the_server()
    {
        var server = new RefusingServer();
        using var client = harness.Start(server);

        Assert.Equal("expired_token", (await Assert.ThrowsAsync<SoftwareAuthException>(() => client.CompleteLinkAsync())).Code);
        Assert.Equal("expired_token", (await Assert.ThrowsAsync<SoftwareAuthException>(() => client.ListInstallationsAsync(pendingLink: true))).Code);
        Assert.Equal("missing_token", (await Assert.ThrowsAsync<SoftwareAuthException>(() => client.ListInstallationsAsync())).Code);
        Assert.Equal("missing_token", (await Assert.ThrowsAsync<SoftwareAuthException>(() => client.RefreshAsync())).Code);
        Assert.Empty(server.Requests);
    }

    [Theory]
    [InlineData("unauthorized", false, false)]
    [InlineData("installation_revoked", false, false)]
    [InlineData("license_invalid", true, false)]
    [InlineData("clock_changed", true, false)]
    [InlineData("request_failed", true, true)]
    public async Task A_refused_refresh_drops_what_the_refusal_revokes_and_the_store_keeps_it(string refusal, bool linked, bool leaseKept)
    {
        harness.SaveLinked(new SignedLease("unknown", "e30", "AA"));
        var server = new RefusingServer(refusal, 401);
        using (var client = harness.Start(server))
        {
            Assert.Equal(refusal, (await Assert.ThrowsAsync<SoftwareAuthException>(() => client.RefreshAsync())).Code);
            Assert.Equal(("/api/licenses/verify", "Bearer token-1"), (server.Route(), server.Requests[0].Authorization));
        }

        using var restarted = harness.Start(new RefusingServer());
        Assert.Equal(linked, restarted.IsLinked);
        Assert.Equal(leaseKept, harness.Store.Load()!.Lease != null);
    }

    [Fact]
    public async Task A_network_failure_stays_a_network_error_and_keeps_the_link()
    {
        harness.SaveLinked();
        using var client = harness.Start(new RefusingServer(unreachable: true));

        await Assert.ThrowsAsync<HttpRequestException>(() => client.RefreshAsync());

        Assert.True(client.IsLinked);
    }

    [Theory]
    [InlineData("unauthorized", false)]
    [InlineData("request_failed", true)]
    public async Task Deactivation_clears_the_link_unless_the_server_refuses_for_another_reason(string refusal, bool stillLinked)
    {
        harness.SaveLinked();
        var server = new RefusingServer(refusal, 401);
        using (var client = harness.Start(server))
        {
            var deactivation = client.DeactivateAsync();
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
    public async Task Server_calls_report_the_refusal(string call)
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
        Assert.Equal(call switch
        {
            "list" => "/api/installations?product=BROADCASTBROWSER&currentInstallationId=0123456789abcdef0123456789abcdef",
            "release" => "/api/installations/other%2Fpc",
            _ => "/api/time"
        }, server.Route());
    }

    [Theory]
    [InlineData("", 503)]
    [InlineData("<html>busy</html>", 502)]
    [InlineData("""{"detail":"nope"}""", 500)]
    public async Task A_refusal_without_a_readable_code_still_refuses(string body, int status)
    {
        using var client = harness.Start(new RefusingServer(status: status, body: body));

        var error = await Assert.ThrowsAsync<SoftwareAuthException>(() => client.StartLinkAsync());

        Assert.Equal(("request_failed", status), (error.Code, error.HttpStatus));
    }
}
