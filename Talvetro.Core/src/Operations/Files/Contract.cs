using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Files;

// Every Folder is a workspace folder; every other path is relative to it, '/'-separated. The
// commands that create or move a node return its new relative path.

public sealed record MoveNodeCommand(string Folder, string Source, string DestDir) : IRequest<string>;

public sealed record CopyNodeCommand(string Folder, string Source, string DestDir) : IRequest<string>;

public sealed record DuplicateNodeCommand(string Folder, string Source) : IRequest<string>;

public sealed record RenameNodeCommand(string Folder, string Path, string NewName) : IRequest<string>;

public sealed record CreateFolderNodeCommand(string Folder, string DestDir, string Name) : IRequest<string>;

public sealed record CreateFileNodeCommand(string Folder, string DestDir, string Name) : IRequest<string>;

public sealed record DeleteNodeCommand(string Folder, string Path);

public sealed record SaveFileCommand(string Folder, string Path, string Content);

/// <summary>Shows a node (or the workspace, for an empty path) in the system file manager.</summary>
public sealed record RevealNodeCommand(string Folder, string Path);

public sealed record GetWorkspaceStatusQuery(string Folder) : IRequest<GitStatus>;

public sealed record GetWorkspaceTreeQuery(string Folder, bool IncludeIgnored) : IRequest<FileNode>;

/// <summary>The last snapshot computed for the folder; null when there is none yet.</summary>
public sealed record GetCachedWorkspaceSnapshotQuery(string Folder) : IRequest<WorkspaceSnapshot?>;

public sealed record RefreshWorkspaceSnapshotQuery(string Folder, bool Force = false) : IRequest<WorkspaceSnapshot>;

public sealed record GetFileDiffQuery(string Folder, string Path, bool WholeFile) : IRequest<FileDiff>;

public sealed record GetCommitFileDiffQuery(string Folder, string Sha, string Path, bool WholeFile) : IRequest<FileDiff>;

public sealed record GetFileLinesQuery(string Folder, string Path) : IRequest<IReadOnlyList<HiLine>>;

public sealed record GetCommitFileLinesQuery(string Folder, string Sha, string Path) : IRequest<IReadOnlyList<HiLine>>;

public sealed record GetCommitFilesQuery(string Folder, string Sha) : IRequest<IReadOnlyList<GitFileStatus>>;

public sealed record GetCommitLogQuery(string Folder, int Limit) : IRequest<CommitLog>;

public sealed record GetFilePreviewInfoQuery(string Folder, string Path) : IRequest<FilePreviewInfo>;

public sealed record GetFileTextQuery(string Folder, string Path) : IRequest<FileText>;

public sealed record GetRenderedPreviewQuery(string Folder, string Path, string Theme) : IRequest<RenderedPreview>;

public sealed record GetRenameAvailabilityQuery : IRequest<RenameAvailability>;

public sealed record GetRenamePlanQuery(string Folder) : IRequest<RenamePlan>;

public sealed record ApplyRenameCommand(string Folder) : IRequest<RenameApplyResult>;

/// <summary>A file's size and whether the viewer may show it as text.</summary>
public sealed record FilePreviewInfo(long SizeBytes, bool IsBinary, bool CanPreview);

/// <summary>A file's text; empty when it can't be edited.</summary>
public sealed record FileText(bool CanEdit, string Text);

/// <summary>A file rendered to an HTML document.</summary>
public sealed record RenderedPreview(bool CanRender, string Html);
