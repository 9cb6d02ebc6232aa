using Microsoft.AspNetCore.DataProtection;

namespace Talvetro.Host.Mcp;

/// <summary>
/// Per-session bearer tokens for the MCP endpoint.
///
/// The MCP endpoint lives on the application port, where the front-door cookie
/// gate does not apply, so these tokens are what gates a caller.
///
/// Tokens are sealed by ASP.NET Core data protection, so they need no store.
/// </summary>
public sealed class McpAccess
{
    private static readonly TimeSpan Ttl = TimeSpan.FromDays(7);

    private readonly IDataProtector protector;

    public McpAccess(IDataProtectionProvider dataProtection)
    {
        // The purpose string isolates these tokens: a payload protected under another purpose, or
        // a renamed purpose, will not unprotect here.
        protector = dataProtection.CreateProtector("Talvetro.Mcp.v1");
    }

    /// <summary>Seal a session id into a time-limited bearer token.</summary>
    public string IssueToken(string sessionId)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionId);
        return IssueToken(sessionId, DateTimeOffset.UtcNow.Add(Ttl));
    }

    internal string IssueToken(string sessionId, DateTimeOffset expiry)
        => protector.Protect($"{sessionId}|{expiry.ToUnixTimeSeconds()}");

    /// <summary>
    /// The session id a token names, or <c>null</c> when it is absent, forged, or
    /// past expiry. Expiry is enforced here rather than left to the unprotector, so a
    /// long-running session eventually forces a reconnect.
    /// </summary>
    public string? ResolveSessionId(string? token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        try
        {
            var raw = protector.Unprotect(token);
            var split = raw.LastIndexOf('|');
            // Returns null for a payload with no separator, or with one at position 0 (an empty
            // session id).
            if (split <= 0)
            {
                return null;
            }

            var sessionId = raw[..split];
            var expiry = long.Parse(raw[(split + 1)..]);
            // Strict less-than, so a token is already invalid at its exact expiry second.
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds() < expiry ? sessionId : null;
        }
        catch
        {
            return null;
        }
    }
}
