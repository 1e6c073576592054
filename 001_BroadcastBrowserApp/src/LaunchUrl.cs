/*
 * Picks the launch target from command-line arguments and turns it into a usable web address:
 * registration links of the custom scheme yield null, the custom scheme is rewritten to https, and
 * only absolute http or https addresses with a host are returned.
 */
using System;
using System.Linq;

namespace BroadcastBrowser.App;

internal static class LaunchUrl
{
    /// <summary>
    /// Returns the first argument with an accepted prefix, or an empty string when none matches.
    /// </summary>
    internal static string FromArguments(string[] args) =>
        args.FirstOrDefault(value =>
            value.StartsWith("djpbrowser:", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) ?? "";

    internal static bool IsRegistration(Uri uri) =>
        uri.Scheme.Equals("djpbrowser", StringComparison.OrdinalIgnoreCase) &&
        uri.Host.Equals("register", StringComparison.OrdinalIgnoreCase);

    internal static string? WebAddress(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) || IsRegistration(uri))
            return null;
        if (value.StartsWith("djpbrowser://", StringComparison.OrdinalIgnoreCase))
            value = "https://" + value["djpbrowser://".Length..];
        return Uri.TryCreate(value, UriKind.Absolute, out uri) &&
            uri.Scheme is "https" or "http" &&
            !string.IsNullOrEmpty(uri.Host)
                ? value
                : null;
    }
}
