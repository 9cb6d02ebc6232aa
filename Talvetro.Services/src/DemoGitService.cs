namespace Talvetro.Services;

/// <summary>
/// Git answers read from the fixed demo trees: the status from the nodes' Status, Add and Del,
/// diffs from their hunks. The trees carry no history, so the log is empty.
/// </summary>
public sealed class DemoGitService : IGitService
{
    public Task<GitStatus> GetStatusAsync(string folder, CancellationToken ct = default)
    {
        var tree = DemoTrees.ForFolder(folder);
        var files = Changed(tree.Root, "").ToArray();
        return Task.FromResult(new GitStatus(tree.Branch, tree.Ahead, files, tree.Repos ?? []));
    }

    /// <summary>Every demo folder has its remote on the demo Gitea host, named after the folder.</summary>
    public Task<string?> GetRemoteUrlAsync(string folder, CancellationToken ct = default) =>
        Task.FromResult<string?>(DemoForge.CloneUrl(DemoForge.Login, Path.GetFileName(folder.TrimEnd('/'))));

    public Task<FileDiff> GetDiffAsync(string folder, string relativePath, bool wholeFile = false, CancellationToken ct = default)
    {
        var node = DemoTrees.Find(folder, relativePath);
        if (node is null || node.Status == GitChange.None)
            return Task.FromResult(new FileDiff(GitChange.None, 0, 0, []));

        // A new file without hunks is all additions.
        var lines = node.Hunks is { Count: > 0 }
            ? node.Hunks.SelectMany(h => h.Lines.Prepend(new DiffLine(DiffLineKind.Hunk, null, null, h.Header, null))).ToArray()
            : DemoTrees.PreviewLines(node).Select((t, i) => new DiffLine(DiffLineKind.Add, null, i + 1, t, null)).ToArray();
        return Task.FromResult(new FileDiff(node.Status, node.Add, node.Del, lines));
    }

    public Task<IReadOnlyList<string>> GetFileLinesAsync(string folder, string relativePath, CancellationToken ct = default)
    {
        var node = DemoTrees.Find(folder, relativePath);
        return Task.FromResult(node is null ? [] : DemoTrees.PreviewLines(node));
    }

    /// <summary>
    /// The old side of the hunks, each line at its old line number; a new file has none, and an
    /// unchanged file reads as it does now.
    /// </summary>
    public Task<IReadOnlyList<string>> GetFileLinesAtHeadAsync(string folder, string relativePath, CancellationToken ct = default)
    {
        var node = DemoTrees.Find(folder, relativePath);
        if (node is null || node.Status is GitChange.Added or GitChange.Untracked)
            return Task.FromResult<IReadOnlyList<string>>([]);
        if (node.Hunks is not { Count: > 0 })
            return Task.FromResult(DemoTrees.PreviewLines(node));

        var old = node.Hunks.SelectMany(h => h.Lines).Where(l => l.OldLine is not null).ToArray();
        var lines = new string[old.Max(l => l.OldLine!.Value)];
        Array.Fill(lines, "");
        foreach (var l in old) lines[l.OldLine!.Value - 1] = l.Text;
        return Task.FromResult<IReadOnlyList<string>>(lines);
    }

    public Task<CommitLog> GetLogAsync(string folder, int limit = 50, CancellationToken ct = default) =>
        Task.FromResult(new CommitLog([]));

    public Task<IReadOnlyList<GitFileStatus>> GetCommitFilesAsync(string folder, string sha, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<GitFileStatus>>([]);

    public Task<FileDiff> GetCommitFileDiffAsync(string folder, string sha, string relativePath, bool wholeFile = false, CancellationToken ct = default) =>
        Task.FromResult(new FileDiff(GitChange.None, 0, 0, []));

    public Task<IReadOnlyList<string>> GetFileLinesAtCommitAsync(string folder, string commitish, string relativePath, CancellationToken ct = default) =>
        GetFileLinesAtHeadAsync(folder, relativePath, ct);

    public Task<IReadOnlySet<string>> GetIgnoredAsync(string folder, IReadOnlyCollection<string> relativePaths, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlySet<string>>(new HashSet<string>());

    public Task<IReadOnlySet<string>> GetIgnoredEntriesAsync(string folder, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlySet<string>>(new HashSet<string>());

    private static IEnumerable<GitFileStatus> Changed(IReadOnlyList<DemoTrees.Node> nodes, string prefix)
    {
        foreach (var n in nodes)
        {
            var path = prefix.Length == 0 ? n.Name : prefix + "/" + n.Name;
            if (n.IsDir)
                foreach (var f in Changed(n.Children, path)) yield return f;
            else if (n.Status != GitChange.None)
                yield return new GitFileStatus(path, n.Status, n.Add, n.Del);
        }
    }
}
