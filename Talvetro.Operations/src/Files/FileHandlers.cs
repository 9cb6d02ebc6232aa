using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Files;

/// <summary>Moves <see cref="MoveNodeCommand.Source"/> into <see cref="MoveNodeCommand.DestDir"/>; returns the destination path.</summary>
public sealed class MoveNodeCommandHandler(IWorkspaceFiles files) : ICommandHandler<MoveNodeCommand, string>
{
    public Task<string> HandleAsync(MoveNodeCommand c, CancellationToken ct = default) =>
        Task.FromResult(files.Move(c.Folder, c.Source, c.DestDir));
}

/// <summary>Copies <see cref="CopyNodeCommand.Source"/> into <see cref="CopyNodeCommand.DestDir"/>; returns the destination path.</summary>
public sealed class CopyNodeCommandHandler(IWorkspaceFiles files) : ICommandHandler<CopyNodeCommand, string>
{
    public Task<string> HandleAsync(CopyNodeCommand c, CancellationToken ct = default) =>
        Task.FromResult(files.Copy(c.Folder, c.Source, c.DestDir));
}

/// <summary>Duplicates <see cref="DuplicateNodeCommand.Source"/>; returns the duplicate’s path.</summary>
public sealed class DuplicateNodeCommandHandler(IWorkspaceFiles files) : ICommandHandler<DuplicateNodeCommand, string>
{
    public Task<string> HandleAsync(DuplicateNodeCommand c, CancellationToken ct = default) =>
        Task.FromResult(files.Duplicate(c.Folder, c.Source));
}

/// <summary>Renames <see cref="RenameNodeCommand.Path"/> to <see cref="RenameNodeCommand.NewName"/>; returns the new path.</summary>
public sealed class RenameNodeCommandHandler(IWorkspaceFiles files) : ICommandHandler<RenameNodeCommand, string>
{
    public Task<string> HandleAsync(RenameNodeCommand c, CancellationToken ct = default) =>
        Task.FromResult(files.Rename(c.Folder, c.Path, c.NewName));
}

/// <summary>Deletes a file or folder.</summary>
public sealed class DeleteNodeCommandHandler(IWorkspaceFiles files) : ICommandHandler<DeleteNodeCommand>
{
    public Task HandleAsync(DeleteNodeCommand c, CancellationToken ct = default)
    {
        files.Delete(c.Folder, c.Path);
        return Task.CompletedTask;
    }
}

/// <summary>Creates a new folder <see cref="CreateFolderNodeCommand.Name"/> under the destination <see cref="CreateFolderNodeCommand.DestDir"/>; returns its path.</summary>
public sealed class CreateFolderNodeCommandHandler(IWorkspaceFiles files) : ICommandHandler<CreateFolderNodeCommand, string>
{
    public Task<string> HandleAsync(CreateFolderNodeCommand c, CancellationToken ct = default) =>
        Task.FromResult(files.CreateFolder(c.Folder, c.DestDir, c.Name));
}

/// <summary>Creates a file <see cref="CreateFileNodeCommand.Name"/> under the destination <see cref="CreateFileNodeCommand.DestDir"/>; returns its path.</summary>
public sealed class CreateFileNodeCommandHandler(IWorkspaceFiles files) : ICommandHandler<CreateFileNodeCommand, string>
{
    public Task<string> HandleAsync(CreateFileNodeCommand c, CancellationToken ct = default) =>
        Task.FromResult(files.CreateFile(c.Folder, c.DestDir, c.Name));
}

/// <summary>Writes text to a file under the folder.</summary>
public sealed class SaveFileCommandHandler(IWorkspaceFiles files) : ICommandHandler<SaveFileCommand>
{
    public Task HandleAsync(SaveFileCommand c, CancellationToken ct = default)
    {
        files.WriteFile(c.Folder, c.Path, c.Content);
        return Task.CompletedTask;
    }
}

/// <summary>Reveals a node in the OS file manager when the shell integration supports it.</summary>
public sealed class RevealNodeCommandHandler(IWorkspaceFiles files, IShellIntegration shell) : ICommandHandler<RevealNodeCommand>
{
    public Task HandleAsync(RevealNodeCommand c, CancellationToken ct = default)
    {
        // Without shell support the request does nothing and reports no error.
        if (!shell.IsSupported)
            return Task.CompletedTask;
        // The workspace-relative path is resolved to a full path first, since the file manager
        // needs an absolute location.
        shell.RevealInFileManager(files.ResolveFull(c.Folder, c.Path));
        return Task.CompletedTask;
    }
}

/// <summary>Returns the git status for a workspace.</summary>
public sealed class GetWorkspaceStatusQueryHandler(IGitService git) : IQueryHandler<GetWorkspaceStatusQuery, GitStatus>
{
    public Task<GitStatus> HandleAsync(GetWorkspaceStatusQuery query, CancellationToken ct = default) =>
        git.GetStatusAsync(query.Folder, ct);
}

/// <summary>Returns the workspace file tree; prunes git-ignored entries unless <see cref="GetWorkspaceTreeQuery.IncludeIgnored"/> is set.</summary>
public sealed class GetWorkspaceTreeQueryHandler(IWorkspaceFiles files, IGitService git) : IQueryHandler<GetWorkspaceTreeQuery, FileNode>
{
    public async Task<FileNode> HandleAsync(GetWorkspaceTreeQuery query, CancellationToken ct = default)
    {
        // With IncludeIgnored set, git is not asked at all and a null ignore set goes to the tree
        // walk.
        if (query.IncludeIgnored)
            return await files.TreeAsync(query.Folder, null, ct).ConfigureAwait(false);
        // The ignore set is fetched before the tree walk so the walk can prune with it.
        var ignored = await git.GetIgnoredEntriesAsync(query.Folder, ct).ConfigureAwait(false);
        return await files.TreeAsync(query.Folder, ignored, ct).ConfigureAwait(false);
    }
}

/// <summary>Returns the cached file tree + git status snapshot for a folder.</summary>
public sealed class GetCachedWorkspaceSnapshotQueryHandler(IWorkspaceSnapshotCache cache) : IQueryHandler<GetCachedWorkspaceSnapshotQuery, WorkspaceSnapshot>
{
    /// <summary>
    /// Peek returns whatever is cached and does not refresh it; use the refresh query for fresh
    /// data.
    /// </summary>
    public Task<WorkspaceSnapshot> HandleAsync(GetCachedWorkspaceSnapshotQuery query, CancellationToken ct = default) =>
        Task.FromResult(cache.Peek(query.Folder));
}

/// <summary>Refreshes the tree + status snapshot for a folder.</summary>
public sealed class RefreshWorkspaceSnapshotQueryHandler(IWorkspaceSnapshotCache cache) : IQueryHandler<RefreshWorkspaceSnapshotQuery, WorkspaceSnapshot>
{
    /// <summary>
    /// Force is passed through; whether an unforced refresh reuses cached data is up to the cache.
    /// </summary>
    public Task<WorkspaceSnapshot> HandleAsync(RefreshWorkspaceSnapshotQuery query, CancellationToken ct = default) =>
        cache.RefreshAsync(query.Folder, query.Force, ct);
}
