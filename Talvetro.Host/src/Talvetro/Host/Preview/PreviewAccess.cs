using System.Collections.Concurrent;
using Microsoft.AspNetCore.DataProtection;

namespace Talvetro.Host.Preview;

/// <summary>
/// The gate of the preview hosts: the <c>talvetro_preview</c> cookie token that
/// <c>/preview/session</c> hands out and <see cref="PreviewProxyMiddleware"/> checks, and the
/// client addresses trusted when <c>PreviewRequireTrustedIp</c> is on.
///
/// Tokens are sealed by ASP.NET Core data protection, so they need no store. Trusted addresses
/// live in memory and are gone after a restart, until the browser fetches a new session.
/// </summary>
public sealed class PreviewAccess
{
    private static readonly TimeSpan Ttl = TimeSpan.FromHours(12);

    private readonly ITimeLimitedDataProtector protector;
    private readonly ConcurrentDictionary<string, byte> trustedIps = new(StringComparer.Ordinal);

    public PreviewAccess(IDataProtectionProvider dataProtection)
    {
        // The purpose string isolates these tokens from the MCP ones and any other protected payload.
        protector = dataProtection.CreateProtector("Talvetro.Preview.v1").ToTimeLimitedDataProtector();
    }

    /// <summary>How long an issued token stays valid; also the cookie's Max-Age.</summary>
    public TimeSpan TokenLifetime => Ttl;

    /// <summary>Seal a time-limited preview token.</summary>
    public string IssueToken()
        => protector.Protect("preview", Ttl);

    /// <summary>
    /// False when the token is absent, forged, or past expiry; the time-limited protector refuses
    /// an expired token.
    /// </summary>
    public bool ValidateToken(string? token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }

        try
        {
            return protector.Unprotect(token) == "preview";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Trust a client address (as <c>RemoteIpAddress.ToString()</c> gives it); null or empty is ignored.</summary>
    public void TrustIp(string? ip)
    {
        if (!string.IsNullOrEmpty(ip))
        {
            trustedIps[ip] = 0;
        }
    }

    public bool IsIpTrusted(string? ip) => !string.IsNullOrEmpty(ip) && trustedIps.ContainsKey(ip);
}
