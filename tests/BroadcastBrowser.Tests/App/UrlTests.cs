/*
 * Checks how a single absolute web or file address is pulled from drag-and-drop data, whether it
 * arrives as text, bytes or a stream. It also checks how a link is picked from launch arguments
 * and how the app's own scheme is turned into a web address.
 */
using System.Text;
using BroadcastBrowser.App;

namespace BroadcastBrowser.Tests.App;

/// <summary>Addresses dropped on the window and handed over on the command line.</summary>
public sealed class UrlTests
{
    /// <summary>
    /// A trailing NUL, a leading byte-order mark and a CR/LF are stripped. In a uri-list the
    /// comment line is skipped and the first address wins. Text with no scheme, a javascript:
    /// address or an embedded tab gives null.
    /// </summary>
    [Theory]
    [InlineData("UniformResourceLocatorW", "https://example.com/a\0", "https://example.com/a")]
    [InlineData("UnicodeText", "\uFEFFfile:///shows/rundown.html\r\n", "file:///shows/rundown.html")]
    [InlineData("text/uri-list", "# dragged\r\nhttps://example.com/b\r\nhttps://example.com/c", "https://example.com/b")]
    [InlineData("Text", "example.com/no-scheme", null)]
    [InlineData("Text", "javascript:alert(1)", null)]
    [InlineData("Text", "https://example.com/a\tb", null)]
    public void DroppedTextGivesAnAbsoluteWebOrFileAddress(string format, string text, string? expected) =>
        Assert.Equal(expected, DroppedUrl.Read(format, text));

    [Theory]
    [InlineData("UniformResourceLocatorW")]
    [InlineData("UniformResourceLocator")]
    [InlineData("text/uri-list")]
    public void DroppedBytesAreDecodedForTheirFormat(string format)
    {
        // Formats ending in W are UTF-16, the others UTF-8; each payload carries the NUL that drop
        // data ends with.
        var encoding = format.EndsWith('W') ? Encoding.Unicode : Encoding.UTF8;
        Assert.Equal("https://example.com/page", DroppedUrl.Read(format, encoding.GetBytes("https://example.com/page\0")));
    }

    [Fact]
    public void DroppedStreamIsReadFromItsStartAndLeftWhereItWas()
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes("https://example.com/stream"));
        // Starting at position 5 shows that Read rewinds to the beginning and then puts the
        // position back.
        stream.Position = 5;
        Assert.Equal("https://example.com/stream", DroppedUrl.Read("text/uri-list", stream));
        Assert.Equal(5, stream.Position);
    }

    [Fact]
    public void LaunchArgumentsGiveTheFirstLinkAndRegistrationIsRecognised()
    {
        // Flags are skipped and the first link wins; with no link the result is the empty string,
        // not null.
        Assert.Equal("djpbrowser://example.com/show", LaunchUrl.FromArguments(["--flag", "djpbrowser://example.com/show", "https://example.com"]));
        Assert.Equal("", LaunchUrl.FromArguments(["--smoke-test", "results"]));
        // Only "register" as the host counts, not as a path segment.
        Assert.True(LaunchUrl.IsRegistration(new Uri("djpbrowser://register?code=1")));
        Assert.False(LaunchUrl.IsRegistration(new Uri("djpbrowser://example.com/register")));
    }

    /// <summary>
    /// The scheme match ignores case, and the custom scheme becomes https with path and query kept.
    /// Registration links, other schemes and non-URIs give null.
    /// </summary>
    [Theory]
    [InlineData("DJPBROWSER://example.com/show?x=1", "https://example.com/show?x=1")]
    [InlineData("http://example.com/", "http://example.com/")]
    [InlineData("djpbrowser://register?code=1", null)]
    [InlineData("ftp://example.com/file", null)]
    [InlineData("not a link", null)]
    public void LaunchLinkOpensOnlyWebAddresses(string value, string? expected) =>
        Assert.Equal(expected, LaunchUrl.WebAddress(value));
}
