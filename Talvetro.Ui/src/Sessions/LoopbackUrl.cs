namespace Talvetro.Ui.Sessions;

/// <summary>
/// Decides whether a URL scraped from an agent's terminal output may be
/// handed to the OS browser. Anything outside the http(s) schemes
/// (javascript:, file:, ...) must never reach <c>window.open</c>.
/// Pure function, isolated for testability.
/// </summary>
public static class LoopbackUrl
{
    /// <summary>
    /// Returns true for an absolute http(s) URL (normalized in
    /// <paramref name="normalized"/>); false otherwise. Wildcard hosts
    /// (0.0.0.0, [::]) normalize to localhost, since servers log a host the
    /// browser cannot open.
    /// </summary>
    public static bool TryForExternalBrowser(string? url, out string normalized)
    {
        // Callers get an empty string on every false return, never a partial value.
        normalized = "";
        if (string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }
        // Scheme is compared case-sensitively here, relying on Uri to report it lowercased.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return false;

        var host = uri.Host;
        normalized = (host == "0.0.0.0" || host == "[::]")
            ? new UriBuilder(uri) { Host = "localhost" }.Uri.AbsoluteUri
            : uri.AbsoluteUri;
        return true;
    }
}
