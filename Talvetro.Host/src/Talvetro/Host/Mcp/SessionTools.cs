using System.ComponentModel;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Talvetro.Cqrs;
using Talvetro.Operations.Sessions;
using Talvetro.Services;

namespace Talvetro.Host.Mcp;

/// <summary>
/// Session-introspection and description tools exposed to the coding agent running inside a session
/// PTY. These let an agent set a meaningful label for the session it is working in so the human can
/// tell sessions apart, and inspect the session and its workspace.
///
/// Every tool works on the caller's own session, resolved through <see cref="McpGate"/> and never
/// taken from a client argument.
/// </summary>
[McpServerToolType]
public sealed class SessionTools
{
    /// <summary>
    /// Header carrying the MCP token.
    /// </summary>
    public const string TokenHeader = "X-Talvetro-Mcp-Token";

    /// <summary>
    /// Each tool acts only on the session McpGate resolves for the caller.
    /// </summary>
    private readonly McpGate gate;
    private readonly ISessionManager sessions;
    private readonly IDispatcher dispatcher;
    private readonly IWorktreeService worktrees;

    public SessionTools(
        McpGate gate,
        ISessionManager sessions,
        IDispatcher dispatcher,
        IWorktreeService worktrees)
    {
        this.gate = gate;
        this.sessions = sessions;
        this.dispatcher = dispatcher;
        this.worktrees = worktrees;
    }

    [McpServerTool(Name = "get_session_description")]
    [Description("Get the current one-line description of the calling session (the session this agent is running in). Returns an empty description when none is set.")]
    public object GetSessionDescription()
    {
        var session = RequireSession();
        // A null description is returned as an empty string, so "none set" and "cleared" look the
        // same to the caller.
        return new { sessionId = session.Id, description = session.Description ?? string.Empty };
    }

    [McpServerTool(Name = "set_session_description")]
    [Description("Set or update the one-line description of the calling session, so the user can tell at a glance what this session is working on. Pass an empty string to clear it. Keep it short (a single line).")]
    public async Task<object> SetSessionDescription(
        [Description("The new one-line session description. Empty or whitespace clears it.")]
        string description,
        CancellationToken ct = default)
    {
        var session = RequireSession();

        // The change goes through the dispatcher, and the session is read again afterwards, so the
        // reply shows the stored value rather than the raw argument, for example an empty one
        // after whitespace input.
        await dispatcher
            .SendAsync(new SetSessionDescriptionCommand(session.Id, description), ct)
            .ConfigureAwait(false);

        var current = sessions.Get(session.Id);
        // The session may have ended between the command and this read, which gives an empty
        // description rather than an error.
        return new { sessionId = session.Id, description = current?.Description ?? string.Empty };
    }

    [McpServerTool(Name = "list_sessions")]
    [Description("List the sessions running in the same workspace as the calling session, including each session's id, agent, description, and activity. Read-only.")]
    public async Task<object> ListSessions(CancellationToken ct = default)
    {
        var session = RequireSession();

        var running = await dispatcher
            .SendAsync(new ListFolderSessionsQuery(session.Folder), ct)
            .ConfigureAwait(false);

        return new
        {
            folder = session.Folder,
            sessions = running.Select(s => new
            {
                sessionId = s.SessionId,
                agentId = s.AgentId,
                description = s.Description ?? string.Empty,
                activity = s.Activity.ToString().ToLowerInvariant(),
                isSelf = string.Equals(s.SessionId, session.Id, StringComparison.Ordinal),
            }).ToArray(),
        };
    }

    [McpServerTool(Name = "get_workspace_info")]
    [Description("Get the calling session's workspace context: the workspace folder, git repo root (if any), the agent id, and — for a worktree-bound session — the worktree checkout path and its branch.")]
    public async Task<object> GetWorkspaceInfo(CancellationToken ct = default)
    {
        var session = RequireSession();

        string? branch = null;
        // A failed branch lookup is swallowed, so branch is null and the rest of the info is still
        // returned. Cancellation is swallowed here as well.
        try
        {
            // WorktreePath is passed unchecked, and any failure for a session with no worktree is
            // covered by the catch.
            branch = await worktrees.GetCurrentBranchAsync(session.WorktreePath, ct).ConfigureAwait(false);
        }
        catch
        {
            // non-fatal — the workspace info is still useful without the branch name
        }

        return new
        {
            sessionId = session.Id,
            folder = session.Folder,
            repoRoot = session.RepoRoot,
            agentId = session.AgentId,
            worktreePath = session.WorktreePath,
            branch,
            description = session.Description ?? string.Empty,
        };
    }

    /// <summary>
    /// The calling session, resolved through <see cref="McpGate"/>.
    /// </summary>
    private IPtySession RequireSession() => gate.RequireSession();
}
