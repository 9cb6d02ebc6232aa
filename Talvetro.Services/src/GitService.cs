using System.Globalization;
using System.Text.RegularExpressions;

namespace Talvetro.Services;

/// <summary>
/// Read-only git over the command line. Paths in and out are '/'-separated and relative to the
/// folder. A folder that is no repository itself but holds repositories one level down reports
/// each of them, with its files under the repository's folder name.
/// </summary>
public sealed class GitService : IGitService
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private const int MaxOutputChars = 16 * 1024 * 1024;

    /// <summary>Context lines asked for in whole-file mode: more than any file has.</summary>
    private const string WholeFileContext = "-U100000000";

    /// <summary>Untracked files up to this size have their lines counted as additions.</summary>
    private const long MaxCountedBytes = 1024 * 1024;

    private static readonly Regex HunkHeader = new(@"^@@ -(\d+)(?:,\d+)? \+(\d+)(?:,\d+)? @@", RegexOptions.Compiled);

    public async Task<GitStatus> GetStatusAsync(string folder, CancellationToken ct = default)
    {
        var prefix = await Git(folder, ct, "rev-parse", "--show-prefix").ConfigureAwait(false);
        if (prefix.ExitCode == 0)
            return await RepoStatusAsync(folder, prefix.StdOut.Trim(), ct).ConfigureAwait(false);

        // Not inside a repository: a row per repository one level down, or no branch at all.
        var repos = new List<GitRepoStatus>();
        var files = new List<GitFileStatus>();
        foreach (var name in NestedRepos(folder))
        {
            var status = await RepoStatusAsync(Path.Combine(folder, name), "", ct).ConfigureAwait(false);
            repos.Add(new GitRepoStatus(name, status.Branch ?? "", status.Ahead));
            files.AddRange(status.Files.Select(f => f with { Path = name + "/" + f.Path }));
        }
        return new GitStatus(repos.Count > 0 ? "" : null, 0, files, repos);
    }

    public async Task<string?> GetRemoteUrlAsync(string folder, CancellationToken ct = default)
    {
        var result = await Git(folder, ct, "remote", "get-url", "origin").ConfigureAwait(false);
        var url = result.StdOut.Trim();
        return result.ExitCode == 0 && url.Length > 0 ? url : null;
    }

    public async Task<FileDiff> GetDiffAsync(string folder, string relativePath, bool wholeFile = false, CancellationToken ct = default)
    {
        var (dir, name) = Locate(folder, relativePath);
        var context = wholeFile ? WholeFileContext : "-U3";
        var diff = await Git(dir, ct, "diff", "--no-color", "--no-ext-diff", "--no-renames", context, "HEAD", "--", name).ConfigureAwait(false);
        if (diff.ExitCode == 0 && diff.StdOut.Length > 0)
            return ParseDiff(diff.StdOut, null);

        // No change against HEAD: an untracked (not ignored) file diffs against nothing.
        var untracked = await Git(dir, ct, "ls-files", "--others", "--exclude-standard", "--", name).ConfigureAwait(false);
        if (untracked.StdOut.Trim().Length == 0)
            return new FileDiff(GitChange.None, 0, 0, []);
        var added = await Git(dir, ct, "diff", "--no-color", "--no-ext-diff", "--no-index", context, "--", "/dev/null", name).ConfigureAwait(false);
        return ParseDiff(added.StdOut, GitChange.Untracked);
    }

    public async Task<IReadOnlyList<string>> GetFileLinesAsync(string folder, string relativePath, CancellationToken ct = default)
    {
        var full = WorkspaceFiles.Full(folder, relativePath);
        // A deleted file has no working-tree lines.
        return File.Exists(full) ? await File.ReadAllLinesAsync(full, ct).ConfigureAwait(false) : [];
    }

    public Task<IReadOnlyList<string>> GetFileLinesAtHeadAsync(string folder, string relativePath, CancellationToken ct = default) =>
        GetFileLinesAtCommitAsync(folder, "HEAD", relativePath, ct);

    public async Task<CommitLog> GetLogAsync(string folder, int limit = 50, CancellationToken ct = default)
    {
        var result = await Git(folder, ct, "log", "-n", limit.ToString(CultureInfo.InvariantCulture),
            "--format=%H%x1f%s%x1f%an%x1f%aI%x1e").ConfigureAwait(false);
        // No repository or no commit yet: an empty log.
        if (result.ExitCode != 0)
            return new CommitLog([]);
        var commits = result.StdOut.Split('\x1e', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(r => r.Split('\x1f'))
            .Select(f => new CommitInfo(f[0], f[1], f[2], DateTimeOffset.Parse(f[3], CultureInfo.InvariantCulture)))
            .ToArray();
        return new CommitLog(commits);
    }

    public async Task<IReadOnlyList<GitFileStatus>> GetCommitFilesAsync(string folder, string sha, CancellationToken ct = default)
    {
        // --raw gives each file's change letter, --numstat its counts; both come NUL-separated.
        var result = await Git(folder, ct, "show", "--format=", "--raw", "--numstat", "--no-renames", "--relative",
            "--diff-merges=first-parent", "-z", sha).ConfigureAwait(false);
        if (result.ExitCode != 0)
            return [];
        var changes = new List<(string Path, GitChange Change)>();
        var counts = new Dictionary<string, (int Adds, int Dels)>(StringComparer.Ordinal);
        var fields = result.StdOut.Split('\0');
        for (var i = 0; i < fields.Length; i++)
        {
            var f = fields[i].TrimStart('\n');
            if (f.StartsWith(':') && i + 1 < fields.Length)
            {
                var change = f[^1] switch { 'A' => GitChange.Added, 'D' => GitChange.Deleted, _ => GitChange.Modified };
                changes.Add((fields[++i], change));
            }
            else if (f.Split('\t') is [var adds, var dels, var path])
            {
                counts[path] = (Count(adds), Count(dels));
            }
        }
        return changes
            .Select(c => counts.TryGetValue(c.Path, out var n) ? new GitFileStatus(c.Path, c.Change, n.Adds, n.Dels) : new GitFileStatus(c.Path, c.Change, 0, 0))
            .ToArray();
    }

    public async Task<FileDiff> GetCommitFileDiffAsync(string folder, string sha, string relativePath, bool wholeFile = false, CancellationToken ct = default)
    {
        var (dir, name) = Locate(folder, relativePath);
        var result = await Git(dir, ct, "show", "--format=", "--no-color", "--no-ext-diff", "--no-renames",
            "--diff-merges=first-parent", wholeFile ? WholeFileContext : "-U3", sha, "--", name).ConfigureAwait(false);
        return result.ExitCode == 0 ? ParseDiff(result.StdOut, null) : new FileDiff(GitChange.None, 0, 0, []);
    }

    public async Task<IReadOnlyList<string>> GetFileLinesAtCommitAsync(string folder, string commitish, string relativePath, CancellationToken ct = default)
    {
        var (dir, name) = Locate(folder, relativePath);
        // "./" makes the path relative to the working directory rather than the repository root.
        var result = await Git(dir, ct, "show", commitish + ":./" + name).ConfigureAwait(false);
        // A file missing at that commit (new since, or the parent of a root commit) has no lines.
        return result.ExitCode == 0 ? SplitLines(result.StdOut) : [];
    }

    public async Task<IReadOnlySet<string>> GetIgnoredAsync(string folder, IReadOnlyCollection<string> relativePaths, CancellationToken ct = default)
    {
        if (relativePaths.Count == 0)
            return new HashSet<string>();
        // Exit code 1 means none is ignored; the paths come back as given, one a line.
        var result = await Git(folder, ct, ["-c", "core.quotepath=false", "check-ignore", "--", .. relativePaths]).ConfigureAwait(false);
        return result.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
    }

    public async Task<IReadOnlySet<string>> GetIgnoredEntriesAsync(string folder, CancellationToken ct = default)
    {
        var ignored = new HashSet<string>(StringComparer.Ordinal);
        var inRepo = (await Git(folder, ct, "rev-parse", "--show-prefix").ConfigureAwait(false)).ExitCode == 0;
        foreach (var repo in inRepo ? new[] { "" } : NestedRepos(folder))
        {
            // An ignored folder comes as one "dir/" entry; entries under it may follow, which the
            // tree walk never reaches.
            var result = await Git(Path.Combine(folder, repo), ct, "ls-files", "--others", "--ignored", "--exclude-standard", "--directory", "-z").ConfigureAwait(false);
            foreach (var entry in result.StdOut.Split('\0', StringSplitOptions.RemoveEmptyEntries))
                ignored.Add((repo.Length > 0 ? repo + "/" : "") + entry.TrimEnd('/'));
        }
        return ignored;
    }

    /// <summary>Status of the repository holding <paramref name="dir"/>, for the files under <paramref name="prefix"/>.</summary>
    private static async Task<GitStatus> RepoStatusAsync(string dir, string prefix, CancellationToken ct)
    {
        // Without optional locks, a refresh never holds index.lock against a git command of the user.
        var status = await Git(dir, ct, "--no-optional-locks", "status", "--porcelain=v2", "--branch", "--untracked-files=all", "-z").ConfigureAwait(false);
        if (status.ExitCode != 0)
            throw new InvalidOperationException("git status failed: " + status.StdErr.Trim());

        // Add and delete counts against HEAD, relative to dir; none before the first commit.
        var numstat = await Git(dir, ct, "diff", "--numstat", "--no-renames", "--relative", "-z", "HEAD").ConfigureAwait(false);
        var counts = new Dictionary<string, (int Adds, int Dels)>(StringComparer.Ordinal);
        foreach (var row in numstat.StdOut.Split('\0'))
            if (row.Split('\t') is [var adds, var dels, var path])
                counts[path] = (Count(adds), Count(dels));

        string? branch = null;
        var ahead = 0;
        var files = new List<GitFileStatus>();
        var records = status.StdOut.Split('\0');
        for (var i = 0; i < records.Length; i++)
        {
            var r = records[i];
            string path;
            GitChange change;
            if (r.StartsWith("# branch.head ", StringComparison.Ordinal)) { branch = r["# branch.head ".Length..]; continue; }
            if (r.StartsWith("# branch.ab +", StringComparison.Ordinal)) { ahead = int.Parse(r["# branch.ab +".Length..].Split(' ')[0], CultureInfo.InvariantCulture); continue; }
            switch (r.Length > 1 ? r[0] : ' ')
            {
                case '1': path = r.Split(' ', 9)[8]; change = ChangeOf(r[2..4]); break;
                // A rename record is followed by the original path, which is skipped.
                case '2': path = r.Split(' ', 10)[9]; change = ChangeOf(r[2..4]); i++; break;
                case 'u': path = r.Split(' ', 11)[10]; change = GitChange.Modified; break;
                case '?': path = r[2..]; change = GitChange.Untracked; break;
                default: continue;
            }
            // Porcelain paths are relative to the repository root; only the folder's own files count.
            if (!path.StartsWith(prefix, StringComparison.Ordinal)) continue;
            path = path[prefix.Length..];
            var (a, d) = change == GitChange.Untracked ? (CountLines(Path.Combine(dir, path)), 0) : counts.GetValueOrDefault(path);
            files.Add(new GitFileStatus(path, change, a, d));
        }
        return new GitStatus(branch, ahead, files, []);
    }

    /// <summary>Index and worktree letters of a status record; a deletion on either side wins.</summary>
    private static GitChange ChangeOf(string xy) =>
        xy.Contains('D') ? GitChange.Deleted
        : xy[0] is 'A' or 'R' or 'C' ? GitChange.Added
        : GitChange.Modified;

    /// <summary>Parses one file's unified diff; the change comes from its header unless given.</summary>
    private static FileDiff ParseDiff(string text, GitChange? change)
    {
        var kind = GitChange.Modified;
        var lines = new List<DiffLine>();
        int oldNo = 0, newNo = 0, adds = 0, dels = 0;
        var inHunks = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.EndsWith('\r') ? raw[..^1] : raw;
            var hunk = HunkHeader.Match(line);
            if (hunk.Success)
            {
                inHunks = true;
                oldNo = int.Parse(hunk.Groups[1].Value, CultureInfo.InvariantCulture);
                newNo = int.Parse(hunk.Groups[2].Value, CultureInfo.InvariantCulture);
                lines.Add(new DiffLine(DiffLineKind.Hunk, null, null, line, null));
            }
            else if (!inHunks)
            {
                if (line.StartsWith("new file mode", StringComparison.Ordinal)) kind = GitChange.Added;
                else if (line.StartsWith("deleted file mode", StringComparison.Ordinal)) kind = GitChange.Deleted;
            }
            else if (line.StartsWith('+')) { lines.Add(new DiffLine(DiffLineKind.Add, null, newNo++, line[1..], null)); adds++; }
            else if (line.StartsWith('-')) { lines.Add(new DiffLine(DiffLineKind.Remove, oldNo++, null, line[1..], null)); dels++; }
            else if (line.StartsWith(' ')) lines.Add(new DiffLine(DiffLineKind.Context, oldNo++, newNo++, line[1..], null));
            // "\ No newline at end of file" and the final empty split are not lines of the file.
        }
        return new FileDiff(change ?? kind, adds, dels, lines);
    }

    /// <summary>
    /// The nearest existing folder holding the file, and the file's path from there, so a file in a
    /// nested repository, or a deleted one, is asked of the right repository.
    /// </summary>
    private static (string Dir, string Name) Locate(string folder, string relativePath)
    {
        var root = WorkspaceFiles.Full(folder, "");
        var full = WorkspaceFiles.Full(folder, relativePath);
        var dir = Path.GetDirectoryName(full) ?? root;
        while (!Directory.Exists(dir) && dir.Length > root.Length)
            dir = Path.GetDirectoryName(dir) ?? root;
        return (dir, Path.GetRelativePath(dir, full).Replace('\\', '/'));
    }

    /// <summary>Names of the folders directly under <paramref name="folder"/> that are repositories.</summary>
    private static string[] NestedRepos(string folder) =>
        Directory.EnumerateDirectories(folder)
            .Where(d => Path.Exists(Path.Combine(d, ".git")))
            .Select(d => Path.GetFileName(d))
            .Order(StringComparer.Ordinal)
            .ToArray();

    private static IReadOnlyList<string> SplitLines(string text)
    {
        var lines = text.Split('\n');
        // A final newline ends the last line rather than starting an empty one.
        var count = text.EndsWith('\n') ? lines.Length - 1 : lines.Length;
        return lines.Take(count).Select(l => l.EndsWith('\r') ? l[..^1] : l).ToArray();
    }

    private static int CountLines(string path)
    {
        var info = new FileInfo(path);
        return info.Exists && info.Length <= MaxCountedBytes ? File.ReadLines(path).Count() : 0;
    }

    /// <summary>A numstat count; binary files show "-".</summary>
    private static int Count(string value) => int.TryParse(value, out var n) ? n : 0;

    private static Task<ProcessResult> Git(string cwd, CancellationToken ct, params string[] args) =>
        ProcessRunner.RunBoundedAsync("git", cwd, Timeout, MaxOutputChars, ct, args);
}
