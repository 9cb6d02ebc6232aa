/*
 * Drives the git-backed file queries through the dispatcher against real repositories built in
 * temp folders. Covered are the workspace snapshot (pruned tree and status), working-tree and
 * commit diffs with line numbers and highlight tokens, highlighted file lines, markdown preview,
 * the commit log, and folders that hold several repositories. Each test builds its repo with the
 * GitWorkspace helpers first, then a service provider whose own state lives in a separate "state"
 * folder, and sends every query through that provider's dispatcher.
 */
using Talvetro.Operations.Files;
using Talvetro.Services;
using Talvetro.Tests.Support;

namespace Talvetro.Tests.Files;

public sealed class GitFilesTests
{
    private const string Program = "namespace Demo;\n// greets\npublic class Greeter\n{\n    public string Name => \"old\";\n}\n";

    /// <summary>A repo with a modified, an added, a deleted, an untracked and an ignored file.</summary>
    private static string ChangedRepo(TempDir dir)
    {
        // Init commits these files, so every edit below is measured against that commit; the
        // .gitignore entry keeps bin/ out of both the status and the tree.
        var repo = GitWorkspace.Init(Path.Combine(dir.Path, "repo"),
            ("src/Greeter.cs", Program), ("README.md", "# Title\n\nSome *text*.\n"), ("gone.txt", "x\n"), (".gitignore", "bin/\n"));
        File.WriteAllText(Path.Combine(repo, "src/Greeter.cs"), Program.Replace("\"old\"", "\"new\"") + "// end\n");
        File.WriteAllText(Path.Combine(repo, "added.txt"), "a\n");
        // Staging added.txt makes it Added, while notes.txt, left unstaged, is Untracked.
        GitWorkspace.Git(repo, "add", "added.txt");
        File.Delete(Path.Combine(repo, "gone.txt"));
        File.WriteAllText(Path.Combine(repo, "notes.txt"), "one\ntwo\n");
        Directory.CreateDirectory(Path.Combine(repo, "bin"));
        File.WriteAllText(Path.Combine(repo, "bin/out.dll"), "\0");
        return repo;
    }

    [Fact]
    public async Task Snapshot_shows_the_tree_and_status_and_the_diff_carries_numbered_highlighted_lines()
    {
        using var dir = new TempDir();
        var repo = ChangedRepo(dir);
        using var sp = GitWorkspace.Services(Path.Combine(dir.Path, "state"));
        var dispatcher = sp.Dispatcher();

        var snap = await dispatcher.SendAsync(new RefreshWorkspaceSnapshotQuery(repo, true));
        var top = snap.PrunedTree.Children.Select(c => c.Path).ToArray();
        // Folders first; .git and the ignored bin/ are left out.
        Assert.Equal(new[] { "src", ".gitignore", "added.txt", "notes.txt", "README.md" }, top);
        Assert.Equal("src/Greeter.cs", Assert.Single(snap.PrunedTree.Children[0].Children).Path);
        // The cached query hands back the very snapshot object the refresh built, not a rebuilt
        // copy.
        Assert.Same(snap, await dispatcher.SendAsync(new GetCachedWorkspaceSnapshotQuery(repo)));

        var status = snap.Status!;
        Assert.Equal("main", status.Branch);
        // Repos stays empty when the folder itself is the repository; nested repositories are
        // listed there, as the last test shows.
        Assert.Empty(status.Repos);
        Assert.Equal(
            new[] { "added.txt Added 1/0", "gone.txt Deleted 0/1", "notes.txt Untracked 2/0", "src/Greeter.cs Modified 2/1" },
            status.Files.Select(f => $"{f.Path} {f.Change} {f.Adds}/{f.Dels}").Order(StringComparer.Ordinal));

        var diff = await dispatcher.SendAsync(new GetFileDiffQuery(repo, "src/Greeter.cs", false));
        Assert.Equal((GitChange.Modified, 2, 1), (diff.Change, diff.Adds, diff.Dels));
        Assert.Equal(DiffLineKind.Hunk, diff.Lines[0].Kind);
        var removed = Assert.Single(diff.Lines, l => l.Kind == DiffLineKind.Remove);
        // The removed line keeps only its old number 5 and has no new line number.
        Assert.Equal((5, (int?)null), (removed.OldLine!.Value, removed.NewLine));
        Assert.Contains(removed.Tokens!, t => t is { Kind: HiKinds.String, Text: "\"old\"" });
        var last = diff.Lines[^1];
        Assert.Equal((DiffLineKind.Add, 7, "// end"), (last.Kind, last.NewLine!.Value, last.Text));
        Assert.Equal(HiKinds.Comment, Assert.Single(last.Tokens!).Kind);

        // Whole-file mode shows every line; an untracked file diffs as all additions.
        var whole = await dispatcher.SendAsync(new GetFileDiffQuery(repo, "src/Greeter.cs", true));
        Assert.Equal(8, whole.Lines.Count(l => l.Kind != DiffLineKind.Hunk));
        var untracked = await dispatcher.SendAsync(new GetFileDiffQuery(repo, "notes.txt", false));
        Assert.Equal((GitChange.Untracked, 2), (untracked.Change, untracked.Lines.Count(l => l.Kind == DiffLineKind.Add)));
        var clean = await dispatcher.SendAsync(new GetFileDiffQuery(repo, "README.md", false));
        // README.md is unchanged since the commit, so it reports no change and no lines at all.
        Assert.Equal(GitChange.None, clean.Change);
        Assert.Empty(clean.Lines);
    }

