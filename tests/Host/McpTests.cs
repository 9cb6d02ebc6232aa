/*
 * Connects to the embedded MCP endpoint as an agent running in a session would. A session is
 * started through the dispatcher, and its bash dumps its TALVETRO_* environment to a file. The
 * test reads the URL and bearer token from that file and connects with an MCP client over
 * streamable HTTP. Tool calls are then checked against the MCP on switch, the session token, and
 * the per-capability grants set through dispatcher commands.
 */
using System.Net;
using System.Text;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Talvetro.Operations.Db;
using Talvetro.Operations.Sessions;
using Talvetro.Operations.State;
using Talvetro.Services;
using Talvetro.Tests.Support;

namespace Talvetro.Tests.Host;

/// <summary>
/// The embedded MCP server as a coding agent inside a session meets it: the token comes from the
/// environment the session's bash was spawned with.
/// </summary>
public sealed class McpTests
{
    [Fact]
    public async Task SessionToolsAnswerTheSessionsOwnTokenOnlyWhileMcpIsOn()
    {
        await using var host = await HostApp.StartAsync();
        using var ws = new TempDir();
        // While MCP is off the endpoint answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Http.PostAsync("/mcp", new StringContent("{}"))).StatusCode);

        await host.Dispatcher.SendAsync(new SetMcpEnabledCommand(true));
        var (sessionId, env) = await StartSessionAsync(host, ws.Path);
        Assert.Equal(sessionId, env["TALVETRO_SESSION_ID"]);
        // The MCP URL given to the session is the host's own URL plus /mcp.
        Assert.Equal(host.Url + "/mcp", env["TALVETRO_MCP_URL"]);

        await using var agent = await ConnectAsync(env["TALVETRO_MCP_URL"], env["TALVETRO_MCP_TOKEN"]);
        var tools = (await agent.ListToolsAsync()).Select(t => t.Name).Order();
        // The sorted tool names must match this full list exactly, so adding or removing a tool
        // changes the test.
        Assert.Equal(
            ["db_delete", "db_insert", "db_list_connections", "db_page", "db_schema", "db_update", "get_session_description",
             "get_workspace_info", "list_sessions", "rename_fields_apply", "rename_fields_plan", "set_session_description"],
            tools);
        await CallAsync(agent, "set_session_description", new() { ["description"] = "fix the build" });
        Assert.Contains("fix the build", await CallAsync(agent, "get_session_description"));
        // agentId is "bash" because HostApp configures bash as the shell.
        Assert.Contains($"\"sessionId\":\"{sessionId}\",\"agentId\":\"bash\",\"description\":\"fix the build\"", await CallAsync(agent, "list_sessions"));

        // A client without a token can still connect, but tool calls come back as error results
        // instead of exceptions.
        await using var stranger = await ConnectAsync(env["TALVETRO_MCP_URL"], token: null);
        var refused = await stranger.CallToolAsync("get_session_description");
        Assert.True(refused.IsError is true);
        Assert.Contains("Missing or invalid Talvetro MCP token", Text(refused));
    }

    [Fact]
    public async Task DbAndRenameToolsAnswerUnderTheirGrants()
    {
        await using var host = await HostApp.StartAsync();
        using var ws = new TempDir();
        // The sample contains a field "_count" that the rename plan later proposes renaming to
        // count.
        RenameSample.Write(ws);
        var file = SqliteFile.Create(Path.Combine(ws.Path, "app.db"), "CREATE TABLE todo (id INTEGER PRIMARY KEY, title TEXT)");
        var connection = await host.Dispatcher.SendAsync(new SaveDbConnectionCommand(
            new DbConnectionDraft(null, "App db", DbEngine.Sqlite, null, null, null, null, null, file, ws.Path, true)));
        await host.Dispatcher.SendAsync(new SetMcpEnabledCommand(true));
        var (_, env) = await StartSessionAsync(host, ws.Path);
        await using var agent = await ConnectAsync(env["TALVETRO_MCP_URL"], env["TALVETRO_MCP_TOKEN"]);
        var schema = new Dictionary<string, object?> { ["connectionId"] = connection.Id };

        // With MCP on but no grant, the db tool is refused with "Not permitted".
        var refused = await agent.CallToolAsync("db_schema", schema);
        Assert.True(refused.IsError is true);
        Assert.Contains("Not permitted", Text(refused));

        // A read grant on the Db capability is enough for db_schema.
        await host.Dispatcher.SendAsync(new SetMcpGrantCommand(McpCapabilityId.Db, McpTier.Read, true));
        Assert.Contains("\"name\":\"todo\"", await CallAsync(agent, "db_schema", schema));

        await host.Dispatcher.SendAsync(new SetMcpGrantCommand(McpCapabilityId.Rename, McpTier.Read, true));
        var plan = await CallAsync(agent, "rename_fields_plan");
        Assert.Contains("\"count\":1", plan);
        Assert.Contains("\"field\":\"_count\",\"newName\":\"count\"", plan);
    }

    /// <summary>Starts the folder's agent session as the UI does and returns the TALVETRO_* variables its bash got.</summary>
    private static async Task<(string SessionId, Dictionary<string, string> Env)> StartSessionAsync(HostApp host, string folder)
    {
        // New and Worktree are false, so the session runs directly in the given folder.
        var handle = await host.Dispatcher.SendAsync(new StartSessionCommand(folder, null, New: false, Worktree: false, WorktreePath: null));
        var envFile = Path.Combine(host.Dir.Path, "session.env");
        // The command is typed into bash with a carriage return as Enter, and the output goes to a
        // .part file renamed into place. The polling loop therefore never reads a half-written
        // file.
        await host.Get<ISessionManager>().Get(handle.SessionId)!
            .WriteAsync(Encoding.UTF8.GetBytes($"env > {envFile}.part; mv {envFile}.part {envFile}\r"));
        // Polls up to 200 times at 100 ms, about twenty seconds.
        for (var i = 0; i < 200 && !File.Exists(envFile); i++) await Task.Delay(100);
        // Only the first '=' splits a line, so a value that itself contains '=' stays whole.
        var env = File.ReadAllLines(envFile).Where(l => l.StartsWith("TALVETRO_", StringComparison.Ordinal))
            .Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
        return (handle.SessionId, env);
    }

    private static Task<McpClient> ConnectAsync(string url, string? token) =>
        McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(url),
            TransportMode = HttpTransportMode.StreamableHttp,
            AdditionalHeaders = token is null ? null : new Dictionary<string, string> { ["Authorization"] = "Bearer " + token },
        }));

    /// <summary>Calls a tool that must succeed and returns its text.</summary>
    private static async Task<string> CallAsync(McpClient client, string tool, Dictionary<string, object?>? args = null)
    {
        var result = await client.CallToolAsync(tool, args);
        // The tool's text is the assertion message, so a failure shows its error.
        Assert.True(result.IsError is not true, Text(result));
        return Text(result);
    }

    /// <summary>
    /// Non-text content blocks are dropped and the text blocks are joined with no separator.
    /// </summary>
    private static string Text(CallToolResult result) => string.Concat(result.Content.OfType<TextContentBlock>().Select(t => t.Text));
}
