using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Folders;

/// <summary>Creates a folder under <c>Parent</c> inside the agent's root.</summary>
public sealed record CreateFolderCommand(string Parent, string Name, string? AgentId) : IRequest<FolderEntry>;

public sealed record DirectoryExistsQuery(string? Path) : IRequest<bool>;

/// <summary>Lists one folder level; a blank path means the agent's root.</summary>
public sealed record ListFolderChildrenQuery(string? Path, string? AgentId) : IRequest<FolderListing>;

/// <summary>One folder level: the canonical path, its breadcrumbs and its child folders.</summary>
public sealed record FolderListing(string CanonicalPath, IReadOnlyList<FolderEntry> Breadcrumbs, IReadOnlyList<FolderEntry> Children);