    [Fact]
    public async Task Highlighted_lines_cover_each_line_and_markdown_renders_to_a_whole_document()
    {
        using var dir = new TempDir();
        var repo = ChangedRepo(dir);
        using var sp = GitWorkspace.Services(Path.Combine(dir.Path, "state"));
        var dispatcher = sp.Dispatcher();

        var lines = await dispatcher.SendAsync(new GetFileLinesQuery(repo, "src/Greeter.cs"));
        var text = File.ReadAllLines(Path.Combine(repo, "src/Greeter.cs"));
        // Joining each line's tokens must rebuild the file's text exactly, so the tokens cover
        // every character and no line is lost or added.
        Assert.Equal(text, lines.Select(l => string.Concat(l.Tokens.Select(t => t.Text))));
        Assert.Contains(lines[0].Tokens, t => t is { Kind: HiKinds.Keyword, Text: "namespace" });
        Assert.Equal(HiKinds.Comment, Assert.Single(lines[1].Tokens).Kind);

        // No grammar for the extension: each line is one plain run.
        var plain = await dispatcher.SendAsync(new GetFileLinesQuery(repo, "notes.txt"));
        Assert.All(plain, l => Assert.Null(Assert.Single(l.Tokens).Kind));

        // The theme is "light" here; a file with no preview, like the C# source below, gives
        // CanRender false and empty Html even with "dark".
        var md = await dispatcher.SendAsync(new GetRenderedPreviewQuery(repo, "README.md", "light"));
        Assert.True(md.CanRender);
        Assert.StartsWith("<!DOCTYPE html>", md.Html);
        Assert.Contains("<h1 id=\"title\">Title</h1>", md.Html);
        Assert.Contains("<em>text</em>", md.Html);
        var none = await dispatcher.SendAsync(new GetRenderedPreviewQuery(repo, "src/Greeter.cs", "dark"));
        Assert.Equal((false, ""), (none.CanRender, none.Html));
    }

