using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Options;
using Talvetro.Configuration;
using Talvetro.Services;

namespace Talvetro.Host.Mcp;

/// <summary>
/// Spawn-time environment for the <c>TALVETRO_MCP_*</c> env block
/// (<see cref="ISessionEnvProvider"/>).
///
/// Everything the block needs — the grant, the endpoint, the token's key — lives
/// in the same host, so there is no loopback round-trip and nothing to cache.
/// </summary>
public sealed class McpSessionEnvProvider : ISessionEnvProvider
{
    private static readonly IReadOnlyDictionary<string, string> None = new Dictionary<string, string>();

    private readonly IStateStore state;
    private readonly IOptionsMonitor<TalvetroOptions> options;
    private readonly McpAccess access;
    private readonly IServer server;

    public McpSessionEnvProvider(
        IStateStore state,
        IOptionsMonitor<TalvetroOptions> options,
        McpAccess access,
        IServer server)
    {
        this.state = state;
        this.options = options;
        this.access = access;
        this.server = server;
    }

    public IReadOnlyDictionary<string, string> GetSpawnEnvironment(SessionEnvContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // With MCP disabled the session gets no variables at all, so agents see no endpoint and no
        // token.
        if (!state.GetMcpEnabled())
        {
            return None;
        }

        return new Dictionary<string, string>
        {
            ["TALVETRO_MCP_URL"] = ResolveEndpointUrl(options.CurrentValue),
            ["TALVETRO_MCP_TOKEN"] = access.IssueToken(context.SessionId),
            ["TALVETRO_SESSION_ID"] = context.SessionId,
        };
    }

    /// <summary>
    /// What an agent should connect to. Configured explicitly when the endpoint is
    /// reached over a tunnel (<see cref="TalvetroOptions.McpPublicUrl"/>); otherwise
    /// derived from the port the host is actually listening on, falling back to 8080.
    /// </summary>
    private string ResolveEndpointUrl(TalvetroOptions o)
    {
        if (!string.IsNullOrWhiteSpace(o.McpPublicUrl))
        {
            return o.McpPublicUrl;
        }

        var addresses = server.Features.Get<IServerAddressesFeature>()?.Addresses;
        var port = 8080;
        if (addresses is not null)
        {
            // Prefer the plain-HTTP binding the MCP endpoint actually rides; an
            // https-only binding still advertises a usable http URL because the app
            // port is never TLS-terminated by Talvetro itself.
            var chosen = addresses.FirstOrDefault(a => a.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                         ?? addresses.FirstOrDefault();
            if (chosen is not null
                && Uri.TryCreate(chosen.Replace("*", "localhost").Replace("[::]", "localhost"), UriKind.Absolute, out var uri)
                && uri.Port > 0)
            {
                port = uri.Port;
            }
        }

        // Always loopback and plain HTTP, whatever scheme or host the chosen binding had.
        return $"http://127.0.0.1:{port}/mcp";
    }
}
