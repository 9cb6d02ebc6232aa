namespace Talvetro.Operations.Repo;

public static class GitRemoteUrl
{
    public static GitRemote? TryParse(string? url)
    {
        var remote = url?.Trim();
        if (string.IsNullOrEmpty(remote)) return null;

        string host;
        string pathPart;

        var schemeIdx = remote.IndexOf("://", StringComparison.Ordinal);
        if (schemeIdx >= 0)
        {
            // With a scheme, the host ends at the first slash after "://"; a URL with no path
            // after the host returns null.
            var after = remote[(schemeIdx + 3)..];
            var slash = after.IndexOf('/');
            if (slash < 0) return null;
            host = after[..slash];
            pathPart = after[(slash + 1)..];
        }
        else
        {
            var colon = remote.IndexOf(':');
            if (colon < 0) return null;
            host = remote[..colon];
            pathPart = remote[(colon + 1)..];
        }

        // User info and port are dropped, so "git@host:22" becomes "host".
        var at = host.LastIndexOf('@');
        if (at >= 0) host = host[(at + 1)..];
        var portColon = host.LastIndexOf(':');
        if (portColon >= 0) host = host[..portColon];
        if (string.IsNullOrEmpty(host)) return null;

        pathPart = pathPart.Trim('/');
        if (pathPart.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            pathPart = pathPart[..^4];

        var segments = pathPart.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 2) return null;

        // All segments but the last form the owner, so "group/sub/repo" gives owner "group/sub"
        // and name "repo"; fewer than two segments returns null.
        var owner = string.Join('/', segments[..^1]);
        var repoName = segments[^1];
        return new GitRemote(host.ToLowerInvariant(), owner, repoName);
    }

    public static string? HostOf(string? serverUrl)
    {
        if (!Uri.TryCreate(serverUrl?.Trim(), UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host)) return null;
        return uri.Host.ToLowerInvariant();
    }
}
