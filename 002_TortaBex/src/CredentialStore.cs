using System;
using System.IO;
using System.Text.Json;
using Licensing;

namespace TortaBex;

/// <summary>
/// Keeps the installation's saved credential in one file in the user's profile. A save goes through
/// a temporary file moved over the old one and read back, so the file is replaced whole or not at
/// all; any failure is thrown to the caller.
/// </summary>
internal sealed class CredentialStore
{
    private readonly string path;

    internal CredentialStore(string folder) => path = Path.Combine(folder, "credential.json");

    /// <summary>The per-user folder for one product, for example %LOCALAPPDATA%\TortaBex\PRODUCT.</summary>
    internal static string UserFolder(AuthOptions options) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TortaBex", options.ProductKey);

    /// <summary>Returns null when nothing was saved yet.</summary>
    internal SavedCredential? Load() => File.Exists(path)
        ? JsonSerializer.Deserialize<SavedCredential>(File.ReadAllText(path), JsonDefaults.Options)
        : null;

    internal void Save(SavedCredential credential)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        LicensingClient.WriteVerified(path, JsonSerializer.Serialize(credential, JsonDefaults.Options), CancellationToken.None);
    }
}
