using System.Collections.Generic;
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.State;

/// <summary>Wipes stale running markers.</summary>
public sealed record ClearStaleRunningMarkersCommand;

/// <summary>Returns the filtered environment used when spawning pi.</summary>
public sealed record GetWorkspaceEnvQuery(string Path) : IRequest<IReadOnlyDictionary<string, string>>;

/// <summary>
/// Returns the recent folder rows as a read-only list.
/// </summary>
public sealed record ListRecentFoldersQuery : IRequest<IReadOnlyList<RecentFolder>>;

/// <summary>Returns every MCP capability registered by the host.</summary>
public sealed record GetMcpCapabilitiesQuery : IRequest<IReadOnlyList<McpCapabilityState>>;

/// <summary>Toggles one capability at one privilege tier.</summary>
public sealed record SetMcpGrantCommand(McpCapabilityId Capability, McpTier Tier, bool Granted);

/// <summary>Returns whether the master MCP switch is on.</summary>
public sealed record GetMcpEnabledQuery : IRequest<bool>;

/// <summary>
/// Marks a folder as used. AgentId is null when omitted; the relink and remove commands take the
/// same Path and AgentId pair to name a row.
/// </summary>
public sealed record RecordFolderUsedCommand(string Path, string? AgentId = null);

/// <summary>Move recents row when the workspace path changes.</summary>
public sealed record RelinkRecentCommand(string OldPath, string NewPath, string? AgentId = null);

/// <summary>Drags a recent tile into a new order (sorted by supplied keys).</summary>
public sealed record ReorderRecentsCommand(IReadOnlyList<RecentKey> Order);

/// <summary>Removes a recents row.</summary>
public sealed record RemoveRecentFolderCommand(string Path, string? AgentId = null);

/// <summary>
/// Picks the screen shown at startup, returned as an InitialRoute.
/// </summary>
public sealed record ResolveInitialRouteQuery : IRequest<InitialRoute>;

/// <summary>
/// The screen to open at startup: the last used folder's session when it still exists.
/// </summary>
public sealed record InitialRoute(bool ResumeSession, string? SessionPath, string? AgentId);

/// <summary>Replaces the environment variables injected into a workspace's sessions.</summary>
public sealed record SetWorkspaceEnvCommand(string Path, IReadOnlyDictionary<string, string>? Env);

/// <summary>Turns the MCP server on or off.</summary>
public sealed record SetMcpEnabledCommand(bool Enabled);
