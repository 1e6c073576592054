/*
 * An immutable title-and-address pair for one favorite.
 */
namespace BroadcastBrowser.App;

internal sealed record Bookmark(string Title, string Address);
