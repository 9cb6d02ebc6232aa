using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Folders;

/// <summary>
/// Creates a new sub-folder under <see cref="CreateFolderCommand.Parent"/> and returns the
/// freshly-created entry. Root resolution (which agent's filesystem to create in)
/// follows the same precedence as filesystem listings: the connection's agent if
/// supplied, the saved default agent otherwise.
/// </summary>
public sealed class CreateFolderCommandHandler(
    IFolderService folders,
    IAgentStore agents) : ICommandHandler<CreateFolderCommand, FolderEntry>
{
    public Task<FolderEntry> HandleAsync(CreateFolderCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The given agent is used when found; an unknown id falls back to the default agent just
        // as a missing one does.
        var agent = (command.AgentId is not null ? agents.Get(command.AgentId) : null)
                    ?? agents.GetDefault();
        // The agent root goes with the call so the folder service can work relative to that
        // agent's filesystem.
        return Task.FromResult(folders.CreateFolder(command.Parent, command.Name, agent.Root));
    }
}

/// <summary>
/// Reports whether a folder path resolves to an existing directory.
/// </summary>
public sealed class DirectoryExistsQueryHandler(IFolderService folders) : IQueryHandler<DirectoryExistsQuery, bool>
{
    public Task<bool> HandleAsync(DirectoryExistsQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Blank or whitespace paths are reported missing without asking the folder service.
        return Task.FromResult(!string.IsNullOrWhiteSpace(query.Path) && folders.Exists(query.Path));
    }
}

/// <summary>
/// Returns the listing of one folder level on the active agent: the canonicalised
/// path, breadcrumbs, and the child folders. Empty/whitespace
/// <see cref="ListFolderChildrenQuery.Path"/> resolves to the agent's root.
/// </summary>
public sealed class ListFolderChildrenQueryHandler(
    IFolderService folders,
    IAgentStore agents) : IQueryHandler<ListFolderChildrenQuery, FolderListing>
{
    public Task<FolderListing> HandleAsync(ListFolderChildrenQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        var agent = (query.AgentId is not null ? agents.Get(query.AgentId) : null)
                    ?? agents.GetDefault();
        var root  = agent.Root;
        // A blank path means the agent root, so the first listing needs no path.
        var path  = string.IsNullOrWhiteSpace(query.Path) ? root : query.Path;
        // Breadcrumbs and children are both built from the canonical path, so the three fields of
        // the listing agree.
        var resolved = folders.Canonicalize(path, root);
        return Task.FromResult(new FolderListing(
            CanonicalPath: resolved,
            Breadcrumbs: folders.Breadcrumbs(resolved, root),
            Children: folders.ListChildren(resolved, root)));
    }
}
