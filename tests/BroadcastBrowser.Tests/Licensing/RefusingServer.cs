using System.Net;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Time.Testing;
using TortaBex;

namespace BroadcastBrowser.Tests.Licensing;

/// <summary>
/// Stand-in licence server: it refuses every request with the given code, or fails it as a network
/// error, and records what the client sent. No request leaves the process.
/// </summary>
sealed class RefusingServer(string code = "access_denied", int status = 403, string? body = null, bool unreachable = false) : HttpMessageHandler
{
    public List<(Uri? Uri, string? Authorization, JsonElement Body)> Requests { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var sent = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken)).RootElement.Clone();
        Requests.Add((request.RequestUri, request.Headers.Authorization?.ToString(), sent));
        if (unreachable) throw new HttpRequestException("Connection refused.");
        return new HttpResponseMessage((HttpStatusCode)status)
        {
            Content = new StringContent(body ?? $$"""{"error":"{{code}}","message":"Refused: {{code}}"}""")
        };
    }

    public string Route(int index = -1) => Requests[index < 0 ? Requests.Count + index : index].Body.GetProperty("route").GetString()!;
}

/// <summary>A temporary store folder, a fake clock and a client built on them as the App builds it.</summary>
sealed class LicensingHarness : IDisposable
{
    public static readonly AuthOptions Options = new() { ProductKey = "BROADCASTBROWSER", CallbackUri = new Uri("djpbrowser://register") };

    public string Folder { get; } = Directory.CreateTempSubdirectory("tortabex-").FullName;
    public FakeTimeProvider Clock { get; } = new(new DateTimeOffset(2030, 6, 1, 12, 0, 0, TimeSpan.Zero));
    public CredentialStore Store => new(Folder);

    public LicensingClient Start(RefusingServer server) => new(Options, new ServerTimeClient(Options, server), Store, Clock);

    /// <summary>Saves a linked credential, as a completed registration leaves it.</summary>
    public void SaveLinked(SignedLease? lease = null)
        => Store.Save(new SavedCredential("0123456789abcdef0123456789abcdef", "token-1", lease, null));

    /// <summary>Puts a pending link in place, as a server that answered the link request would leave it.</summary>
    public static void Set(LicensingClient client, string field, object? value)
        => typeof(LicensingClient).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(client, value);

    public LinkRequest Pending(LicensingClient client)
    {
        var link = new LinkRequest
        {
            DeviceCode = "device-1", UserCode = "ABCD-EFGH", VerificationUri = new Uri("https://api.licensing.example/link"),
            Interval = 5, ExpiresIn = 600, CallbackState = "ab12", StartedAt = Clock.GetTimestamp()
        };
        Set(client, "linkRequest", link);
        return link;
    }

    public static LicenseInfo License(string product = "BROADCASTBROWSER", string? edition = null, bool allEditions = true, bool testMode = false)
        => new(true, "LIC-1", 1, product, "Broadcast Browser", 1, edition, edition, allEditions, "subscription", "active", null, 2, 3600, testMode, null);

    public void Dispose() => Directory.Delete(Folder, true);
}
