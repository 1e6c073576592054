/*
 * Loads and saves the favorites list as indented JSON in bookmarks.json under the application data
 * directory. Load returns a single default entry when the file is missing, throws
 * InvalidDataException for a null document or any entry with a blank title or an address that
 * fails IsValidAddress, and drops repeated addresses. SaveAsync serializes to UTF-8 bytes and
 * leaves the writing to SettingsStorage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace BroadcastBrowser.App;

// Presentation favorites are independent of live runtime settings and can be replaced atomically.
internal static class Bookmarks
{
    private static string FilePath =>
        Path.Combine(BrowserApplication.DataDirectory, "bookmarks.json");

    /// <summary>
    /// Accepts only absolute URIs using http, https, file or about; relative paths and other
    /// schemes return false.
    /// </summary>
    internal static bool IsValidAddress(string? address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri)
        && uri.Scheme is "http" or "https" or "file" or "about";

    internal static List<Bookmark> Load()
    {
        if (!File.Exists(FilePath))
        {
            return [new("Studio Clock", "https://clock.example/clock.php")];
        }
        var bookmarks = JsonSerializer.Deserialize<List<Bookmark>>(File.ReadAllText(FilePath))
            ?? throw new InvalidDataException("The favorites file is empty.");
        if (bookmarks.Any(b => b is null || string.IsNullOrWhiteSpace(b.Title) || !IsValidAddress(b.Address)))
        {
            throw new InvalidDataException("The favorites file contains an invalid bookmark.");
        }
        // Keeps the first bookmark for each address; the comparison is ordinal, so addresses
        // differing only in letter case both remain.
        return bookmarks.DistinctBy(b => b.Address, StringComparer.Ordinal).ToList();
    }

    internal static Task SaveAsync(IEnumerable<Bookmark> bookmarks) =>
        SettingsStorage.WriteAsync(FilePath, JsonSerializer.SerializeToUtf8Bytes(
            bookmarks, new JsonSerializerOptions { WriteIndented = true }), false);
}
