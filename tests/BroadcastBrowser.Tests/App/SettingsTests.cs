/*
 * Checks that the workspace, favorites and preferences files load back what was saved. It also
 * checks that invalid workspace content is refused with InvalidDataException without touching the
 * file, and that replacing a workspace keeps a bounded set of backups. The constructor points the
 * static BrowserApplication.DataDirectory at a new temp folder, and Dispose deletes it, so each
 * test starts with no files. The named xUnit collection keeps the tests that use it from running
 * in parallel, since they all share that static.
 */
using BroadcastBrowser.App;
using BroadcastBrowser.Core;

namespace BroadcastBrowser.Tests.App;

/// <summary>Workspace, favorites and preferences files, each test in a fresh data directory.</summary>
[Collection("App data directory")]
public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
    /// folder name.
    /// </summary>
    public SettingsTests() => Directory.CreateDirectory(BrowserApplication.DataDirectory =
        Path.Combine(Path.GetTempPath(), "bb-app-" + Guid.NewGuid().ToString("N")));

    /// <summary>
    /// The recursive delete also removes the backup directory the workspace saves create.
    /// </summary>
    public void Dispose() => Directory.Delete(BrowserApplication.DataDirectory, true);

    /// <summary>
    /// A minimal workspace of one tab and one preview output, so successive saves differ only in
    /// the tab address.
    /// </summary>
    static ShowSettings Workspace(string address) => new([new(address)], [new("Program", "preview:1", "1080p30")]);

    [Fact]
    public async Task SavedWorkspaceLoadsBackWithItsTabsOutputsAndSessions()
    {
        // With a fresh directory, Load returns null instead of throwing.
        Assert.Null(ShowSettings.Load());
        var tab = Guid.NewGuid();
        var zenvarex = "zenvarex:" + Guid.NewGuid().ToString("N");
        // The tab's Id is reused by the output session, and the second output's device id is the
        // session's device id, so the round trip checks cross-references as well as plain values.
        var show = new ShowSettings(
            [new("https://example.com/clock", 1280, 720, 1.5, true, PageColorMode.Dark, tab, true, -6)],
            [new("Program", "preview:1", "1080p30"),
             new("Studio feed", zenvarex, "720p30", Keying: KeyingMode.AlphaLuma, AlphaLumaThreshold: 24, Filter: ResampleFilter.Cubic, AudioDeviceId: "embedded")],
            [new(zenvarex, true, tab)]);
        await show.SaveAsync();
        var loaded = ShowSettings.Load()!;
        Assert.Equal(show.Tabs, loaded.Tabs);
        Assert.Equal(show.Outputs, loaded.Outputs);
        Assert.Equal(show.OutputSessions, loaded.OutputSessions);
    }

    [Fact]
    public async Task ReplacingTheWorkspaceKeepsTheFiveNewestEarlierVersions()
    {
        // Seven distinct saves, addresses 0 to 6, replace content six times, which would make six
        // earlier versions if none were dropped.
        for (var i = 0; i < 7; i++) await Workspace("https://example.com/" + i).SaveAsync();
        // Saving unchanged content makes no backup.
        await Workspace("https://example.com/6").SaveAsync();
        // Backup names are expected to sort by save order under ordinal comparison.
        var backups = Directory.GetFiles(SettingsStorage.BackupDirectory).Order(StringComparer.Ordinal);
        // Trace: versions 0 to 5 were replaced, 0 is dropped as the oldest, which leaves 1 to 5.
        Assert.Equal(Enumerable.Range(1, 5).Select(i => "https://example.com/" + i), backups.Select(path => ShowSettings.Load(path)!.Tabs[0].Address));
        Assert.Equal("https://example.com/6", ShowSettings.Load()!.Tabs[0].Address);
    }

    /// <summary>
    /// Minimal valid fragments, repeated below to build the duplicate-entry cases.
    /// </summary>
    const string Tab = """{"Address":"https://example.com"}""";
    const string Output = """{"Name":"P","DeviceId":"preview:1","ModeId":"720p30"}""";

    /// <summary>
    /// Cases include a null document, null lists or elements, blank addresses or names, repeated
    /// tab Ids, an out-of-range gain, enum or threshold (256), two identical outputs, and two
    /// sessions for one device.
    /// </summary>
    [Theory]
    [InlineData("null")]
    [InlineData("""{"Tabs":[],"Outputs":null}""")]
    [InlineData("""{"Tabs":[null],"Outputs":[]}""")]
    [InlineData("""{"Tabs":[{"Address":" "}],"Outputs":[]}""")]
    [InlineData("""{"Tabs":[{"Address":"a","Id":"00000000-0000-0000-0000-000000000000"}],"Outputs":[]}""")]
    [InlineData("""{"Tabs":[{"Address":"a","Id":"6f9619ff-8b86-d011-b42d-00cf4fc964ff"},{"Address":"b","Id":"6f9619ff-8b86-d011-b42d-00cf4fc964ff"}],"Outputs":[]}""")]
    [InlineData("""{"Tabs":[{"Address":"a","AudioGainDb":6.5}],"Outputs":[]}""")]
    [InlineData("""{"Tabs":[{"Address":"a","ColorMode":7}],"Outputs":[]}""")]
    [InlineData("""{"Tabs":[],"Outputs":[{"Name":"P","DeviceId":"zenvarex:new","ModeId":"m"}]}""")]
    [InlineData("""{"Tabs":[],"Outputs":[{"Name":"P","DeviceId":"zenvarex:00000000000000000000000000000000","ModeId":"m"}]}""")]
    [InlineData("""{"Tabs":[],"Outputs":[{"Name":" ","DeviceId":"zenvarex:6f9619ff8b86d011b42d00cf4fc964ff","ModeId":"m"}]}""")]
    [InlineData("""{"Tabs":[],"Outputs":[{"Name":"P","DeviceId":"preview:1","ModeId":"m","Filter":9}]}""")]
    [InlineData("""{"Tabs":[],"Outputs":[{"Name":"P","DeviceId":"preview:1","ModeId":"m","AlphaLumaThreshold":256}]}""")]
    [InlineData("{\"Tabs\":[],\"Outputs\":[" + Output + "," + Output + "]}")]
    [InlineData("{\"Tabs\":[" + Tab + "],\"Outputs\":[" + Output + "],\"OutputSessions\":[{\"DeviceId\":\"a\",\"Running\":true},{\"DeviceId\":\"a\",\"Running\":false}]}")]
    public void InvalidWorkspaceIsRefusedAndLeftInPlace(string json)
    {
        File.WriteAllText(ShowSettings.FilePath, json);
        Assert.Throws<InvalidDataException>(() => ShowSettings.Load());
        // The text is unchanged after the throw, so Load neither rewrites nor replaces a file it
        // refuses.
        Assert.Equal(json, File.ReadAllText(ShowSettings.FilePath));
    }

    [Fact]
    public async Task FavoritesRoundTripKeepingTheFirstOfEachAddress()
    {
        // With no favorites file, Load yields one default bookmark.
        Assert.Equal("Studio Clock", Assert.Single(Bookmarks.Load()).Title);
        // The third entry repeats the first address, so only "Clock" is kept for it.
        await Bookmarks.SaveAsync([new("Clock", "https://example.com/clock"), new("Rundown", "file:///shows/rundown.html"), new("Clock again", "https://example.com/clock")]);
        Assert.Equal([new("Clock", "https://example.com/clock"), new Bookmark("Rundown", "file:///shows/rundown.html")], Bookmarks.Load());
    }

    [Theory]
    [InlineData("about:blank", true)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("pages/relative.html", false)]
    public async Task FavoritesFileWithAnInvalidAddressIsRefused(string address, bool valid)
    {
        // SaveAsync writes the address as given; the check happens in Load, which allows
        // about:blank but refuses a javascript: or relative address.
        await Bookmarks.SaveAsync([new("Page", address)]);
        if (valid) Assert.Equal(address, Assert.Single(Bookmarks.Load()).Address);
        else Assert.Throws<InvalidDataException>(() => Bookmarks.Load());
    }

    [Fact]
    public async Task PreferencesRoundTripAndDefaultToAutosave()
    {
        // With no preferences file, autosave defaults to on.
        Assert.True(AppPreferences.Load().AutoSaveWorkspaceOnExit);
        await new AppPreferences(false).SaveAsync();
        Assert.False(AppPreferences.Load().AutoSaveWorkspaceOnExit);
        // Unlike the workspace, a literal null here falls back to the defaults instead of
        // throwing.
        File.WriteAllText(Path.Combine(BrowserApplication.DataDirectory, "preferences.json"), "null");
        Assert.True(AppPreferences.Load().AutoSaveWorkspaceOnExit);
    }
}
