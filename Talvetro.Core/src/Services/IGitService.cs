namespace Talvetro.Services;

/// <summary>Read-only git inspection over folders. Every call is scoped to one caller-provided <c>folder</c> path.</summary>
public interface IGitService
{
    /// <summary>
    /// Every call takes the checkout folder first. File methods take repo-relative paths, and the
    /// commit-based ones also take a sha or commitish. GetLogAsync returns at most limit rows, 50
    /// by default. Both diff methods default wholeFile to false. GetIgnoredAsync returns a subset
    /// of the paths passed in, so an empty input yields an empty set.
    /// </summary>
    Task<GitStatus> GetStatusAsync(string folder, CancellationToken ct = default);

    /// <returns>The remote URL for <paramref name="folder"/>, or null when there is none.</returns>
    Task<string?> GetRemoteUrlAsync(string folder, CancellationToken ct = default);

    /// <summary>Single-file diff, for the git diff panel.</summary>
    /// <param name="folder">Local checkout folder containing <paramref name="relativePath"/>.</param>
    /// <param name="relativePath">Repo-relative path of the changed file.</param>
    /// <param name="wholeFile">When true, reads the working-tree file's full content.</param>
    Task<FileDiff> GetDiffAsync(string folder, string relativePath, bool wholeFile = false, CancellationToken ct = default);

    /// <returns>The working-tree file's lines.</returns>
    Task<IReadOnlyList<string>> GetFileLinesAsync(string folder, string relativePath, CancellationToken ct = default);

    /// <returns>The file's <c>HEAD</c> version, line-split.</returns>
    Task<IReadOnlyList<string>> GetFileLinesAtHeadAsync(string folder, string relativePath, CancellationToken ct = default);

    /// <returns>A commit log from <paramref name="folder"/>'s repo, up to <paramref name="limit"/> rows.</returns>
    Task<CommitLog> GetLogAsync(string folder, int limit = 50, CancellationToken ct = default);

    /// <returns>The files one commit touched.</returns>
    Task<IReadOnlyList<GitFileStatus>> GetCommitFilesAsync(string folder, string sha, CancellationToken ct = default);

    /// <returns>One commit-file's diff.</returns>
    Task<FileDiff> GetCommitFileDiffAsync(string folder, string sha, string relativePath, bool wholeFile = false, CancellationToken ct = default);

    /// <returns>The file's lines as of <paramref name="commitish"/>.</returns>
    Task<IReadOnlyList<string>> GetFileLinesAtCommitAsync(string folder, string commitish, string relativePath, CancellationToken ct = default);

    /// <returns>The subset of <paramref name="relativePaths"/> that git ignores.</returns>
    Task<IReadOnlySet<string>> GetIgnoredAsync(string folder, IReadOnlyCollection<string> relativePaths, CancellationToken ct = default);

    /// <returns>The ignored entries under <paramref name="folder"/>.</returns>
    Task<IReadOnlySet<string>> GetIgnoredEntriesAsync(string folder, CancellationToken ct = default);
}

/// <summary>Working-tree status: branch, commits ahead of upstream, changed files, and the nested repositories.</summary>
public sealed record GitStatus(string? Branch, int Ahead, IReadOnlyList<GitFileStatus> Files, IReadOnlyList<GitRepoStatus> Repos);

public sealed record GitFileStatus(string Path, GitChange Change, int Adds, int Dels);

/// <summary>One repository under a folder that holds several; <c>Path</c> is relative to the folder.</summary>
public sealed record GitRepoStatus(string Path, string Branch, int Ahead);

public sealed record FileDiff(GitChange Change, int Adds, int Dels, IReadOnlyList<DiffLine> Lines);

public sealed record DiffLine(DiffLineKind Kind, int? OldLine, int? NewLine, string Text, IReadOnlyList<HiToken>? Tokens);

public sealed record CommitLog(IReadOnlyList<CommitInfo> Commits);

public sealed record CommitInfo(string Sha, string Subject, string Author, DateTimeOffset When);
