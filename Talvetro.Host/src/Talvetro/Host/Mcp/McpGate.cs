using Microsoft.AspNetCore.Http;
using ModelContextProtocol;
using Talvetro.Operations.State;
using Talvetro.Services;

namespace Talvetro.Host.Mcp;

/// <summary>
/// Resolves the calling MCP session and enforces the folder-wide grants.
///
/// The MCP endpoint rides the application port, so the front-door cookie gate is
/// no guard here — the bearer token is.
///
/// Grants are checked per call against <see cref="IStateStore"/>, not at connect
/// time: an agent that is already connected must not keep a capability the user has
/// revoked.
/// </summary>
public sealed class McpGate
{
    /// <summary>Header for clients that cannot set <c>Authorization</c>.</summary>
    public const string TokenHeader = "X-Talvetro-Mcp-Token";

    private readonly IHttpContextAccessor http;
    private readonly McpAccess access;
    private readonly ISessionManager sessions;
    private readonly IStateStore state;

    public McpGate(IHttpContextAccessor http, McpAccess access, ISessionManager sessions, IStateStore state)
    {
        this.http = http;
        this.access = access;
        this.sessions = sessions;
        this.state = state;
    }

    /// <summary>Resolve the calling session from its bearer token.</summary>
    /// <exception cref="McpException">No valid token, or its session has gone away.</exception>
    public IPtySession RequireSession()
    {
        var context = http.HttpContext ?? throw new McpException("No request context for this MCP call.");
        var token = ExtractToken(context);
        var sessionId = access.ResolveSessionId(token);
        if (sessionId is null)
        {
            throw new McpException("Missing or invalid Talvetro MCP token.");
        }

        // A valid token whose session has since ended is refused, so a token never outlives its
        // session.
        return sessions.Get(sessionId) ?? throw new McpException("This session is no longer running.");
    }

    /// <summary>
    /// Throw unless the folder-wide grant for <paramref name="capability"/> covers
    /// <paramref name="tier"/>. Separate from <see cref="RequireSession"/> so a tool
    /// can validate the session before paying for the grant lookup, and so the two
    /// failure modes stay distinguishable to the agent.
    /// </summary>
    public void RequireGrant(McpCapabilityId capability, McpTier tier)
    {
        // Read from the state store on every call, so a grant the user revokes takes effect on the
        // next tool call.
        if (state.GetMcpGrant(capability, tier))
        {
            return;
        }

        var capabilityName = McpCapabilityCatalog.Describe(capability).Name;
        var tierName = tier.ToString().ToLowerInvariant();
        throw new McpException(
            $"Not permitted: this Talvetro has not granted the '{capabilityName}' capability's {tierName} tier to agents. " +
            $"The user can grant it in Settings → Integrations → MCP server ({capabilityName} → {tierName}). " +
            $"It covers: {McpCapabilityCatalog.Scope(capability, tier)}");
    }

    /// <summary>Session plus grant in one call — the common tool prologue.</summary>
    public IPtySession Require(McpCapabilityId capability, McpTier tier)
    {
        // Session is checked first, so a caller with no valid token gets the token error, never
        // details of the grants.
        var session = RequireSession();
        RequireGrant(capability, tier);
        return session;
    }

    private static string? ExtractToken(HttpContext ctx)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        // An Authorization header starting "Bearer " wins, even when it is empty after the prefix;
        // the custom header is read only when that prefix is absent.
        if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return auth["Bearer ".Length..].Trim();
        }

        var header = ctx.Request.Headers[TokenHeader].ToString();
        return string.IsNullOrWhiteSpace(header) ? null : header.Trim();
    }
}
