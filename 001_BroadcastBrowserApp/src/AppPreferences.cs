/*
 * Persists user preferences as indented JSON in the data directory; Load falls back to defaults
 * when the file is missing or deserializes to null, and Save blocks on the asynchronous write.
 */
using System.Text.Json;
using System.IO;

namespace BroadcastBrowser.App;

public sealed record AppPreferences(bool AutoSaveWorkspaceOnExit = true)
{
    private static string FilePath => Path.Combine(BrowserApplication.DataDirectory!, "preferences.json");
    private readonly JsonSerializerOptions options = new() { WriteIndented = true };

    public static AppPreferences Load() => File.Exists(FilePath)
        ? JsonSerializer.Deserialize<AppPreferences>(File.ReadAllText(FilePath)) ?? new()
        : new();

    public Task SaveAsync() => SettingsStorage.WriteAsync(FilePath, JsonSerializer.SerializeToUtf8Bytes(this, options));

    public void Save() => SaveAsync().GetAwaiter().GetResult();
}