    [Fact]
    public async Task Commit_log_lists_newest_first_with_each_commits_files_and_diffs()
    {
        using var dir = new TempDir();
        var repo = GitWorkspace.Init(Path.Combine(dir.Path, "repo"), ("a.cs", "class A { }\n"), ("b.txt", "b\n"));
        // The second commit modifies a.cs (1/1), deletes b.txt (0/1) and adds c.txt (2/0), the
        // counts asserted below.
        File.WriteAllText(Path.Combine(repo, "a.cs"), "class A { int x; }\n");
        File.Delete(Path.Combine(repo, "b.txt"));
        File.WriteAllText(Path.Combine(repo, "c.txt"), "c1\nc2\n");
        GitWorkspace.Git(repo, "add", "-A");
        GitWorkspace.Git(repo, "commit", "-q", "-m", "second change");
        using var sp = GitWorkspace.Services(Path.Combine(dir.Path, "state"));
        var dispatcher = sp.Dispatcher();

        var log = await dispatcher.SendAsync(new GetCommitLogQuery(repo, 10));
        Assert.Equal(new[] { "second change", "initial" }, log.Commits.Select(c => c.Subject));
        var head = log.Commits[0];
        // Author "Test" and the subject "initial" come from the GitWorkspace setup, and Sha is the
        // full 40-character hex id.
        Assert.Equal(("Test", 40), (head.Author, head.Sha.Length));
        // The count argument caps the log, so 1 returns only the newest commit.
        Assert.Single((await dispatcher.SendAsync(new GetCommitLogQuery(repo, 1))).Commits);

        var files = await dispatcher.SendAsync(new GetCommitFilesQuery(repo, head.Sha));
        Assert.Equal(new[] { "a.cs Modified 1/1", "b.txt Deleted 0/1", "c.txt Added 2/0" },
            files.Select(f => $"{f.Path} {f.Change} {f.Adds}/{f.Dels}"));

        // Removed lines take their tokens from the parent, added ones from the commit.
        var diff = await dispatcher.SendAsync(new GetCommitFileDiffQuery(repo, head.Sha, "a.cs", false));
        Assert.Equal(new[] { DiffLineKind.Hunk, DiffLineKind.Remove, DiffLineKind.Add }, diff.Lines.Select(l => l.Kind));
        Assert.All(diff.Lines.Skip(1), l => Assert.Contains(l.Tokens!, t => t is { Kind: HiKinds.Keyword, Text: "class" }));
        // Commits[1] is the parent commit, where b.txt still holds its one line "b".
        var old = await dispatcher.SendAsync(new GetCommitFileLinesQuery(repo, log.Commits[1].Sha, "b.txt"));
        Assert.Equal("b", Assert.Single(Assert.Single(old).Tokens).Text);
        var added = await dispatcher.SendAsync(new GetCommitFileDiffQuery(repo, head.Sha, "c.txt", false));
        Assert.Equal(GitChange.Added, added.Change);
    }

    [Fact]
    public async Task A_folder_holding_several_repositories_reports_each_with_its_files()
    {
        using var dir = new TempDir();
        var one = GitWorkspace.Init(Path.Combine(dir.Path, "ws", "one"), ("a.txt", "a\n"));
        var two = GitWorkspace.Init(Path.Combine(dir.Path, "ws", "two"), ("b.txt", "b\n"), (".gitignore", "tmp/\n"));
        // Repository two moves to a new branch, feature, which its status entry must report
        // instead of main.
        GitWorkspace.Git(two, "checkout", "-q", "-b", "feature");
        File.WriteAllText(Path.Combine(one, "a.txt"), "A\n");
        Directory.CreateDirectory(Path.Combine(two, "tmp"));
        File.WriteAllText(Path.Combine(two, "tmp", "t.txt"), "t");
        using var sp = GitWorkspace.Services(Path.Combine(dir.Path, "state"));
        var dispatcher = sp.Dispatcher();
        var ws = Path.Combine(dir.Path, "ws");

        var snap = await dispatcher.SendAsync(new RefreshWorkspaceSnapshotQuery(ws));
        // Each nested repository is listed by its path relative to the folder, with its own
        // branch.
        Assert.Equal(new[] { "one main", "two feature" }, snap.Status!.Repos.Select(r => $"{r.Path} {r.Branch}"));
        // File paths are prefixed with their repository's folder; the tmp/ folder in two is
        // ignored by its .gitignore, so one/a.txt is the only change.
        Assert.Equal("one/a.txt", Assert.Single(snap.Status.Files).Path);
        Assert.DoesNotContain(snap.PrunedTree.Children[1].Children, n => n.Name == "tmp");
        var diff = await dispatcher.SendAsync(new GetFileDiffQuery(ws, "one/a.txt", false));
        // Skipping the hunk header leaves the removed "a" followed by the added "A".
        Assert.Equal(new[] { "a", "A" }, diff.Lines.Skip(1).Select(l => l.Text));

        // A plain folder is outside any repository: no status at all.
        var plain = Path.Combine(dir.Path, "plain");
        Directory.CreateDirectory(plain);
        Assert.Null((await dispatcher.SendAsync(new RefreshWorkspaceSnapshotQuery(plain))).Status);
    }
}
