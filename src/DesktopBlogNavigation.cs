namespace Nortatro.Client;

/// <summary>
/// Keeps the embedded blog on exact public article routes and formats readable URLs for
/// external browsers without leaking the desktop-only query marker.
/// </summary>
internal static class DesktopBlogNavigation
{
    private static readonly Uri SiteUri = new("https://app.example");

    public static Uri HomeUri { get; } = new(SiteUri, "/blog.html?client=windows");

    /// <summary>
    /// Comparing IdnHost lets an internationalized host spelling match its punycode form, and the
    /// port check rejects the same host on another port.
    /// </summary>
    public static bool IsBlogUri(Uri uri) => uri.IsAbsoluteUri &&
        uri.Scheme == Uri.UriSchemeHttps &&
        uri.IdnHost.Equals(SiteUri.IdnHost, StringComparison.OrdinalIgnoreCase) &&
        uri.Port == SiteUri.Port &&
        string.IsNullOrEmpty(uri.UserInfo) &&
        (uri.AbsolutePath == "/blog.html" ||
         (uri.AbsolutePath.StartsWith("/blog/", StringComparison.Ordinal) &&
          uri.AbsolutePath.EndsWith(".html", StringComparison.Ordinal)));

    public static Uri WithClientMode(Uri uri)
    {
        // Drops every existing client parameter, whatever its case or percent-encoding, so exactly
        // one remains; for example ?Client=web&x=1 becomes ?x=1&client=windows.
        IEnumerable<string> parameters = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(part => !Uri.UnescapeDataString(part.Split('=', 2)[0]).Equals("client", StringComparison.OrdinalIgnoreCase));
        return new UriBuilder(uri) { Query = string.Join('&', parameters.Append("client=windows")) }.Uri;
    }

    /// <summary>
    /// Only mailto links, or http/https links without user info, qualify.
    /// </summary>
    public static bool CanOpenExternally(Uri uri) =>
        uri.IsAbsoluteUri &&
        (uri.Scheme == Uri.UriSchemeMailto ||
         (string.IsNullOrEmpty(uri.UserInfo) && uri.Scheme is "https" or "http"));

    public static Uri ForExternalBrowser(Uri uri)
    {
        // Non-blog links pass through unchanged; blog links lose their client parameters.
        if (!IsBlogUri(uri))
        {
            return uri;
        }

        IEnumerable<string> parameters = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(part => !Uri.UnescapeDataString(part.Split('=', 2)[0]).Equals("client", StringComparison.OrdinalIgnoreCase));
        return new UriBuilder(uri) { Query = string.Join('&', parameters) }.Uri;
    }
}
