namespace Talvetro.Host.Mcp;

/// <summary>
/// Instructions the Talvetro MCP server advertises to connecting coding agents, so an agent inside a
/// session knows to manage its own session's description.
/// </summary>
public static class McpServerInstructions
{
    /// <summary>
    /// The text tells the agent to go on with its work when a call fails, so a capability refusal
    /// or a closed session never halts the agent.
    /// </summary>
    public const string Text = """
        This server (Talvetro) hosts the terminal session you are running in. Use it to keep the user
        oriented about what this session is doing:

        - As soon as you understand what the user is working on, call `set_session_description` with a
          short label (a few words), and update it whenever the focus of the work changes meaningfully.
        - Use `get_session_description`, `list_sessions`, and `get_workspace_info` for situational
          awareness of this session and its siblings in the same workspace.

        These tools only ever affect the calling session. If a call fails, just continue with your task.
        """;
}
