/*
 * Stores a show's tabs, outputs and optional output sessions as indented JSON in show.json under
 * the application data directory. Load returns null only when the file is not found. Otherwise it
 * deserializes the file and rejects null lists or entries, bad values and duplicate identities
 * with InvalidDataException. SaveAsync writes the serialized record through SettingsStorage, and
 * Save blocks on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace BroadcastBrowser.App;

public sealed record TabSettings(string Address, double Width = 1920, double Height = 1080, double Zoom = 0, bool TransparentBackground = false, PageColorMode ColorMode = PageColorMode.Default, Guid? Id = null, bool AudioMuted = false, double AudioGainDb = 0);

public sealed record OutputSessionSettings(string DeviceId, bool Running, Guid? TabId = null);

public sealed record ShowSettings(List<TabSettings> Tabs, List<DestinationSettings> Outputs,
    List<OutputSessionSettings>? OutputSessions = null)
{
    private readonly JsonSerializerOptions options = new() { WriteIndented = true };

    public static string FilePath => Path.Combine(BrowserApplication.DataDirectory, "show.json");

    public static ShowSettings? Load(string? path = null)
    {
        string json;
        // Only a missing file yields null; other read failures, such as a missing directory,
        // propagate.
        try { json = File.ReadAllText(path ?? FilePath); }
        catch (FileNotFoundException) { return null; }
        // The JSON literal null deserializes to null, which the show?.Tabs check then rejects.
        ShowSettings? show = JsonSerializer.Deserialize<ShowSettings>(json);
        if (show?.Tabs == null || show.Outputs == null ||
            show.Tabs.Any(t => t == null) || show.Outputs.Any(o => o == null) ||
            show.OutputSessions?.Any(s => s == null) == true)
            throw new InvalidDataException("The workspace is missing its tab or output settings, or contains an empty entry.");
        // Tabs without an Id are exempt from the uniqueness count. Two tabs sharing one Id give 1
        // distinct against 2 counted, so loading fails. Outputs whose DeviceId starts with the
        // prefix need a non-empty Guid after it, and a Name of 1 to 128 trimmed characters with no
        // NUL. Gain must be finite and within -60..6.
        if (show.Tabs.Any(t => string.IsNullOrWhiteSpace(t.Address) || t.Id == Guid.Empty ||
                !Enum.IsDefined(t.ColorMode) || !double.IsFinite(t.AudioGainDb) || t.AudioGainDb is < -60 or > 6) ||
            show.Tabs.Where(t => t.Id.HasValue).Select(t => t.Id).Distinct().Count() != show.Tabs.Count(t => t.Id.HasValue) ||
            show.Outputs.Any(o => string.IsNullOrWhiteSpace(o.DeviceId) || string.IsNullOrWhiteSpace(o.ModeId) ||
                (o.DeviceId.StartsWith("zenvarex:", StringComparison.Ordinal) &&
                 (!Guid.TryParse(o.DeviceId["zenvarex:".Length..], out var id) || id == Guid.Empty ||
                  string.IsNullOrWhiteSpace(o.Name) || o.Name.Trim().Length > 128 || o.Name.Contains('\0'))) ||
                !Enum.IsDefined(o.Alpha) || !Enum.IsDefined(o.Scale) || !Enum.IsDefined(o.Filter) ||
                !Enum.IsDefined(o.EffectiveKeying) || o.AlphaLumaThreshold is < 0 or > 255) ||
            show.Outputs.Select(o => o.DeviceId).Distinct().Count() != show.Outputs.Count ||
            show.OutputSessions?.Any(s => string.IsNullOrWhiteSpace(s.DeviceId)) == true ||
            (show.OutputSessions != null && show.OutputSessions.Select(s => s.DeviceId).Distinct().Count() != show.OutputSessions.Count))
            throw new InvalidDataException("The workspace contains invalid settings or duplicate tab/output identities.");
        return show;
    }

    public Task SaveAsync() => SettingsStorage.WriteAsync(FilePath, JsonSerializer.SerializeToUtf8Bytes(this, options), true);
    /// <summary>
    /// Blocks the caller until the asynchronous write finishes.
    /// </summary>
    public void Save() => SaveAsync().GetAwaiter().GetResult();
}
